/*
 * Turns the game's NetworkManager into a host or a client and reports what it is doing through a
 * Status string for the menu. Awake claims the single instance and switches on scene management
 * and connection approval. Start hooks the connect and disconnect callbacks and the static damage,
 * field and heal hooks, and only then reads the command line, so a host or join started from
 * arguments already has every hook in place. Each frame, Update toggles the online menu and
 * watches a pending join. OnDestroy undoes the hooks and shuts the manager down.
 */
namespace Torvono.Net
{
    using System;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using Combat;
    using Torvono.Core;
    using Game;
    using Player;
    using Unity.Netcode;
    using Unity.Netcode.Transports.UTP;
    using UnityEngine;
    using UnityEngine.SceneManagement;

    /// <summary>
    /// Owns the game's single NetworkManager and how players get in and out of it.
    ///
    /// There is deliberately no dedicated server and no accounts: one player starts a host
    /// (UTP/UDP, port 7777 by default — forwarding that port on their router is the sharing step).
    /// Everyone else joins by the address.
    /// </summary>
    [RequireComponent(typeof(NetworkManager), typeof(UnityTransport))]
    public class NetSession : MonoBehaviour
    {
        /// <summary>
        /// Enforced only in Approve: a request is accepted while fewer than this many clients are
        /// connected, so with four connected the next is let in, and with five it is turned away.
        /// </summary>
        public const int MaxPlayers = 5;
        public const ushort DefaultPort = 7777;
        /// <summary>
        /// PlayerPrefs keys for the display name and the last address typed into the join box.
        /// </summary>
        const string NameKey = "Torvono.PlayerName";
        const string AddressKey = "Torvono.JoinAddress";

        /// <summary>
        /// The first NetSession to wake keeps this; any later one destroys its own GameObject in
        /// Awake.
        /// </summary>
        public static NetSession Instance { get; private set; }
        static NetworkManager Manager => NetworkManager.Singleton;

        /// <summary>Hosting or joined — i.e. there is another player's game out there.</summary>
        public static bool IsOnline => Manager && Manager.IsListening;
        /// <summary>
        /// IsClientOnly and IsHost never hold together, and both are false while nothing is
        /// listening.
        /// </summary>
        public static bool IsClientOnly => IsOnline && Manager.IsClient && !Manager.IsServer;
        public static bool IsHost => IsOnline && Manager.IsServer;
        public static int PlayerCount => NetPlayer.All.Count;

        static string _name;
        /// <summary>
        /// The getter falls back to "Diver" when nothing is stored.
        /// </summary>
        public static string PlayerName
        {
            // The name is read from prefs lazily and cached. A -torvonoName argument writes the cache
            // directly and is never saved.
            get => _name ??= PlayerPrefs.GetString(NameKey, "Diver");
            // The setter stores the cleaned name in PlayerPrefs but does not flush it; CloseMenu
            // calls PlayerPrefs.Save, which writes it out.
            set { _name = Clean(value); PlayerPrefs.SetString(NameKey, _name); }
        }

        /// <summary>
        /// Filled on the first read of CachedLanAddress and refreshed by Host, so looking up the
        /// network interfaces is not repeated each frame.
        /// </summary>
        static string _lanAddress;
        /// <summary>The address other people type to reach this machine's host.</summary>
        public static string CachedLanAddress => _lanAddress ??= LanAddress();

        public static string LastAddress
        {
            get => PlayerPrefs.GetString(AddressKey, "127.0.0.1");
            // Trimmed and flushed straight away, so the address is kept even if the join that set
            // it then fails.
            set { PlayerPrefs.SetString(AddressKey, value.Trim()); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// Update overwrites this every frame while hosting or joined, so messages set elsewhere
        /// only last while offline.
        /// </summary>
        public string Status { get; private set; } = "Offline";

        /// <summary>
        /// True from a successful StartClient until the client connects, the attempt drops, or 12
        /// seconds of unscaled time pass since _connectStarted.
        /// </summary>
        bool _connecting;
        float _connectStarted;

        public static void OpenMenu()
        {
            MenuOpen = true;
            TorvonoInput.Block("online", true);
        }

        public static void CloseMenu()
        {
            // Returns early when the menu is already shut, so calling this twice (Update, then
            // OnDestroy) does nothing the second time.
            if (!MenuOpen) return;
            MenuOpen = false;
            PlayerPrefs.Save();
            TorvonoInput.TypingText = false;
            TorvonoInput.Block("online", false);
        }

        public static bool MenuOpen { get; private set; }

        void Awake()
        {
            if (Instance && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            var net = GetComponent<NetworkManager>();
            var cfg = net.NetworkConfig;
            cfg.EnableSceneManagement = true;
            // Without approval turned on, Approve is never asked, and a client joining a full game
            // would get no reason back.
            cfg.ConnectionApproval = true;          // so a full game says why
        }

        void Start()
        {
            // A duplicate that Awake has already marked for destruction must not register
            // callbacks or static hooks.
            if (Instance != this) return;
            var net = GetComponent<NetworkManager>();
            net.ConnectionApprovalCallback = Approve;
            net.OnClientConnectedCallback += OnConnected;
            net.OnClientDisconnectCallback += OnDisconnected;

            // every damage source in the game checks with the session first — see Health.Intercept
            Health.Intercept = Intercept;
            CombatVfx.LocalFieldPlaced += ShareField;
            CombatVfx.LocalAreaHeal += ShareHeal;

            // Must come after the hooks above; a -torvonoHost or -torvonoJoin argument starts the
            // session right here.
            ReadCommandLine();
            NetSelfTest.StartIfAsked();
        }

        void OnDestroy()
        {
            var net = GetComponent<NetworkManager>();
            if (net)
            {
                net.OnClientConnectedCallback -= OnConnected;
                net.OnClientDisconnectCallback -= OnDisconnected;
                // This runs before the Instance check, so any NetSession being destroyed stops its
                // own manager, not just the kept one.
                if (net.IsListening) net.Shutdown();
            }
            if (Instance != this) return;
            Instance = null;
            Health.Intercept = null;
            CombatVfx.LocalFieldPlaced -= ShareField;
            CombatVfx.LocalAreaHeal -= ShareHeal;
            CloseMenu();
        }

        void Update()
        {
            if (MenuOpen)
            {
                // The close key is ignored while typing, so letters typed into the address or name
                // field don't shut the menu.
                if (TorvonoInput.OnlinePressed || TorvonoInput.EscapePressed || (!TorvonoInput.TypingText && TorvonoInput.MenuClosePressed)) CloseMenu();
            }
            else if (TorvonoInput.OnlinePressed && !TorvonoInput.GameplayBlocked) OpenMenu();

            // a failed connection attempt is quiet; make that visible instead of hanging
            if (_connecting && !IsOnline)
            {
                // IsOnline going false while a join is pending means the transport gave up on its
                // own.
                _connecting = false;
                Status = "Could not connect";
            }
            else if (_connecting && Manager.IsConnectedClient)
                _connecting = false;
            else if (_connecting && Time.unscaledTime - _connectStarted > 12f)
            {
                // Leave sets Status to "Offline"; the next line replaces that with the reason.
                Leave();
                Status = "No answer from that address";
                PrototypeHUD.Show("No answer. Check the address, and that the host's port 7777 is open.", 4f);
            }

            // Runs after the checks above, so once connected the live player count replaces any
            // connecting text.
            if (IsHost) Status = $"Hosting  ·  {PlayerCount}/{MaxPlayers} players";
            else if (IsClientOnly && Manager.IsConnectedClient) Status = $"Joined  ·  {PlayerCount} players";
        }

        // ---- starting and stopping ------------------------------------------------------------

        public bool Host(ushort port = DefaultPort)
        {
            // Refuses a second session; the game is saved first, before the world can start to
            // change for everyone.
            if (IsOnline) return false;
            SaveSystem.Instance?.Save();
            var t = GetComponent<UnityTransport>();
            // Listens on every interface, so both LAN and forwarded connections reach it.
            t.SetConnectionData("0.0.0.0", port, "0.0.0.0");
            _lanAddress = LanAddress();             // the one place worth having this text — never per frame
            var ok = Manager.StartHost();
            // Joining clients load the host's scenes additively instead of replacing what they
            // have loaded.
            if (ok) Manager.SceneManager.SetClientSynchronizationMode(LoadSceneMode.Additive);
            Status = ok ? "Hosting" : "Could not host (is the port in use?)";
            if (ok) PrototypeHUD.Show($"You're hosting!  Friends join with:  {CachedLanAddress}", 5f);
            return ok;
        }

        public bool Join(string address, ushort port = DefaultPort)
        {
            // A blank address is rejected before anything is saved or started.
            if (IsOnline || string.IsNullOrWhiteSpace(address)) return false;
            SaveSystem.Instance?.Save();
            LastAddress = address;
            var t = GetComponent<UnityTransport>();
            // A null listen address leaves the transport's client-side default in place.
            t.SetConnectionData(address.Trim(), port, null);
            var ok = Manager.StartClient();
            Status = ok ? $"Connecting to {address}..." : "Could not start";
            _connecting = ok;
            _connectStarted = Time.unscaledTime;
            return ok;
        }

        public void Leave()
        {
            // Safe to call offline; it then only clears the pending flag and status.
            if (Manager && Manager.IsListening) Manager.Shutdown();
            _connecting = false;
            Status = "Offline";
        }

        void Approve(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            var accepted = Manager.ConnectedClientsIds.Count < MaxPlayers;
            response.Approved = accepted;
            // Every approved client gets a player object spawned for it.
            response.CreatePlayerObject = true;
            if (!accepted) response.Reason = $"This game is full ({MaxPlayers} players).";
        }

        void OnConnected(ulong clientId)
        {
            if (IsHost && clientId != Manager.LocalClientId) PrototypeHUD.Show("A player joined your game!", 2.5f);
            else if (clientId == Manager.LocalClientId && !Manager.IsServer) PrototypeHUD.Show("Joined! Say salam to everyone.", 3f);
            Debug.Log($"[Torvono] Online: client {clientId} connected ({(Manager.IsServer ? "host" : "client")})");
        }

        void OnDisconnected(ulong clientId)
        {
            Debug.Log($"[Torvono] Online: client {clientId} disconnected");
            // During shutdown the manager may already be gone; the log line above is still
            // written.
            if (!Manager) return;
            // a client that can no longer reach its host goes back to a still world
            if (!Manager.IsServer && (clientId == Manager.LocalClientId || clientId == NetworkManager.ServerClientId))
            {
                PrototypeHUD.Show(string.IsNullOrEmpty(Manager.DisconnectReason) ? "Disconnected from the game." : Manager.DisconnectReason, 3f);
                Status = "Offline";
                _connecting = false;
                return;
            }
            if (IsHost) PrototypeHUD.Show("A player left.", 2f);
        }

        // ---- damage: report a hit on a networked enemy, don't make one ----------------------------

        static bool Intercept(Health target, float amount, GameObject source, bool crit)
        {
            // A true result tells Health the hit is handled elsewhere. Only a pure client holds
            // damage back; a host or a solo game lets Health apply it locally.
            if (!IsClientOnly) return false;                          // server / solo: deal it locally
            var netEnemy = target.GetComponent<NetEnemy>();
            if (!netEnemy || !netEnemy.IsSpawned) return false;       // a plain local enemy
            // The server applies the damage. The number is shown here at once, so the hit still
            // feels immediate on the client.
            netEnemy.RequestDamage(amount);
            DamageNumbers.Spawn(target.transform.position + Vector3.up * target.numberHeight,
                Mathf.RoundToInt(amount).ToString(), crit ? DamageNumbers.CritColor : DamageNumbers.HitColor, crit);
            return true;
        }

        static void ShareField(FieldType type, Vector3 at, float radius, float seconds)
        {
            // Offline, or before the local NetPlayer exists, the field stays only on this machine.
            if (IsOnline && NetPlayer.Local) NetPlayer.Local.ShareField(type, at, radius, seconds);
        }

        static void ShareHeal(Vector3 at, float radius, float amount)
        {
            if (IsOnline && NetPlayer.Local) NetPlayer.Local.ShareHeal(at, radius, amount);
        }

        // ---- helpers --------------------------------------------------------------------------

        /// <summary>The connected client a body belongs to, for targeting bookkeeping.</summary>
        public static ulong? ClientOf(GameObject go)
        {
            // Bodies with a NetPlayer map to their owner; the local player's own body maps to this
            // machine's client id. Anything else, or no manager, gives null.
            if (!go || !Manager) return null;
            var np = go.GetComponent<NetPlayer>();
            if (np) return np.OwnerClientId;
            var ps = PlayerStats.Instance;
            return ps && go == ps.gameObject ? Manager.LocalClientId : (ulong?)null;
        }

        /// <summary>This machine's address on the local network, for the host to read out.</summary>
        public static string LanAddress()
        {
            // Returns the first IPv4 address, in the order the OS lists them, on an interface that
            // is up and not loopback, skipping link-local 169.254 addresses. Any exception, or
            // finding nothing, falls back to 127.0.0.1.
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork &&
                            !addr.Address.ToString().StartsWith("169.254"))
                            return addr.Address.ToString();
                }
            }
            catch (Exception) { }
            return "127.0.0.1";
        }

        static string Clean(string name)
        {
            // For example, "  Sami  " becomes "Sami", a 25-character name is cut to its first 20,
            // and an all-space name becomes "Diver".
            name = (name ?? "").Trim();
            if (name.Length > 20) name = name.Substring(0, 20);
            return name.Length == 0 ? "Diver" : name;
        }

        void ReadCommandLine()
        {
            var args = Environment.GetCommandLineArgs();
            // The name pass runs first, so the name is in place before any host or join in the
            // second pass, whatever the order of the arguments.
            for (var i = 0; i < args.Length; i++)
                if (args[i] == "-torvonoName" && i + 1 < args.Length) _name = Clean(args[i + 1]);
            for (var i = 0; i < args.Length; i++)
            {
                // Host and Join refuse once a session is up, so if several of these arguments are
                // given, only the first that starts takes effect.
                if (args[i] == "-torvonoHost") Host(DefaultPort);
                else if (args[i] == "-torvonoJoin" && i + 1 < args.Length) Join(args[i + 1], DefaultPort);
            }
        }
    }
}
