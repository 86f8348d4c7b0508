using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using ValneTia.Domain.Entities.Settings;

namespace ValneTia.Services;

/// <summary>
/// Wire shape of the translation payload — internal because it's an
/// implementation detail of the sync protocol.
/// </summary>
internal sealed class I18nWirePayload
{
    public string? Version { get; set; }
    public string? Etag { get; set; }
    public List<LanguageDescriptor>? Languages { get; set; }
    public Dictionary<string, Dictionary<string, string>>? Translations { get; set; }

    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> AsReadOnly()
    {
        // Keys are matched ignoring case, so locale codes that differ only in letter case collapse
        // to one entry; the last one enumerated wins.
        var result = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        if (Translations is null) return result;
        // Inner maps are shared, not copied, so later changes to Translations show through the
        // result.
        foreach (var (c, m) in Translations)
            result[c] = m;
        return result;
    }
}
