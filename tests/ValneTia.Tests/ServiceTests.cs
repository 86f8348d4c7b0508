using ValneTia.Service;
using ValneTia.Services;
using Xunit;

namespace ValneTia.Tests;

// ServiceConfig's file lies under CommonApplicationData (/usr/share/ValneTia/service here), which
// these tests write as root. The tests of this class run one after another.
[Collection("config")] // the login tests hand credentials to the service through the same client
public class ServiceTests
{
    /// <summary>
    /// Runs before every test, so the folder exists even if another test removed the file.
    /// </summary>
    public ServiceTests() => Directory.CreateDirectory(ServiceConfig.Dir);

    [Fact]
    public async Task ServiceIpc_AnswersStatus_AndSavesPushedCredentials()
    {
        // Starts with no saved credentials, so HasCredentials is false before the push.
        File.Delete(ServiceConfig.Path_);
        // Port 0 lets the server pick one; the client is pointed at server.Port.
        var server = new IpcServer(0);
        await server.StartAsync(default);
        try
        {
            ServiceIpcClient.Port = server.Port;
            var before = await ServiceIpcClient.GetStatusAsync();
            // Not installed as a service, yet running, because this process answers.
            Assert.Equal((false, true, false, false, (string?)null),
                (before.ServiceInstalled, before.ServiceRunning, before.HasCredentials, before.FrpUp, before.TunnelName));

            Assert.True(await ServiceIpcClient.PushCredentialsAsync("dev-1", "key-1", "http://127.0.0.1:9/", "m1"));
            Assert.True((await ServiceIpcClient.GetStatusAsync()).HasCredentials);
            var saved = ServiceConfig.Load();
            Assert.Equal(("dev-1", "key-1", "http://127.0.0.1:9/", "m1"), (saved.DeviceId, saved.AccessKey, saved.ServerUrl, saved.Model));
            Assert.NotNull(saved.LastPushedAt);

            // Credentials without a device id are refused and the saved ones stay.
            Assert.False(await ServiceIpcClient.PushCredentialsAsync("", "key-2", "http://127.0.0.1:9/", "m1"));
            Assert.Equal("key-1", ServiceConfig.Load().AccessKey);
            // Handle is called without the socket; an unknown cmd is answered with ok false.
            Assert.Contains("\"ok\":false", server.Handle("{\"cmd\":\"reboot\"}"));
        }
        finally
        {
            await server.StopAsync(default);
            File.Delete(ServiceConfig.Path_);
        }
    }

    [Fact]
    public void ServiceConfig_Load_MissingNullOrMalformedFile_GivesEmptyData()
    {
        File.Delete(ServiceConfig.Path_);
        Assert.Null(ServiceConfig.Load().DeviceId);
        // A literal null and truncated JSON both load as empty data instead of throwing.
        foreach (var text in new[] { "null", "{\"device_id\": " })
        {
            File.WriteAllText(ServiceConfig.Path_, text);
            var d = ServiceConfig.Load();
            Assert.Equal((null, null, null), (d.DeviceId, d.AccessKey, d.LastPushedAt));
        }
        File.Delete(ServiceConfig.Path_);
    }

    [Fact]
    public void InputHelper_UnknownActionOrBadRequest_AnswersErr()
    {
        Assert.Equal("{\"ok\":false,\"error\":\"unknown action \\u0027type_text\\u0027\"}",
            ValneTia.InputHelper.Program.Handle("{\"action\":\"type_text\"}"));
        Assert.Equal("{\"ok\":false,\"error\":\"capture: unknown action \\u0027screen_capture_all\\u0027\"}",
            ValneTia.InputHelper.Program.Handle("{\"action\":\"screen_capture_all\"}"));
        foreach (var bad in new[] { "not json", "{\"x\":1}" })
            Assert.StartsWith("{\"ok\":false,\"error\":\"bad request: ", ValneTia.InputHelper.Program.Handle(bad));
    }
}
