using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    public static class TokenParser
    {
        /// <summary>
        /// Checks the RS256 signature over "header.payload" with the PEM public key before the payload
        /// is read. A JWT that is not three Base64url parts throws FormatException; a signature that
        /// the key did not make throws CryptographicException.
        /// </summary>
        public static T ParseJwt<T>(string jwt, string publicKeyPem)
        {
            var parts = Decode(jwt);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            var signed = Encoding.ASCII.GetBytes(jwt.Substring(0, jwt.LastIndexOf('.')));
            if (!rsa.VerifyData(signed, parts[2], HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                throw new CryptographicException("The JWT signature was not made by the given key.");
            }

            return JsonSerializer.Deserialize<T>(parts[1]);
        }

        public static ClaimsToken ParseClaimsToken(string token)
        {
            return new ClaimsToken { Token = token, Claims = JsonSerializer.Deserialize<Dictionary<string, object>>(Decode(token)[1]) };
        }

        /// <summary>The device claims go out as an unsigned JWT (alg none): the controller does not trust them.</summary>
        public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken)
        {
            return $"{Encode(new { alg = "none", typ = "JWT" })}.{Encode(deviceClaimsToken.Claims)}.";
        }

        public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract response)
        {
            var token = ParseClaimsToken(response.AuthorizationToken);
            return new AuthorizationData { Token = token.Token, Claims = token.Claims };
        }

        private static byte[][] Decode(string jwt)
        {
            var parts = jwt.Split('.');
            if (parts.Length != 3)
            {
                throw new FormatException("A JWT has three dot-separated parts.");
            }

            return Array.ConvertAll(parts, part => Base64Url.DecodeFromChars(part));
        }

        private static string Encode(object value)
        {
            return Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));
        }
    }
}
