using System.Net.NetworkInformation;

namespace ValneTia.Services;

/// <summary>Network checks.</summary>
public class NetworkService
{
    /// <summary>Sends ICMP echoes; ends with "Ping HOST: N/M replies, avg X ms".</summary>
    public async Task<string> PingAsync(string host, int count = 4, CancellationToken ct = default)
    {
        using var ping = new Ping();
        var lines = new List<string>();
        var times = new List<long>();
        for (int i = 0; i < count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Each echo waits up to 2000 ms. Cancellation is checked only between echoes, so an
            // echo in flight runs to its timeout.
            var reply = await ping.SendPingAsync(host, 2000);
            if (reply.Status == IPStatus.Success)
            {
                times.Add(reply.RoundtripTime);
                lines.Add($"Reply from {reply.Address}: time={reply.RoundtripTime} ms");
            }
            else lines.Add($"No reply: {reply.Status}");
        }
        // The average covers only the replies that came back. With count 0 this reads "0/0
        // replies" and shows no average.
        lines.Add($"Ping {host}: {times.Count}/{count} replies" + (times.Count > 0 ? $", avg {times.Average():F0} ms" : ""));
        return string.Join("\n", lines);
    }
}
