using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Torvono.Core;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace Torvono.Game
{
    /// <summary>
    /// Brings a new version of Sons of Torvono to the computer of someone who
    /// opened the game last week.
    ///
    /// Every 2 minutes it reads a tiny manifest file and compares the version
    /// to the one you're running. You never ask:
    ///   1. a new version appears, its file starts downloading at once and a
    ///      countdown starts ("restarting in 5:00");
    ///   2. when the countdown ends and the file is here, the game is saved;
    ///   3. an installer swaps the files in quietly and the game opens again
    ///      on its own, with everything where you left it.
    ///
    /// You don't have to wait the 5 minutes: the update key restarts right away.
    /// </summary>
    public class Updater : MonoBehaviour
    {
        public static Updater Instance { get; private set; }

        public enum State { Idle, Checking, UpToDate, Available, Downloading, Installing, Failed }

        /// <summary>
        /// A constant, so the running version is fixed when the game is built.
        /// </summary>
        const string RunningVersion = TorvonoVersion.Current;

        // Latest release manifest; a -torvonoUpdateUrl argument replaces it.
        public string ManifestUrl { get; private set; } = "https://updates.example/torvono/version.json";

        public State Current { get; private set; }
        /// <summary>Seconds until the game restarts itself on a new version;
        /// -1 while there's nothing to restart for.</summary>
        public float RestartIn { get; private set; } = -1f;
        public string Message { get; private set; } = "";
        public bool Downloaded { get; private set; }

        public Manifest Latest { get; private set; }
        public float Progress { get; private set; }

        public float restartDelaySeconds = 300f;     // 5 minutes
        public float checkEverySeconds = 120f;       // 2 minutes

        bool _downloading;
        string _zip;
        bool _selfTest;
        bool _urlFromCommandLine;

        void Awake() { Instance = this; }

        IEnumerator Start()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // The value after the flag is taken as the URL; if the flag is given twice, the
                // last one counts.
                if (args[i] == "-torvonoUpdateUrl" && i + 1 < args.Length)
                {
                    ManifestUrl = args[i + 1];
                    _urlFromCommandLine = true;
                }
                if (args[i] == "-torvonoUpdateTest") _selfTest = true;
            }

            // Editor sessions and batch runs don't update themselves — but a
            // -torvonoUpdateTest run does, since its whole job is to prove the restart works.
            if (string.IsNullOrWhiteSpace(ManifestUrl) || (Application.isBatchMode && !_selfTest) || Application.isEditor)
                yield break;

            for (;;)
            {
                // No rechecks while an update is pending or installing, so a newer release cannot
                // restart a running countdown; after Failed or UpToDate the check runs again.
                if (Current != State.Available && Current != State.Installing)
                    yield return Check();
                // Install still waits in Update until the file has finished downloading.
                if (_selfTest && Current == State.Available)
                    RestartIn = 0f;                 // prove the whole restart, now
                // A realtime wait keeps the checks at their pace even with Time.timeScale at 0.
                yield return new WaitForSecondsRealtime(checkEverySeconds);
            }
        }

        void Update()
        {
            if (Current != State.Available) return;

            // Unscaled time keeps the countdown running while the game is paused or time-scaled.
            if (RestartIn > 0f) RestartIn = Mathf.Max(0f, RestartIn - Time.unscaledDeltaTime);

            if (TorvonoInput.UpdatePressed) RestartIn = 0f;
            // Install runs up to its first yield inside StartCoroutine and sets Current to
            // Installing, so Update returns early from the next frame on and Install starts only
            // once.
            if (RestartIn <= 0f && Downloaded) StartCoroutine(Install());
        }

        // --- check ------------------------------------------------------------

        /// <summary>Reads the manifest and says what the player should see.</summary>
        public IEnumerator Check()
        {
            Current = State.Checking;

            // A command-line URL is tried alone; otherwise the listed manifests are tried in order
            // and the first readable one wins.
            string[] candidates = _urlFromCommandLine
                ? new[] { ManifestUrl }
                : TorvonoVersion.UpdateManifestUrls;

            string lastError = null;
            Latest = null;
            foreach (string candidate in candidates)
            {
                // A throwaway question in the query so nothing along the way
                // can serve a copy from an hour ago.
                string url = candidate + (candidate.Contains("?") ? "&" : "?")
                           + "t=" + DateTime.UtcNow.Ticks;

                // Each candidate gets 10 seconds before the next one is tried.
                using (var request = UnityWebRequest.Get(url))
                {
                    request.timeout = 10;
                    NoCache(request);
                    yield return request.SendWebRequest();

                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        lastError = request.error;
                        continue;
                    }
                    try { Latest = JsonUtility.FromJson<Manifest>(request.downloadHandler.text); }
                    catch (Exception bad)
                    {
                        lastError = "the update file is broken: " + bad.Message;
                        Latest = null;
                        continue;
                    }
                    // This must be set before Download, since DownloadUrl resolves relative paths
                    // and checks the server against this address.
                    ManifestUrl = candidate;        // remember the one that answered
                    break;
                }
            }

            // With every candidate failed, only the last one's error is shown.
            if (Latest == null) { Fail("Couldn't check for updates: " + lastError); yield break; }

            if (string.IsNullOrEmpty(Latest.version))
            {
                Fail("The update file has no version.");
                yield break;
            }

            // Only a strictly newer version counts; an equal or older one reports up to date.
            if (TorvonoVersion.Compare(Latest.version, RunningVersion) > 0)
            {
                Current = State.Available;
                Message = $"Update {Latest.version} is ready  (you have {RunningVersion}).";
                RestartIn = restartDelaySeconds;
                Downloaded = false;            // new news, new file to fetch
                // _downloading keeps a second check from starting a second download into the same
                // file.
                Debug.Log($"[Torvono] Update available: {Latest.version}");
                // The new version's file starts coming down the instant it's
                // known, so the countdown is buffer, not an instruction.
                if (!_downloading) StartCoroutine(Download());
            }
            else
            {
                Current = State.UpToDate;
                Message = $"You have the latest version ({RunningVersion}).";
            }
        }

        public string DownloadUrl()
        {
            if (Latest == null) return null;
            // Every platform other than the Windows player takes the mac entry.
            string path = Application.platform == RuntimePlatform.WindowsPlayer ? Latest.windows : Latest.mac;
            // An empty entry means no build for this platform, and Download turns the null into
            // Fail.
            if (string.IsNullOrEmpty(path)) return null;

            // An absolute address is used as it is; a relative one is resolved
            // against the manifest that answered.
            string resolved = System.Uri.TryCreate(path, UriKind.Absolute, out System.Uri verbatim)
                ? verbatim.AbsoluteUri
                : new System.Uri(new System.Uri(ManifestUrl), path).AbsoluteUri;
            // The file is installed over the game: it comes over HTTPS, or from the same server
            // as the manifest, never over plain HTTP from elsewhere.
            if (!resolved.StartsWith("https://")
                && new System.Uri(resolved).GetLeftPart(UriPartial.Authority) != new System.Uri(ManifestUrl).GetLeftPart(UriPartial.Authority))
                return null;

            // The version in the query makes each release a distinct URL: 6.1.0 adds v=6.1.0,
            // joined with & when the path already has a query.
            return resolved + (resolved.Contains("?") ? "&" : "?") + "v=" + Uri.EscapeDataString(Latest.version);
        }

        IEnumerator Download()
        {
            string url = DownloadUrl();
            if (url == null)
            {
                Fail("No download for this computer in the update file.");
                yield break;
            }

            _downloading = true;
            Progress = 0f;
            // The same file name is reused, so each download replaces the last one.
            _zip = Path.Combine(Application.temporaryCachePath, "TorvonoUpdate.zip");

            using (var request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET))
            {
                // An aborted transfer deletes its partial file rather than leaving a truncated
                // zip.
                request.downloadHandler = new DownloadHandlerFile(_zip) { removeFileOnAbort = true };
                NoCache(request);

                UnityWebRequestAsyncOperation op = request.SendWebRequest();
                while (!op.isDone)
                {
                    Progress = request.downloadProgress;
                    yield return null;
                }
                // Cleared before the result is checked, so a failed download does not block a
                // later one.
                _downloading = false;

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Fail("Download failed: " + request.error);
                    // No countdown after a failed download; Current is Failed, so the next check
                    // starts over.
                    RestartIn = -1f;
                    yield break;
                }
            }

            Progress = 1f;
            Downloaded = true;
        }

        // --- install + restart ------------------------------------------------

        IEnumerator Install()
        {
            // Taken before any yield, so the path installed is the one downloaded.
            string zip = _zip;
            Current = State.Installing;
            Message = "Installing... the game will reopen by itself.";

            // Save returns false without writing when saving is off, and the install goes ahead
            // regardless.
            SaveSystem.Instance?.Save();

            // Let the save finish writing before the game lets go of its files.
            yield return new WaitForSecondsRealtime(1f);

            try
            {
                if (Application.platform == RuntimePlatform.WindowsPlayer)
                    StartWindowsInstaller(zip);
                else
                    StartMacInstaller(zip);
            }
            catch (Exception e)
            {
                Fail("Couldn't install: " + e.Message);
                yield break;
            }

            Debug.Log("[Torvono] Update downloaded; installing and restarting.");
            // Quitting ends this process, which the installer script waits on before it touches
            // any file.
            Application.Quit();
        }

        void StartWindowsInstaller(string zip)
        {
            // The parent of the Data folder is the folder holding the executable.
            string folder = Directory.GetParent(Application.dataPath).FullName;
            // This process is the game's own launcher, so its file name is
            // exactly what gets relaunched.
            string exe = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            int gameId = Process.GetCurrentProcess().Id;

            // Wait for the game to actually close before touching its files.
            string script = Path.Combine(Application.temporaryCachePath, "TorvonoUpdate.ps1");
            // PsQuote doubles single quotes because paths sit inside single-quoted PowerShell
            // strings, so it's becomes it''s. The copy is tried up to 10 times, a second apart,
            // while files may still be locked.
            File.WriteAllText(script,
                "Start-Transcript -Path (Join-Path $env:TEMP 'TorvonoUpdate.log') -Force\r\n" +
                $"$p = {gameId}\r\n" +                      // the game itself
                "while (Get-Process -Id $p -ErrorAction SilentlyContinue) { Start-Sleep -Milliseconds 300 }\r\n" +
                "Start-Sleep -Seconds 1\r\n" +
                "$tmp = Join-Path $env:TEMP 'TorvonoUpdate'\r\n" +
                "Remove-Item $tmp -Recurse -Force -ErrorAction SilentlyContinue\r\n" +
                $"Expand-Archive -LiteralPath '{PsQuote(zip)}' -DestinationPath $tmp -Force\r\n" +
                // A single folder in the archive holds the build; else the build is at its root.
                "$src = @(Get-ChildItem $tmp)\r\n" +
                "if ($src.Count -eq 1 -and $src[0].PSIsContainer) { $src = $src[0] } else { $src = Get-Item $tmp }\r\n" +
                // Copy over what's there: NEVER wipe the folder first. A wiped
                // folder would leave nothing at all to open.
                "for ($i = 0; $i -lt 10; $i++) { try {\r\n" +
                $"  Copy-Item -Path (Join-Path $src.FullName '*') -Destination '{PsQuote(folder)}' -Recurse -Force -ErrorAction Stop; break\r\n" +
                "} catch { Write-Output $_; Start-Sleep -Seconds 1 } }\r\n" +
                // Reopen the game, unless this is the self-test.
                (_selfTest ? "" : "Start-Process explorer.exe -ArgumentList '\"" + PsQuote(Path.Combine(folder, exe)) + "\"'\r\n") +
                "Stop-Transcript\r\n");
            // When the folder is not writable the script runs elevated through the runas verb; a
            // declined prompt makes Process.Start throw, which Install reports through Fail.
            if (CanWrite(folder))
            {
                // Hidden entirely — it restarts the game itself at the end.
                Process.Start(new ProcessStartInfo("powershell.exe",
                    $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\"")
                { UseShellExecute = false, CreateNoWindow = true });
            }
            else
            {
                // Installed where this user can't write: Windows asks permission.
                Process.Start(new ProcessStartInfo("powershell.exe",
                    $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\"")
                { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
            }
        }

        void StartMacInstaller(string zip)
        {
            string app = Directory.GetParent(Application.dataPath).FullName;
            int gameId = Process.GetCurrentProcess().Id;
            string tmp = Path.Combine(Application.temporaryCachePath, "TorvonoUpdate");
            // Unlike Windows, the Mac script deletes the app bundle and copies the new one in its
            // place; it stops before that when unpacking fails or no .app is found within two
            // levels.
            string script = Path.Combine(Application.temporaryCachePath, "TorvonoUpdate.sh");

            // Wait for the game to close, unpack, replace the app bundle and open it again.
            File.WriteAllText(script,
                "#!/bin/sh\n" +
                $"while kill -0 {gameId} 2>/dev/null; do sleep 0.3; done\n" +
                $"rm -rf {ShQuote(tmp)}; mkdir -p {ShQuote(tmp)}\n" +
                $"ditto -x -k {ShQuote(zip)} {ShQuote(tmp)} || exit 1\n" +
                $"NEW=$(find {ShQuote(tmp)} -maxdepth 2 -name '*.app' | head -1)\n" +
                "[ -n \"$NEW\" ] || exit 1\n" +
                $"rm -rf {ShQuote(app)} && ditto \"$NEW\" {ShQuote(app)}\n" +
                $"xattr -dr com.apple.quarantine {ShQuote(app)} 2>/dev/null\n" +
                (_selfTest ? "" : $"open {ShQuote(app)}\n"));

            // nohup and the trailing & detach the script so it keeps running after the game quits.
            Process.Start(new ProcessStartInfo("/bin/sh",
                $"-c \"nohup /bin/sh {ShQuote(script)} >/dev/null 2>&1 &\"")
            { UseShellExecute = false });
        }

        /// <summary>Can this user write into the game's own folder? If not, the
        /// installer has to ask Windows for permission.</summary>
        static bool CanWrite(string folder)
        {
            try
            {
                // The test is a file written and removed in the folder itself; any exception
                // counts as not writable.
                string probe = Path.Combine(folder, ".torvono-write-test");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch (Exception) { return false; }
        }

        // --- boring but necessary ----------------------------------------------

        static string PsQuote(string value) => (value ?? "").Replace("'", "''");

        /// <summary>
        /// Wraps the value in single quotes and turns each quote into '\'' so that it's becomes
        /// 'it'\''s'.
        /// </summary>
        static string ShQuote(string value) => "'" + (value ?? "").Replace("'", "'\\''") + "'";

        static void NoCache(UnityWebRequest request)
        {
            request.SetRequestHeader("Cache-Control", "no-cache");
            request.SetRequestHeader("Pragma", "no-cache");
        }

        void Fail(string message)
        {
            Current = State.Failed;
            Message = message;
            Debug.LogWarning("[Torvono] " + message);
        }

        // --- the update file ----------------------------------------------------

        [Serializable]
        public class Manifest
        {
            /// <summary>
            /// Compared against the running version by TorvonoVersion.Compare, not as plain text.
            /// </summary>
            public string version;      // "6.1.0"
            public string notes;        // what the player sees
            public string mac;          // download path for Mac
            public string windows;      // download path for Windows
        }
    }
}
