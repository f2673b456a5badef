/*
 * Runs player login against Cognito (email and password, sign-up with an emailed code, password
 * reset, and browser sign-in with a provider) and keeps the id and refresh tokens, writing the
 * email and refresh token to a JSON file in persistent data. Start first tries a silent refresh
 * from that file and otherwise opens the Welcome screen; the UI then calls the Submit methods,
 * which run one coroutine at a time behind Busy. A successful login goes through AfterLogin, which
 * closes the screens, trades the id token for temporary AWS keys and downloads the cloud save from
 * S3 with SigV4-signed requests, then adopts it or keeps the local save. Afterwards every
 * SaveSystem.Saved event queues its JSON for upload, throttled by uploadEverySeconds, and quitting
 * waits up to six seconds for the queue to empty. The static Settled flag is false while a restore
 * or cloud load is still pending.
 */
using System;
using System.Collections;
using System.Globalization;
using Torvono.Core;
using Torvono.Game;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
namespace Torvono.Account {
public class PlayerAccount : MonoBehaviour {
    private string _idToken;
    private string _refreshToken;
    private string _identityId;
    private AwsCredentials _creds;
    private DateTime _idTokenExpires;
    private DateTime _credsExpire;
    /// <summary>
    /// Realtime-since-startup moment before which no new upload starts; Upload sets it,
    /// UploadThenQuit clears it.
    /// </summary>
    private float _nextUpload;
    /// <summary>
    /// Newest save JSON not yet sent; a later save replaces it, so only the latest is ever
    /// uploaded.
    /// </summary>
    private string _pendingUpload;
    /// <summary>
    /// True while an Upload coroutine runs, so at most one PUT is in flight.
    /// </summary>
    private bool _uploading;
    /// <summary>
    /// Polled by BrowserLogin.Run through a lambda so a running browser login can be abandoned.
    /// </summary>
    private bool _cancelBrowser;
    /// <summary>
    /// Set by the first quit request so the second one, raised by Application.Quit, passes through.
    /// </summary>
    private bool _quitting;

    /// <summary>
    /// Shape of account.json: only the email and refresh token are stored, never the id token or
    /// AWS keys.
    /// </summary>
    [Serializable] private class Session { public string email; public string refresh; }
    public enum Screen { None, Welcome, Login, SignUp, Confirm, Forgot, ForgotConfirm, Browser }
    public static PlayerAccount Instance { get; private set; }
    public static bool ScreenOpen => Instance != null && Instance.Current != Screen.None;
    public Screen Current { get; private set; } = Screen.None;
    public bool Busy { get; private set; }
    public string Message { get; private set; } = "";
    public bool MessageIsError { get; private set; }
    public string Email { get; private set; } = "";
    public string FormEmail = "";
    public string FormPassword = "";
    public string FormPassword2 = "";
    public string FormCode = "";
    public string BrowserProvider { get; private set; } = "";
    public float uploadEverySeconds = 60f;
    public bool LoggedIn => !string.IsNullOrEmpty(_idToken);
    /// <summary>
    /// Starts true so nothing waits when there is no cloud setup; Awake clears it and CloseScreens
    /// or AfterLogin set it back.
    /// </summary>
    public static bool Settled { get; private set; } = true;
    /// <summary>
    /// Batch mode or SaveSystem.AutomaticOff turns off the session file, the silent restore and the
    /// upload-before-quit.
    /// </summary>
    private static bool UseDisk => !Application.isBatchMode && !SaveSystem.AutomaticOff;
    private static string SessionPath => System.IO.Path.Combine(Application.persistentDataPath, "account.json");

    private void Awake() {
        Instance = this;
        // Cleared in Awake rather than Start so code that checks Settled early already sees the
        // restore as pending.
        if (CloudConfig.Ready && UseDisk) Settled = false;
    }

    private IEnumerator Start() {
        // Subscribed even without cloud setup; OnSaved ignores saves while logged out.
        SaveSystem.Saved += OnSaved;
        if (!CloudConfig.Ready || !UseDisk) { Settled = true; yield break; }
        yield return null;
        var s = ReadSession();
        if (s != null && !string.IsNullOrEmpty(s.refresh)) {
            Email = s.email; FormEmail = s.email;
            Busy = true;
            // Only a reply the server accepts sets the id token; a rejected or stale refresh
            // leaves LoggedIn false and falls through to Welcome.
            yield return Refresh(s.refresh);
            Busy = false;
            if (LoggedIn) { yield return AfterLogin(silent: true); yield break; }
        }
        Open(Screen.Welcome);
    }

    private void OnDestroy() {
        SaveSystem.Saved -= OnSaved;
        // Gives back the input block only if a screen still held it, matching the take in Open.
        if (Instance == this && Current != Screen.None) TorvonoInput.Block(BlockReason, false);
    }

    private const string BlockReason = "login";
    public void Open(Screen screen) {
        // The block is taken once, on the move from no screen to a screen, so moving between
        // screens never stacks it; CloseScreens releases it.
        if (Current == Screen.None) TorvonoInput.Block(BlockReason, true);
        Current = screen;
        Message = "";
        MessageIsError = false;
    }

    private void CloseScreens() {
        if (Current != Screen.None) TorvonoInput.Block(BlockReason, false);
        Current = Screen.None;
        // The password and code fields are cleared, but the email stays filled in for the next
        // login.
        FormPassword = FormPassword2 = FormCode = "";
        Settled = true;
    }

    public void PlayWithoutAccount() {
        CloseScreens();
        PrototypeHUD.Show("Playing without an account: your progress is saved on this computer only.", 3f);
    }

    private void Say(string text, bool error) { Message = text; MessageIsError = error; }

    // ------------------------------------------------------- cognito -------

    public void SubmitLogin() => Run(LoginFlow());

    public void ContinueWith(string provider) => Run(BrowserFlow(provider));

    public void CancelBrowser() {
        // BrowserFlow sees the flag through its predicate and then returns at its cancel check
        // without changing the screen again.
        _cancelBrowser = true;
        Open(Screen.Welcome);
    }

    private IEnumerator BrowserFlow(string provider) {
        _cancelBrowser = false;
        BrowserProvider = provider;
        Open(Screen.Browser);
        Say("Your browser opened " + provider + "'s login. Log in there, then come back here.", false);

        TokenResponse tokens = null;
        string error = null;
        // The callback fills either tokens or error; null tokens means the login failed or was
        // cancelled.
        yield return BrowserLogin.Run(provider, () => _cancelBrowser, (t, e) => { tokens = t; error = e; });

        if (tokens == null) {
            // Already back on Welcome, via CancelBrowser, so no error is shown.
            if (_cancelBrowser) yield break;
            Open(Screen.Welcome);
            Say(error, true);
            yield break;
        }

        _idToken = tokens.id_token;
        // Keeps the earlier refresh token when the reply carries none.
        if (!string.IsNullOrEmpty(tokens.refresh_token)) _refreshToken = tokens.refresh_token;
        // Expiry is one minute early with a floor of 60 s: expires_in 3600 gives 3540 s, and
        // expires_in 90 gives 30, raised to 60.
        _idTokenExpires = DateTime.UtcNow.AddSeconds(Mathf.Max(60, tokens.expires_in - 60));
        Email = BrowserLogin.EmailFromIdToken(tokens.id_token);
        if (string.IsNullOrEmpty(Email)) Email = provider + " account";
        if (UseDisk) WriteSession();
        yield return AfterLogin(silent: false);
    }

    public void SubmitSignUp() => Run(SignUpFlow());
    public void SubmitConfirm() => Run(ConfirmFlow());
    public void ResendCode() => Run(ResendFlow());
    public void SubmitForgot() => Run(ForgotFlow());
    public void SubmitForgotConfirm() => Run(ForgotConfirmFlow());

    private void Run(IEnumerator flow) {
        // A call that arrives while another flow runs is dropped, so a double click sends one
        // request.
        if (Busy) return;
        StartCoroutine(Guard(flow));
    }

    private IEnumerator Guard(IEnumerator flow) {
        Busy = true;
        yield return flow;
        Busy = false;
    }

    private static bool LooksLikeEmail(string e) => !string.IsNullOrEmpty(e) && e.Contains("@") && e.Contains(".") && e.Trim().Length >= 5;

    private IEnumerator LoginFlow() {
        var email = FormEmail.Trim();
        if (!LooksLikeEmail(email) || FormPassword.Length == 0) { Say("Enter your email and password.", true); yield break; }
        Say("Logging in...", false);
        CloudReply r = null;
        yield return CognitoClient.Call(CloudConfig.IdpEndpoint, "AWSCognitoIdentityProviderService.InitiateAuth",
            CognitoClient.LoginBody(email, FormPassword), x => r = x);
        if (!r.Ok) {
            // An unconfirmed account goes to the Confirm screen, and the server text is shown as
            // information, not as an error.
            if (r.ErrorType == "UserNotConfirmedException") { Open(Screen.Confirm); Say(r.Error, false); }
            else Say(r.Error, true);
            yield break;
        }
        if (!TakeTokens(r.Json, email)) { Say("The server didn't log you in. Please try again.", true); yield break; }
        yield return AfterLogin(silent: false);
    }

    private IEnumerator SignUpFlow() {
        var email = FormEmail.Trim();
        if (!LooksLikeEmail(email)) { Say("Enter a real email address: we send it a code.", true); yield break; }
        if (FormPassword.Length < 8) { Say("The password needs at least 8 characters, with letters and numbers.", true); yield break; }
        if (FormPassword != FormPassword2) { Say("The two passwords don't match.", true); yield break; }
        Say("Creating your account...", false);
        CloudReply r = null;
        yield return CognitoClient.Call(CloudConfig.IdpEndpoint, "AWSCognitoIdentityProviderService.SignUp",
            CognitoClient.SignUpBody(email, FormPassword), x => r = x);
        if (!r.Ok) { Say(r.Error, true); yield break; }
        Open(Screen.Confirm);
        Say("We sent a code to " + email + ". Enter it here.", false);
    }

    private IEnumerator ConfirmFlow() {
        var email = FormEmail.Trim();
        var code = FormCode.Trim();
        if (code.Length == 0) { Say("Enter the code from the email.", true); yield break; }
        CloudReply r = null;
        yield return CognitoClient.Call(CloudConfig.IdpEndpoint, "AWSCognitoIdentityProviderService.ConfirmSignUp",
            CognitoClient.ConfirmBody(email, code), x => r = x);
        if (!r.Ok) { Say(r.Error, true); yield break; }
        // The password they chose at sign-up is still in the box, so just log in with it.
        if (FormPassword.Length > 0) {
            // Yielded directly rather than through Run, so the nested login stays under this
            // flow's Busy guard instead of being dropped.
            yield return LoginFlow();
        } else {
            Open(Screen.Login);
            Say("Your email is confirmed. Log in.", false);
        }
    }

    private IEnumerator ResendFlow() {
        CloudReply r = null;
        yield return CognitoClient.Call(CloudConfig.IdpEndpoint, "AWSCognitoIdentityProviderService.ResendConfirmationCode",
            CognitoClient.ResendBody(FormEmail.Trim()), x => r = x);
        // Sends the email as typed, without the format check the other flows use.
        Say(r.Ok ? "A new code is on its way." : r.Error, !r.Ok);
    }

    private IEnumerator ForgotFlow() {
        var email = FormEmail.Trim();
        if (!LooksLikeEmail(email)) { Say("Enter the email of your account.", true); yield break; }
        CloudReply r = null;
        yield return CognitoClient.Call(CloudConfig.IdpEndpoint, "AWSCognitoIdentityProviderService.ForgotPassword",
            CognitoClient.ForgotBody(email), x => r = x);
        if (!r.Ok) { Say(r.Error, true); yield break; }
        Open(Screen.ForgotConfirm);
        Say("If " + email + " has an account, a code is on its way. Enter it with a new password.", false);
    }

    private IEnumerator ForgotConfirmFlow() {
        var email = FormEmail.Trim();
        // Same eight-character minimum as sign-up; the server's own rules still apply to the new
        // password.
        if (FormCode.Trim().Length == 0 || FormPassword.Length < 8) {
            Say("Enter the code and a new password (8 or more characters).", true); yield break;
        }
        CloudReply r = null;
        yield return CognitoClient.Call(CloudConfig.IdpEndpoint,
            "AWSCognitoIdentityProviderService.ConfirmForgotPassword",
            CognitoClient.ConfirmForgotBody(email, FormCode.Trim(), FormPassword), x => r = x);
        if (!r.Ok) { Say(r.Error, true); yield break; }
        // FormPassword now holds the new password, so this logs straight in with it.
        yield return LoginFlow();
    }

    public void LogOut() {
        // Dropping the identity id and keys forces EnsureCredentials to start over for the next
        // account.
        _idToken = _refreshToken = _identityId = null;
        _creds = null;
        Email = "";
        // Without the session file, the next start shows Welcome instead of restoring this login.
        if (UseDisk && System.IO.File.Exists(SessionPath)) System.IO.File.Delete(SessionPath);
        PrototypeHUD.Show("Logged out. Your progress stays on this computer.", 2.5f);
    }

    public bool UploadPending => _uploading || _pendingUpload != null;


    // Parses an InitiateAuth reply and keeps whatever tokens it used. Used by
    // both login and the automatic refresh.
    private bool TakeTokens(string json, string email) {
        // A parse exception is swallowed and leaves a null, so a bad reply returns false.
        InitiateAuthResponse a = null;
        try { a = JsonUtility.FromJson<InitiateAuthResponse>(json); } catch {}
        var r = a?.AuthenticationResult;
        if (r == null || string.IsNullOrEmpty(r.IdToken)) return false;
        _idToken = r.IdToken;
        // Refresh replies may omit a refresh token; the current one is kept then.
        if (!string.IsNullOrEmpty(r.RefreshToken)) _refreshToken = r.RefreshToken;
        _idTokenExpires = DateTime.UtcNow.AddSeconds(Mathf.Max(60, r.ExpiresIn - 60));
        if (!string.IsNullOrEmpty(email)) Email = email;
        if (UseDisk) WriteSession();
        return true;
    }

    private IEnumerator Refresh(string refreshToken) {
        CloudReply r = null;
        yield return CognitoClient.Call(CloudConfig.IdpEndpoint, "AWSCognitoIdentityProviderService.InitiateAuth",
            CognitoClient.RefreshBody(refreshToken), x => r = x);
        // Stores the token it used before TakeTokens, so the session file it writes names a
        // working refresh token; on failure nothing changes.
        if (r.Ok) { _refreshToken = refreshToken; TakeTokens(r.Json, Email); }
    }

    private Session ReadSession() {
        // A missing or unreadable file gives null, which Start treats as no saved login.
        try { return System.IO.File.Exists(SessionPath)
            ? JsonUtility.FromJson<Session>(System.IO.File.ReadAllText(SessionPath)) : null; }
        catch { return null; }
    }

    private void WriteSession() {
        // A failed write is only logged; the login still works until the game closes.
        try { System.IO.File.WriteAllText(SessionPath,
            JsonUtility.ToJson(new Session { email = Email, refresh = _refreshToken })); }
        catch (Exception e) { Debug.LogWarning("[Torvono] Couldn't remember the login: " + e.Message); }
    }

    // ------------------------------------------------------- identity ------

    private IEnumerator AfterLogin(bool silent) {
        // CloseScreens sets Settled to true, so the next line turns it back to false until the
        // cloud load ends.
        CloseScreens();
        Settled = false;
        PrototypeHUD.Show("Logged in as " + Email + ".", 2.5f);
        yield return CloudLoad();
        Settled = true;
    }

    IEnumerator EnsureCredentials() {
        // Cached keys are reused until their early expiry time.
        if (_creds != null && DateTime.UtcNow < _credsExpire) yield break;
        // The id token is refreshed only once it has expired and a refresh token is known;
        // otherwise the current one is used.
        if (DateTime.UtcNow >= _idTokenExpires && !string.IsNullOrEmpty(_refreshToken))
            yield return Refresh(_refreshToken);
        if (!LoggedIn) yield break;

        CloudReply r = null;
        // The identity id is fetched once and kept until LogOut.
        if (string.IsNullOrEmpty(_identityId)) {
            yield return CognitoClient.Call(CloudConfig.IdentityEndpoint,
                "AWSCognitoIdentityService.GetId", CognitoClient.GetIdBody(_idToken), x => r = x);
            if (!r.Ok) { Debug.LogWarning("[Torvono] Cloud id: " + r.Error); yield break; }
            _identityId = JsonUtility.FromJson<GetIdResponse>(r.Json)?.IdentityId;
        }
        yield return CognitoClient.Call(CloudConfig.IdentityEndpoint, "AWSCognitoIdentityService.GetCredentialsForIdentity",
            CognitoClient.CredentialsBody(_identityId, _idToken), x => r = x);
        if (!r.Ok) { Debug.LogWarning("[Torvono] Cloud keys: " + r.Error); yield break; }
        _creds = JsonUtility.FromJson<CredentialsResponse>(r.Json)?.Credentials;
        var exp = _creds?.Expiration ?? 0;
        // Expiration is read as Unix seconds, and reuse stops five minutes early: keys valid for
        // 3600 s are reused for 3300 s. A zero or missing value gives 30 minutes from now.
        _credsExpire = exp > 0 ? DateTimeOffset.FromUnixTimeSeconds((long)exp).UtcDateTime.AddMinutes(-5) : DateTime.UtcNow.AddMinutes(30);
    }

    /// <summary>
    /// One save object per identity, so this needs EnsureCredentials to have set _identityId first.
    /// </summary>
    string SaveKey => "saves/" + _identityId + "/torvono_save.json";

    /// <summary>
    /// Builds a SigV4-signed S3 request for the save object; GET passes a null body, which is
    /// hashed as empty bytes.
    /// </summary>
    UnityWebRequest S3Request(string method, byte[] body) {
        const string host = "game-saves.s3.example";
        var path = "/" + AwsSigV4.EncodePath(SaveKey);
        var now = DateTime.UtcNow;
        var hash = AwsSigV4.Sha256Hex(body ?? Array.Empty<byte>());
        var headers = new System.Collections.Generic.Dictionary<string, string> {
            { "host", host },
            { "x-amz-content-sha256", hash },
            { "x-amz-date", now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture) },
            { "x-amz-security-token", _creds.SessionToken },
        };
        // The empty string is the query part of the signature; the host is signed here but never
        // sent as a header, since the URL provides it.
        var auth = AwsSigV4.Authorization(method, path, "", headers, hash,
            _creds.AccessKeyId, _creds.SecretKey, CloudConfig.SaveRegion, "s3", now);
        // CloudConfig.CloudUrl, when set, replaces the base URL while the signature still names
        // the same host.
        var r = new UnityWebRequest((CloudConfig.CloudUrl ?? "https://" + host) + path, method) {
            downloadHandler = new DownloadHandlerBuffer(),
            timeout = 30,
        };
        if (body != null) r.uploadHandler = new UploadHandlerRaw(body);
        foreach (var kv in headers)
            if (kv.Key != "host") r.SetRequestHeader(kv.Key, kv.Value);
        r.SetRequestHeader("Authorization", auth);
        return r;
    }

    IEnumerator CloudLoad() {
        yield return EnsureCredentials();
        if (_creds == null) yield break;
        // using var disposes the request when the coroutine ends, on every exit path.
        using var r = S3Request("GET", null);
        yield return r.SendWebRequest();

        var save = SaveSystem.Instance;

        // A missing file means this is a new player, and their device save is
        // theirs to send up.
        if (r.responseCode == 404) {
            // The message shows only when Save reports success.
            if (save != null && save.Save())
                PrototypeHUD.Show("Your progress is now saved to your account too.", 2.5f);
            yield break;
        }

        // Any other failure is only logged and leaves the local save untouched.
        if (r.result != UnityWebRequest.Result.Success) {
            Debug.LogWarning("[Torvono] Cloud save download: " + r.error);
            yield break;
        }
        var json = r.downloadHandler.text;

        // AdoptIfNewer decides between the cloud and device copies; when it declines, the local
        // save is saved again.
        if (save != null && save.AdoptIfNewer(json)) {
            PrototypeHUD.Show("Your progress was loaded from your account.", 3f);
        } else save?.Save();
    }

    // ------------------------------------------------------- upload --------

    private void Update() {
        // Sends a queued save once the throttle window has passed, including saves that came in
        // during the window or failed before.
        if (!_uploading && _pendingUpload != null
            && Time.realtimeSinceStartup >= _nextUpload) StartCoroutine(Upload());
    }

    private void OnSaved(string json) {
        if (!LoggedIn) return;
        _pendingUpload = json;
        // The first save after a quiet spell goes up at once; later ones inside the window wait
        // for Update.
        if (!_uploading && Time.realtimeSinceStartup >= _nextUpload) StartCoroutine(Upload());
    }

    // Closing the game must not mean losing up to a minute of work, so when
    // there is something not yet uploaded, the closing waits for it instead.
    private void OnEnable() { Application.wantsToQuit += BeforeQuit; }
    private void OnDisable() { Application.wantsToQuit -= BeforeQuit; }

    private bool BeforeQuit() {
        // Returning true lets the quit go ahead; returning false cancels it until UploadThenQuit
        // calls Quit itself.
        if (_quitting || !LoggedIn || !UseDisk) return true;
        _quitting = true;
        StartCoroutine(UploadThenQuit());
        return false;
    }

    private IEnumerator UploadThenQuit() {
        SaveSystem.Instance?.Save();
        // Clearing the throttle lets Upload start on the next check instead of after the window.
        _nextUpload = 0f;
        // Six seconds of real time cap the wait, so a failing network can't keep the game open.
        float giveUpAt = Time.realtimeSinceStartup + 6f;
        while ((_pendingUpload != null || _uploading)
               && Time.realtimeSinceStartup < giveUpAt) {
            // Restarts an upload that failed and put its body back in the queue.
            if (!_uploading && _pendingUpload != null) StartCoroutine(Upload());
            yield return null;
        }
        // This raises wantsToQuit again; _quitting now makes BeforeQuit return true.
        Application.Quit();
    }

    // Returns whatever is in the cloud for this player, or null.
    public IEnumerator FetchCloudSave(Action<string> done) {
        yield return EnsureCredentials();
        // The callback gets null for missing keys or any failed request, including a 404.
        if (_creds == null) { done(null); yield break; }
        using var r = S3Request("GET", null);
        yield return r.SendWebRequest();
        done(r.result == UnityWebRequest.Result.Success ? r.downloadHandler.text : null);
    }

    private IEnumerator Upload() {
        _uploading = true;
        yield return EnsureCredentials();
        // The body is taken and the queue cleared before sending, so a save that arrives during
        // the PUT queues anew.
        var body = _pendingUpload;
        _pendingUpload = null;
        bool sent = false;
        if (_creds != null && body != null) {
            using var r = S3Request("PUT", System.Text.Encoding.UTF8.GetBytes(body));
            yield return r.SendWebRequest();
            sent = r.result == UnityWebRequest.Result.Success;
            if (!sent)
                Debug.LogWarning("[Torvono] Cloud save upload: " + r.error + " " + r.downloadHandler.text);
        }
        // A save that didn't go up waits again, unless a newer one came in meanwhile.
        if (!sent && LoggedIn) _pendingUpload ??= body;
        // The throttle is set even after a failure, so a failed save is retried after
        // uploadEverySeconds (60 by default).
        _nextUpload = Time.realtimeSinceStartup + uploadEverySeconds;
        _uploading = false;
    }
}
}
