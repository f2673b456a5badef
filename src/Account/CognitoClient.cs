/*
 * Builds Cognito JSON request bodies by hand, sends them and turns the replies into CloudReply
 * values. Each *Body method joins fixed keys with values quoted by Q, which escapes them through
 * Esc. Call posts a body to an endpoint with the X-Amz-Target header naming the operation, then
 * passes the response through Read. Read treats any successful request as Ok and keeps the raw
 * JSON, separates network failures, and otherwise extracts Cognito's error type so Friendly can
 * choose the sentence shown to the player.
 */
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Torvono.Account
{
    // Talks to Cognito directly over HTTPS.
    //
    // Cognito's JSON API is plain POST endpoints and no request signing, so there's no
    // AWS SDK to fight inside a WebGL build. The request bodies are assembled by hand,
    // which keeps every one of them visible and testable; only responses go through
    // JsonUtility.
    public static class CognitoClient
    {
        // --- the JSON we send ------------------------------------------------------

        public static string Esc(string s)
        {
            // Escapes a string for use inside JSON quotes; null becomes an empty string.
            var o = new StringBuilder();
            foreach (char c in s ?? "")
            {
                if (c == '"') o.Append("\\\"");
                else if (c == '\\') o.Append("\\\\");
                else if (c == '\n') o.Append("\\n");
                else if (c == '\r') o.Append("\\r");
                else if (c == '\t') o.Append("\\t");
                else if (c < 32) o.Append("\\u").Append(((int)c).ToString("x4"));
                else o.Append(c);
            }
            return o.ToString();
        }

        /// <summary>
        /// Quotes an escaped value, so every field is a valid JSON string whatever the player
        /// typed.
        /// </summary>
        static string Q(string s) { return "\"" + Esc(s) + "\""; }

        /// <summary>
        /// The email serves both as Username and as the email attribute.
        /// </summary>
        public static string SignUpBody(string email, string password)
        {
            return "{\"ClientId\":" + Q(CloudConfig.ClientId)
                 + ",\"Username\":" + Q(email)
                 + ",\"Password\":" + Q(password)
                 + ",\"UserAttributes\":[{\"Name\":\"email\",\"Value\":" + Q(email) + "}]}";
        }

        /// <summary>
        /// Confirms sign-up with the code Cognito emailed.
        /// </summary>
        public static string ConfirmBody(string email, string code)
        {
            return "{\"ClientId\":" + Q(CloudConfig.ClientId) + ",\"Username\":" + Q(email)
                 + ",\"ConfirmationCode\":" + Q(code) + "}";
        }

        /// <summary>
        /// Same shape as ForgotBody; only the X-Amz-Target passed to Call tells them apart.
        /// </summary>
        public static string ResendBody(string email)
        {
            return "{\"ClientId\":" + Q(CloudConfig.ClientId) + ",\"Username\":" + Q(email) + "}";
        }

        /// <summary>
        /// USER_PASSWORD_AUTH sends the password itself to Cognito, which answers with the token
        /// set.
        /// </summary>
        public static string LoginBody(string email, string password)
        {
            return "{\"AuthFlow\":\"USER_PASSWORD_AUTH\",\"ClientId\":" + Q(CloudConfig.ClientId)
                 + ",\"AuthParameters\":{\"USERNAME\":" + Q(email) + ",\"PASSWORD\":" + Q(password) + "}}";
        }

        /// <summary>
        /// REFRESH_TOKEN_AUTH exchanges a stored refresh token for new tokens without the password.
        /// </summary>
        public static string RefreshBody(string refreshToken)
        {
            return "{\"AuthFlow\":\"REFRESH_TOKEN_AUTH\",\"ClientId\":" + Q(CloudConfig.ClientId)
                 + ",\"AuthParameters\":{\"REFRESH_TOKEN\":" + Q(refreshToken) + "}}";
        }

        public static string ForgotBody(string email)
        {
            return "{\"ClientId\":" + Q(CloudConfig.ClientId) + ",\"Username\":" + Q(email) + "}";
        }

        public static string ConfirmForgotBody(string email, string code, string newPassword)
        {
            return "{\"ClientId\":" + Q(CloudConfig.ClientId) + ",\"Username\":" + Q(email)
                 + ",\"ConfirmationCode\":" + Q(code) + ",\"Password\":" + Q(newPassword) + "}";
        }

        /// <summary>
        /// The Logins map is keyed by the user pool's provider name, with the id token as its
        /// value.
        /// </summary>
        public static string GetIdBody(string idToken)
        {
            return "{\"IdentityPoolId\":" + Q(CloudConfig.IdentityPoolId)
                 + ",\"Logins\":{" + Q(CloudConfig.LoginProvider) + ":" + Q(idToken) + "}}";
        }

        /// <summary>
        /// Uses the identity id from GetId together with the same Logins map to obtain temporary
        /// credentials.
        /// </summary>
        public static string CredentialsBody(string identityId, string idToken)
        {
            return "{\"IdentityId\":" + Q(identityId)
                 + ",\"Logins\":{" + Q(CloudConfig.LoginProvider) + ":" + Q(idToken) + "}}";
        }

        // --- the HTTP round trip ---------------------------------------------------

        public static IEnumerator Call(string endpoint, string target, string body, System.Action<CloudReply> done)
        {
            // The request is disposed when done returns; done receives only the CloudReply built
            // from it.
            using (var request = new UnityWebRequest(endpoint, "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                request.downloadHandler = new DownloadHandlerBuffer();
                // Cognito's JSON API expects this content type and reads the operation name from
                // X-Amz-Target.
                request.SetRequestHeader("Content-Type", "application/x-amz-json-1.1");
                request.SetRequestHeader("X-Amz-Target", target);
                request.timeout = 20;   // a dead or filtered network must not hang the title screen
                yield return request.SendWebRequest();
                // done is called once, when the request finishes, whether it succeeded or failed.
                done(Read(request));
            }
        }

        // Separated out so the tests can feed it a canned response.
        public static CloudReply Read(UnityWebRequest request)
        {
            // A missing download handler is read as an empty body.
            string text = request.downloadHandler != null ? request.downloadHandler.text : "";
            bool httpError = request.result != UnityWebRequest.Result.Success;
            // On success the body is passed on unparsed; callers parse it into the response type
            // they expect.
            if (!httpError) return new CloudReply { Ok = true, Json = text };

            // No connection means no body to read, so it gets its own type and sentence.
            if (request.result == UnityWebRequest.Result.ConnectionError)
                return new CloudReply { ErrorType = "Network", Error = "Can't reach the server. Check your internet." };
            // Cognito returns 400 with a typed error body, and the default code path
            // treats every non-2xx as a failed request -- so read the body here.
            AwsError parsed = null;
            // A non-JSON body leaves parsed null, giving an empty type and Friendly's generic
            // sentence.
            try { parsed = JsonUtility.FromJson<AwsError>(text); } catch { }
            string type = parsed != null ? parsed.__type : null;
            // __type can arrive namespaced: "com.amazon...#CodeMismatchException"
            if (type == null) type = "";
            // A type with no '#' is left as it is.
            int hash = type.LastIndexOf('#');
            if (hash >= 0) type = type.Substring(hash + 1);
            return new CloudReply
            {
                ErrorType = type,
                Error = Friendly(type, parsed != null ? (parsed.message ?? parsed.Message) : null)
            };
        }

        // Turns Cognito's error codes into sentences a player can act on.
        public static string Friendly(string type, string message)
        {
            // Matches on the short error type alone; unlisted types fall through to default.
            switch (type)
            {
                case "UsernameExistsException":
                    return "An account with this email already exists. Log in instead.";
                case "NotAuthorizedException":
                    return "Wrong email or password.";
                case "UserNotFoundException":
                    // Same sentence as a wrong password -- never reveal whether an email has an account.
                    return "Wrong email or password.";
                case "UserNotConfirmedException":
                    return "Your email isn't confirmed yet. Enter the code we sent you.";
                case "CodeMismatchException":
                    return "That code isn't right. Check the email and try again.";
                case "ExpiredCodeException":
                    return "That code has expired. Ask for a new one.";
                case "InvalidPasswordException":
                    return "The password needs at least 8 characters, with letters and numbers.";
                case "InvalidParameterException":
                    return "Please check the email address and password.";
                case "LimitExceededException":
                case "TooManyRequestsException":
                case "TooManyFailedAttemptsException":
                    return "Too many tries. Wait a few minutes and try again.";
                default:
                    // Unknown types show Cognito's own message when it sent one, otherwise a
                    // generic sentence.
                    return string.IsNullOrEmpty(message) ? "Something went wrong. Please try again." : message;
            }
        }
    }
}
