/*
 * Signs HTTP requests with AWS Signature Version 4 and holds the fields of a Cognito token reply.
 * Authorization builds a canonical request from the method, path, query, headers and payload hash.
 * It hashes that request into a string to sign under a date/region/service scope. It then signs
 * the string with a key derived from the secret through a chain of HMACs. Hex, Sha256Hex and Hmac
 * are the helpers it uses for these steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Torvono.Account
{
    /// <summary>
    /// AWS Signature Version 4 request signing, written out without the SDK.
    /// </summary>
    public static class AwsSigV4
    {
        /// <summary>Lower-case hex, the form SigV4 uses everywhere.</summary>
        public static string Hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            // x2 writes two lower-case digits per byte, so a 32-byte SHA-256 digest becomes 64
            // characters.
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public static string Sha256Hex(byte[] data)
        {
            using var sha = SHA256.Create();
            // A null payload is hashed as the empty byte array instead of throwing.
            return Hex(sha.ComputeHash(data ?? Array.Empty<byte>()));
        }

        /// <summary>
        /// HMAC-SHA256 of the UTF-8 bytes of data under key; in the derivation below, each output
        /// becomes the key of the next step.
        /// </summary>
        static byte[] Hmac(byte[] key, string data)
        {
            using var h = new HMACSHA256(key);
            return h.ComputeHash(Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// Percent-encodes each segment of an object key for the canonical URI,
        /// keeping the slashes between them.
        /// </summary>
        public static string EncodePath(string path) =>
            string.Join("/", path.Split('/').Select(Uri.EscapeDataString));

        /// <summary>
        /// The value of the Authorization header for this request. Every header
        /// passed in is signed.
        /// </summary>
        public static string Authorization(
            string method, string encodedPath, string query,
            IDictionary<string, string> headers, string payloadHash,
            string accessKey, string secretKey, string region, string service,
            DateTime utcNow)
        {
            string amzDate = utcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            string datestamp = utcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

            // Names are lower-cased and trimmed, values trimmed, and the list sorted by ordinal
            // name; both the header block and the signed-header list come from this one list, so
            // they always agree.
            var canon = headers
                .Select(kv => (name: kv.Key.ToLowerInvariant().Trim(), value: kv.Value.Trim()))
                .OrderBy(h => h.name, StringComparer.Ordinal)
                .ToList();
            string canonicalHeaders = string.Concat(canon.Select(h => h.name + ":" + h.value + "\n"));
            string signedHeaders = string.Join(";", canon.Select(h => h.name));

            // The blank line after the headers comes from the last header's own newline plus this
            // separator.
            string request = method + "\n" + encodedPath + "\n" + query + "\n"
                           + canonicalHeaders + "\n" + signedHeaders + "\n" + payloadHash;

            string scope = datestamp + "/" + region + "/" + service + "/aws4_request";
            string toSign = "AWS4-HMAC-SHA256\n" + amzDate + "\n" + scope + "\n"
                          + Sha256Hex(Encoding.UTF8.GetBytes(request));

            // Innermost first: the date, region, service and the fixed terminator are each HMACed
            // in turn, and the resulting key signs the string to sign.
            byte[] signature = Hmac(Hmac(Hmac(Hmac(Hmac(
                Encoding.UTF8.GetBytes("AWS4" + secretKey), datestamp), region),
                service), "aws4_request"), toSign);

            // The scope here is the same one hashed into toSign, which the signature covers.
            return "AWS4-HMAC-SHA256 Credential=" + accessKey + "/" + scope
                 + ", SignedHeaders=" + signedHeaders + ", Signature=" + Hex(signature);
        }
    }

    /// <summary>
    /// What Cognito's token endpoint returns.
    /// </summary>
    [Serializable]
    public class TokenResponse
    {
        public string id_token;
        public string access_token;
        public string refresh_token;
        public string error;
        public int expires_in;
    }
}
