// Replacement for the cloud save storage: each player's save kept in memory under the key the game asks for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace CloudStandIn
{
    /// <summary>
    /// GET and PUT of saves/&lt;identity&gt;/..., each allowed only with the session token that
    /// GetCredentialsForIdentity handed to that identity. Signatures are not checked.
    /// </summary>
    public static class SaveStore
    {
        public static readonly Dictionary<string, (string Identity, DateTime Expires)> Sessions = new();
        static readonly Dictionary<string, byte[]> Saves = new();

        public static Reply Handle(HttpListenerRequest req, string key)
        {
            string[] parts = key.Split('/');
            string token = req.Headers["x-amz-security-token"] ?? "";
            if (parts.Length < 3 || !Sessions.TryGetValue(token, out var s) || s.Identity != parts[1] || DateTime.UtcNow > s.Expires)
                return Xml(403, "AccessDenied", "Access Denied");
            if (req.HttpMethod == "PUT")
            {
                using var body = new MemoryStream();
                req.InputStream.CopyTo(body);
                Saves[key] = body.ToArray();
                Console.WriteLine("save stored for " + parts[1] + ": " + Saves[key].Length + " bytes");
                return Program.Text(200, "text/plain", "");
            }
            if (req.HttpMethod == "GET")
                return Saves.TryGetValue(key, out var save) ? new Reply(200, "application/json", save)
                    : Xml(404, "NoSuchKey", "The specified key does not exist.");
            return Xml(405, "MethodNotAllowed", "The specified method is not allowed against this resource.");
        }

        static Reply Xml(int status, string code, string message) => Program.Text(status, "application/xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Error><Code>" + code + "</Code><Message>" + message + "</Message></Error>");
    }
}
