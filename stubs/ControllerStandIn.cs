// A stand-in for the controller server, which cannot be had here. It plays both the transport
// (IRestFetcher) and the server, in process, and computes each answer from the request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Cryptography;
using Shared.Http.Exceptions;

namespace Stubs
{
    public class ControllerStandIn : IRestFetcher
    {
        private readonly X509Certificate2 _ca = CreateCa("CN=Stand-in CA");
        private readonly X509Certificate2 _nextCa = CreateCa("CN=Stand-in next CA");

        public bool Connected { get; set; }
        public bool OldController { get; set; }
        public string IncompatibleApiBody { get; set; }
        public List<ProviderNameObject> Providers { get; set; } = new List<ProviderNameObject>();
        public Dictionary<string, string> Scripts { get; set; } = new Dictionary<string, string>();
        public List<string> OnDemandCommands { get; set; } = new List<string>();
        public List<string> VerifiedDnsNamesJwts { get; set; } = new List<string>();
        public Dictionary<string, string> Uploads { get; } = new Dictionary<string, string>();
        public List<string> Locations { get; } = new List<string>();

        public void Connect() => Connected = true;

        public void ResetConnection() => Connected = true;

        public void Dispose() => Connected = false;

        public TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout) where TOut : new()
        {
            Receive(location);
            if (IncompatibleApiBody != null)
            {
                throw new HttpNotAcceptableException("406 Not Acceptable") { Body = IncompatibleApiBody };
            }

            var answer = Answer(location, JsonSerializer.SerializeToElement((object)data), Caller(header));
            return answer == null ? new TOut() : JsonSerializer.Deserialize<TOut>(JsonSerializer.Serialize(answer));
        }

        public async Task UploadAsync(string location, string filePath, AuthorizationHeader header)
        {
            Receive(location);
            Uploads[location] = await File.ReadAllTextAsync(filePath);
        }

        private void Receive(string location)
        {
            if (!Connected)
            {
                throw new IOException("Not connected to the controller.");
            }

            Locations.Add(location);
        }

        private static AuthTokenContract Caller(AuthorizationHeader header)
        {
            return header == null ? null : JsonSerializer.Deserialize<AuthTokenContract>(Convert.FromBase64String(header.Authorization.Substring("Bearer ".Length)));
        }

        private object Answer(string location, JsonElement body, AuthTokenContract caller)
        {
            var path = location.Split('?')[0];
            if (path.StartsWith("GET:/identity-providers/"))
            {
                var key = Uri.UnescapeDataString(path.Substring(path.LastIndexOf('/') + 1));
                return Providers.Find(p => (path.Contains("/by-id/") ? p.Id.ToString() : p.Name) == key)
                       ?? throw new HttpNotFoundException($"No identity provider '{key}'.");
            }

            var claims = Claims(body, caller);
            switch (path)
            {
                case "POST:/authentication/otp/initialize/" when OldController:
                    throw new HttpNotAllowedException("405 Method Not Allowed");
                case "POST:/authentication/otp/initialize/":
                case "GET:/authentication/otp/initialize/":
                case "POST:/authentication/on-boarding/otp/initialize/":
                    return new OtpInitializationResponseContract { Seed = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)) };
                case "POST:/authentication/":
                case "POST:/authentication/otp/":
                case "POST:/authentication/on-boarding/otp/":
                case "POST:/authentication/enter-password":
                case "GET:/authentication/refresh-token":
                    return new AuthenticationResponseContract
                    {
                        ClaimsToken = Issue(claims),
                        OnDemandClaims = OnDemandCommands.Select(command => new OnDemandClaimContract { Command = command }).ToList(),
                        DeviceScriptChecksums = Scripts.Select(script => new DeviceScriptChecksumContract { Name = script.Key, Checksum = Crypto.ComputeSha256Hash(script.Value) }).ToList(),
                        VerifiedDnsNamesJwts = VerifiedDnsNamesJwts
                    };
                case "GET:/authorization/":
                    foreach (var claim in TokenParser.ParseClaimsToken(caller.UntrustedClaimsToken).Claims)
                    {
                        claims[claim.Key] = claim.Value;
                    }

                    return new AuthorizationResponseContract { AuthorizationToken = Issue(claims) };
                case "GET:/certificate-authority/ca/":
                    return new CertificateContract { Certificate = _ca.ExportCertificatePem() };
                case "GET:/certificate-authority/ca/next":
                    return new CertificateContract { Certificate = _nextCa.ExportCertificatePem() };
                case "POST:/certificate-authority/csr/client/":
                    return new CertificateContract { Certificate = Sign(body.GetProperty("PublicKey").GetString(), $"CN={claims["user"]}") };
                case "GET:/device-scripts/download":
                    var names = location.Split('?')[1].Split('&').Select(name => WebUtility.UrlDecode(name.Substring("name=".Length)));
                    return new DeviceScriptFilesContract { Data = names.Where(Scripts.ContainsKey).Select(name => new DeviceScriptFileContract { Name = name, Content = Scripts[name] }).ToList() };
                case "POST:/authentication/logout/":
                    return null;
            }

            throw new HttpNotFoundException($"No route for '{location}'.");
        }

        /// <summary>
        /// The claims of a token issued for this request: the user that the bearer's claims token names,
        /// then what the body names (user, provider, claim suffix, RADIUS state).
        /// </summary>
        private static Dictionary<string, object> Claims(JsonElement body, AuthTokenContract caller)
        {
            var claims = new Dictionary<string, object>();
            if (caller != null && TokenParser.ParseClaimsToken(caller.ClaimsToken).Claims.TryGetValue("user", out var user))
            {
                claims["user"] = user.ToString();
            }

            foreach (var (field, claim) in new[] { ("Username", "user"), ("ProviderId", "provider"), ("ClaimSuffix", "suffix"), ("State", "state") })
            {
                if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty(field, out var value) && value.ValueKind != JsonValueKind.Null)
                {
                    claims[claim] = value.ToString();
                }
            }

            return claims;
        }

        private static string Issue(Dictionary<string, object> claims)
        {
            return TokenParser.CreateDeviceClaimsToken(new DeviceClaimsToken { Claims = claims });
        }

        private static X509Certificate2 CreateCa(string subject)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        }

        private string Sign(string publicKeyPem, string subject)
        {
            using var key = RSA.Create();
            key.ImportFromPem(publicKeyPem);
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.Create(_ca, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(8));
            return certificate.ExportCertificatePem();
        }
    }
}
