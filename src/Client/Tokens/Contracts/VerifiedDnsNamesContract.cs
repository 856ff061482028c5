using System;
using System.Collections.Generic;

namespace Shared.Client.Tokens.Contracts
{
    /// <summary>
    /// Payload of a verified DNS names JWT: the names, hashes and expiry. Both lists start empty
    /// when omitted.
    /// </summary>
    public class VerifiedDnsNamesContract
    {
        public DateTime Expiration { get; set; }
        public List<string> Names { get; set; } = new List<string>();
        public List<string> Hashes { get; set; } = new List<string>();
    }
}
