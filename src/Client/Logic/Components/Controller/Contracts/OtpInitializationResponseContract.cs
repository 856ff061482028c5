/*
 * The controller's answer to OTP seed setup. ToSeed copies Seed into a new OtpSeed and returns it
 * as an IOtpSeed.
 */
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class OtpInitializationResponseContract
    {
        public string Seed { get; set; }

        public IOtpSeed ToSeed()
        {
            return new OtpSeed { Seed = Seed };
        }
    }
}
