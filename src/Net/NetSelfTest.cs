namespace Torvono.Net
{
    using System;
    using System.Collections;
    using Player;
    using UnityEngine;

    /// <summary>
    /// Run the game with <c>-torvonoNetTest</c> and a host and a joining client play out a short session:
    /// <list type="bullet">
    ///   <item>the host samples the players, the first enemy's health and the remote fields it sees;</item>
    ///   <item>the client takes a class, hits the first enemy for 25 and lays a Sea field.</item>
    /// </list>
    /// Everything is sampled and logged, so the play-throughs are recorded as text; both then quit.
    /// </summary>
    public class NetSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Call once at startup. It adds a single test object only when the exact flag is among the
        /// command-line arguments, and stops at the first match.
        /// </summary>
        public static void StartIfAsked()
        {
            foreach (var arg in Environment.GetCommandLineArgs())
                if (arg == "-torvonoNetTest") { new GameObject("Net Self Test").AddComponent<NetSelfTest>(); break; }
        }

        /// <summary>
        /// The wait loop ends after 15 seconds of unscaled time even if no session came up. In that
        /// case neither branch runs, and the test logs and quits anyway.
        /// </summary>
        IEnumerator Start()
        {
            // wait for the game to settle and for a session to come up
            for (var t = 0f; t < 15f && !(NetSession.IsOnline && Unity.Netcode.NetworkManager.Singleton.IsConnectedClient) && !NetSession.IsHost; t += Time.unscaledDeltaTime)
                yield return null;
            Log($"online={NetSession.IsOnline} host={NetSession.IsHost}");

            if (NetSession.IsHost)
            {
                // The host samples once a second for 14 seconds. That outlasts the client's
                // 3-second setup plus its 6 samples, so the host sees the client's whole run.
                for (var i = 0; i < 14; i++)
                {
                    yield return new WaitForSecondsRealtime(1f);
                    var remoteFields = 0;
                    foreach (var f in Combat.ComboField.Active) if (f.remote) remoteFields++;
                    var enemy = Enemies.EnemyAI.All.Count > 0 ? Enemies.EnemyAI.All[0] : null;

                    var others = "";
                    foreach (var p in NetPlayer.All)
                        if (!p.IsOwner) others += $" {p.DisplayName}/{p.Class}@{p.transform.position.x:0.0},{p.transform.position.z:0.0}";
                    // A missing enemy is logged as -1 so the line keeps the same shape.
                    Log($"host players={NetPlayer.All.Count} enemy0={(enemy ? enemy.Health.Current : -1f):0} remoteFields={remoteFields} others:{others}");
                }
            }
            else if (NetSession.IsClientOnly)
            {
                // The client waits 3 seconds so its player object and the replicated enemies exist
                // before it acts.
                yield return new WaitForSecondsRealtime(3f);
                var player = PlayerStats.Instance;
                player.GetComponent<PlayerCombat>().SetClass(PlayerClass.Nokhatha);
                var controller = player.GetComponent<ThirdPersonController>();
                // The checkpoint is offset from where the player stands and then respawned to.
                // This moves the client visibly away from the host's spawn.
                controller.SetCheckpoint(player.transform.position + new Vector3(3, 0.2f, 2), player.transform.rotation);
                controller.Respawn(false);
                var enemy = Enemies.EnemyAI.All.Count > 0 ? Enemies.EnemyAI.All[0] : null;
                if (enemy)
                {
                    var before = enemy.Health.Current;
                    // This goes through Health, so on a client-only session the intercept turns it
                    // into a request to the server.
                    enemy.Health.TakeDamage(25f, player.gameObject);
                    Log($"client hit enemy0 for 25 (it had {before:0})");
                }
                Combat.CombatVfx.Instance.SpawnField(Combat.FieldType.Sea,
                    player.transform.position + Vector3.down * 1.1f, 4f, 8f, player.gameObject);
                Log("client placed a Sea field");
                for (var i = 0; i < 6; i++)
                {
                    yield return new WaitForSecondsRealtime(1f);
                    var others = "";
                    foreach (var p in NetPlayer.All)
                        if (!p.IsOwner) others += $" {p.DisplayName}/{p.Class}";
                    // monstersRunHere reads false on a pure client, which shows that enemies are
                    // simulated by the host.
                    Log($"client players={NetPlayer.All.Count} enemy0={(enemy ? enemy.Health.Current : -1f):0} monstersRunHere={!NetSession.IsClientOnly} others:{others}");
                }
            }
            Log("done");
            // Quitting one second later gives the last log line time to flush.
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        static void Log(string message) => Debug.Log("[TorvonoNet] " + message);
    }
}
