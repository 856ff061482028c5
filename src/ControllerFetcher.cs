/*
 * Wraps an injected REST fetcher to talk to a controller host. Each public method builds a request
 * contract and prefixes a relative path with "GET:" or "POST:". Where the call needs it, it
 * attaches a Bearer header built from the caller's claims token, then maps the reply contract to a
 * result. Most calls go through Request, which turns a 406 reply into an API-version-incompatible
 * exception. Authentication replies also pass through RequestAuthenticationResponse, which strips
 * device scripts and run-script claims unless a signed verified-DNS-names JWT names this
 * controller's hostname or its SHA-256 hash. The only mutable state is _oldController, which makes
 * OTP seed initialization use the GET route after a 405 reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerFetcher : IControllerFetcher, IDisposable
    {
        /// <summary>
        /// Transport for every request; the HTTP verb is chosen only by the "GET:" or "POST:"
        /// prefix of the location string handed to it.
        /// </summary>
        private readonly IRestFetcher _fetcher;
        /// <summary>
        /// The raw value and its SHA-256 hash are what the verified-DNS-names JWTs are matched
        /// against before device scripts are kept.
        /// </summary>
        private readonly string _hostname;

        private const string UriAuthentication = "/authentication/";
        private const string UriAuthenticationRefresh = "/authentication/refresh-token";
        /// <summary>
        /// OldInitializeOtpSeed fills {0} with the provider GUID; the POST route carries the same
        /// id in the request body, along with the user password.
        /// </summary>
        private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
        private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
        private const string UriOtpAuthentication = "/authentication/otp/";
        private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
        private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
        private const string UriAuthorization = "/authorization/";
        private const string UriEnterPassword = "/authentication/enter-password";
        private const string UriSignCertificate = "/certificate-authority/csr/client/";
        private const string UriCaCertificate = "/certificate-authority/ca/";
        private const string UriNextCaCertificate = "/certificate-authority/ca/next";
        private const string UriProviderNames = "/identity-providers/";
        private const string UriProviderNamesId = "/identity-providers/by-id/";
        private const string UriDeviceScriptsDownload = "/device-scripts/download";
        /// <summary>
        /// UploadLogsAsync fills {0} with the log id and {1} with the hostname argument it is
        /// given, which need not equal _hostname; neither value is escaped before formatting.
        /// </summary>
        private const string UriUploadLogs = "/logs/{0}?hostname={1}";
        private const string UriLogout = "/authentication/logout/";

        /// <summary>
        /// Command value of the on-demand claims that are removed whenever device script checksums
        /// are discarded, so run-script claims and checksums are dropped together.
        /// </summary>
        private const string RunScriptCommand = "runScript";

        /// <summary>
        /// PEM key tried first when verifying a verified-DNS-names JWT; a JWT it accepts is flagged
        /// as not test-signed and only has to be unexpired.
        /// </summary>
        private const string ProdSignedModelVerifierPublicKey =
            "-----BEGIN PUBLIC KEY-----\nMIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq\nny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY\nsAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv\nj6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1\nLGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE\n7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c\nZ/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY\nh+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF\nd/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn\nh/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu\nMrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw\nF4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==\n-----END PUBLIC KEY-----";

        /// <summary>
        /// Fallback key, tried only after the first key throws CryptographicException; JWTs it
        /// accepts must also expire within seven days to be used.
        /// </summary>
        private const string TestSignedModelVerifierPublicKey =
            "-----BEGIN PUBLIC KEY-----\nMIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAtAAi7b2wq9tyczYO1JYc\ne71ieFC74/VgcvyQa9S7zJ5mog8W7k5kMx98TpXPMAR+979W9uVFqHVprAYuPD4v\n9MKy5MRwyCoknvLK3aisB9Gt89uIx/jYeauoZNdWXXEvVL5IkHa4Y92qY1yuWh47\njHnxzP4DhRkYvkC/p6hLQWNCN8hmcCxMEFScvHE2/0S/FCLQevTSYpQ9GI6RXZeo\nvEMhsU8uLzS3Serb1IbemLrPO73mBzZXxRlGFuMdwmJ1thtN5Aj/mMAr6pyDN2V3\nUjpqH4jLAGvTcwDzL5bAD2HS69H5DseLP79/KxkWcdewYy+lqGW78cqmNSQMmqgK\n4sATbuwnnyMvbpBVQFKjjU8Oy8POi3xwUfWAuKiSu4gHZX2UtJlpgVnOGaoDbmwE\nI8WuqgbVPjrRVtZ6kmhT305h8hKoLDlYv34KauYeFsz2WBFdj95KULsQxWVIrZlA\nvE0Fp4h30Lw0SOMyEL/3VarLEHwDbDqK/2pmu70WtZ9q7kcT4pwLHPRvzF79+BX/\n+mvJImgmmbsixTvkNrRLTF3Z/EWvqOEbboZTjk19/t8HVvp1YkZoRXtlHwWhwKpZ\nuXLvyz/b3LG4MS3l1s3HzSnntp2HTCUNtiELBFBOMwlqpm6HzyutT1mNRLTIW7+J\nMRrFkhPQTRUra1HH26mdPu8CAwEAAQ==\n-----END PUBLIC KEY-----";

        /// <summary>
        /// Set after one POST to the OTP initialize route gets a 405; from then on this instance
        /// goes straight to the GET route, and nothing here clears it, not even ResetConnection.
        /// </summary>
        private bool _oldController = false;

        /// <summary>
        /// Both arguments are stored as given; Dispose null-checks the fetcher before disposing it.
        /// </summary>
        public ControllerFetcher(IRestFetcher fetcher, string hostname)
        {
            _fetcher = fetcher;
            _hostname = hostname;
        }

        /// <inheritdoc />
        public void Connect()
        {
            _fetcher.Connect();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            _fetcher?.Dispose();
        }

        /// <summary>
        /// claimsToken must be non-null because its Token is read on both paths; a device claims
        /// token, when given, travels in the UntrustedClaimsToken field beside it.
        /// </summary>
        private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken = null)
        {
            AuthTokenContract claimsTokenContract;

            if (deviceClaimsToken != null)
            {
                claimsTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken.Token,
                    UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken)
                };
            }
            else
            {
                claimsTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken.Token
                };
            }

            var header = new AuthorizationHeader { Authorization = CreateAuthorizationBearer(claimsTokenContract) };
            // Only the header length is logged, keeping token content out of the debug log.
            Log.Debug($"AuthorizationHeader size={header.Authorization.Length}");
            return header;
        }

        /// <summary>
        /// The bearer value is the contract serialized to UTF-8 JSON and then Base64-encoded, so
        /// the server receives an encoded JSON object rather than a raw JWT.
        /// </summary>
        private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
        {
            var data = JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);
            return $"Bearer {Convert.ToBase64String(data)}";
        }

        /// <summary>
        /// The location must already carry its verb prefix; body, optional header and extraTimeout
        /// are passed to the fetcher unchanged, and TOut needs a parameterless constructor.
        /// </summary>
        private TOut Request<TOut, TIn>(string location, TIn data, AuthorizationHeader header = null,
                                        int extraTimeout = 0) where TOut : new()
        {
            try
            {
                return _fetcher.Fetch<TOut, TIn>(location, data, header, extraTimeout);
            }
            catch (HttpNotAcceptableException e)
            {
                // A 406 Not Acceptable body is parsed into an error contract and rethrown with the
                // original exception as inner; any other exception propagates unchanged.
                var error = NotAcceptableRestErrorContract.FromBody(e.Body);
                throw new ControllerApiVersionIncompatibleException(e.Message, e, error);
            }
        }

        public void ResetConnection()
        {
            _fetcher.ResetConnection();
        }

        /// <summary>
        /// Returns the parsed names and whether the test key was needed, or (null, false) when
        /// neither key verifies. A FormatException from either attempt reaches the outer catch,
        /// because the inner handlers catch only CryptographicException.
        /// </summary>
        private static (VerifiedDnsNamesContract, bool) VerifyAndParseVerifiedDnsNamesJwt(string jwt)
        {
            //signed by a static key we trust
            try
            {
                try
                {
                    var verifiedDnsNames = TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, ProdSignedModelVerifierPublicKey);
                    return (verifiedDnsNames, false);
                }
                catch (CryptographicException ex)
                {
                    try
                    {
                        Log.Warn($"Failed to verify Verified DNS Names JWT. {ex.Message}. Will try with the test key.");

                        var verifiedDnsNames = TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, TestSignedModelVerifierPublicKey);
                        return (verifiedDnsNames, true);
                    }
                    catch (CryptographicException)
                    {
                        Log.Warn($"Failed to verify Verified DNS Names JWT with the test key as well. {ex.Message}. Ignoring it.");
                        return (null, false);
                    }
                }
            }
            catch (FormatException ex)
            {
                Log.Warn($"Format error on Verified DNS Names JWT. {ex.Message}. Ignoring it.");
                return (null, false);
            }
        }

        private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts)
        {
            // The hash is computed once and compared with each JWT's Hashes list, so a JWT can
            // vouch for the controller without naming it in clear text.
            string controllerHostnameHash = Crypto.ComputeSha256Hash(_hostname);

            Log.Debug("Validating Verified DNS Names JWTs for Controller Hostname. " +
                      $"Hostname: {_hostname}, Hash: {controllerHostnameHash}");

            // The first JWT that passes every check returns true; an empty list, or one where
            // every JWT fails a check, ends in false.
            foreach (var verifiedDnsNamesJwt in verifiedDnsNamesJwts)
            {
                var (verifiedDnsNames, signedByTestKey) = VerifyAndParseVerifiedDnsNamesJwt(verifiedDnsNamesJwt);
                if (verifiedDnsNames == null)
                {
                    continue;
                }

                Log.Debug("Successfully verified Verified DNS Names JWT. " +
                          $"Expiration: {verifiedDnsNames.Expiration}, " +
                          $"Names: {verifiedDnsNames.Names.ToArrayString()}, " +
                          $"Hashes: {verifiedDnsNames.Hashes.ToArrayString()}");

                // A JWT whose Expiration is earlier than the current UTC time is skipped, but
                // later JWTs are still examined.
                if (verifiedDnsNames.Expiration < DateTime.UtcNow)
                {
                    Log.Warn("Verified DNS Names JWT is expired. Ignoring it.");
                    continue;
                }

                // for test key signed models, do not accept if the expiration is more than a week
                // as they could have been modified before the test key was added
                if (signedByTestKey)
                {
                    // Example: a test-signed JWT expiring in 10 days gives 10 > 7 and is skipped,
                    // while one expiring in 3 days is kept; exactly 7.0 days still passes because
                    // the test is strictly greater.
                    var expiresInDays = (verifiedDnsNames.Expiration - DateTime.UtcNow).TotalDays;
                    if (expiresInDays > 7)
                    {
                        Log.Warn("Verified DNS Names JWT is signed by test key and is valid for more than 7 days. Ignoring it.");
                        continue;
                    }
                }

                // Verify hostname (case-sensitive mentioned in the JWT spec)
                if (verifiedDnsNames.Names.Contains(_hostname))
                {
                    return true;
                }

                // Or verify hash of hostname
                if (verifiedDnsNames.Hashes.Contains(controllerHostnameHash))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Posts the contract, parses the claims token, and filters device scripts before building
        /// AuthenticationData. Callers pass a bare path because the "POST:" prefix is added here.
        /// </summary>
        private AuthenticationData RequestAuthenticationResponse<TContract>(TContract authenticationContract,
                                                                            AuthorizationHeader authorizationHeader,
                                                                            string location, int extraTimeout = 0)
        {
            var response = Request<AuthenticationResponseContract, TContract>("POST:" + location,
                                                                   authenticationContract,
                                                                   authorizationHeader,
                                                                   extraTimeout);

            var claimsToken = TokenParser.ParseClaimsToken(response.ClaimsToken);
            var onDemandClaims = response.OnDemandClaims;
            var deviceScriptChecksums = response.DeviceScriptChecksums;

            // The JWT check runs only when checksums arrived. For example, a reply with two
            // checksums and no JWTs ends with an empty checksum list and no run-script claims.
            if (deviceScriptChecksums.Count > 0)
            {
                if (response.VerifiedDnsNamesJwts.Count == 0)
                {
                    Log.Warn("Received Device Claim Scripts but no Verified DNS Names. Scripts will be ignored.");

                    // Only claims whose Command equals "runScript" are dropped; other on-demand
                    // claims are kept, and ToList builds a new list instead of editing the reply's
                    // list.
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != RunScriptCommand).ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                }
                else if (!IsVerifiedDnsNamesJwtsContainControllerHostname(response.VerifiedDnsNamesJwts))
                {
                    Log.Warn("Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. Scripts will be ignored.");

                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != RunScriptCommand).ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                }
            }

            // Every other reply field is copied through as received.
            return new AuthenticationData(
                claimsToken, onDemandClaims, deviceScriptChecksums,
                response.OnBoardingCookie, response.DnsServers, response.DnsSearchDomains, response.BlockLocalDnsRequests, response.EnforceWindowsNetworkProfileAsDomain, response.PasswordWarning,
                response.InactivityTimeoutMinutes, response.NetworkInactivityTimeoutEnabled
                );
        }

        /// <summary>
        /// Tries POST with the password in the body first. On a 405 it marks the controller as old
        /// and retries with GET, which carries no password.
        /// </summary>
        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            if (_oldController)
            {
                return OldInitializeOtpSeed(claimsToken, providerId);
            }

            Log.Trace("[InitializeOtpSeed]");

            var header = CreateAuthorizationHeader(claimsToken);
            try
            {
                return Request<OtpInitializationResponseContract, object>(
                    $"POST:{UriInitializeOtpSeedPost}",
                    new OtpInitializeRequestContract
                    {
                        UserPassword = password,
                        ProviderId = providerId.ToString()
                    },
                    header
                ).ToSeed();
            }
            catch (HttpNotAllowedException)
            {
                // The flag is set before the fallback runs, so later calls skip the POST even if
                // this GET fails.
                _oldController = true;
                Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
                return OldInitializeOtpSeed(claimsToken, providerId);
            }
        }

        /// <summary>
        /// providerId is formatted into the query string with string.Format; the password parameter
        /// of the public method is not forwarded on this route.
        /// </summary>
        private IOtpSeed OldInitializeOtpSeed(ClaimsToken claimsToken, Guid providerId)
        {
            Log.Trace("[InitializeOtpSeed]");

            var header = CreateAuthorizationHeader(claimsToken);
            // A null body is sent, so everything this route needs rides in the query string and
            // header.
            return Request<OtpInitializationResponseContract, object>($"GET:{string.Format(UriInitializeOtpSeedGet, providerId)}", null,
                header).ToSeed();
        }

        /// <summary>
        /// The provider builds the login contract and the onboarding cookie is stamped onto it. A
        /// header is added only when a claims token exists, so a first login goes out with no
        /// Authorization header.
        /// </summary>
        public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            Log.Debug($"Credentials '{provider}'");

            var contract = provider.CreateAuthenticationContract(deviceInfo);
            contract.OnBoardingCookie = onBoardingCookie;

            AuthorizationHeader header = null;
            if (claimsToken != null)
            {
                header = CreateAuthorizationHeader(claimsToken);
            }

            return RequestAuthenticationResponse(contract, header, UriAuthentication);
        }

        /// <summary>
        /// Sends a GET with a null body despite the AuthTokenContract type argument. Only the
        /// reply's claims token is parsed, so no device-script filtering happens on refresh.
        /// </summary>
        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            Log.Debug("Refreshing ClaimsToken");

            var header = CreateAuthorizationHeader(claimsToken);
            var response = Request<AuthenticationResponseContract, AuthTokenContract>($"GET:{UriAuthenticationRefresh}", null, header);

            return TokenParser.ParseClaimsToken(response.ClaimsToken);
        }

        /// <summary>
        /// The only method that puts a device claims token into the header; the constant extra
        /// timeout is handed to the fetcher as is.
        /// </summary>
        public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
        {
            const int AuthorizeExtraTimeout = 5;

            try
            {
                var header = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
                return TokenParser.ParseAuthorizationData(
                    Request<AuthorizationResponseContract, AuthTokenContract>($"GET:{UriAuthorization}", null, header, AuthorizeExtraTimeout));
            }
            catch (ArgumentNullException)
            {
                // Logs the device claims token's text, which may be empty, then rethrows with
                // throw; so the original stack trace is kept. The catch covers both header
                // creation and the request.
                Log.Error("System.Text.Json claims there is a null key. " + deviceClaimsToken?.ToString());
                throw;
            }
        }

        /// <summary>
        /// Sent without an Authorization header; the provider-built login contract is the whole
        /// request.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            Log.Trace("[InitializeOnBoardingOtpSeed]");

            var contract = provider.CreateAuthenticationContract(deviceInfo);
            return Request<OtpInitializationResponseContract, LoginContract>($"POST:{UriInitializeOnBoardingOtpSeed}", contract)
                .ToSeed();
        }

        /// <summary>
        /// Same login contract as the onboarding seed call, plus the OTP and the RADIUS state. The
        /// reply still goes through device-script filtering.
        /// </summary>
        public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout)
        {
            Log.Trace("[OnBoardWithOtp]");

            var contract = provider.CreateAuthenticationContract(deviceInfo);
            contract.Otp = new OnBoardingOtp { Otp = otp, State = onBoardingRadiusState };

            AuthorizationHeader header = null;
            if (claimsToken != null)
            {
                header = CreateAuthorizationHeader(claimsToken);
            }
            // A null header here means the onboarding request is sent unauthenticated, as when no
            // claims token is held yet.
            return RequestAuthenticationResponse(contract, header, UriOnBoardingOtpAuthentication, extraTimeout);
        }

        /// <summary>
        /// Returns only the new claims token; the rest of the AuthenticationData, including the
        /// filtered scripts, is discarded. info.Timeout becomes the extra timeout.
        /// </summary>
        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            Log.Debug($"'{info}'");

            var header = CreateAuthorizationHeader(claimsToken);
            OtpContract contract;

            // A non-empty State selects the RADIUS contract. For example, State "s1" yields
            // RadiusOtpContract carrying that state, while null or "" yields the plain
            // OtpContract.
            if (!string.IsNullOrEmpty(info.State))
            {
                contract = new RadiusOtpContract
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId,
                    State = info.State
                };
            }
            else
            {
                contract = new OtpContract
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId,
                };
            }

            var response = RequestAuthenticationResponse(contract, header, UriOtpAuthentication, info.Timeout);
            return response.ClaimsToken;
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            Log.Debug($"'{info}'");

            var header = CreateAuthorizationHeader(claimsToken);
            var contract = new EnterPasswordContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                SamlResponse = info.SamlToken,
                IdToken = info.IdToken,
                SignedData = info.SignedData,
                Password = info.Password,
                ProviderId = info.RemedyProperties.ProviderId != Guid.Empty ? info.RemedyProperties.ProviderId.ToString() : null
            };
            // As with OTP, only the claims token is returned from the authentication reply.
            var response = RequestAuthenticationResponse(contract, header, UriEnterPassword);
            return response.ClaimsToken;
        }

        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            var header = CreateAuthorizationHeader(claimsToken);
            var contract = new PublicKeyContract
            {
                PublicKey = publicKey
            };

            var certificate = Request<CertificateContract, PublicKeyContract>($"POST:{UriSignCertificate}", contract, header);
            // The null-conditional means a null reply contract yields null rather than throwing.
            return certificate?.Certificate;
        }

        public string GetCaCertificate()
        {
            Log.Debug("Retrieve CaCertificate");

            // Fetched without any header, unlike the next CA certificate, which requires a claims
            // token.
            var certificate = Request<CertificateContract, object>($"GET:{UriCaCertificate}", null);
            return certificate?.Certificate;
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            Log.Debug("Retrieve next CaCertificate");

            var header = CreateAuthorizationHeader(claimsToken);
            var certificate = Request<CertificateContract, object>($"GET:{UriNextCaCertificate}", null, header);
            return certificate?.Certificate;
        }

        public ProviderNameObject GetProviderByName(string name)
        {
            try
            {
                // EscapeDataString keeps characters such as '/' or spaces inside one path segment;
                // only 404 maps to null, and other errors propagate.
                return Request<ProviderNameObject, object>($"GET:{UriProviderNames + Uri.EscapeDataString(name)}", null);
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        public ProviderNameObject GetProviderById(Guid id)
        {
            try
            {
                // Unlike the by-name lookup, an IOException also yields null here. Escaping the
                // GUID is harmless since its text form needs none.
                return Request<ProviderNameObject, object>($"GET:{UriProviderNamesId + Uri.EscapeDataString(id.ToString())}", null);
            }
            catch (Exception e) when (e is HttpNotFoundException || e is IOException)
            {
                return null;
            }
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            Log.Debug("Downloading scripts");

            AuthorizationHeader header = CreateAuthorizationHeader(claimsToken);
            // The query repeats the name parameter. For example, ["a b", "c"] gives
            // "?name=a+b&name=c", since WebUtility.UrlEncode turns spaces into '+'. An empty
            // sequence still sends "?name=" and one empty value.
            return Request<DeviceScriptFilesContract, object>($"GET:{UriDeviceScriptsDownload}?name=" + string.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode)), null, header).Data;
        }

        public async Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string controllerHostname)
        {
            Log.Debug("Uploading logs");

            AuthorizationHeader header = CreateAuthorizationHeader(claimsToken);
            var location = string.Format(UriUploadLogs, id, controllerHostname);
            // Calls the fetcher directly rather than Request, so a 406 here is not turned into the
            // version-incompatible exception. ConfigureAwait(false) avoids resuming on a captured
            // context.
            await _fetcher.UploadAsync(location, filePath, header).ConfigureAwait(false);
        }

        public void Logout(ClaimsToken claimsToken)
        {
            AuthorizationHeader header = CreateAuthorizationHeader(claimsToken);
            // The reply is ignored; a failure surfaces only as an exception from the fetcher or
            // Request.
            Request<object, object>($"POST:{UriLogout}", null, header);
        }
    }
}
