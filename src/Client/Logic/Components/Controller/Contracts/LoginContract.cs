using System;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Sign-in request body. IdentityProvider.CreateAuthenticationContract fills the provider,
    /// credentials and device. OnBoardingCookie and Otp stay null unless a caller sets them.
    /// </summary>
    public class LoginContract
    {
        public Guid ProviderId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public DeviceInfo DeviceInfo { get; set; }
        public string OnBoardingCookie { get; set; }
        public OnBoardingOtp Otp { get; set; }
    }
}
