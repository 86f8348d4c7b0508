using System;
using System.Collections.Generic;
using System.Linq;

namespace ValneTia.Services.Mesh
{
    /// <summary>
    /// Orders candidate endpoints by how likely they are to succeed when
    /// dialing a peer's WgPort. Pure functions, easily testable.
    ///
    /// Priority (lower = better):
    ///   0  host6   same-LAN native IPv6
    ///   1  srflx   server-reflected globalish IPv4 — cross-LAN / NAT case
    ///   2  host    same-LAN IPv4 (fallback)
    ///
    /// Empty / invalid endpoints drop out. Stable within a tier.
    /// </summary>
    public static class MeshCandidates
    {
        /// <summary>
        /// Lower rank sorts first. A type name must match a key exactly, or it falls to the unknown
        /// rank.
        /// </summary>
        private static readonly Dictionary<string, int> Order = new()
        {
            { "host6", 0 },
            { "srflx", 1 },
            { "host",  2 },
        };

        public static List<MeshEndpoint> Prioritize(IEnumerable<MeshEndpoint> candidates)
        {
            // OrderBy is a stable sort, so endpoints in the same tier keep their input order. Any
            // type missing from Order ranks 99 and sorts after all known tiers.
            return candidates
                .Where(e => !string.IsNullOrWhiteSpace(e.Ip) && e.Port > 0)
                .OrderBy(e => Order.TryGetValue(e.Type, out var i) ? i : 99)
                .ToList();
        }
    }
}
