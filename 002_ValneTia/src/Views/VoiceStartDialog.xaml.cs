using System;
using System.Windows;
using System.Windows.Input;
using ValneTia.Services;

namespace ValneTia.Views;

/// <summary>
/// Pre-voice-session configuration modal. Lets the operator pick the
/// STT language and the TTS routing mode before any mic capture / server
/// listen-loop is started.
///
/// Self-contained Window, returns DialogResult = true on Start, false on Cancel.
/// </summary>
public partial class VoiceStartDialog : Window
{
    /// <summary>True when the operator clicked Start. False on Cancel /
    /// close.</summary>
    public bool StartClicked { get; private set; }

    /// <summary>
    /// A null or empty blockReason leaves Start enabled.
    /// </summary>
    public VoiceStartDialog(ConfigService config, string? blockReason = null)
    {
        InitializeComponent();

        // Pre-select last-used language. Tag is the BCP 47 string; empty
        // means "auto" — keep the Auto item if that's what config has.
        var lastLang = config.VoiceLanguage ?? "";
        for (int i = 0; i < LanguageCombo.Items.Count; i++)
        {
            if (LanguageCombo.Items[i] is System.Windows.Controls.ComboBoxItem cbi
                && (cbi.Tag?.ToString() ?? "") == lastLang)
            {
                LanguageCombo.SelectedItem = cbi;
                break;
            }
        }
        // A saved tag that matches no item falls back to Auto, so the combo is never left without
        // a selection.
        if (LanguageCombo.SelectedItem == null)
            LanguageCombo.SelectedIndex = 0;  // Auto

        // TTS mode radio.
        if (config.VoiceTtsMode == "device")
            TtsDeviceRadio.IsChecked = true;
        else
            TtsServerRadio.IsChecked = true;

        // Mic gain + noise gate.
        MicGainSlider.Value = config.MicGain;
        NoiseGateSlider.Value = config.MicNoiseGateRms;
        // The labels are set by hand because the ValueChanged handlers are attached only below.
        // Assigning Value above therefore does not fire them, and the labels would otherwise start
        // blank.
        UpdateMicGainLabel(config.MicGain);
        UpdateNoiseGateLabel(config.MicNoiseGateRms);
        MicGainSlider.ValueChanged += (_, e) => UpdateMicGainLabel((float)e.NewValue);
        NoiseGateSlider.ValueChanged += (_, e) => UpdateNoiseGateLabel((int)e.NewValue);

        // Block Start when a precondition fails. Surface the reason in the
        // error banner so the operator sees why, and demote Start to
        // non-default so a stray Enter can't re-trigger.
        if (!string.IsNullOrEmpty(blockReason))
        {
            ErrorText.Text = blockReason;
            ErrorBanner.Visibility = Visibility.Visible;
            StartButton.IsEnabled = false;
            StartButton.ToolTip = blockReason;
            StartButton.IsDefault = false;
            CancelButton.IsDefault = true;
            CancelButton.Content = "Close";
        }
    }

    private void UpdateMicGainLabel(float v)
    {
        // Show both the linear multiplier and a dB hint.
        var db = 20.0 * Math.Log10(Math.Max(v, 0.01));
        // Example: v = 2.0 gives 20·log10(2) ≈ 6.02, shown as "2.0× (+6 dB)". The format "+#;-#;0"
        // adds a sign to nonzero values and prints zero as "0". Math.Max keeps Log10 away from
        // zero and negatives, which would give -∞ or NaN. This sets a -40 dB floor, though the
        // slider minimum of 0.1 already stops at -20 dB.
        MicGainLabel.Text = $"{v:F1}× ({(int)Math.Round(db):+#;-#;0} dB)";
    }
    /// <summary>
    /// A threshold of 0 means the gate is disabled.
    /// </summary>
    private void UpdateNoiseGateLabel(int v) => NoiseGateLabel.Text = v == 0 ? "off" : $"{v}";

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        StartClicked = true;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        StartClicked = false;
        DialogResult = false;
        Close();
    }

    /// <summary>Selected STT language BCP 47 tag, or "" for Auto.</summary>
    public string SelectedLanguage =>
        (LanguageCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "";

    /// <summary>"server" or "device" — picked from the radio buttons.</summary>
    public string SelectedTtsMode => TtsDeviceRadio.IsChecked == true ? "device" : "server";

    /// <summary>Mic pre-gain multiplier chosen in the dialog.</summary>
    public float SelectedMicGain => (float)MicGainSlider.Value;

    /// <summary>RMS noise-gate threshold chosen in the dialog.</summary>
    public int SelectedNoiseGate => (int)NoiseGateSlider.Value;

    /// <summary>
    /// Enter is ignored while a Slider has focus and while Start is disabled, so a blocked dialog
    /// can never start. Escape always cancels, even when Start is blocked.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Cancel_Click(sender, e); return; }
        // Enter from anywhere in the dialog fires Start — matches the
        // "Start" default-button affordance the operator already
        // expects in a modal with a primary CTA.
        if (e.Key == Key.Return && !(e.OriginalSource is System.Windows.Controls.Slider) && StartButton.IsEnabled)
        {
            Start_Click(sender, e);
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws if the left button is no longer pressed when it runs, so that failure is
        // swallowed rather than crashing the dialog.
        try { DragMove(); } catch { }
    }
}
