/*
 * A chosen identity provider plus the user's credentials. It builds the sign-in body and has a
 * ToString that can be logged.
 */
using System;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders
{
    public class IdentityProvider
    {
        public Guid Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
        {
            // Each call builds a new contract; Id goes in as ProviderId, and the device info is
            // passed by reference, not copied.
            return new LoginContract { ProviderId = Id, Username = Username, Password = Password, DeviceInfo = deviceInfo };
        }

        /// <summary>The password is left out, so the provider can be logged.</summary>
        public override string ToString()
        {
            return $"Id: {Id}, Username: {Username}";
        }
    }
}
