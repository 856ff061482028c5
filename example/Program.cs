/*
 * Runs a client's whole session against an in-process ControllerStandIn: connect, look up a
 * provider by name, sign in, authorize, fetch the CA, get a VPN certificate signed, download a
 * script, upload a log, refresh the claims token and log out. The ControllerStandIn is seeded with
 * one provider and one script before the ControllerFetcher wraps it. The claims token from sign-in
 * is the caller identity for every later call that takes one. The user name and password come from
 * args[0] and args[1]; with fewer arguments, Main throws IndexOutOfRangeException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Stubs;

namespace Example
{
    public static class Program
    {
        /// <summary>Runs a client's steps against the stand-in controller: dotnet run --project example -- USER PASSWORD</summary>
        public static void Main(string[] args)
        {
            var standIn = new ControllerStandIn();
            // The name "Local" must match the GetProviderByName lookup below; an unknown name
            // gives null there, and reading provider.Name then throws.
            standIn.Providers.Add(new ProviderNameObject { Id = Guid.NewGuid(), Name = "Local" });
            standIn.Scripts["check-disk.sh"] = "df -h /";
            using var controller = new ControllerFetcher(standIn, "localhost");

            // Connect must come first: ControllerStandIn throws IOException for any request made
            // while it is not connected.
            controller.Connect();
            Console.WriteLine("connected");
            var provider = controller.GetProviderByName("Local");
            Console.WriteLine($"provider: {provider.Name} {provider.Id}");
            // A null claims token and a null on-boarding cookie make this a fresh sign-in.
            var signIn = controller.GetClaimsToken(new IdentityProvider { Id = provider.Id, Username = args[0], Password = args[1] },
                                                   new DeviceInfo { DeviceId = "example-device", Hostname = Environment.MachineName }, null, null);
            Console.WriteLine($"signed in: {string.Join(", ", signIn.ClaimsToken.Claims)}; scripts kept: {signIn.DeviceScriptChecksums.Count}");
            var deviceClaims = new DeviceClaimsToken { Claims = { ["os"] = Environment.OSVersion.Platform.ToString() } };
            var authorization = controller.Authorize(signIn.ClaimsToken, deviceClaims);
            Console.WriteLine($"authorized: {string.Join(", ", authorization.Claims)}");
            // Index 1 of the split is the first Base64 line after the PEM "BEGIN CERTIFICATE"
            // header.
            Console.WriteLine($"CA certificate: {controller.GetCaCertificate().Split('\n')[1]}...");
            // Only the public key leaves this method; the private key stays in vpnKey and is
            // disposed when Main ends.
            using var vpnKey = RSA.Create(2048);
            var vpnCertificate = controller.SignVpnCertificate(signIn.ClaimsToken, vpnKey.ExportSubjectPublicKeyInfoPem());
            Console.WriteLine($"VPN certificate: {vpnCertificate.Split('\n')[1]}...");
            foreach (var script in controller.DownloadScripts(signIn.ClaimsToken, new[] { "check-disk.sh" }))
            {
                Console.WriteLine($"script {script.Name}: {script.Content}");
            }

            var logFile = Path.GetTempFileName();
            File.WriteAllText(logFile, "example log line");
            // Main is synchronous, so it blocks on the upload; the file must still exist until the
            // upload has read it.
            controller.UploadLogsAsync(signIn.ClaimsToken, logFile, "example-device", "localhost").GetAwaiter().GetResult();
            File.Delete(logFile);
            Console.WriteLine($"uploaded logs: {string.Join(", ", standIn.Uploads.Keys)}");
            var refreshed = controller.RefreshClaimsToken(signIn.ClaimsToken);
            Console.WriteLine($"refreshed: {string.Join(", ", refreshed.Claims)}");
            // Logs out with the refreshed token, the newest one the session holds.
            controller.Logout(refreshed);
            Console.WriteLine("logged out");
        }
    }
}
