/*
 * Identifies the client device and travels inside LoginContract at sign-in.
 */
namespace Shared.Client.DeviceClaims.Interfaces
{
    public class DeviceInfo
    {
        public string DeviceId { get; set; }
        public string Hostname { get; set; }
    }
}
