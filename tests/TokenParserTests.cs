/*
 * Checks that TokenParser.ParseJwt returns the payload of an RS256 JWT only when the PEM public
 * key verifies its signature. It also checks that a swapped payload or malformed token text
 * throws; SignJwt builds the test tokens.
 */
using System;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Xunit;

namespace Tests
{
    public class TokenParserTests
    {
        /// <summary>An RS256 JWT of the payload, signed with the key.</summary>
        public static string SignJwt(RSA key, object payload)
        {
            var signed = $"{Encode(new { alg = "RS256", typ = "JWT" })}.{Encode(payload)}";
            // RS256 means a PKCS#1 v1.5 signature over SHA-256 of the ASCII text "header.payload".
            var signature = key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return $"{signed}.{Base64Url.EncodeToString(signature)}";
        }

        private static string Encode(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));

        [Fact]
        public void ParseJwtAcceptsOnlyWhatTheKeySigned()
        {
            using var key = RSA.Create(2048);
            // The parser gets only the SubjectPublicKeyInfo PEM, never the private key.
            var pem = key.ExportSubjectPublicKeyInfoPem();
            var jwt = SignJwt(key, new VerifiedDnsNamesContract { Expiration = DateTime.UtcNow.AddDays(1), Names = { "controller" } });

            Assert.Equal(new[] { "controller" }, TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, pem).Names);

            var parts = jwt.Split('.');
            // The original header and signature are kept, so the signature no longer matches the
            // new payload.
            var changed = $"{parts[0]}.{Encode(new VerifiedDnsNamesContract { Names = { "attacker" } })}.{parts[2]}";
            Assert.Throws<CryptographicException>(() => TokenParser.ParseJwt<VerifiedDnsNamesContract>(changed, pem));
            // The text has no dots, so it does not split into the three JWT parts.
            Assert.Throws<FormatException>(() => TokenParser.ParseJwt<VerifiedDnsNamesContract>("not-a-jwt", pem));
            // The '!' is outside the base64url alphabet, so the middle part cannot be decoded.
            Assert.Throws<FormatException>(() => TokenParser.ParseJwt<VerifiedDnsNamesContract>("a.b!.c", pem));
        }
    }
}
