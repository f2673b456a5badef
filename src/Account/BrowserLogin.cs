/*
 * Signs a player in through Cognito's hosted login with an external identity provider, catching
 * the browser's redirect on a local HTTP listener. Run binds the first free port in Ports, starts
 * a background thread that serves Answer on each listener, opens AuthorizeUrl in the browser, then
 * waits frame by frame until the callback line arrives, the timeout passes or the caller cancels.
 * The thread and the coroutine share the callback line through a captured variable and a reset
 * event that stops the thread. Run then checks the line with ParseCallback and trades the code and
 * the PKCE verifier for tokens, reporting the tokens or a player-facing sentence through done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

namespace Torvono.Account
{
    // Google and Facebook sign-in.
    //
    // Cognito's hosted web UI handles both. We don't run a website, so we run a tiny one
    // inside the game: open the real sign-in page in the browser, wait for it to come back
    // on http://localhost, then trade the code Cognito hands back for the same three tokens
    // an ordinary password login gives us.
    //
    // One extra step over the password login: a PKCE pair. Without it, any program that
    // happens to be listening on that port could collect the code instead of us.
    public static class BrowserLogin
    {
        // Cognito only accepts exact registered loopback URIs -- "any port" is NOT allowed,
        // so the app-client allowlist must carry each of these. First free port wins; the
        // redirect URI we send is recomputed to match.
        public static readonly int[] Ports = { 51735, 51736, 51737 };
        // Patchable by tests so we can see it was called without opening a browser.
        public static Action<string> OpenBrowser = Application.OpenURL;
        /// <summary>
        /// Measured against Time.realtimeSinceStartup in Run, so a paused or slowed game clock
        /// doesn't stretch it.
        /// </summary>
        public const float TimeoutSeconds = 180f;

        /// <summary>
        /// Shared header for both pages Answer sends back to the browser tab.
        /// </summary>
        const string PageTop =
            "<!doctype html><html><head><meta charset=\"utf-8\"><title>Torvono</title></head>" +
            "<body style=\"font-family:sans-serif;background:#0b1418;color:#f2e2b8;text-align:center;padding-top:80px\">" +
            "<h1>Torvono &middot; &#1575;&#1604;&#1583;&#1575;&#1606;&#1577;</h1>";
        const string DonePage = PageTop +
            "<p>You're logged in. You can close this tab and go back to the game.</p></body></html>";
        const string NotDonePage = PageTop +
            "<p>You're not logged in. Close this tab and try again in the game.</p></body></html>";

        /// <summary>
        /// Returns the requested number of random bytes as Base64Url text; 48 bytes give 64
        /// characters and 24 give 32, with no padding because both are multiples of 3.
        /// </summary>
        public static string RandomUrlSafe(int bytes)
        {
            var b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Base64Url(b);
        }

        /// <summary>
        /// Turns standard Base64 into the URL-safe form: for example "a+/b==" becomes "a-_b", so
        /// the value can go in a query string unescaped.
        /// </summary>
        public static string Base64Url(byte[] b)
        {
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Builds the S256 code challenge: SHA-256 of the verifier's ASCII bytes,
        /// Base64Url-encoded; the token request later sends the verifier itself.
        /// </summary>
        public static string Challenge(string verifier)
        {
            using (var sha = SHA256.Create())
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }

        /// <summary>
        /// Every value is percent-escaped; response_type=code with code_challenge_method=S256 asks
        /// for an authorization code that can only be redeemed with the matching verifier.
        /// </summary>
        public static string AuthorizeUrl(string provider, string redirect, string state, string challenge)
        {
            return CloudConfig.DomainUrl + "/oauth2/authorize"
                + "?identity_provider=" + Uri.EscapeDataString(provider)
                + "&response_type=code"
                + "&client_id=" + Uri.EscapeDataString(CloudConfig.ClientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirect)
                + "&scope=" + Uri.EscapeDataString("openid email profile")
                + "&state=" + Uri.EscapeDataString(state)
                + "&code_challenge=" + Uri.EscapeDataString(challenge)
                + "&code_challenge_method=S256";
        }

        // "GET /callback?code=abc&state=xyz HTTP/1.1" -> (code, state, error)
        public static (string code, string state, string error) ParseCallback(string requestLine)
        {
            string code = null, state = null, error = null;
            // With no '?' there is no query at all, so the line counts as an empty answer.
            int q = requestLine.IndexOf('?');
            if (q < 0) return (null, null, "no answer");
            // The query ends at the first space after '?'; for "GET /callback?code=abc&state=xyz
            // HTTP/1.1" it is "code=abc&state=xyz".
            int end = requestLine.IndexOf(' ', q);
            string query = end > q ? requestLine.Substring(q + 1, end - q - 1) : requestLine.Substring(q + 1);
            foreach (var pair in query.Split('&'))
            {
                int eq = pair.IndexOf('=');
                // Pairs with no '=' or an empty key are skipped.
                if (eq <= 0) continue;
                string k = pair.Substring(0, eq);
                // '+' is turned into a space before unescaping, as form-encoded query values use
                // it.
                string v = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                // error_description always overwrites, while a bare error is only kept when
                // nothing was set yet, so the more readable description wins in either order.
                if (k == "code") code = v;
                else if (k == "state") state = v;
                else if (k == "error_description" || (k == "error" && error == null)) error = v;
            }
            return (code, state, error);
        }

        // Reads one HTTP request off a freshly accepted client. Kept accepting until a
        // request that actually looks like ours arrives -- the browser's favicon probe
        // lands on the same port and must not end the sign-in.
        static string Answer(TcpListener listener, string state)
        {
            // Only called after Pending() reports a waiting connection, so the accept doesn't
            // block the polling thread.
            using (TcpClient client = listener.AcceptTcpClient())
            using (NetworkStream stream = client.GetStream())
            {
                // A connection that never sends data gives up after five seconds instead of
                // holding the thread.
                stream.ReadTimeout = 5000;
                byte[] buf = new byte[8192];
                int n = stream.Read(buf, 0, buf.Length);
                // Only the request line is needed; one read of up to 8 KB is taken as enough to
                // contain it.
                string first = Encoding.ASCII.GetString(buf, 0, Math.Max(0, n)).Split('\n')[0].Trim();
                if (!first.StartsWith("GET /callback"))
                {
                    byte[] notFound = Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(notFound, 0, notFound.Length);
                    // Null tells the polling thread to keep waiting for the real callback.
                    return null;
                }
                var (code, gotState, _) = ParseCallback(first);
                // The tab shows success only when a code came back with our state; Run makes the
                // same checks again before using it.
                byte[] body = Encoding.UTF8.GetBytes(code != null && gotState == state ? DonePage : NotDonePage);
                byte[] head = Encoding.ASCII.GetBytes(
                    "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: "
                    + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length); stream.Write(body, 0, body.Length);
                // The line is returned even on a state mismatch or provider error, so Run can
                // report why the sign-in failed.
                return first;
            }
        }

        [Serializable]
        class Claims
        {
            public string email;
        }

        /// <summary>
        /// Reads the email claim from the token's middle segment without checking the signature;
        /// any malformed token or missing claim gives an empty string.
        /// </summary>
        public static string EmailFromIdToken(string idToken)
        {
            try
            {
                string[] parts = idToken.Split('.');
                string json = parts[1].Replace('-', '+').Replace('_', '/');   // Base64Url segment
                // Pads back to a multiple of four for Convert.FromBase64String: a 10-character
                // segment gets (4 - 2) % 4 = 2 '=' signs, a 12-character one gets none.
                json = json.PadRight(json.Length + (4 - json.Length % 4) % 4, '=');
                return JsonUtility.FromJson<Claims>(Encoding.UTF8.GetString(Convert.FromBase64String(json)))?.email ?? "";
            }
            catch { return ""; }
        }

        public static IEnumerator Run(string provider, Func<bool> cancelled, Action<TokenResponse, string> done)
        {
            // An IPv4 listener decides the port; an IPv6 listener on the same port is added when
            // possible, because "localhost" in the redirect may resolve to either.
            var listeners = new List<TcpListener>();
            int port = 0;
            foreach (int p in Ports)
            {
                try
                {
                    // port is set only after Start succeeds, so it stays 0 if every port is busy.
                    var l = new TcpListener(IPAddress.Loopback, p); l.Start(); listeners.Add(l); port = p;
                }
                catch (System.Net.Sockets.SocketException) { continue; }
                try { var l6 = new TcpListener(IPAddress.IPv6Loopback, p); l6.Start(); listeners.Add(l6); }
                catch { }                                   // IPv6 may be off; IPv4 is enough
                // Stops at the first port that bound on IPv4.
                break;
            }
            if (port == 0)
            {
                done(null, "Couldn't open the login (ports busy). Close other programs and try again.");
                yield break;
            }
            // The redirect must match the registered URI exactly, so it is rebuilt with the port
            // actually bound.
            string redirect = "http://localhost:" + port + "/callback";
            string verifier = RandomUrlSafe(48), state = RandomUrlSafe(24);
            string requestLine = null;
            var stop = new System.Threading.ManualResetEventSlim(false);
            // Polls Pending() across all listeners instead of blocking in AcceptTcpClient, so one
            // thread can serve both addresses and still notice stop.
            var thread = new Thread(() =>
            {
                while (!stop.IsSet)
                {
                    bool any = false;
                    foreach (var l in listeners)
                    {
                        // Errors from one connection are swallowed so a broken probe can't end the
                        // loop.
                        try { if (!l.Pending()) continue; any = true;
                              string got = Answer(l, state);
                              if (got != null) { requestLine = got; stop.Set(); return; } }
                        catch { }
                    }
                    // Sleeps only when no listener had a connection, keeping the poll cheap while
                    // idle.
                    if (!any) Thread.Sleep(20);
                }
            }) { IsBackground = true, Name = "Torvono login callback" };
            thread.Start();

            OpenBrowser(AuthorizeUrl(provider, redirect, state, Challenge(verifier)));
            // Waits one frame at a time so the game keeps running during the browser sign-in.
            float until = Time.realtimeSinceStartup + TimeoutSeconds;
            while (requestLine == null && Time.realtimeSinceStartup < until && !cancelled()) yield return null;
            // Stops the thread and frees the ports on every exit path, success included.
            stop.Set();
            thread.Join(500);
            foreach (var l in listeners) l.Stop();
            // A cancelled sign-in reports an empty error, so the caller can tell it apart from a
            // timeout.
            if (requestLine == null) { done(null, cancelled() ? "" : "The login took too long. Try again."); yield break; }

            // The line is parsed again here; a missing code means the player backed out or the
            // provider returned an error.
            var (code, gotState, error) = ParseCallback(requestLine);
            if (code == null) { done(null, string.IsNullOrEmpty(error) ? "The login was cancelled." : error); yield break; }
            // The state must be the one sent with this attempt; a mismatch means the callback
            // belongs to another request.
            if (gotState != state) { done(null, "That login answer wasn't ours. Try again."); yield break; }

            // Form-encoded token request; code_verifier proves this is the same client that sent
            // the challenge.
            string body = "grant_type=authorization_code&client_id=" + Uri.EscapeDataString(CloudConfig.ClientId)
                + "&code=" + Uri.EscapeDataString(code)
                + "&redirect_uri=" + Uri.EscapeDataString(redirect)
                + "&code_verifier=" + Uri.EscapeDataString(verifier);
            using (var req = new UnityWebRequest(CloudConfig.DomainUrl + "/oauth2/token", "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
                req.timeout = 20;
                yield return req.SendWebRequest();
                TokenResponse tokens = null;
                // A body that isn't JSON leaves tokens null, which the next check treats as
                // failure.
                try { tokens = JsonUtility.FromJson<TokenResponse>(req.downloadHandler.text); } catch { }
                // Success needs a completed request and a non-empty id_token; anything less gives
                // one generic retry message.
                if (req.result != UnityWebRequest.Result.Success || tokens == null || string.IsNullOrEmpty(tokens.id_token))
                { done(null, "Couldn't finish the login. Try again."); yield break; }
                done(tokens, null);
            }
        }
    }
}
