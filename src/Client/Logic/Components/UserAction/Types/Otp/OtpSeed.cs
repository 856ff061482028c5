namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    /// <summary>
    /// Settable IOtpSeed, created by OtpInitializationResponseContract.ToSeed.
    /// </summary>
    public class OtpSeed : IOtpSeed
    {
        public string Seed { get; set; }
    }
}
