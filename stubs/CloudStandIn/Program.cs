// Stand-in for the cloud sign-in service (user pool, identity pool, hosted login): no real accounts, no mail sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace CloudStandIn
{
    /// <summary>One answer: status, content type, body, and where to send the browser next.</summary>
    public record Reply(int Status, string ContentType, byte[] Body, string Location = null);

    /// <summary>
    /// Answers on http://127.0.0.1:PORT/ what the game's account code sends: POST / with an
    /// X-Amz-Target (user pool and identity pool actions), GET /oauth2/authorize, POST /oauth2/token,
    /// and GET/PUT /saves/... (handed to SaveStore). Everything is kept in memory; each code that
    /// would have been mailed is printed instead.
    /// </summary>
    public static class Program
    {
        class User
        {
            public string Password;
            public bool Confirmed;
            public string Code, ResetCode;
            public DateTime CodeExpires, ResetExpires;
        }

        const int Life = 3600;   // seconds an id token and a set of keys last, as in the real service
        static readonly Dictionary<string, User> Users = new(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> Subs = new(StringComparer.OrdinalIgnoreCase);        // email -> sub
        static readonly Dictionary<string, string> RefreshTokens = new();                               // token -> email
        static readonly Dictionary<string, (string Email, DateTime Expires)> IdTokens = new();
        static readonly Dictionary<string, string> Identities = new();                                  // sub -> identity id
        static readonly Dictionary<string, (string Email, string ClientId, string Redirect, string Challenge, DateTime Expires)> AuthCodes = new();

        public static void Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: CloudStandIn PORT");
                return;
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("cloud stand-in listening on http://127.0.0.1:" + port);
            for (;;)
            {
                var ctx = listener.GetContext();
                Reply reply;
                try { reply = Route(ctx.Request); }
                catch (JsonException e) { reply = Error("SerializationException", e.Message); }
                catch (Exception e) { reply = Json(500, new { __type = "InternalErrorException", message = e.Message }); }
                try
                {
                    ctx.Response.StatusCode = reply.Status;
                    ctx.Response.ContentType = reply.ContentType;
                    if (reply.Location != null) ctx.Response.RedirectLocation = reply.Location;
                    ctx.Response.ContentLength64 = reply.Body.Length;
                    ctx.Response.OutputStream.Write(reply.Body);
                    ctx.Response.Close();
                }
                catch (Exception e) { Console.WriteLine("  (answer not sent: " + e.Message + ")"); }
            }
        }

        static Reply Route(HttpListenerRequest req)
        {
            string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
            string target = req.Headers["X-Amz-Target"];
            Console.WriteLine(req.HttpMethod + " " + path + (target != null ? " " + target : ""));
            if (req.HttpMethod == "POST" && path == "/" && target != null)
                return Cognito(target.Substring(target.LastIndexOf('.') + 1), JsonNode.Parse(Body(req)));
            if (req.HttpMethod == "GET" && path == "/oauth2/authorize") return Authorize(req.QueryString);
            if (req.HttpMethod == "POST" && path == "/oauth2/token") return Token(HttpUtility.ParseQueryString(Body(req)));
            if (path.StartsWith("/saves/")) return SaveStore.Handle(req, path.Substring(1));
            return Text(404, "text/plain", "not found");
        }

        static string Body(HttpListenerRequest req)
        {
            using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        // --- user pool and identity pool ------------------------------------------

        static Reply Cognito(string action, JsonNode b)
        {
            // The request's ClientId is never read in any of these actions, whereas the real user
            // pool checks it and rejects an app client it does not know.
            string name = (string)b?["Username"] ?? "";
            Users.TryGetValue(name, out var u);
            Reply bad;
            switch (action)
            {
                case "SignUp":
                    if (u != null) return Error("UsernameExistsException", "User already exists");
                    if (!name.Contains('@')) return Error("InvalidParameterException", "Invalid email address format.");
                    if ((bad = CheckPassword((string)b["Password"])) != null) return bad;
                    Users[name] = u = new User { Password = (string)b["Password"] };
                    SendCode(name, u);
                    return Json(200, new { UserConfirmed = false, UserSub = Sub(name), CodeDeliveryDetails = Delivery(name) });

                case "ConfirmSignUp":
                    if (u == null) return Error("UserNotFoundException", "Username/client id combination not found.");
                    if (u.Confirmed) return Error("NotAuthorizedException", "User cannot be confirmed. Current status is CONFIRMED");
                    if ((bad = CheckCode(u.Code, u.CodeExpires, (string)b["ConfirmationCode"])) != null) return bad;
                    u.Confirmed = true;
                    u.Code = null;
                    return Json(200, new { });

                case "ResendConfirmationCode":
                    if (u == null) return Error("UserNotFoundException", "Username/client id combination not found.");
                    if (u.Confirmed) return Error("InvalidParameterException", "User is already confirmed.");
                    SendCode(name, u);
                    return Json(200, new { CodeDeliveryDetails = Delivery(name) });

                case "ForgotPassword":
                    // An unknown address gets the same answer as a known one, so nobody learns who has an account.
                    if (u != null && !u.Confirmed)
                        return Error("InvalidParameterException", "Cannot reset password for the user as there is no registered/verified email or phone_number");
                    if (u != null)
                    {
                        u.ResetCode = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
                        u.ResetExpires = DateTime.UtcNow.AddHours(1);
                        Console.WriteLine("code for " + name + ": " + u.ResetCode + " (password reset)");
                    }
                    else Console.WriteLine("no account for " + name + ": no code sent");
                    return Json(200, new { CodeDeliveryDetails = Delivery(name) });

                case "ConfirmForgotPassword":
                    if ((bad = CheckCode(u?.ResetCode, u?.ResetExpires ?? default, (string)b["ConfirmationCode"])) != null) return bad;
                    if ((bad = CheckPassword((string)b["Password"])) != null) return bad;
                    u.Password = (string)b["Password"];
                    u.ResetCode = null;
                    return Json(200, new { });

                case "InitiateAuth":
                    var p = b?["AuthParameters"];
                    switch ((string)b?["AuthFlow"])
                    {
                        case "USER_PASSWORD_AUTH":
                            name = (string)p?["USERNAME"] ?? "";
                            if (!Users.TryGetValue(name, out u)) return Error("UserNotFoundException", "User does not exist.");
                            if (u.Password != (string)p["PASSWORD"]) return Error("NotAuthorizedException", "Incorrect username or password.");
                            if (!u.Confirmed) return Error("UserNotConfirmedException", "User is not confirmed.");
                            return Signed(Issue(name, true));
                        case "REFRESH_TOKEN_AUTH":
                            if (!RefreshTokens.TryGetValue((string)p?["REFRESH_TOKEN"] ?? "", out name)) return Error("NotAuthorizedException", "Invalid Refresh Token");
                            // A refresh hands back new id and access tokens only; the refresh token stays the same.
                            return Signed(Issue(name, false));
                    }
                    return Error("InvalidParameterException", "Unsupported AuthFlow");

                case "GetId":
                    // GetId with no live id token in Logins is refused here, while the real
                    // identity pool can hand out a guest identity when the pool allows
                    // unauthenticated access.
                    string sub = Login(b, out bad);
                    if (sub == null) return bad;
                    if (!Identities.TryGetValue(sub, out string identity))
                        Identities[sub] = identity = ((string)b["IdentityPoolId"] ?? "local").Split(':')[0] + ":" + Guid.NewGuid();
                    return Json(200, new { IdentityId = identity });

                case "GetCredentialsForIdentity":
                    identity = (string)b?["IdentityId"] ?? "";
                    if (!Identities.ContainsValue(identity)) return Error("ResourceNotFoundException", "Identity '" + identity + "' not found.");
                    sub = Login(b, out bad);
                    if (sub == null) return bad;
                    if (Identities[sub] != identity) return Error("NotAuthorizedException", "Invalid login token. Token does not belong to this identity.");
                    // The access key id and secret key are random and kept nowhere, unlike real
                    // credentials; only the session token is recorded, in SaveStore.Sessions, with
                    // the identity and expiry.
                    string session = Random(48);
                    var expires = DateTime.UtcNow.AddSeconds(Life);
                    SaveStore.Sessions[session] = (identity, expires);
                    return Json(200, new
                    {
                        Credentials = new { AccessKeyId = "ASIA" + Random(12).ToUpperInvariant(), SecretKey = Random(30), SessionToken = session, Expiration = new DateTimeOffset(expires).ToUnixTimeSeconds() },
                        IdentityId = identity
                    });
            }
            return Error("UnknownOperationException", "Unknown action " + action);
        }

        /// <summary>
        /// Only length, one letter and one digit are checked; the real service applies the pool's
        /// configured password policy, which by default also asks for upper and lower case and a
        /// symbol.
        /// </summary>
        static Reply CheckPassword(string password)
        {
            return password != null && password.Length >= 8 && password.Any(char.IsLetter) && password.Any(char.IsDigit) ? null
                : Error("InvalidPasswordException", "Password did not conform with policy: at least 8 characters, with letters and numbers");
        }

        static Reply CheckCode(string expected, DateTime until, string given)
        {
            if (expected == null || expected != given?.Trim()) return Error("CodeMismatchException", "Invalid verification code provided, please try again.");
            return DateTime.UtcNow > until ? Error("ExpiredCodeException", "Invalid code provided, please request a code again.") : null;
        }

        static void SendCode(string name, User u)
        {
            u.Code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
            u.CodeExpires = DateTime.UtcNow.AddHours(24);
            Console.WriteLine("code for " + name + ": " + u.Code);
        }

        static object Delivery(string email)
        {
            int at = email.IndexOf('@');
            return new { Destination = (at > 0 ? email[0] + "***" + email.Substring(at) : "***"), DeliveryMedium = "EMAIL", AttributeName = "email" };
        }

        /// <summary>The sub behind the id token in Logins, or null with the error to send.</summary>
        static string Login(JsonNode b, out Reply bad)
        {
            string token = (b?["Logins"] as JsonObject)?.Select(kv => (string)kv.Value).FirstOrDefault() ?? "";
            bad = null;
            if (IdTokens.TryGetValue(token, out var t) && DateTime.UtcNow < t.Expires) return Sub(t.Email);
            bad = Error("NotAuthorizedException", "Invalid login token. Not a valid OpenId Connect identity token.");
            return null;
        }

        // --- tokens --------------------------------------------------------------------

        static string Sub(string email)
        {
            if (!Subs.TryGetValue(email, out string sub)) Subs[email] = sub = Guid.NewGuid().ToString();
            return sub;
        }

        static Reply Signed((string Id, string Access, string Refresh) t) => Json(200, new
        {
            AuthenticationResult = new { AccessToken = t.Access, ExpiresIn = Life, IdToken = t.Id, RefreshToken = t.Refresh, TokenType = "Bearer" },
            ChallengeParameters = new { }
        });

        static (string Id, string Access, string Refresh) Issue(string email, bool withRefresh)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string sub = Sub(email);
            // Unsigned JWT-shaped tokens: header.payload. with no signature; the game only reads the payload.
            string id = Jwt(new Dictionary<string, object> { ["sub"] = sub, ["email"] = email, ["email_verified"] = true,
                ["cognito:username"] = email, ["token_use"] = "id", ["iat"] = now, ["exp"] = now + Life, ["jti"] = Random(8) });
            string access = Jwt(new Dictionary<string, object> { ["sub"] = sub, ["username"] = email, ["token_use"] = "access",
                ["iat"] = now, ["exp"] = now + Life, ["jti"] = Random(8) });
            string refresh = withRefresh ? Random(48) : null;
            IdTokens[id] = (email, DateTime.UtcNow.AddSeconds(Life));
            // Refresh tokens stay in memory with no expiry and are never revoked here, while the
            // real service lets them lapse after the app client's configured validity.
            if (withRefresh) RefreshTokens[refresh] = email;
            return (id, access, refresh);
        }

        static string Jwt(object claims)
        {
            return Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"typ\":\"JWT\"}")) + "." + Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims)) + ".";
        }

        static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static string Random(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes)).Replace("-", "").Replace("_", "");

        // --- hosted login ------------------------------------------------------------------

        /// <summary>
        /// Stands in for the provider's login page: signs in "&lt;provider&gt;-player@example.com" at once
        /// and sends the browser back to the game's redirect_uri with a code and the state.
        /// </summary>
        static Reply Authorize(System.Collections.Specialized.NameValueCollection q)
        {
            string redirect = q["redirect_uri"];
            if (q["response_type"] != "code" || string.IsNullOrEmpty(redirect) || string.IsNullOrEmpty(q["client_id"]))
                return Text(400, "text/plain", "response_type=code, client_id and redirect_uri are needed");
            string email = (q["identity_provider"] ?? "hosted").ToLowerInvariant() + "-player@example.com";
            string code = Random(24);
            AuthCodes[code] = (email, q["client_id"], redirect, q["code_challenge"], DateTime.UtcNow.AddMinutes(5));
            Console.WriteLine("signed in " + email + " through " + (q["identity_provider"] ?? "the hosted page"));
            string back = redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code
                        + (q["state"] != null ? "&state=" + Uri.EscapeDataString(q["state"]) : "");
            return Text(302, "text/plain", "", back);
        }

        static Reply Token(System.Collections.Specialized.NameValueCollection f)
        {
            // Only the authorization code grant is served; the real token endpoint also takes
            // refresh_token and client_credentials grants, which get unsupported_grant_type from
            // this stub.
            if (f["grant_type"] != "authorization_code") return Json(400, new { error = "unsupported_grant_type" });
            string code = f["code"] ?? "";
            // A code works once, for the same client and redirect, before it expires, and with the verifier behind its challenge.
            if (!AuthCodes.Remove(code, out var c) || c.ClientId != f["client_id"] || c.Redirect != f["redirect_uri"] || DateTime.UtcNow > c.Expires
                || (c.Challenge != null && c.Challenge != Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"] ?? "")))))
                return Json(400, new { error = "invalid_grant" });
            var t = Issue(c.Email, true);
            return Json(200, new { id_token = t.Id, access_token = t.Access, refresh_token = t.Refresh, expires_in = Life, token_type = "Bearer" });
        }

        // --- answers -------------------------------------------------------------------------

        /// <summary>The service's error envelope: always 400, the code in __type.</summary>
        static Reply Error(string type, string message) => Json(400, new { __type = type, message });

        static Reply Json(int status, object body) =>
            new Reply(status, "application/x-amz-json-1.1", JsonSerializer.SerializeToUtf8Bytes(body, SkipNulls));

        static readonly JsonSerializerOptions SkipNulls = new()
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,   // plain quotes in messages
        };

        public static Reply Text(int status, string contentType, string body, string location = null) =>
            new Reply(status, contentType, Encoding.UTF8.GetBytes(body), location);
    }
}
