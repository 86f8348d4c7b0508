using ValneTia.Services;
using ValneTia.ViewModels;
using Xunit;

namespace ValneTia.Tests;

/// <summary>The desktop program's settings, login and texts.</summary>
[Collection("config")]
public class StartTests
{
    /// <summary>
    /// Only the bearer key "good-key" gets the model list; any other key gets a 401.
    /// </summary>
    private static (System.Net.HttpListener, string) ConfigServer() => TestEnv.Serve(ctx =>
        ctx.Request.Headers["Authorization"] == "Bearer good-key"
            ? TestEnv.Reply(ctx, "{\"model_options\":[{\"name\":\"m1\",\"supports_voice\":true,\"supports_voice_turn\":true}]}")
            : TestEnv.Reply(ctx, "{\"error\":\"bad key\"}", 401));

    [Fact]
    public void ConfigService_SettersPersist_AndTabsRoundTrip()
    {
        var config = new ConfigService
        {
            VoiceLanguage = "de",
            MicGain = 2.5f,
            SavedTabs = new() { new() { Title = "T", CliSessionId = "s1", Messages = new() { new() { Role = "You", Text = "hi" } } } },
        };
        // A fresh instance reads back what the setters wrote, including the same DeviceId.
        var again = new ConfigService();
        Assert.Equal(("de", 2.5f, config.DeviceId), (again.VoiceLanguage, again.MicGain, again.DeviceId));
        Assert.Equal("s1", again.SavedTabs.Single().CliSessionId);
        Assert.Equal("hi", again.SavedTabs[0].Messages[0].Text);
        // The config file is shared with the "config" collection, so the tabs are cleared.
        again.SavedTabs = new();
    }

    [Fact]
    public async Task ApplyAccessKey_LoadsTheServerConfig_AndARefusedKeyLogsOut()
    {
        var (server, url) = ConfigServer();
        using var _ = server;
        var config = new ConfigService { ServerUrl = url };
        var vm = new MainViewModel(config, new ClaudeCodeService(config));

        await vm.ApplyAccessKeyAsync("good-key");
        Assert.True(config.IsLoggedIn && config.IsServerConfigLoaded);
        var model = config.ServerConfig!.ModelOptions.Single();
        // supports_realtime is absent from the reply and reads as false.
        Assert.Equal(("m1", true, false, true), (model.Name, model.SupportsVoice, model.SupportsRealtime, model.SupportsVoiceTurn));

        await vm.ApplyAccessKeyAsync("bad-key");
        Assert.False(config.IsLoggedIn);
        Assert.False(config.IsServerConfigLoaded);
        // A refused key also clears the stored key, not only the logged-in flags.
        Assert.Equal("", new ConfigService().AccessKey);
    }

    [Fact]
    public void Localization_GivesTexts_FillsNames_AndFallsBackToTheKey()
    {
        var i = LocalizationService.I;
        Assert.Equal("Cancel", i["common.cancel"]);
        Assert.Equal("Running, tunnel t1 up.", i.Tr("settings.service.status_running", ("tunnel", "t1")));
        // A missing key returns the key itself.
        Assert.Equal("no.such.key", i["no.such.key"]);
    }
}
