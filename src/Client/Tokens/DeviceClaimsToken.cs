using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Tokens
{
    public class DeviceClaimsToken
    {
        public Dictionary<string, object> Claims { get; set; } = new Dictionary<string, object>();

        /// <summary>Lists the claims without a serializer, so it works where serializing them failed.</summary>
        public override string ToString()
        {
            return string.Join(", ", Claims.Select(claim => $"{claim.Key}={claim.Value}"));
        }
    }
}
