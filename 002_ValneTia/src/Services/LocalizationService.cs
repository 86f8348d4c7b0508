using System.Globalization;
using System.Text.Json;

namespace ValneTia.Services;

/// <summary>
/// The program's texts. They arrive as an <see cref="I18nWirePayload"/>: the copy shipped beside
/// the program (i18n.json) is read at start. A key without text reads as the key itself.
/// </summary>
public sealed class LocalizationService
{
    public static LocalizationService I { get; } = new(Path.Combine(AppContext.BaseDirectory, "i18n.json"));

    private readonly IReadOnlyDictionary<string, string> _texts;

    private LocalizationService(string payloadPath)
    {
        _texts = new Dictionary<string, string>();
        try
        {
            var payload = JsonSerializer.Deserialize<I18nWirePayload>(File.ReadAllText(payloadPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var byLang = payload?.AsReadOnly();
            if (byLang == null) return;
            // The user's language when the payload has it, else English.
            if (byLang.TryGetValue(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, out var texts)
                || byLang.TryGetValue("en", out texts))
                _texts = texts;
        }
        catch (Exception ex)
        {
            LogService.Warn($"[i18n] load failed: {ex.Message}");
        }
    }

    public string this[string key] => _texts.TryGetValue(key, out var text) ? text : key;

    /// <summary>The text of <paramref name="key"/> with each <c>{name}</c> replaced by its value.</summary>
    public string Tr(string key, params (string name, string value)[] args)
    {
        var text = this[key];
        foreach (var (name, value) in args)
            text = text.Replace("{" + name + "}", value);
        return text;
    }
}
