using System.Collections.Generic;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Raw JWT and its payload claims; the parsed values are JsonElement, so compare them through
    /// ToString.
    /// </summary>
    public class ClaimsToken
    {
        public string Token { get; set; }
        public Dictionary<string, object> Claims { get; set; }
    }
}
