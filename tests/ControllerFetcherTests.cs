/*
 * xUnit tests that drive ControllerFetcher against ControllerStandIn. They judge each call by the
 * claims in the tokens it returns and by the locations ControllerStandIn records. xUnit creates a
 * new class instance for every test, so each test starts with a fresh ControllerStandIn holding
 * one "Local" provider and a connected fetcher. Claim values come back as JsonElement, so the
 * asserts compare them through ToString. SignIn gives a new claims token for alice wherever a test
 * needs a caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Stubs;
using Xunit;

namespace Tests
{
    public class ControllerFetcherTests
    {
        /// <summary>
        /// Static, so the Guid is made once and shared by all tests; the constructor still
        /// registers it on each fresh ControllerStandIn.
        /// </summary>
        private static readonly Guid ProviderId = Guid.NewGuid();
        private readonly ControllerStandIn _controller = new ControllerStandIn();
        private readonly ControllerFetcher _fetcher;

        public ControllerFetcherTests()
        {
            _controller.Providers.Add(new ProviderNameObject { Id = ProviderId, Name = "Local" });
            _fetcher = new ControllerFetcher(_controller, "controller.test");
            // Without Connect, every request fails with IOException from ControllerStandIn.
            _fetcher.Connect();
        }

        /// <summary>
        /// A property, so each read returns a new object and no test can change another test's
        /// provider.
        /// </summary>
        private IdentityProvider Alice => new IdentityProvider { Id = ProviderId, Username = "alice", Password = "secret" };

        private static DeviceInfo Device => new DeviceInfo { DeviceId = "d1", Hostname = "laptop" };

        /// <summary>
        /// A null claims token and a null cookie make this a first sign-in; only the claims token
        /// is kept.
        /// </summary>
        private ClaimsToken SignIn() => _fetcher.GetClaimsToken(Alice, Device, null, null).ClaimsToken;

        [Fact]
        public void ConnectResetAndDisposeSteerTheConnection()
        {
            var fetcher = new ControllerFetcher(_controller, "controller.test");
            // The constructor already connected _fetcher over the same ControllerStandIn, and the
            // connection flag lives there, so it is cleared to start this fetcher disconnected.
            _controller.Connected = false;
            Assert.Throws<IOException>(() => fetcher.GetCaCertificate());
            fetcher.Connect();
            Assert.NotNull(fetcher.GetCaCertificate());
            // Dispose is expected to disconnect, and ResetConnection to connect again.
            fetcher.Dispose();
            Assert.Throws<IOException>(() => fetcher.GetCaCertificate());
            fetcher.ResetConnection();
            Assert.NotNull(fetcher.GetCaCertificate());
        }

        [Fact]
        public void SignInReturnsTheClaimsOfTheUser()
        {
            // Passes an on-boarding cookie; the claims are still expected to come only from the
            // user name and provider.
            var data = _fetcher.GetClaimsToken(Alice, Device, null, "cookie");

            Assert.Equal("alice", data.ClaimsToken.Claims["user"].ToString());
            Assert.Equal(ProviderId.ToString(), data.ClaimsToken.Claims["provider"].ToString());
        }

        [Theory]
        [InlineData("none")]
        [InlineData("other key")]
        [InlineData("malformed")]
        public void SignInDropsScriptsWithoutAVerifiedDnsNamesJwt(string jwt)
        {
            using var otherKey = RSA.Create(2048);
            var names = new VerifiedDnsNamesContract { Expiration = DateTime.UtcNow.AddDays(1), Names = { "controller.test" } };
            // "none" adds no JWT, "other key" signs valid names with a freshly made key, and
            // "malformed" is a single part with no dots. All three cases expect the same outcome.
            if (jwt != "none")
            {
                _controller.VerifiedDnsNamesJwts.Add(jwt == "malformed" ? "not-a-jwt" : TokenParserTests.SignJwt(otherKey, names));
            }

            // A script is present, so an empty checksum list shows the scripts were dropped rather
            // than absent.
            _controller.Scripts["check.sh"] = "true";
            _controller.OnDemandCommands.AddRange(new[] { "runScript", "lock" });

            var data = _fetcher.GetClaimsToken(Alice, Device, null, null);

            Assert.Empty(data.DeviceScriptChecksums);
            // Only "runScript" is expected to go; "lock" survives, and the order is kept.
            Assert.Equal(new[] { "lock" }, data.OnDemandClaims.Select(claim => claim.Command));
        }

        [Fact]
        public void SignInWithoutScriptsKeepsTheOnDemandClaims()
        {
            // With no scripts on offer, "runScript" is expected to stay, so it is removed only
            // together with dropped scripts.
            _controller.OnDemandCommands.AddRange(new[] { "runScript", "lock" });

            var data = _fetcher.GetClaimsToken(Alice, Device, null, null);

            Assert.Equal(new[] { "runScript", "lock" }, data.OnDemandClaims.Select(claim => claim.Command));
        }

        [Fact]
        public void RefreshKeepsTheUser()
        {
            var refreshed = _fetcher.RefreshClaimsToken(SignIn());

            Assert.Equal("alice", refreshed.Claims["user"].ToString());
            // Locations records every request, so the last entry shows which route the refresh
            // used.
            Assert.Equal("GET:/authentication/refresh-token", _controller.Locations.Last());
        }

        [Fact]
        public void AuthorizeCarriesTheDeviceClaims()
        {
            // The expected claims mix the signed-in user with the device's "os" claim.
            var authorization = _fetcher.Authorize(SignIn(), new DeviceClaimsToken { Claims = { ["os"] = "linux" } });

            Assert.Equal("alice", authorization.Claims["user"].ToString());
            Assert.Equal("linux", authorization.Claims["os"].ToString());
        }

        [Fact]
        public void OtpSeedInitializationUsesPost()
        {
            Assert.NotEmpty(_fetcher.InitializeOtpSeed(SignIn(), ProviderId, "secret").Seed);
            // The first location is the sign-in POST, so the last entry is this call.
            Assert.Equal("POST:/authentication/otp/initialize/", _controller.Locations.Last());
        }

        [Fact]
        public void OtpSeedInitializationFallsBackToGetForGoodOnAnOldController()
        {
            _controller.OldController = true;
            var claimsToken = SignIn();

            Assert.NotEmpty(_fetcher.InitializeOtpSeed(claimsToken, ProviderId, "secret").Seed);
            Assert.NotEmpty(_fetcher.InitializeOtpSeed(claimsToken, ProviderId, "secret").Seed);

            var get = $"GET:/authentication/otp/initialize/?provider_id={ProviderId}";
            // Skip(1) drops the sign-in. Worked case: the first seed call makes a POST, gets 405
            // and retries as a GET with provider_id in the query. The second call goes straight to
            // GET, which shows the fallback is remembered.
            Assert.Equal(new[] { "POST:/authentication/otp/initialize/", get, get }, _controller.Locations.Skip(1));
        }

        [Fact]
        public void OnBoardingWithAnOtpSignsIn()
        {
            Assert.NotEmpty(_fetcher.InitializeOnBoardingOtpSeed(Alice, Device).Seed);

            // No earlier claims token, OTP "123456", no RADIUS state and no extra timeout.
            var data = _fetcher.OnBoardWithOtp(Alice, null, Device, "123456", null, 0);

            Assert.Equal("alice", data.ClaimsToken.Claims["user"].ToString());
        }

        [Fact]
        public void OtpSignInSendsTheRadiusStateOnlyWhenThereIsOne()
        {
            var remedy = new RemedyProperties { ClaimSuffix = "mfa", ProviderId = ProviderId };

            // Two separate sign-ins so each call gets its own caller token.
            var radius = _fetcher.GetOtpAuthenticationClaimsToken(SignIn(), new OtpRequestInformation { Otp = "1", State = "challenge", RemedyProperties = remedy });
            var plain = _fetcher.GetOtpAuthenticationClaimsToken(SignIn(), new OtpRequestInformation { Otp = "1", RemedyProperties = remedy });

            Assert.Equal("challenge", radius.Claims["state"].ToString());
            Assert.Equal("mfa", plain.Claims["suffix"].ToString());
            // Without a State, no "state" claim comes back, so the request must leave State out.
            Assert.False(plain.Claims.ContainsKey("state"));
        }

        [Fact]
        public void EnterPasswordSendsAProviderOnlyWhenOneIsSet()
        {
            var withProvider = _fetcher.GetEnterPasswordClaimsToken(SignIn(), new EnterPasswordInfo { Password = "p", RemedyProperties = new RemedyProperties { ProviderId = ProviderId } });
            // A default RemedyProperties has ProviderId Guid.Empty; the test expects that to count
            // as no provider.
            var withoutProvider = _fetcher.GetEnterPasswordClaimsToken(SignIn(), new EnterPasswordInfo { Password = "p", RemedyProperties = new RemedyProperties() });

            Assert.Equal(ProviderId.ToString(), withProvider.Claims["provider"].ToString());
            Assert.False(withoutProvider.Claims.ContainsKey("provider"));
        }

        [Fact]
        public void CertificatesComeFromTheCa()
        {
            var claimsToken = SignIn();
            using var ca = X509Certificate2.CreateFromPem(_fetcher.GetCaCertificate());
            using var nextCa = X509Certificate2.CreateFromPem(_fetcher.GetNextCaCertificate(claimsToken));
            using var key = RSA.Create(2048);

            using var signed = X509Certificate2.CreateFromPem(_fetcher.SignVpnCertificate(claimsToken, key.ExportSubjectPublicKeyInfoPem()));

            // The current and next CA are expected to be different certificates.
            Assert.NotEqual(ca.Thumbprint, nextCa.Thumbprint);
            Assert.Equal(ca.Subject, signed.Issuer);
            // The signed certificate must carry exactly the public key that was sent.
            Assert.Equal(key.ExportSubjectPublicKeyInfo(), signed.GetRSAPublicKey().ExportSubjectPublicKeyInfo());
        }

        [Fact]
        public void ProviderLookupGivesNullWhenNotFound()
        {
            Assert.Equal(ProviderId, _fetcher.GetProviderByName("Local").Id);
            Assert.Equal("Local", _fetcher.GetProviderById(ProviderId).Name);
            // An unknown name gives null rather than a thrown HttpNotFoundException.
            Assert.Null(_fetcher.GetProviderByName("Unknown"));
            _controller.Connected = false;
            // A disconnected transport also gives null, so lookups swallow transport failures as
            // well.
            Assert.Null(_fetcher.GetProviderById(ProviderId));
        }

        [Fact]
        public void DownloadScriptsSendsEachNameEncoded()
        {
            // The space in "a b" has to be URL-encoded in the query and decoded back; the expected
            // result shows the original name.
            _controller.Scripts["a b"] = "echo a";
            _controller.Scripts["c"] = "echo c";

            var scripts = _fetcher.DownloadScripts(SignIn(), new[] { "a b", "c" });

            Assert.Equal(new[] { "a b:echo a", "c:echo c" }, scripts.Select(script => $"{script.Name}:{script.Content}"));
        }

        [Fact]
        public async Task UploadLogsSendsTheFile()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "log line");

            await _fetcher.UploadLogsAsync(SignIn(), file, "d1", "controller.test");
            // Deleted only after the await, because the upload reads the file.
            File.Delete(file);

            // The upload location is built from the device id and hostname, with no verb prefix.
            Assert.Equal("log line", _controller.Uploads["/logs/d1?hostname=controller.test"]);
        }

        [Fact]
        public void LogoutReachesTheController()
        {
            _fetcher.Logout(SignIn());

            Assert.Equal("POST:/authentication/logout/", _controller.Locations.Last());
        }

        [Fact]
        public void NotAcceptableBecomesApiVersionIncompatible()
        {
            // From here on, every fetch fails with a 406 carrying this body.
            _controller.IncompatibleApiBody = "{\"Message\":\"API version 3 is required\"}";

            // Any call would do; GetCaCertificate needs no sign-in.
            var error = Assert.Throws<ControllerApiVersionIncompatibleException>(() => _fetcher.GetCaCertificate());

            Assert.Equal("API version 3 is required", error.Error.Message);
        }
    }
}
