using System.Collections.Generic;
using UnityEngine;
using Torvono.Combat;
using Torvono.Enemies;
using Torvono.Gathering;
using Torvono.Loot;
using Torvono.Player;
using Torvono.Story;

using Torvono.Crafting;

using Torvono.Audio;
using Torvono.Core;
using Torvono.Farm;
using Torvono.Housing;
using Torvono.Account;
using Torvono.Mounts;
using Torvono.Net;
using Torvono.Trade;

namespace Torvono.Game
{
    /// <summary>The game's whole on-screen interface, drawn with IMGUI: status
    /// panels and bars, the ability bar, menus and screens, and the world map.</summary>
    public class PrototypeHUD : MonoBehaviour
    {
        public ThirdPersonController player;
        public Font arabicFont;

        public static bool ArabicFirst = true;

        private static readonly Color PanelColor = new Color(0.05f, 0.1f, 0.12f, 0.72f);
        private static readonly Color HealthColor = new Color(0.78f, 0.2f, 0.18f);
        private static readonly Color EnduranceColor = new Color(0.95f, 0.78f, 0.25f);
        private static readonly Color XpBarColor = new Color(0.6f, 0.42f, 0.95f);
        private static readonly Color EnemyBarColor = new Color(0.85f, 0.25f, 0.2f);
        private static readonly Color TrackColor = new Color(0f, 0f, 0f, 0.55f);

        private bool _showHelp = true;
        private PlayerCombat _combat;
        private PlayerStats _stats;
        private Health _health;
        private PlayerInteractor _interactor;
        private Buffs _buffs;
        private Inventory _bag;
        private Gatherer _gatherer;
        private bool _showBag;
        private string _lootTitle;
        private Color _lootColor;
        private LootRoll _loot;
        private float _lootUntil;

        private Camera _camera;
        private float _startTime;
        private float _finishTime = -1f;
        private string _message;
        private float _messageUntil;
        private float _scale = 1f;
        private float _uiOffset;

        private GUIStyle _label, _small, _smallCentered, _smallRight, _big, _center, _number, _numberBig, _key;
        private GUIStyle _dialogue, _subtitle, _arabic, _arabicSmall, _arabicGold, _arabicTiny, _buffStyle, _buffStyleLeft;
        private Texture2D _white;
        private Breath _breath;
        private Vector2 _mapCenter;
        private float _mapZoom = 1f;
        private float _mapPlacesAt = -100f;
        private List<(Vector3 at, string what)> _mapDetails;
        private const float MaxMapZoom = 21f;
        private static Texture2D _coin;
        private static Texture2D _horseshoe;
        private List<(Vector3 at, bool coin, string name)> _mapPlaces;
        private string _nameField;
        private string _addressField;
        private int _optionsTab;
        private string _customW;
        private string _customH;
        private string _zoneName;
        private float _zoneShownAt = -100f;
        private World.Zone _zone;
        private static bool _escapeUsed;

        private CharacterLook _look;

        public static PrototypeHUD Instance { get; private set; }

        /// <summary>Whether the bag panel is shown.</summary>
        public bool BagOpen
        {
            get => _showBag;
            set => _showBag = value;
        }

        private void Awake()
        {
            Instance = this;
            // A scene reload must not leave chat, menus or clicks blocked behind it.
            TorvonoInput.ClearBlocks();
            NetSession.CloseMenu();
            OptionsOpen = false;
            PauseOpen = false;
        }

        private void Start()
        {
            _startTime = Time.time;
            _camera = Camera.main;
            if (player != null)
            {
                _combat = player.GetComponent<PlayerCombat>();
                _stats = player.GetComponent<PlayerStats>();
                _health = player.GetComponent<Health>();
                _interactor = player.GetComponent<PlayerInteractor>();
                _buffs = player.GetComponent<Buffs>();
                _bag = player.GetComponent<Inventory>();
                _gatherer = player.GetComponent<Gatherer>();
                _breath = player.GetComponent<Breath>();
                _look = player.GetComponentInChildren<CharacterLook>();
            }
        }

        public static void Show(string message, float seconds = 2.5f)
        {
            if (Instance == null) return;
            Instance._message = message;
            Instance._messageUntil = Time.time + seconds;
        }

        public void CompletePuzzle()
        {
            if (_finishTime >= 0f) return;
            _finishTime = Time.time - _startTime;
            int falls = player != null ? player.Falls : 0;
            Show($"You found the first Torvono shard!\nTime {FormatTime(_finishTime)}   Falls {falls}",
                10f);
        }

        /// <summary>A roll someone just collected, shown for a few seconds: the
        /// rupees, the experience and the items.</summary>
        public void ShowLoot(string title, Color color, LootRoll roll)
        {
            _lootTitle = title;
            _lootColor = color;
            _loot = roll;
            _lootUntil = Time.time + 6f;
        }

        private void Update()
        {
            if (TorvonoInput.HelpPressed) _showHelp = !_showHelp;
            if (TorvonoInput.LanguagePressed) ArabicFirst = !ArabicFirst;

            if (TorvonoInput.InventoryPressed) _showBag = !_showBag;

            // Any open screen frees the pointer. Escape opens the pause menu only
            // when nothing else used it this frame.
            TorvonoInput.MenuWantsPointer = CraftingStation.Open != null || HousingMenu.Open != HousingMenu.Kind.None
                || TradingPost.Open != null || Stable.Open != null || CharacterCreator.IsOpen || PlayerAccount.ScreenOpen
                || (ClassSelect.Instance != null && ClassSelect.Instance.IsOpen) || NetSession.MenuOpen || OptionsOpen || PauseOpen || WorldMapView.IsOpen;
            if (OptionsOpen)
            {
                if (TorvonoInput.OptionsPressed || TorvonoInput.EscapePressed || (!TorvonoInput.TypingText && TorvonoInput.MenuClosePressed)) CloseOptions();
            }
            else if (TorvonoInput.OptionsPressed && !TorvonoInput.GameplayBlocked)
            {
                OpenOptions();
            }

            if (PauseOpen)
            {
                if (TorvonoInput.EscapePressed || (!TorvonoInput.TypingText && TorvonoInput.MenuClosePressed)) ClosePause();
            }
            else if (TorvonoInput.EscapePressed && !TorvonoInput.GameplayBlocked && !TorvonoInput.JustUnblocked && !_escapeUsed && Cursor.lockState == CursorLockMode.None)
            {
                OpenPause();
            }
            _escapeUsed = false;

            DamageNumbers.Active.RemoveAll(e => Time.time - e.Time > 1f);
        }

        public static bool OptionsOpen { get; private set; }

        /// <summary>Closes the options screen and saves the settings.</summary>
        public static void CloseOptions()
        {
            if (!OptionsOpen) return;
            OptionsOpen = false;
            TorvonoInput.TypingText = false;
            TorvonoInput.Block("options", false);
            GameSettings.Save();
        }

        private void OnGUI()
        {
            EnsureStyles();
            TorvonoInput.TypingText = (NetSession.MenuOpen || OptionsOpen || CharacterCreator.IsOpen || PlayerAccount.ScreenOpen) && GUIUtility.keyboardControl != 0;
            _scale = Mathf.Max(1f, Screen.height / 900f);
            float w = Screen.width / _scale;
            float h = Screen.height / _scale;
            _uiOffset = 0f;
            if (GameSettings.CenterUi && GameSettings.IsVeryWide(w, h))
            {
                // Lay out in a 16:9 slice down the middle.
                float narrow = h * 16f / 9f;
                _uiOffset = (w - narrow) / 2f;
                w = narrow;
            }
            GUI.matrix = Matrix4x4.TRS(new Vector3(_uiOffset * _scale, 0f, 0f), Quaternion.identity, new Vector3(_scale, _scale, 1f));

            DrawWorldText();
            DrawWaypoint(w, h);
            DrawBossBar(w);
            if (!CharacterCreator.IsOpen)
            {
                DrawInfoPanel();
                if (_showHelp) DrawHelp();
            }
            DrawQuestTracker(w);
            DrawSkillBar(w, h);
            DrawXpBar(w, h);
            DrawInteractPrompt(w, h);
            DrawGatherBar(w, h);
            if (_showBag) DrawBag(w, h);
            DrawLoot(w, h);
            DrawDialogue(w, h);
            DrawCraftingMenu(w, h);
            DrawTradingPost(w, h);
            DrawStable(w, h);
            DrawBuildingProgress(w, h);
            DrawBuilderMenu(w, h);
            DrawStorageMenu(w, h);
            DrawPenMenu(w, h);
            DrawClassSelect(w, h);
            DrawCharacterCreator(w, h);
            DrawLogin(w, h);
            DrawOnlineStatus(w);
            DrawUpdateBanner(w);
            DrawOnlineMenu(w, h);
            DrawOptions(w, h);
            DrawPause(w, h);
            DrawZoneBanner(w);
            DrawAchievementBanner(w);
            DrawWorldMap(w, h);

            if (!string.IsNullOrEmpty(_message) && Time.time < _messageUntil)
            {
                Fill(new Rect(w / 2 - 260, 40, 520, 90), PanelColor);
                GUI.Label(new Rect(w / 2 - 250, 48, 500, 76), _message, _big);
            }
        }

        private void DrawInfoPanel()
        {
            float elapsed = _finishTime >= 0f ? _finishTime : Time.time - _startTime;
            Fill(new Rect(16, 16, 250, 100), PanelColor);
            string career = _combat != null ? PlayerCombat.ClassName(_combat.CurrentClass) : "";
            string who = _look != null && !string.IsNullOrEmpty(_look.CharacterName) ? _look.CharacterName : "TORVONO";
            GUI.Label(new Rect(28, 22, 230, 22), $"{who}  ·  {TorvonoVersion.Current}  ·  {career}", _label);
            GUI.Label(new Rect(28, 44, 230, 22), $"Time  {FormatTime(elapsed)}     Falls  {(player != null ? player.Falls : 0)}", _label);
            if (_stats != null)
            {
                GUI.Label(new Rect(28, 66, 230, 22), $"Level  {_stats.Level}", _label);
                GUI.Label(new Rect(28, 88, 230, 22), PlayerStats.FormatMoney(_stats.Rupees), _label);
            }
            if (_bag != null)
            {
                Fill(new Rect(16, 116, 250, 22), PanelColor);
                string token = _stats != null ? $"     Torvono tokens  {_stats.TorvonoTokens}" : "";
                GUI.Label(new Rect(28, 117, 240, 20), $"Bag  {_bag.SlotsUsed}/{_bag.Slots}{token}", _small);
            }
        }

        private void DrawHelp()
        {
            string keys =
                "WASD / arrows  move     Q E  turn left / right\n" +
                "Shift  sprint     Space  jump\n" +
                (GameSettings.Mouse == MouseStyle.Gw2
                    ? "Right mouse (hold)  look   Both  run   Wheel  zoom\n1  Pearl Slash (hold)\n"
                    : "Mouse  look     Wheel  zoom\nLeft click / 1  Pearl Slash (hold)\n") +
                "1-5  attacks   6  full heal (15 s)   V  dodge\n" +
                "7 8 9  buffs     0  elite skill\n" +
                "C  change class (Diver / Nahham / Nokhatha)\n" +
                "I  bag     F  gather / workshops / build your house\n" +
                "F  talk / open / gather     F1  back to checkpoint\n" +
                "L  Arabic / English   F5  save   H  hide\n" +
                "Esc  mouse   M  map   X  horse   O  online   P  options\n" +
                "Swim: Space up, Ctrl down (or look down)\n" +
                "Torvono version " + TorvonoVersion.Current;
            Fill(new Rect(16, 146, 330, 250), PanelColor);
            GUI.Label(new Rect(28, 152, 310, 244), keys, _small);
        }

        private void DrawSkillBar(float w, float h)
        {
            if (_combat == null || _health == null) return;
            float startX = w / 2 - 180;
            float barY = h - 150;

            // Endurance bar.
            Bar(new Rect(startX, barY, 360, 8), _combat.Endurance / _combat.maxEndurance, EnduranceColor);

            // Breath bar: only while holding breath or not yet full again.
            if (_breath != null && (_breath.Holding || _breath.Fraction < 0.999f))
            {
                Color breathColor = _breath.Fraction > 0.25f ? new Color(0.35f, 0.75f, 1f) : new Color(1f, 0.35f, 0.3f);
                Bar(new Rect(startX + 72, barY - 46, 360 * 0.6f, 10), _breath.Fraction, breathColor);
                GUI.Label(new Rect(startX, barY - 62, 360, 16), $"Breath  {Mathf.CeilToInt(_breath.Remaining)} s", _smallCentered);
            }

            // Health
            Bar(new Rect(startX, barY + 12, 360, 20), _health.Fraction, HealthColor);
            GUI.Label(new Rect(startX, barY + 12, 360, 20),
                $"{Mathf.CeilToInt(_health.Current)} / {Mathf.RoundToInt(_health.maxHealth)}", _center);

            // Buffs just above health
            if (_buffs != null)
            {
                var buffs = new List<string>();
                foreach (var (kind, left) in _buffs.Active())
                    buffs.Add($"{Buffs.Label(kind)} {Mathf.CeilToInt(left)}s");
                if (buffs.Count > 0)
                    GUI.Label(new Rect(startX, barY - 24, 360, 20), string.Join("   ·   ", buffs), _buffStyle);
            }

            // Ability bar: the first five skills, the heal, the rest, then dodge.
            var skills = _combat.Skills;
            const int SlotsPerRow = 5;
            int rowCount = Mathf.Min(SlotsPerRow, skills.Length);
            int totalSlots = skills.Length + 2; // skills, then heal, then dodge
            float barWidth = totalSlots * 52 + (totalSlots - 1) * 6 + 48;
            float x = w / 2 - barWidth / 2;
            float rowY = barY + 40;
            void DrawSkill(PlayerCombat.Skill s)
            {
                DrawSlot(new Rect(x, rowY, 52, 52), s.Key, UseArabic ? s.ArabicName : s.Name, s.Fraction, s.Remaining);
                x += 58;
            }

            for (int i = 0; i < rowCount; i++)
                DrawSkill(skills[i]);
            x += 16;
            DrawSkill(_combat.HealSkill);
            x += 16;
            for (int i = rowCount; i < skills.Length; i++)
            {
                if (i == skills.Length - 1 && skills.Length > SlotsPerRow) x += 8;
                DrawSkill(skills[i]);
            }
            x += 16;
            float dodgeRemaining = Mathf.Max(0f, _combat.dodgeCost - _combat.Endurance) / _combat.dodgeCost;
            DrawSlot(new Rect(x, rowY, 52, 52), "V", UseArabic ? "تفادي" : "Dodge", dodgeRemaining, 0f);
        }

        private void DrawSlot(Rect r, string key, string name, float cooldownFraction, float remaining)
        {
            Fill(r, PanelColor);
            Fill(new Rect(r.x, r.y, r.width, 2f), EnduranceColor);
            GUI.Label(new Rect(r.x + 4, r.y + 2, 20, 18), key, _key);
            // Arabic names are drawn right-to-left with the Arabic font.
            if (ArabicText.ContainsArabic(name)) DrawArabicCentered(new Rect(r.x, r.y + 22, r.width, 30), name, _arabicTiny);
            else GUI.Label(new Rect(r.x, r.y + 18, r.width, 36), name, _smallCentered);
            if (cooldownFraction <= 0f) return;
            float darkHeight = r.height * cooldownFraction;
            Fill(new Rect(r.x, r.y + r.height - darkHeight, r.width, darkHeight), new Color(0f, 0f, 0f, 0.6f));
            if (remaining > 0f)
                GUI.Label(r, Mathf.CeilToInt(remaining).ToString(), _numberBig);
        }

        private void DrawXpBar(float w, float h)
        {
            if (_stats == null || WorldMapView.IsOpen) return;
            bool maxed = _stats.Level >= _stats.maxLevel;
            float fraction = maxed ? 1f : (float)_stats.Xp / _stats.XpToNext;
            Bar(new Rect(0, h - 10, w, 10), fraction, XpBarColor);
            string text = maxed ? $"Level {_stats.Level}  (max)" : $"Level {_stats.Level}    {_stats.Xp} / {_stats.XpToNext} XP";
            GUI.Label(new Rect(w / 2 - 150, h - 30, 300, 20), text, _center);
            if (Achievements.Points > 0)
                GUI.Label(new Rect(w - 210, h - 30, 200, 20),
                    $"Achievement points: {Achievements.Points}",
                    new GUIStyle(_center) { alignment = TextAnchor.MiddleRight, normal = { textColor = EnduranceColor } });
        }

        /// <summary>A banner at the top when an achievement is earned, with the
        /// points it paid and its title, in Arabic too when Arabic is shown.</summary>
        private void DrawAchievementBanner(float w)
        {
            float age = Time.time - Achievements.LastTime;
            if (age > 5f || Achievements.LastTitle == null) return;
            float fade = Mathf.Clamp01(Mathf.Min(age / 0.3f, (5f - age) / 0.8f));
            bool arabic = arabicFont != null && UseArabic;
            float h = arabic ? 92 : 64;
            Rect r = new Rect(w / 2 - 230, 96, 460, h);
            Fill(r, new Color(0.08f, 0.06f, 0.02f, 0.85f * fade));
            Fill(new Rect(r.x, r.y, r.width, 3), new Color(EnduranceColor.r, EnduranceColor.g, EnduranceColor.b, fade));
            Fill(new Rect(r.x, r.yMax - 3, r.width, 3), new Color(EnduranceColor.r, EnduranceColor.g, EnduranceColor.b, fade));
            var gold = new GUIStyle(_center) { normal = { textColor = new Color(1f, 0.85f, 0.45f, fade) } };
            GUI.Label(new Rect(r.x, r.y + 6, r.width, 18), $"Achievement unlocked  +{Achievements.LastPoints} points", gold);
            var big = new GUIStyle(_big) { fontSize = 20, normal = { textColor = new Color(1, 1, 1, fade) } };
            GUI.Label(new Rect(r.x, r.y + 26, r.width, 28), Achievements.LastTitle, big);
            if (arabic)
                DrawArabicCentered(new Rect(r.x, r.y + 56, r.width, 30), Achievements.LastArabic, new GUIStyle(_arabicGold) { normal = { textColor = new Color(1f, 0.85f, 0.45f, fade) } });
        }

        /// <summary>Where the story is telling you to go next: the current chapter's
        /// title and objective, in Arabic when Arabic is shown first.</summary>
        private void DrawQuestTracker(float w)
        {
            var quest = Torvono.Story.QuestManager.Instance;
            if (quest == null) return;
            bool arabic = UseArabic;
            float h = arabic ? 84 : 64;
            Fill(new Rect(w - 356, 16, 340, h), PanelColor);
            Fill(new Rect(w - 19, 16, 3, h), EnduranceColor);
            if (arabic)
            {
                DrawArabic(new Rect(w - 350, 18, 322, 30), quest.ChapterTitleArabic, _arabicGold);
                DrawArabic(new Rect(w - 350, 48, 322, 34), quest.ObjectiveArabic, _arabicSmall);
            }
            else
            {
                GUI.Label(new Rect(w - 344, 22, 320, 20), quest.ChapterTitle, _key);
                GUI.Label(new Rect(w - 344, 42, 320, 36), quest.Objective, _label);
            }
        }

        /// <summary>A pin at the quest's waypoint.</summary>
        private void DrawWaypoint(float w, float h)
        {
            var quest = Torvono.Story.QuestManager.Instance;
            if (quest == null || _camera == null || player == null) return;
            if (quest.Waypoint is not { } target) return;
            DrawPin(w, h, target, EnduranceColor, new Color(0.35f, 0.25f, 0.05f));
        }

        /// <summary>A diamond pinned to a point in the world, moved to the screen's
        /// edge when it lies behind the camera, with a caption and the distance
        /// under it.</summary>
        private void DrawPin(float w, float h, Vector3 target, Color outer, Color inner, string caption = null)
        {
            if (_camera == null || player == null) return;
            Vector3 screen = _camera.WorldToScreenPoint(target);
            bool behind = screen.z < 0; // behind us: pin it to the edge toward it
            Vector2 p = new Vector2(screen.x / _scale - _uiOffset, (Screen.height - screen.y) / _scale);
            if (behind) p = new Vector2(w - p.x, h - 60);
            p.x = Mathf.Clamp(p.x, 40, w - 40);
            p.y = Mathf.Clamp(p.y, 110, h - 170);
            float distance = Vector3.Distance(player.transform.position, target);
            if (distance < 4f) return;
            Matrix4x4 before = GUI.matrix;
            GUIUtility.RotateAroundPivot(45, p * _scale + new Vector2(_uiOffset * _scale, 0f));
            Fill(new Rect(p.x - 9, p.y - 9, 18, 18), outer);
            Fill(new Rect(p.x - 5, p.y - 5, 10, 10), inner);
            GUI.matrix = before;
            string label = caption != null ? $"{caption}  {Mathf.RoundToInt(distance)} m" : $"{Mathf.RoundToInt(distance)} m";
            GUI.Label(new Rect(p.x - 70, p.y + 12, 140, 18), label, _center);
        }

        /// <summary>The boss's bar: its name in either language, its health and
        /// the number of hits it has taken.</summary>
        private void DrawBossBar(float w)
        {
            DrawTownBossBar(w);
            var boss = HmaratBoss.Instance;
            if (boss == null || !boss.IsEngaged) return;
            float x = w / 2 - 280f, y = 172;
            Fill(new Rect(x - 8, y - 30, 576, 58), PanelColor);
            if (UseArabic) DrawArabic(new Rect(x, y - 30, 560, 28), boss.arabicName, _arabicGold);
            else GUI.Label(new Rect(x, y - 26, 560, 22), boss.displayName, new GUIStyle(_key) { alignment = TextAnchor.MiddleCenter, fontSize = 15 });
            Bar(new Rect(x, y, 560, 16), boss.Health.Fraction, new Color(0.95f, 0.45f, 0.12f));
            Fill(new Rect(x + 280 - 1, y - 2, 2, 20), Color.white);
            GUI.Label(new Rect(x, y, 560, 16), $"{Mathf.CeilToInt(boss.Health.Current)}   ·   hits taken {boss.HitsTaken}", _center);
        }

        /// <summary>The town boss near you, with how many players are fighting it.</summary>
        private void DrawTownBossBar(float w)
        {
            if (player == null) return;
            var boss = WorldBoss.Near(player.transform.position);
            if (boss == null) return;
            float x = w / 2 - 280f, y = 172;
            Fill(new Rect(x - 8, y - 30, 576, 78), PanelColor);
            if (UseArabic) DrawArabic(new Rect(x, y - 30, 560, 28), boss.Ai.arabicName, _arabicGold);
            else GUI.Label(new Rect(x, y - 26, 560, 22), $"{boss.Ai.displayName}   Lv {boss.Ai.level}", new GUIStyle(_key) { alignment = TextAnchor.MiddleCenter, fontSize = 15 });
            Bar(new Rect(x, y, 560, 16), boss.Ai.Health.Fraction, new Color(0.75f, 0.12f, 0.1f));
            GUI.Label(new Rect(x, y, 560, 16), $"{Mathf.CeilToInt(boss.Ai.Health.Current)} / {Mathf.CeilToInt(boss.Ai.Health.maxHealth)}", _center);
            string extra = boss.Scale > 1.0001f ? $"   ·   +{Mathf.RoundToInt((boss.Scale - 1f) * 100f)}% stronger" : "";
            GUI.Label(new Rect(x, y + 20, 560, 18), $"Lv {boss.Ai.level} town boss   ·   {boss.Fighters} fighting{extra}   ·   +3% per 10 players", _smallCentered);
        }

        private void DrawInteractPrompt(float w, float h)
        {
            if (_interactor == null || _interactor.Current == null
                || CraftingStation.Open != null || HousingMenu.Open != HousingMenu.Kind.None || TradingPost.Open != null || Stable.Open != null) return;
            if (DialogueRunner.Instance != null && DialogueRunner.Instance.IsOpen) return;
            Rect r = new Rect(w / 2 - 160, h - 202, 320, 34);
            Fill(r, PanelColor);
            if (UseArabic)
            {
                GUI.Label(new Rect(r.x + 10, r.y, 40, r.height), "[F]", _key);
                DrawArabic(new Rect(r.x + 46, r.y + 1, r.width - 60, r.height),
                    _interactor.Current.PromptArabic, _arabicSmall);
            }
            else
            {
                GUI.Label(r, "[F]  " + _interactor.Current.Prompt, _center);
            }
        }

        private void DrawDialogue(float w, float h)
        {
            var runner = DialogueRunner.Instance;
            if (runner == null || !runner.IsOpen) return;
            var line = runner.Current;
            float width = Mathf.Min(780f, w - 40f);
            Rect r = new Rect(w / 2 - width / 2, h - 250, width, 170);
            Fill(r, new Color(0.04f, 0.08f, 0.1f, 0.92f));
            Fill(new Rect(r.x, r.y, r.width, 3), EnduranceColor);
            float textWidth = r.width - 36;
            if (UseArabic && !string.IsNullOrEmpty(line.Arabic))
            {
                DrawArabic(new Rect(r.x + 18, r.y + 6, textWidth, 30), line.SpeakerArabic, _arabicGold);
                float used = DrawArabic(new Rect(r.x + 18, r.y + 38, textWidth, 90), line.Arabic, _arabic);
                GUI.Label(new Rect(r.x + 18, r.y + 40 + used, textWidth, 44), line.English, _subtitle);
            }
            else
            {
                GUI.Label(new Rect(r.x + 18, r.y + 12, 300, 22), line.Speaker, _key);
                GUI.Label(new Rect(r.x + 18, r.y + 38, textWidth, 70), line.English, _dialogue);
                if (arabicFont != null && !string.IsNullOrEmpty(line.Arabic))
                    DrawArabic(new Rect(r.x + 18, r.y + 104, textWidth, 40), line.Arabic, _arabicSmall);
            }
            GUI.Label(new Rect(r.x + 18, r.y + r.height - 24, textWidth, 20),
                $"{runner.Index + 1}/{runner.Count}     F / Space / click  continue     L  language", _smallRight);
        }

        private void DrawLoot(float w, float h)
        {
            if (Time.time > _lootUntil || _loot.Items == null) return;
            int rows = 2 + _loot.Items.Count;
            float boxHeight = 46 + rows * 22;
            Rect r = new Rect(w - 316, h / 2 - boxHeight / 2, 300, boxHeight);
            Fill(r, PanelColor);
            Fill(new Rect(r.x, r.y, r.width, 3), _lootColor);
            var titleStyle = new GUIStyle(_key) { fontSize = 16, normal = { textColor = _lootColor } };
            GUI.Label(new Rect(r.x + 14, r.y + 10, 280, 22), _lootTitle, titleStyle);
            float rowY = r.y + 40;
            GUI.Label(new Rect(r.x + 14, rowY, 280, 20), PlayerStats.FormatMoney(_loot.Rupees), _label);
            rowY += 22;
            if (_loot.Xp > 0)
                GUI.Label(new Rect(r.x + 14, rowY, 280, 20), $"{_loot.Xp} XP", _label);
            rowY += 22;
            foreach (string item in _loot.Items)
            {
                GUI.Label(new Rect(r.x + 14, rowY, 280, 20), item, _label);
                rowY += 22;
            }
        }

        private void DrawGatherBar(float w, float h)
        {
            if (_gatherer == null || !_gatherer.IsGathering) return;
            Rect r = new Rect(w / 2 - 130, h - 245, 260, 14);
            Bar(r, _gatherer.Progress, EnduranceColor);
            GUI.Label(new Rect(r.x, r.y - 22, r.width, 20), UseArabic ? "" : _gatherer.Current.Prompt + "...", _center);
            if (UseArabic)
                DrawArabicCentered(new Rect(r.x, r.y - 30, r.width, 28), _gatherer.Current.PromptArabic + "...", _arabicSmall);
        }

        /// <summary>What the player is carrying: a grid of ten slots a row, the
        /// stack under the pointer named, and the money and tokens at the bottom.</summary>
        private void DrawBag(float w, float h)
        {
            if (_bag == null) return;
            var stacks = _bag.Stacks();

            // The slot list never shrinks below what's held.
            int slots = Mathf.Max(_bag.Slots, stacks.Count);
            int gridRows = Mathf.CeilToInt(slots / 10f);

            const float width = 408;
            float height = 92 + gridRows * 38 + 44 + 34;
            Rect r = new Rect(w - width - 16, Mathf.Max(16, h / 2 - height / 2), width, height);
            Fill(r, PanelColor);
            Fill(new Rect(r.x, r.y, r.width, 3), EnduranceColor);
            if (UseArabic && arabicFont != null)
            {
                DrawArabic(new Rect(r.x + 10, r.y + 6, r.width - 24, 30), "الجنطة", _arabicGold);
            }
            else
            {
                GUI.Label(new Rect(r.x + 14, r.y + 10, 200, 22), "Bag", _key);
            }

            int used = _bag.SlotsUsed;
            Bar(new Rect(r.x + 14, r.y + 42, r.width - 28, 10), (float)used / _bag.Slots, new Color(0.55f, 0.8f, 0.5f));
            GUI.Label(new Rect(r.x + 14, r.y + 54, r.width - 28, 20),
                $"{used} / {_bag.Slots} slots     up to {_bag.StackSize} per stack", _small);

            string hovered = null;
            var pips =
                new GUIStyle(_small) { alignment = TextAnchor.LowerRight, fontSize = 11, fontStyle = FontStyle.Bold };
            var squares = new GUIStyle(_small) { alignment = TextAnchor.UpperLeft, fontSize = 10 };
            for (int i = 0; i < slots; i++)
            {
                Rect cell = new Rect(r.x + 14 + (i % 10) * 38, r.y + 80 + (i / 10) * 38, 35, 35);
                bool locked = i >= _bag.Slots; // held past the bag's size
                Fill(cell, locked ? new Color(0.35f, 0.08f, 0.08f, 0.9f) : new Color(0f, 0f, 0f, 0.45f));
                if (i < stacks.Count)
                {
                    var (item, count) = stacks[i];
                    Fill(new Rect(cell.x + 2, cell.y + 2, cell.width - 4, cell.height - 4), Items.Tint(item));
                    MapText(new Rect(cell.x + 3, cell.y + 1, cell.width - 4, 14), Items.Short(item), squares, new Color(1f, 0.92f, 0.75f));
                    MapText(new Rect(cell.x, cell.y, cell.width - 3, cell.height - 1), count.ToString(), pips, Color.white);
                    if (cell.Contains(Event.current.mousePosition))
                        hovered = $"{Items.Name(item)}   {count} / {_bag.StackSize}";
                }
            }
            float rowY = r.y + 80 + gridRows * 38 + 4;
            if (hovered != null)
            {
                GUI.Label(new Rect(r.x + 14, rowY, r.width - 28, 20), hovered, _key);
            }
            else if (stacks.Count == 0)
            {
                GUI.Label(new Rect(r.x + 14, rowY, r.width - 28, 36),
                    "Empty. Chop palms, break coral stone, dig clay outside the gate.",
                    new GUIStyle(_small) { wordWrap = true });
            }
            else
            {
                GUI.Label(new Rect(r.x + 14, rowY, r.width - 28, 20),
                    "Sell what you don't need at a Trading Post.", _small);
            }

            // The money line at the bottom edge.
            Rect pool = new Rect(r.x + 14, r.yMax - 36, r.width - 28, 28);
            Fill(pool, new Color(0f, 0f, 0f, 0.3f));
            GUI.DrawTexture(new Rect(pool.x + 6, pool.y + 4, 20, 20), CoinTexture);
            GUI.Label(new Rect(pool.x + 32, pool.y + 3, 220, 22),
                PlayerStats.FormatMoney(_stats != null ? _stats.Rupees : 0), _key);
            GUI.Label(new Rect(pool.xMax - 150, pool.y + 4, 146, 22),
                $"Torvono tokens  {(_stats != null ? _stats.TorvonoTokens : 0)}", new GUIStyle(_small) { alignment = TextAnchor.MiddleRight });
        }

        /// <summary>Maps a world point onto the map rectangle, for the square of
        /// the world shown at _mapZoom around _mapCenter.</summary>
        private Vector2 MapPoint(Vector3 world, Rect r)
        {
            float span = World.Half / _mapZoom;
            float fromX = (world.x - (_mapCenter.x - span)) / (2 * span);
            float fromZ = (world.z - (_mapCenter.y - span)) / (2 * span);
            return new Vector2(r.x + fromX * r.width, r.y + (1 - fromZ) * r.height);
        }

        /// <summary>The inverse of MapPoint: figures out the world point currently
        /// drawn at the screen position `point`. Used to zoom around the cursor.</summary>
        private Vector2 MapToWorld(Vector2 point, Rect r)
        {
            float span = World.Half / _mapZoom;
            float fromX = (point.x - r.x) / r.width;
            float fromZ = 1 - (point.y - r.y) / r.height;
            return new Vector2(_mapCenter.x - span + fromX * 2 * span, _mapCenter.y - span + fromZ * 2 * span);
        }

        /// <summary>Sets the map's zoom and keeps the centre inside the map.</summary>
        public void ZoomMapTo(float zoom, Vector2 centre)
        {
            _mapZoom = Mathf.Clamp(zoom, 1f, MaxMapZoom);
            _mapCenter = centre;
            ClampMapCenter();
        }

        private void ClampMapCenter()
        {
            float span = World.Half / _mapZoom;
            _mapCenter.x = Mathf.Clamp(_mapCenter.x, -World.Half + span, World.Half - span);
            _mapCenter.y = Mathf.Clamp(_mapCenter.y, -World.Half + span, World.Half - span);
        }

        private void ZoomMap(float factor, Vector2 anchor, Rect r)
        {
            // Zooming in on the cursor keeps the world point under it fixed on
            // screen: shift the centre by the drift.
            Vector2 before = MapToWorld(anchor, r);
            _mapZoom = Mathf.Clamp(_mapZoom * factor, 1f, MaxMapZoom);
            Vector2 after = MapToWorld(anchor, r);
            _mapCenter += before - after;
            ClampMapCenter();
        }

        /// <summary>The wheel zooms where the cursor is; left-drag moves the
        /// zoomed view (only while zoomed in).</summary>
        private void MapZoomAndPan(Rect r)
        {
            Event e = Event.current;
            if (e.type == EventType.Repaint)
            {
                float scroll = TorvonoInput.Zoom;
                if (scroll != 0 && r.Contains(e.mousePosition))
                {
                    ZoomMap(scroll > 0 ? 1.25f : 1f / 1.25f, e.mousePosition, r);
                    return;
                }
            }
            else if (e.type == EventType.MouseDrag && e.button == 0 && r.Contains(e.mousePosition) && _mapZoom > 1.01f)
            {
                float worldPerPoint = World.Size / _mapZoom / r.width;
                _mapCenter += new Vector2(-e.delta.x, e.delta.y) * worldPerPoint;
                ClampMapCenter();
                e.Use();
            }
        }

        private void MapZoomButtons(Rect r)
        {
            var big = new GUIStyle(GUI.skin.button) { fontSize = 16, fontStyle = FontStyle.Bold };
            if (GUI.Button(new Rect(r.xMax - 44, r.y + 8, 36, 32), "+", big)) ZoomMap(1.5f, r.center, r);
            if (GUI.Button(new Rect(r.xMax - 44, r.y + 44, 36, 32), "-", big)) ZoomMap(2f / 3f, r.center, r);
            if (GUI.Button(new Rect(r.xMax - 64, r.y + 80, 56, 28), "Fit", new GUIStyle(big) { fontSize = 12 }))
            {
                _mapZoom = 1f;
                _mapCenter = Vector2.zero;
            }
            if (_mapZoom > 1.01f)
                GUI.Label(new Rect(r.xMax - 120, r.y + 112, 112, 18), $"zoom x{_mapZoom:0.0}", new GUIStyle(_small) { alignment = TextAnchor.MiddleRight });
        }

        private static Texture2D HorseshoeTexture
        {
            get
            {
                if (_horseshoe != null) return _horseshoe;
                const int size = 32;
                _horseshoe = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    name = "Horseshoe",
                    filterMode = FilterMode.Bilinear
                };
                var lead = new Color(0.86f, 0.6f, 0.36f);
                var dark = new Color(0.36f, 0.2f, 0.1f);
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        Vector2 p = new Vector2(x + 0.5f - size / 2f, y + 0.5f - size / 2f);
                        float length = p.magnitude;
                        float angle = Mathf.Atan2(p.x, p.y) * Mathf.Rad2Deg; // 0 at the top
                        bool gap = Mathf.Abs(angle) < 35f;
                        Color pixel = Color.clear;
                        if (!gap && length <= 15 && length >= 7)
                            pixel = length > 13.5f || length < 8.5f ? dark : lead;
                        if (!gap && length < 12.5f && length > 10 && Mathf.Repeat(angle + 180, 45f) < 6)
                            pixel = dark; // the nail holes
                        _horseshoe.SetPixel(x, y, pixel);
                    }
                }
                _horseshoe.Apply();
                return _horseshoe;
            }
        }

        /// <summary>A gold coin: the Trading Post's marker and the money icon.</summary>
        private static Texture2D CoinTexture
        {
            get
            {
                if (_coin != null) return _coin;
                const int size = 32;
                _coin = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    name = "Rupee Coin",
                    filterMode = FilterMode.Bilinear
                };
                var gold = new Color(0.98f, 0.8f, 0.3f);
                var rim = new Color(0.72f, 0.5f, 0.12f);
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(size / 2, size / 2));
                        Color pixel = distance > 16
                            ? Color.clear
                            : distance > 13
                                ? rim
                                : Color.Lerp(gold, Color.white, Mathf.Clamp01((y - x) / 32f) * 0.4f);
                        if (distance < 9 && distance > 7) pixel = rim; // the engraved circle
                        _coin.SetPixel(x, y, pixel);
                    }
                }
                _coin.Apply();
                return _coin;
            }
        }

        private void DrawTradingPost(float w, float h)
        {
            TradingPost post = TradingPost.Open;
            GameObject who = TradingPost.User;
            if (post == null || who == null) return;
            var bag = who.GetComponent<Inventory>();
            var stats = who.GetComponent<PlayerStats>();
            if (bag == null || stats == null) return;

            var listed = new List<Item>();
            foreach (Item item in System.Enum.GetValues(typeof(Item)))
                if (TradingPost.Selling ? bag.Count(item) > 0 : Market.ForSale(item)) listed.Add(item);

            // Trade goods have a screen of their own.
            if (TradingPost.Goods)
            {
                DrawCaravanTrade(w, h, post, who, stats);
                return;
            }

            float width = Mathf.Min(700f, w - 40f);
            const float row = 36;
            bool offerTokens = !TradingPost.Selling;
            float height = 150 + (Mathf.Max(1, listed.Count) + (offerTokens ? 1 : 0)) * row;
            Rect r = new Rect(w / 2 - width / 2, Mathf.Max(16, h / 2 - height / 2), width, height);
            Fill(new Rect(-_uiOffset, 0, w + 2 * _uiOffset, h), new Color(0, 0, 0, 0.35f));
            Fill(r, new Color(0.04f, 0.08f, 0.1f, 0.95f));
            Fill(new Rect(r.x, r.y, r.width, 3), EnduranceColor);
            CloseButton(r);
            GUI.Label(new Rect(r.x + 18, r.y + 12, 400, 24), "Trading Post  -  " + post.townName,
                new GUIStyle(_key) { fontSize = 17 });
            if (arabicFont != null)
                DrawArabic(new Rect(r.xMax - 300, r.y + 8, 250, 30), "التاجر", _arabicGold);
            GUI.Label(new Rect(r.x + 18, r.y + 40, 400, 22),
                $"You have {PlayerStats.FormatMoney(stats.Rupees)}     Bag {bag.SlotsUsed}/{bag.Slots}", _label);

            var toggle = new GUIStyle(GUI.skin.button) { fontSize = 14, fontStyle = FontStyle.Bold };
            Rect sellTab = new Rect(r.x + 18, r.y + 70, 150, 32);
            Rect buyTab = new Rect(r.x + 176, r.y + 70, 150, 32);
            if (TradingPost.Selling) Fill(sellTab, new Color(1f, 0.85f, 0.45f, 0.35f));
            else Fill(buyTab, new Color(1f, 0.85f, 0.45f, 0.35f));
            if (GUI.Button(sellTab, "Sell", toggle)) TradingPost.Selling = true;
            if (GUI.Button(buyTab, "Buy", toggle)) TradingPost.Selling = false;
            if (GUI.Button(new Rect(r.x + 334, r.y + 70, 170, 32), "Trade goods", toggle))
                TradingPost.Goods = true;

            float rowY = r.y + 112;
            var small = new GUIStyle(GUI.skin.button) { fontSize = 13, fontStyle = FontStyle.Bold };

            // Torvono tokens (found only at sea, in the pearl beds): buyable here too.
            if (offerTokens)
            {
                Rect tr = new Rect(r.x + 12, rowY, width - 24, row - 4);
                Fill(tr, new Color(1f, 0.85f, 0.45f, 0.12f));
                Fill(new Rect(tr.x + 4, tr.y + 6, 20, 20), DamageNumbers.CritColor);
                GUI.Label(new Rect(tr.x + 32, tr.y + 5, 150, 22), "Torvono token", _label);
                if (arabicFont != null)
                    DrawArabic(new Rect(tr.x + 172, tr.y + 1, 110, 28), "توكن الدانة", _arabicSmall);
                GUI.Label(new Rect(tr.x + 290, tr.y + 5, 110, 22), $"have {stats.TorvonoTokens}", _small);
                GUI.Label(new Rect(tr.x + 380, tr.y + 5, 120, 22), $"{World.TokenPrice} each", _key);
                int[] tokenAmounts = new[] { 1, 5, 10 };
                for (int c = 0; c < tokenAmounts.Length; c++)
                {
                    if (GUI.Button(new Rect(tr.xMax - 186 + c * 62, tr.y + 2, 58, row - 8), "+" + tokenAmounts[c], small))
                    {
                        int bought = Market.BuyTokens(who, tokenAmounts[c]);
                        if (bought > 0) Show($"Bought {bought} Torvono token{(bought > 1 ? "s" : "")} for {PlayerStats.FormatMoney(bought * World.TokenPrice)}. One pays for a teleport.", 2.5f);
                    }
                }

                rowY += row;
            }

            if (listed.Count == 0)
            {
                GUI.Label(new Rect(r.x + 18, rowY + 6, width - 36, 24), "Nothing in your bag to sell. Gather some materials first.", _label);
            }
            foreach (Item item in listed)
            {
                Rect row_r = new Rect(r.x + 12, rowY, width - 24, row - 4);
                bool hovered = row_r.Contains(Event.current.mousePosition);
                if (hovered) Fill(row_r, new Color(1f, 0.85f, 0.45f, 0.10f));
                Fill(new Rect(row_r.x + 4, row_r.y + 6, 20, 20), Items.Tint(item));
                GUI.Label(new Rect(row_r.x + 32, row_r.y + 5, 150, 22), Items.Name(item), _label);
                if (arabicFont != null) DrawArabic(new Rect(row_r.x + 172, row_r.y + 1, 110, 28), Items.ArabicName(item), _arabicSmall);
                int price = TradingPost.Selling ? Market.SellPrice(item) : Market.BuyPrice(item);
                GUI.Label(new Rect(row_r.x + 290, row_r.y + 5, 110, 22), $"have {bag.Count(item)}", _small);
                GUI.Label(new Rect(row_r.x + 380, row_r.y + 5, 120, 22), $"{price} each", _key);
                int[] amounts = TradingPost.Selling ? new[] { 1, 10, int.MaxValue } : new[] { 1, 10, 100 };
                for (int c = 0; c < amounts.Length; c++)
                {
                    Rect button = new Rect(row_r.xMax - 186 + c * 62, row_r.y + 2, 58, row - 8);
                    string label = amounts[c] == int.MaxValue ? "All" : amounts[c].ToString();
                    if (GUI.Button(button, (TradingPost.Selling ? "" : "+") + label, small))
                    {
                        if (TradingPost.Selling)
                        {
                            int sold = Market.Sell(who, item, amounts[c]);
                            if (sold > 0) Show($"Sold {sold} {Items.Name(item)} for {PlayerStats.FormatMoney(sold * price)}.", 2f);
                        }
                        else
                        {
                            int bought = Market.Buy(who, item, amounts[c]);
                            if (bought > 0) Show($"Bought {bought} {Items.Name(item)} for {PlayerStats.FormatMoney(bought * price)}.", 2f);
                        }
                    }
                }
                rowY += row;
            }

            GUI.Label(new Rect(r.x + 18, r.yMax - 30, width - 36, 20),
                TradingPost.Selling
                    ? "Merchants buy everything you gather."
                    : "Rare finds (sidr honey, pearls, sea fossils) are never sold - you have to find them.", _small);
        }

        private void DrawCaravanTrade(float w, float h, TradingPost post, GameObject who, PlayerStats stats)
        {
            var rider = who.GetComponent<Rider>();
            if (rider == null) return;
            string town = post.townName;

            // Each town the carried crates came from, once.
            var origins = new List<string>();
            foreach (string from in rider.Cargo)
                if (!origins.Contains(from)) origins.Add(from);

            float width = Mathf.Min(760f, w - 40f);
            const float row = 40f;
            float height = 236 + Mathf.Max(1, origins.Count) * row;
            float x0 = w / 2 - width / 2;
            Rect r = new Rect(x0, Mathf.Max(16, h / 2 - height / 2), width, height);
            Fill(new Rect(-_uiOffset, 0, w + 2 * _uiOffset, h), new Color(0, 0, 0, 0.35f));
            Fill(r, new Color(0.04f, 0.08f, 0.1f, 0.95f));
            Fill(new Rect(r.x, r.y, r.width, 3), EnduranceColor);
            CloseButton(r);
            GUI.Label(new Rect(r.x + 18, r.y + 12, 460, 24), "Trade Goods  -  " + town, new GUIStyle(_key) { fontSize = 17 });
            if (arabicFont != null) DrawArabic(new Rect(r.xMax - 300, r.y + 8, 250, 30), "تجارة القوافل", _arabicGold);

            Horse? horse = rider.Current;
            string mount = horse == null ? "no mount - get a horse (level 10) or a camel (level 25) at a stable" : $"{horse.Value.Name} carries {rider.Capacity}";
            GUI.Label(new Rect(r.x + 18, r.y + 40, width - 36, 22),
                $"You have {PlayerStats.FormatMoney(stats.Rupees)}     Crates {rider.Cargo.Count}/{rider.Capacity}  ({mount})", _label);

            var toggle = new GUIStyle(GUI.skin.button) { fontSize = 14, fontStyle = FontStyle.Bold };
            if (GUI.Button(new Rect(r.x + 18, r.y + 70, 150, 32), "Sell", toggle)) { TradingPost.Goods = false; TradingPost.Selling = true; }
            if (GUI.Button(new Rect(r.x + 176, r.y + 70, 150, 32), "Buy", toggle)) { TradingPost.Goods = false; TradingPost.Selling = false; }
            Rect here = new Rect(r.x + 334, r.y + 70, 170, 32);
            Fill(here, new Color(1f, 0.85f, 0.45f, 0.35f));
            GUI.Button(here, "Trade goods", toggle); // already here, in goods

            var small = new GUIStyle(GUI.skin.button) { fontSize = 13, fontStyle = FontStyle.Bold };
            float rowY = r.y + 114;

            // The goods this town sells, by the crate.
            Good? local = TradeGoods.Of(town);
            if (local.HasValue)
            {
                Good good = local.Value;
                GUI.Label(new Rect(r.x + 18, rowY, width - 36, 20), "This town's goods:", _small);
                rowY += 22;
                Rect gr = new Rect(r.x + 12, rowY, width - 24, row - 4);
                Fill(new Rect(gr.x + 4, gr.y + 8, 20, 20), good.Color);
                GUI.Label(new Rect(gr.x + 32, gr.y + 8, 200, 22), good.Name + "  (crate)", _label);
                if (arabicFont != null)
                    DrawArabic(new Rect(gr.x + 230, gr.y + 3, 140, 30), good.Arabic, _arabicSmall);
                GUI.Label(new Rect(gr.x + 380, gr.y + 8, 150, 22), PlayerStats.FormatMoney(good.Price), _key);
                int[] amounts = new[] { 1, 5, int.MaxValue };
                for (int c = 0; c < amounts.Length; c++)
                {
                    string label = amounts[c] == int.MaxValue ? "Fill" : "+" + amounts[c];
                    if (GUI.Button(new Rect(gr.xMax - 198 + c * 66, gr.y + 3, 62, row - 10), label, small))
                    {
                        int loaded = TradeGoods.Buy(who, town, amounts[c]);
                        if (loaded > 0) Show($"Loaded {loaded} crate{(loaded == 1 ? "" : "s")} of {good.Name}.", 2f);
                    }
                }
                rowY += row + 8;
            }

            GUI.Label(new Rect(r.x + 18, rowY, width - 36, 20), "Crates you carry (sell them far from where they came from: +5% a town):", _small);
            rowY += 22;
            if (origins.Count == 0)
                GUI.Label(new Rect(r.x + 18, rowY + 8, width - 36, 22), "None yet.", _label);
            foreach (string from in origins)
            {
                Good? good = TradeGoods.Of(from);
                if (!good.HasValue) continue;
                Rect row_r = new Rect(r.x + 12, rowY, width - 24, row - 4);
                int steps = TradeGoods.Steps(from, town);
                int price = TradeGoods.SellPrice(from, town);
                Fill(new Rect(row_r.x + 4, row_r.y + 8, 20, 20), good.Value.Color);
                GUI.Label(new Rect(row_r.x + 32, row_r.y + 8, 240, 22), $"{good.Value.Name} from {from}  x{rider.CountFrom(from)}", _label);
                string bonus = steps == 0 ? "home price" : $"+{steps * 5}%  ({steps} town{(steps == 1 ? "" : "s")} away)";
                GUI.Label(new Rect(row_r.x + 330, row_r.y + 8, 220, 22), PlayerStats.FormatMoney(price) + "  " + bonus, steps > 0 ? _key : _label);
                Rect one = new Rect(row_r.xMax - 132, row_r.y + 3, 62, row - 10);
                Rect all = new Rect(row_r.xMax - 66, row_r.y + 3, 62, row - 10);
                int earned = 0;
                if (GUI.Button(one, "1", small)) earned = TradeGoods.Sell(who, from, town, 1);
                if (GUI.Button(all, "All", small)) earned = TradeGoods.Sell(who, from, town, int.MaxValue);
                if (earned > 0) Show("Sold for " + PlayerStats.FormatMoney(earned) + ".", 2f);
                rowY += row;
            }

            GUI.Label(new Rect(r.x + 18, r.yMax - 30, width - 36, 20), "A loaded caravan travels by land: no teleports while you carry crates.", _small);
        }

        private void DrawStable(float w, float h)
        {
            Stable stable = Stable.Open;
            GameObject who = Stable.User;
            if (stable == null || who == null) return;
            var rider = who.GetComponent<Rider>();
            var stats = who.GetComponent<PlayerStats>();
            if (rider == null || stats == null) return;

            var herd = Horses.All;
            float width = Mathf.Min(820f, w - 40f);
            float row = Mathf.Min(46f, (h - 170) / herd.Length);
            float height = 130 + herd.Length * row;
            Rect r = new Rect(w / 2 - width / 2, Mathf.Max(16, h / 2 - height / 2), width, height);
            Fill(new Rect(-_uiOffset, 0, w + 2 * _uiOffset, h), new Color(0, 0, 0, 0.35f));
            Fill(r, new Color(0.04f, 0.08f, 0.1f, 0.95f));
            Fill(new Rect(r.x, r.y, r.width, 3), EnduranceColor);
            CloseButton(r);
            GUI.Label(new Rect(r.x + 18, r.y + 12, 500, 24), "Stable  -  " + stable.townName + "   (horses and camels)",
                new GUIStyle(_key) { fontSize = 17 });
            if (arabicFont != null)
                DrawArabic(new Rect(r.xMax - 300, r.y + 8, 250, 30), "الإسطبل", _arabicGold);
            GUI.Label(new Rect(r.x + 18, r.y + 40, width - 36, 22),
                $"You have {PlayerStats.FormatMoney(stats.Rupees)}     Level {stats.Level}     On foot you run at 29 km/h", _label);

            var small = new GUIStyle(GUI.skin.button) { fontSize = 13, fontStyle = FontStyle.Bold };
            float rowY = r.y + 76;
            foreach (Horse horse in herd)
            {
                Rect rr = new Rect(r.x + 12, rowY, width - 24, row - 6);
                bool owned = rider.Owns(horse.Id);
                bool using_ = rider.Active == horse.Id;
                if (using_) Fill(rr, new Color(1f, 0.85f, 0.45f, 0.14f));
                else if (rr.Contains(Event.current.mousePosition)) Fill(rr, new Color(1, 1, 1, 0.05f));
                Fill(new Rect(rr.x + 6, rr.y + 8, 24, 24), horse.Coat);
                GUI.Label(new Rect(rr.x + 40, rr.y + 3, 170, 22), horse.Name, _key);
                GUI.Label(new Rect(rr.x + 40, rr.y + 21, 200, 18), $"{horse.KmH} km/h   carries {horse.Capacity} crates", _small);
                if (arabicFont != null)
                    DrawArabic(new Rect(rr.x + 250, rr.y + 3, 110, 30), horse.Arabic, _arabicSmall);
                string price = horse.Free ? $"Free from level {horse.MinLevel}" : PlayerStats.FormatMoney(horse.Price) + $"  (level {horse.MinLevel}+)";
                GUI.Label(new Rect(rr.x + 380, rr.y + 10, 250, 22), owned ? (using_ ? "Yours - riding this one" : "Yours") : price, owned ? _key : _label);

                Rect button = new Rect(rr.xMax - 150, rr.y + 4, 140, row - 14);
                if (owned)
                {
                    if (!using_ && GUI.Button(button, "Ride this one", small)) rider.Choose(horse.Id);
                }
                else
                {
                    string blocked = rider.Blocker(horse);
                    if (blocked != null)
                        GUI.Label(button, blocked, new GUIStyle(_small) { alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(1f, 0.55f, 0.45f) } });
                    else if (GUI.Button(button, horse.Free ? "Collect (free)" : "Buy", small)) rider.Acquire(horse.Id);
                }
                rowY += row;
            }

            GUI.Label(new Rect(r.x + 18, r.yMax - 30, width - 36, 20),
                "X: get on or off your horse.  You get off to fight, to gather, or in deep water.", _small);
        }

        private void DrawCraftingMenu(float w, float h)
        {
            CraftingStation station = CraftingStation.Open;
            if (station == null || player == null) return;
            var recipes = station.Recipes;
            var stats = player.GetComponent<PlayerStats>();
            var equipment = player.GetComponent<Equipment>();

            float width = Mathf.Min(640f, w - 40f);
            float height = 120 + recipes.Count * 58;
            Rect r = new Rect(w / 2 - width / 2, h / 2 - height / 2, width, height);
            Fill(new Rect(-_uiOffset, 0, w + 2 * _uiOffset, h), new Color(0, 0, 0, 0.35f));
            Fill(r, new Color(0.04f, 0.08f, 0.1f, 0.95f));
            Fill(new Rect(r.x, r.y, r.width, 3), EnduranceColor);
            CloseButton(r);
            GUI.Label(new Rect(r.x + 18, r.y + 12, 300, 24), Recipes.StationName(station.station), new GUIStyle(_key) { fontSize = 18 });
            if (arabicFont != null)
                DrawArabic(new Rect(r.x + 18, r.y + 6, r.width - 54, 32), Recipes.StationArabicName(station.station), _arabicGold);
            GUI.Label(new Rect(r.x + 18, r.y + 38, r.width - 36, 20), "You have: " + PlayerStats.FormatMoney(stats != null ? stats.Rupees : 0), _small);

            float y = r.y + 66;
            for (int i = 0; i < recipes.Count; i++)
            {
                Recipe recipe = recipes[i];
                bool affordable = _bag != null && stats != null && recipe.CanAfford(_bag, stats, out _);
                Fill(new Rect(r.x + 12, y - 2, r.width - 24, 52), new Color(1, 1, 1, affordable ? 0.06f : 0.02f));
                Option(new Rect(r.x + 12, y - 2, r.width - 24, 52), i + 1);
                GUI.Label(new Rect(r.x + 20, y, 40, 24), $"[{i + 1}]", _key);
                GUI.Label(new Rect(r.x + 60, y, 260, 24), recipe.Name, new GUIStyle(_label) { fontStyle = FontStyle.Bold });
                if (arabicFont != null)
                    DrawArabic(new Rect(r.x + 300, y - 3, r.width - 320, 26), recipe.ArabicName, _arabicSmall);
                GUI.Label(new Rect(r.x + 60, y + 22, 240, 20), recipe.Effect, _buffStyleLeft);

                var parts = new List<string>();
                foreach (var (item, need) in recipe.Materials)
                    parts.Add($"{need} {Items.Name(item)} ({(_bag != null ? _bag.Count(item) : 0)})");
                if (recipe.Rupees > 0) parts.Add($"{recipe.Rupees} rupees");
                var style = new GUIStyle(_small) { normal = { textColor = affordable
                    ? new Color(0.55f, 0.95f, 0.6f) : new Color(1f, 0.55f, 0.5f) } };
                GUI.Label(new Rect(r.x + 300, y + 22, r.width - 320, 20), string.Join(" + ", parts), style);
                y += 58;
            }

            string gear = equipment != null ? "Dagger: " + equipment.DaggerName + "    Drum: " + equipment.DrumName + "    Armor: " + equipment.ArmorName : "";
            GUI.Label(new Rect(r.x + 18, r.y + height - 50, r.width - 36, 20), gear, _small);
            GUI.Label(new Rect(r.x + 18, r.y + height - 28, r.width - 36, 20), "Click it or press its number     F / Esc  close", _smallRight);
        }

        /// <summary>A clickable row: clicking it is the same as its number key.</summary>
        private void Option(Rect r, int number)
        {
            if (r.Contains(Event.current.mousePosition)) Fill(r, new Color(1f, 0.85f, 0.45f, 0.14f));
            if (GUI.Button(r, GUIContent.none, GUIStyle.none)) TorvonoInput.ClickOption(number);
        }

        /// <summary>A small close mark in a screen's corner: clicking it is Esc.</summary>
        private void CloseButton(Rect box)
        {
            Rect x = new Rect(box.xMax - 36, box.y + 8, 28, 28);
            Fill(x, new Color(1, 1, 1, x.Contains(Event.current.mousePosition) ? 0.22f : 0.08f));
            GUI.Label(x, "X", new GUIStyle(_key) { alignment = TextAnchor.MiddleCenter, fontSize = 15 });
            if (GUI.Button(x, GUIContent.none, GUIStyle.none)) TorvonoInput.ClickClose();
        }

        /// <summary>A centred panel with its title and close mark; returns its box.</summary>
        private Rect Window(float w, float h, float bw, float bh, string title, string arabic)
        {
            Rect r = new Rect(w / 2 - bw / 2, h / 2 - bh / 2, bw, bh);
            Fill(new Rect(-_uiOffset, 0, w + 2 * _uiOffset, h), new Color(0, 0, 0, 0.35f));
            Fill(r, new Color(0.04f, 0.08f, 0.1f, 0.95f));
            Fill(new Rect(r.x, r.y, r.width, 3), EnduranceColor);
            GUI.Label(new Rect(r.x + 18, r.y + 12, 340, 24), title, new GUIStyle(_key) { fontSize = 18 });
            if (arabicFont != null) DrawArabic(new Rect(r.x + 18, r.y + 6, r.width - 54, 32), arabic, _arabicGold);
            CloseButton(r);
            return r;
        }

        /// <summary>One cost line: "4 palm logs (2)".</summary>
        private string Cost(Item item, int need)
        {
            int have = _bag != null ? _bag.Count(item) : 0;
            return $"{need} {Items.Name(item)} ({have})";
        }


        private void DrawBuilderMenu(float w, float h)
        {
            if (HousingMenu.Open != HousingMenu.Kind.Builder) return;
            HomePlot plot = HousingMenu.Plot;
            if (plot == null) return;
            int tokens = _stats != null ? _stats.TorvonoTokens : 0;
            var sizes = plot.allowedSizes;
            Rect r = Window(w, h, Mathf.Min(700f, w - 40), 170 + sizes.Length * 76, plot.plotName + ": what shall we build?", plot.plotArabicName);
            string land = plot.IsOwned ? "Land: owned forever"
                : plot.HasAccess ? $"Land: rented, {plot.LeaseLeft.Days} days {plot.LeaseLeft.Hours} h left"
                : plot.IsLocked ? "Land: rent ran out. Your house and chest are kept safe and locked until you pay again."
                : plot.isFarm ? "Land: not rented yet"
                : "Land: the small house is free; bigger houses need the land rented or bought";
            GUI.Label(new Rect(r.x + 18, r.y + 36, r.width - 36, 20), land, new GUIStyle(_small) { wordWrap = true });

            float y = r.y + 62;
            for (int i = 0; i < sizes.Length; i++)
            {
                Blueprint blueprint = Blueprints.Get(sizes[i]);
                bool allowed = plot.HasAccess || plot.IsFree(blueprint.Size);
                bool affordable = plot.CanStart(blueprint.Size, out string why) && allowed;
                Fill(new Rect(r.x + 12, y - 2, r.width - 24, 70), new Color(1, 1, 1, affordable ? 0.06f : 0.02f));
                Option(new Rect(r.x + 12, y - 2, r.width - 24, 70), i + 1);
                GUI.Label(new Rect(r.x + 20, y, 40, 24), $"[{i + 1}]", _key);
                string self = plot.IsFree(blueprint.Size) ? "   FREE land" : "";
                GUI.Label(new Rect(r.x + 60, y, 360, 24), $"{blueprint.Name}  {blueprint.Metres} x {blueprint.Metres}{self}", new GUIStyle(_label) { fontStyle = FontStyle.Bold });
                if (arabicFont != null) DrawArabic(new Rect(r.x + 360, y - 3, r.width - 380, 26), blueprint.ArabicName, _arabicSmall);
                GUI.Label(new Rect(r.x + 60, y + 22, r.width - 80, 20), blueprint.Description, _buffStyleLeft);
                string cost = $"{Cost(Item.PalmWood, blueprint.Total(Item.PalmWood))} + {Cost(Item.CoralStone, blueprint.Total(Item.CoralStone))} + {Cost(Item.Clay, blueprint.Total(Item.Clay))} + {blueprint.TotalRupees} rupees   (3 stages)";
                string note = !allowed ? "Needs the land rented [8] or bought [9]" : plot.CanStart(blueprint.Size, out why) ? cost : why;
                GUI.Label(new Rect(r.x + 60, y + 42, r.width - 80, 20), note, _small);
                y += 76;
            }

            if (!plot.IsOwned)
            {
                string rent = plot.HasAccess ? "extend the rent" : "rent the land";
                Option(new Rect(r.x + 12, y + 2, r.width - 24, 24), 8);
                Option(new Rect(r.x + 12, y + 26, r.width - 24, 24), 9);
                GUI.Label(new Rect(r.x + 18, y + 4, r.width - 36, 22), $"[8]  {rent} for {plot.rentDays} days   {plot.rentTokens} Torvono tokens", _label);
                GUI.Label(new Rect(r.x + 18, y + 28, r.width - 36, 22), $"[9]  own it forever   {plot.buyTokens} Torvono tokens        (you have {tokens})", _label);
            }
            GUI.Label(new Rect(r.x + 18, r.y + r.height - 28, r.width - 36, 20),
                "Torvono tokens are found only at sea, in the pearl beds (max 5 a day)     F / Esc  close",
                _smallRight);
        }

        private void DrawStorageMenu(float w, float h)
        {
            if (HousingMenu.Open != HousingMenu.Kind.Storage) return;
            HomePlot plot = HousingMenu.Plot;
            Rect r = Window(w, h, 420f, 340f, "Mabeet chest", "الصندوق المبيّت");
            float y = r.y + 50;
            Option(new Rect(r.x + 12, y - 1, r.width - 24, 24), 1);
            Option(new Rect(r.x + 12, y + 23, r.width - 24, 24), 2);
            GUI.Label(new Rect(r.x + 18, y, 380, 22), "[1]  Put everything from your bag in the chest", _label);
            GUI.Label(new Rect(r.x + 18, y + 24, 380, 22), "[2]  Take everything back (as much as fits)", _label);
            y += 60;
            bool any = false;
            if (plot != null)
                foreach (var kv in plot.Storage)
                {
                    if (kv.Value <= 0) continue;
                    any = true;
                    GUI.Label(new Rect(r.x + 18, y, 200, 22), Items.Name(kv.Key), _label);
                    GUI.Label(new Rect(r.x + 220, y, 80, 22), kv.Value.ToString(), _key);
                    y += 24;
                }
            if (!any) GUI.Label(new Rect(r.x + 18, y, 380, 22), "The chest is empty.", _small);
            GUI.Label(new Rect(r.x + 18, r.y + r.height - 28, r.width - 36, 20), "F / Esc  close", _smallRight);
        }

        private void DrawPenMenu(float w, float h)
        {
            if (HousingMenu.Open != HousingMenu.Kind.Pen || HousingMenu.Pen == null) return;
            AnimalPen pen = HousingMenu.Pen;
            Rect r = Window(w, h, 460f, 250f, AnimalPen.Name(pen.kind) + " pen", "زريبة " + AnimalPen.ArabicName(pen.kind));
            float y = r.y + 50;
            GUI.Label(new Rect(r.x + 18, y, 420, 22), $"Animals {pen.Count}/{pen.capacity}     {(pen.IsFed ? $"Fed ({Mathf.CeilToInt(pen.FedRemaining / 60f)} min)" : "Hungry - feed them to get produce")}", _small);
            GUI.Label(new Rect(r.x + 18, y + 22, 420, 22), $"Waiting to collect: {pen.Stock} {Items.Name(AnimalPen.Product(pen.kind)).ToLower()}", _small);
            for (int i = 0; i < 3; i++)
                Option(new Rect(r.x + 12, y + 54 + i * 28, r.width - 24, 26), i + 1);
            GUI.Label(new Rect(r.x + 18, y + 56, 420, 24), $"[1]  Buy an animal   {AnimalPen.Price(pen.kind)} rupees", _label);
            GUI.Label(new Rect(r.x + 18, y + 84, 420, 24), "[2]  Feed for 10 minutes   2 dates (or 20 rupees)", _label);
            GUI.Label(new Rect(r.x + 18, y + 112, 420, 24), "[3]  Collect", _label);
            GUI.Label(new Rect(r.x + 18, r.y + r.height - 28, r.width - 36, 20), "Fed animals produce every 2 minutes     F / Esc  close", _smallRight);
        }

        private void DrawBuildingProgress(float w, float h)
        {
            HomePlot plot = null;
            foreach (var p in HomePlot.All) if (p.Plan != null && p.CurrentStage != null) { plot = p; break; }
            if (plot == null) return;
            BuildStage stage = plot.CurrentStage;
            int rows = stage.Materials.Length + 1;
            Rect r = new Rect(w - 386, 100, 370, 112 + rows * 20);
            Fill(r, PanelColor);
            Fill(new Rect(r.x + r.width - 3, r.y, 3, r.height), new Color(0.55f, 0.8f, 0.5f));
            GUI.Label(new Rect(r.x + 12, r.y + 6, 350, 20),
                $"{plot.plotName}: {plot.Plan.Name}   stage {plot.StageIndex + 1}/{plot.Plan.Stages.Length}", _key);
            GUI.Label(new Rect(r.x + 12, r.y + 24, 200, 20), stage.Name, _small);
            GUI.Label(new Rect(r.x + 230, r.y + 24, 130, 20), "you have", _smallRight);

            bool haveAny = false;
            Item? shortage = null;
            float rowY = r.y + 44;
            foreach (var (item, need) in stage.Materials)
            {
                int owed = Mathf.Max(0, need - plot.Delivered(item));
                int have = _bag != null ? _bag.Count(item) : 0;
                if (owed > 0 && have > 0) haveAny = true;
                if (have < owed && shortage == null)
                {
                    // Only a shortage that can be gathered gets a pin.
                    if (GatherNode.SourceOf(item).HasValue) shortage = item;
                }
                GUI.Label(new Rect(r.x + 12, rowY, 230, 20), $"{Items.Name(item)}  {plot.Delivered(item)} / {need}", _small);
                GUI.Label(new Rect(r.x + 230, rowY, 130, 20), owed == 0 ? "done" : have.ToString(), HaveStyle(owed, have));
                rowY += 20;
            }
            int rupees = _stats != null ? _stats.Rupees : 0;
            int rupeesOwed = Mathf.Max(0, stage.Rupees - plot.RupeesDelivered);
            if (rupeesOwed > 0 && rupees > 0) haveAny = true;
            GUI.Label(new Rect(r.x + 12, rowY, 230, 20), $"Rupees  {plot.RupeesDelivered} / {stage.Rupees}", _small);
            GUI.Label(new Rect(r.x + 230, rowY, 130, 20), rupeesOwed == 0 ? "done" : rupees.ToString(), HaveStyle(rupeesOwed, rupees));
            rowY += 26;

            string lead = haveAny ? "Take it to your building site and press F"
                : shortage.HasValue ? "Need more " + Items.Name(shortage.Value).ToLower() + ": follow the gold pin"
                : "Gather more outside the gate";
            string leadAr = haveAny ? "عندك مواد! روح موقع البناء وسلّمها"
                : shortage.HasValue ? "تحتاج " + Items.ArabicName(shortage.Value) + ": اتبع العلامة الذهبية"
                : "اجمع مواد من برا البوابة";
            var lineStyle = new GUIStyle(_key) { normal = { textColor = haveAny
                ? new Color(0.55f, 0.95f, 0.6f) : new Color(1f, 0.85f, 0.45f) } };
            if (UseArabic && arabicFont != null)
                DrawArabic(new Rect(r.x + 10, rowY - 4, r.width - 26, 28), leadAr, _arabicSmall);
            else
                GUI.Label(new Rect(r.x + 12, rowY, r.width - 24, 20), lead, lineStyle);
            GUI.Label(new Rect(r.x + 12, rowY + 22, r.width - 24, 20), UseArabic ? lead : "", _small);
            // No pins while a menu is up.
            if (TorvonoInput.GameplayBlocked) return;
            if (haveAny && plot.site != null)
                DrawPin(w, h, plot.site.transform.position + Vector3.up * 2f, new Color(0.45f, 0.9f, 0.5f), new Color(0.1f, 0.3f, 0.12f), "Build");
            if (shortage != null && player != null)
            {
                GatherNode node = GatherNode.Nearest(GatherNode.SourceOf(shortage.Value).Value, player.transform.position);
                if (node != null)
                    DrawPin(w, h, node.transform.position + Vector3.up * 2.5f, new Color(1f, 0.8f, 0.3f), new Color(0.4f, 0.25f, 0.05f), Items.Name(shortage.Value));
            }
        }

        private GUIStyle HaveStyle(int need, int have)
        {
            Color colour = need == 0 || have >= need ? new Color(0.55f, 0.95f, 0.6f)
                : have > 0 ? new Color(1f, 0.75f, 0.35f) : new Color(1f, 0.5f, 0.45f);
            return new GUIStyle(_smallRight) { normal = { textColor = colour } };
        }

        private static Color ClassColor(PlayerClass career)
        {
            switch (career)
            {
                case PlayerClass.Diver: return new Color(0.40f, 0.80f, 0.95f);
                case PlayerClass.Nahham: return new Color(1.00f, 0.80f, 0.35f);
                default: return new Color(0.95f, 0.50f, 0.40f);
            }
        }

        private void DrawOnlineStatus(float w)
        {
            if (!NetSession.IsOnline || NetSession.Instance == null) return;
            Rect r = new Rect(w / 2 - 160, 8, 320, 22);
            Fill(r, PanelColor);
            GUI.Label(r, "Online  ·  " + NetSession.Instance.Status, _center);
        }

        private void DrawOnlineMenu(float w, float h)
        {
            if (!NetSession.MenuOpen)
            {
                if (_nameField != null) GUIUtility.keyboardControl = 0;
                _nameField = null;
                return;
            }
            NetSession net = NetSession.Instance;
            if (net == null) return;
            if (_nameField == null)
            {
                _nameField = NetSession.PlayerName;
                _addressField = NetSession.LastAddress;
            }

            Rect r = new Rect(w / 2 - 260, h / 2 - 200, 520, 400);
            Fill(new Rect(-_uiOffset, 0, w + 2 * _uiOffset, h), new Color(0, 0, 0, 0.35f));
            Fill(r, new Color(0.04f, 0.08f, 0.10f, 0.95f));
            Fill(new Rect(r.x, r.y, r.width, 3), EnduranceColor);
            GUI.Label(new Rect(r.x + 18, r.y + 12, 300, 24), "Play online", new GUIStyle(_key) { fontSize = 18 });
            if (arabicFont != null)
                DrawArabic(new Rect(r.x + 18, r.y + 6, r.width - 60, 32), "العب أونلاين ويا ربعك", _arabicGold);
            Rect x = new Rect(r.xMax - 36, r.y + 8, 28, 28);
            Fill(x, new Color(1, 1, 1, x.Contains(Event.current.mousePosition) ? 0.22f : 0.08f));
            GUI.Label(x, "X", new GUIStyle(_key) { alignment = TextAnchor.MiddleCenter, fontSize = 15 });
            if (GUI.Button(x, GUIContent.none, GUIStyle.none)) { NetSession.CloseMenu(); return; }

            var field = new GUIStyle(GUI.skin.textField) { fontSize = 15, padding = new RectOffset(8, 8, 5, 5) };
            var button = new GUIStyle(GUI.skin.button) { fontSize = 15, fontStyle = FontStyle.Bold };
            float y = r.y + 52;

            GUI.Label(new Rect(r.x + 18, y + 4, 120, 22), "Your name", _label);
            GUI.SetNextControlName("torvono-name");
            string nameEdit = GUI.TextField(new Rect(r.x + 140, y, 240, 30), _nameField, 20, field);
            if (nameEdit != _nameField) { _nameField = nameEdit; NetSession.PlayerName = nameEdit; }
            y += 48;

            if (!NetSession.IsOnline)
            {
                if (GUI.Button(new Rect(r.x + 18, y, r.width - 36, 40), "Host a game  (friends join you)", button))
                    net.Host(NetSession.DefaultPort);
                y += 56;
                GUI.Label(new Rect(r.x + 18, y + 4, 120, 22), "Join address", _label);
                GUI.SetNextControlName("torvono-address");
                _addressField = GUI.TextField(new Rect(r.x + 140, y, 240, 30), _addressField, 40, field);
                if (GUI.Button(new Rect(r.x + 392, y, r.width - 410, 30), "Join", button))
                    net.Join(_addressField, NetSession.DefaultPort);
                y += 46;
                GUI.Label(new Rect(r.x + 18, y, r.width - 36, 60),
                    "Same Wi-Fi: type the address the host sees in this window.\nOver the internet the host must open UDP port 7777 on the router (Steam invites come later).",
                    new GUIStyle(_small) { wordWrap = true });
                y += 66;
                if (net.Status != "Offline") GUI.Label(new Rect(r.x + 18, y, r.width - 36, 22), net.Status, _key);
            }
            else
            {
                GUI.Label(new Rect(r.x + 18, y, r.width - 36, 22), net.Status, _key);
                y += 26;
                if (NetSession.IsHost)
                {
                    GUI.Label(new Rect(r.x + 18, y, r.width - 36, 22), $"Friends join with:  {NetSession.CachedLanAddress}   (port 7777)", _label);
                    y += 28;
                }
                foreach (NetPlayer p in NetPlayer.All)
                {
                    string you = p.IsOwner ? "  (you)" : "";
                    var rowStyle = new GUIStyle(_label) { normal = { textColor = ClassColor(p.Class) } };
                    GUI.Label(new Rect(r.x + 30, y, r.width - 60, 22), p.DisplayName + you + "   ·   " + PlayerCombat.ClassName(p.Class), rowStyle);
                    y += 24;
                }
                if (GUI.Button(new Rect(r.x + 18, r.yMax - 70, r.width - 36, 36), NetSession.IsHost ? "Stop hosting" : "Leave the game", button))
                    net.Leave();
            }

            GUI.Label(new Rect(r.x + 18, r.yMax - 28, r.width - 36, 20), "O / Esc  close", _smallRight);
        }

        /// <summary>The update banner at the top: the countdown to the restart that
        /// installs a new version, or that it is being installed now.</summary>
        private void DrawUpdateBanner(float w)
        {
            Updater updater = Updater.Instance;
            if (updater == null || (updater.Current != Updater.State.Available && updater.Current != Updater.State.Installing)) return;
            Rect r = new Rect(w / 2 - 300, NetSession.IsOnline ? 34 : 8, 600, 54);
            Fill(r, new Color(0.08f, 0.28f, 0.14f, 0.94f));
            string version = updater.Latest != null ? updater.Latest.version : "";
            if (updater.Current == Updater.State.Installing)
            {
                GUI.Label(new Rect(r.x, r.y + 4, r.width, 22), "Saving and updating... the game will reopen by itself.", _center);
                if (arabicFont != null)
                    DrawArabicCentered(new Rect(r.x, r.y + 24, r.width, 28), "يحفظ ويحدّث... اللعبة بترجع تفتح بروحها", _arabicSmall);
                return;
            }
            int seconds = Mathf.CeilToInt(Mathf.Max(0f, updater.RestartIn));
            string clock = $"{seconds / 60}:{seconds % 60:00}";
            string downloading = updater.Downloaded ? "" : $"   (downloading {Mathf.RoundToInt(updater.Progress * 100)}%)";
            GUI.Label(new Rect(r.x, r.y + 4, r.width, 22), "New update " + version + ": the game restarts to update in " + clock + "   ·   U = now" + downloading, _center);
            if (arabicFont != null)
                DrawArabicCentered(new Rect(r.x, r.y + 24, r.width, 28), "تحديث جديد " + version + ": بتعاد اللعبة للتحديث بعد " + clock, _arabicSmall);
            float total = Mathf.Max(1f, updater.restartDelaySeconds);
            Fill(new Rect(r.x, r.yMax - 3, r.width * Mathf.Clamp01(updater.RestartIn / total), 3), new Color(0.55f, 0.95f, 0.6f));
        }

        /// <summary>The zone you've just stepped into, for a moment.</summary>
        private void DrawZoneBanner(float w)
        {
            if (player == null) return;
            World.Zone now = World.ZoneAt(player.transform.position);
            if (now.Name != _zoneName)
            {
                bool first = _zoneName == null;
                _zoneName = now.Name;
                _zone = now;
                if (!first) _zoneShownAt = Time.time;
            }
            float age = Time.time - _zoneShownAt;
            if (age > 4f) return;
            float fade = Mathf.Clamp01(Mathf.Min(age / 0.4f, (4f - age) / 0.8f));
            Color tint = new Color(_zone.Tint.r, _zone.Tint.g, _zone.Tint.b, fade);
            var big = new GUIStyle(_big) { fontSize = 26, normal = { textColor = tint } };
            GUI.Label(new Rect(0, 200, w, 34), _zone.Name, big);
            var sub = new GUIStyle(_center) { normal = { textColor = new Color(1, 1, 1, fade) } };
            GUI.Label(new Rect(0, 236, w, 22), _zone.IsSea ? "Dive for pearls and Torvono tokens" : _zone.Name == World.Border.Name ? "Turn back" : _zone.Levels, sub);
            if (arabicFont != null && UseArabic)
            {
                var gold = new GUIStyle(_arabicGold) { normal = { textColor = new Color(1f, 0.85f, 0.45f, fade) } };
                DrawArabicCentered(new Rect(w / 2 - 200, 258, 400, 30), _zone.Arabic, gold);
            }
        }

        /// <summary>Text with a dark outline, so it reads on the map and on
        /// the bag's coloured slots.</summary>
        private void MapText(Rect rect, string text, GUIStyle style, Color color)
        {
            var shadow = new GUIStyle(style) { normal = { textColor = new Color(0f, 0f, 0f, 0.85f) } };
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (dx != 0 || dy != 0) GUI.Label(new Rect(rect.x + dx, rect.y + dy, rect.width, rect.height), text, shadow);
            GUI.Label(rect, text, new GUIStyle(style) { normal = { textColor = color } });
        }

        private void DrawWorldMap(float w, float h)
        {
            if (!WorldMapView.IsOpen) return;
            Fill(new Rect(-_uiOffset, 0, w + 2 * _uiOffset, h), new Color(0, 0, 0, 0.6f));
            float size = Mathf.Min(h - 80f, w - 80f);
            Rect outer = new Rect(w / 2 - size / 2, h / 2 - size / 2 + 10, size, size);
            Fill(new Rect(outer.x - 4, outer.y - 4, outer.width + 8, outer.height + 8), EnduranceColor);
            MapZoomAndPan(outer);

            var picture = WorldMapView.Instance != null ? WorldMapView.Instance.Picture : null;
            // Which part of the world is on the map right now: the whole thing
            // at zoom 1, a smaller square around the centre when zoomed in.
            float half = World.Half / _mapZoom;
            Rect visible = new Rect(
                (_mapCenter.x - half + World.Half) / World.Size, (_mapCenter.y - half + World.Half) / World.Size,
                2 * half / World.Size, 2 * half / World.Size);
            if (picture != null)
                GUI.DrawTextureWithTexCoords(outer, picture, visible, false);
            else
                Fill(outer, new Color(0.78f, 0.64f, 0.42f)); // no picture in the build

            GUI.Label(new Rect(outer.x, outer.y - 34, outer.width, 26), "Map of Kuwait", new GUIStyle(_key) { fontSize = 18, alignment = TextAnchor.MiddleCenter });

            int myLevel = _stats != null ? _stats.Level : 1;
            var distanceStyle = new GUIStyle(_smallCentered) { alignment = TextAnchor.MiddleLeft, fontSize = 11 };
            foreach (var camp in World.Camps)
            {
                Vector2 at = MapPoint(camp.Centre, outer);
                if (!outer.Contains(at)) continue;
                int gap = camp.Level - myLevel;
                Color colour = gap <= -5 ? new Color(0.75f, 0.75f, 0.75f) : gap <= 2 ? Color.white
                    : gap <= 5 ? new Color(1f, 0.7f, 0.3f) : new Color(1f, 0.4f, 0.35f);
                Fill(new Rect(at.x - 4, at.y - 4, 8, 8), new Color(0.15f, 0.05f, 0.05f));
                Fill(new Rect(at.x - 3, at.y - 3, 6, 6), colour);
                MapText(new Rect(at.x + 6, at.y - 8, 50, 16), $"Lv {camp.Level}", distanceStyle, colour);
            }
            var bigLabel = new GUIStyle(_key) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
            var subLabel = new GUIStyle(_smallCentered) { fontSize = 12 };
            foreach (var zone in World.Zones)
            {
                if (zone.Name == World.Border.Name) continue; // the border is not a place
                Vector2 at = MapPoint(new Vector3(zone.Label.x, 0, zone.Label.y), outer);
                if (!outer.Contains(at)) continue;
                Color colour = Color.Lerp(zone.Tint, Color.white, 0.25f);
                MapText(new Rect(at.x - 110, at.y - 18, 220, 20), zone.Name, bigLabel, colour);
                string status = zone.IsSea ? "diving" : zone.Name == World.Town.Name ? "home" : zone.Levels;
                MapText(new Rect(at.x - 110, at.y + 1, 220, 16), status, subLabel, Color.white);
            }

            // Close in, the workshops, home plots and people name themselves too.
            if (_mapZoom >= 7f)
            {
                if (_mapDetails == null)
                {
                    _mapDetails = new List<(Vector3, string)>();
                    foreach (var station in UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
                        _mapDetails.Add((station.transform.position, Recipes.StationName(station.station)));
                    foreach (var plot in HomePlot.All)
                        if (!plot.isTownPlot) _mapDetails.Add((plot.transform.position, plot.plotName));
                    foreach (var npc in UnityEngine.Object.FindObjectsByType<Npc>(FindObjectsSortMode.None))
                        _mapDetails.Add((npc.transform.position, npc.displayName));
                }
                var detailStyle = new GUIStyle(_smallCentered) { fontSize = 11 };
                for (int i = 0; i < _mapDetails.Count; i++)
                {
                    var (spot, name) = _mapDetails[i];
                    Vector2 at = MapPoint(spot, outer);
                    if (!outer.Contains(at)) continue;
                    Fill(new Rect(at.x - 3, at.y - 3, 6, 6), new Color(0.9f, 0.9f, 0.95f));
                    // Zigzag the labels so neighbouring names don't overlap.
                    float y = i % 2 == 0 ? at.y + 3 : at.y - 17;
                    MapText(new Rect(at.x - 70, y, 140, 14), name, detailStyle, new Color(0.92f, 0.95f, 1f));
                }
            }

            // Close in, the town's house plots show their outlines; yours are
            // ringed in gold.
            if (_mapZoom >= 5.25f)
            {
                float span = outer.width / (World.Size / _mapZoom);
                float side = 18f * span;
                var mine = new System.Collections.Generic.HashSet<string>();
                foreach (var plot in HomePlot.All)
                    if (plot.isTownPlot && (plot.HasAccess || plot.Built != HouseSize.None)) mine.Add(plot.plotName);
                foreach (var plot in World.HousePlots)
                {
                    Vector2 at = MapPoint(plot.Position, outer);
                    if (!outer.Contains(at)) continue;
                    bool claimed = mine.Contains(plot.Name);
                    Color line = claimed ? new Color(1f, 0.82f, 0.35f, 0.90f) : new Color(1f, 1f, 1f, 0.35f);
                    Fill(new Rect(at.x - side / 2, at.y - side / 2, side, 1), line);
                    Fill(new Rect(at.x - side / 2, at.y + side / 2, side, 1), line);
                    Fill(new Rect(at.x - side / 2, at.y - side / 2, 1, side), line);
                    Fill(new Rect(at.x + side / 2, at.y - side / 2, 1, side), line);
                    if (claimed) MapText(new Rect(at.x - 60, at.y + side / 2 + 2, 120, 14), "Your house", new GUIStyle(_smallCentered) { fontSize = 11 }, line);
                }
            }

            // The trading posts and stables (looked up every five seconds, not every repaint).
            string hovered = null;
            if (_mapPlaces == null || Time.time > _mapPlacesAt + 5f)
            {
                _mapPlacesAt = Time.time;
                _mapPlaces = new List<(Vector3, bool, string)>();
                foreach (var post in UnityEngine.Object.FindObjectsByType<TradingPost>(FindObjectsSortMode.None))
                    _mapPlaces.Add((post.transform.position, true, "Trading Post - " + post.townName));
                foreach (var stable in UnityEngine.Object.FindObjectsByType<Stable>(FindObjectsSortMode.None))
                    _mapPlaces.Add((stable.transform.position, false, "Stable - " + stable.townName));
            }
            foreach (var (at, coin, name) in _mapPlaces)
            {
                Vector2 sign = MapPoint(at, outer);
                if (!outer.Contains(sign)) continue;
                Rect where = new Rect(sign.x - 8, sign.y - 8, 16, 16);
                Fill(new Rect(where.x - 1, where.y - 1, where.width + 2, where.height + 2), new Color(0f, 0f, 0f, 0.55f));
                GUI.DrawTexture(where, coin ? CoinTexture : HorseshoeTexture);
                if (where.Contains(Event.current.mousePosition)) hovered = name;
            }

            // Bosses and the places you can teleport, with their names underneath.
            foreach (World.Boss boss in World.Bosses)
            {
                Vector2 at = MapPoint(boss.Position, outer);
                if (!outer.Contains(at)) continue;
                WorldBoss town = WorldBoss.All.Find(b => b != null && b.town == boss.Town);
                bool fallen = town != null && town.Ai.IsDead;
                Rect where = new Rect(at.x - 11, at.y - 11, 22, 22);
                Fill(new Rect(where.x - 1, where.y - 1, where.width + 2, where.height + 2), new Color(0f, 0f, 0f, 0.7f));
                Fill(where, fallen ? new Color(0.4f, 0.4f, 0.4f) : new Color(0.62f, 0.08f, 0.08f));
                GUI.Label(where, boss.Level.ToString(), new GUIStyle(_smallCentered) { fontSize = 11, fontStyle = FontStyle.Bold, normal = { textColor = Color.white } });
                if (where.Contains(Event.current.mousePosition))
                    hovered = fallen ? $"{boss.Name} (Lv {boss.Level}) - fallen, back soon" : $"Boss: {boss.Name}  Lv {boss.Level}  (bring a group)";
            }

            World.Waypoint? travelHere = null;
            bool travelOk = false;
            var zoneNameStyle = new GUIStyle(_smallCentered) { fontSize = 12, fontStyle = FontStyle.Bold };
            foreach (World.Waypoint spot in World.Waypoints)
            {
                bool known = WorldMapView.Knows(spot);
                Vector2 at = MapPoint(spot.Position, outer);
                if (!outer.Contains(at)) continue;
                Rect where = new Rect(at.x - 11, at.y - 11, 22, 22);
                bool inside = where.Contains(Event.current.mousePosition);
                var saved = GUI.matrix;
                GUIUtility.RotateAroundPivot(45, at * _scale + new Vector2(_uiOffset * _scale, 0));
                Fill(new Rect(at.x - 8, at.y - 8, 16, 16), known ? (inside ? Color.white : EnduranceColor) : new Color(0.55f, 0.55f, 0.55f));
                Fill(new Rect(at.x - 4, at.y - 4, 8, 8), known ? new Color(0.35f, 0.25f, 0.05f) : new Color(0.2f, 0.2f, 0.2f));
                GUI.matrix = saved;
                if (spot.IsVillage)
                    MapText(new Rect(at.x - 70, at.y + 10, 140, 16), spot.Name, zoneNameStyle, known ? EnduranceColor : new Color(0.85f, 0.85f, 0.85f));
                if (inside)
                {
                    travelHere = spot;
                    travelOk = known;
                }
                if (GUI.Button(where, GUIContent.none, GUIStyle.none))
                {
                    if (known)
                    {
                        WorldMapView.TravelTo(spot);
                        return;
                    }
                    Show("You haven't been to " + spot.Name + " yet. Walk there once to unlock its teleport.", 2.5f);
                }
            }

            foreach (NetPlayer friend in NetPlayer.All)
            {
                if (friend == null || friend.IsOwner) continue;
                Vector2 at = MapPoint(friend.transform.position, outer);
                if (!outer.Contains(at)) continue;
                Fill(new Rect(at.x - 5, at.y - 5, 10, 10), new Color(0.45f, 0.8f, 1f));
                GUI.Label(new Rect(at.x - 60, at.y + 6, 120, 16), friend.DisplayName, _smallCentered);
            }

            if (player != null)
            {
                Vector2 me = MapPoint(player.transform.position, outer);
                me = new Vector2(Mathf.Clamp(me.x, outer.x + 8, outer.xMax - 8), Mathf.Clamp(me.y, outer.y + 8, outer.yMax - 8));
                var saved = GUI.matrix;
                GUIUtility.RotateAroundPivot(player.transform.eulerAngles.y, me * _scale + new Vector2(_uiOffset * _scale, 0));
                Fill(new Rect(me.x - 6, me.y - 6, 12, 12), Color.white);
                Fill(new Rect(me.x - 2, me.y - 16, 4, 12), Color.white);
                GUI.matrix = saved;
            }

            MapZoomButtons(outer);

            // A legend along the bottom of the map.
            Rect legend = new Rect(outer.x + 8, outer.yMax - 34, 520, 26);
            Fill(legend, new Color(0f, 0f, 0f, 0.55f));
            GUI.DrawTexture(new Rect(legend.x + 8, legend.y + 5, 16, 16), CoinTexture);
            GUI.Label(new Rect(legend.x + 28, legend.y + 3, 110, 20), "Trading Post", _small);
            GUI.DrawTexture(new Rect(legend.x + 130, legend.y + 5, 16, 16), HorseshoeTexture);
            GUI.Label(new Rect(legend.x + 150, legend.y + 3, 70, 20), "Stable", _small);
            Fill(new Rect(legend.x + 218, legend.y + 8, 10, 10), EnduranceColor);
            GUI.Label(new Rect(legend.x + 234, legend.y + 3, 80, 20), "Teleport", _small);
            Fill(new Rect(legend.x + 430, legend.y + 7, 12, 12), new Color(0.62f, 0.08f, 0.08f));
            GUI.Label(new Rect(legend.x + 448, legend.y + 3, 70, 20), "Boss", _small);
            Fill(new Rect(legend.x + 310, legend.y + 8, 10, 10), new Color(1f, 0.4f, 0.35f));
            GUI.Label(new Rect(legend.x + 326, legend.y + 3, 100, 20), "Monster camp", _small);

            // The name of whatever the pointer's over (only while no teleport is).
            if (hovered != null && !travelHere.HasValue)
                MapText(new Rect(Event.current.mousePosition.x - 120, Event.current.mousePosition.y - 30, 240, 20), hovered, new GUIStyle(_key) { alignment = TextAnchor.MiddleCenter }, Color.white);

            int tokens = _stats != null ? _stats.TorvonoTokens : 0;
            string hint = travelHere == null ? $"Wheel: zoom   Drag: move   Gold: teleports (1 Torvono token each, you have {tokens})   Grey: not reached yet   Found {WorldMapView.KnownCount}/{World.Waypoints.Length}   M / Esc  close"
                : travelOk ? $"Click to travel to {travelHere.Value.Name}  (1 Torvono token, you have {tokens})"
                : travelHere.Value.Name + ": locked - reach it on foot first";
            GUI.Label(new Rect(outer.x, outer.yMax + 8, outer.width, 20), hint, _smallCentered);
            if (travelHere.HasValue && arabicFont != null && UseArabic)
                DrawArabicCentered(new Rect(outer.x, outer.yMax + 26, outer.width, 26), travelHere.Value.Arabic, _arabicSmall);
        }

        public static bool PauseOpen { get; private set; }

        public static void OpenPause()
        {
            PauseOpen = true;
            TorvonoInput.Block("pause", true);
        }

        public static void ClosePause()
        {
            if (!PauseOpen) return;
            PauseOpen = false;
            TorvonoInput.Block("pause", false);
            _escapeUsed = true;
        }

        private void DrawPause(float w, float h)
        {
            if (!PauseOpen) return;
            Rect r = new Rect(w / 2 - 200, h / 2 - 262, 400, 524);
            Fill(new Rect(-_uiOffset, 0, w + 2 * _uiOffset, h), new Color(0, 0, 0, 0.45f));
            Fill(r, new Color(0.04f, 0.08f, 0.10f, 0.96f));
            Fill(new Rect(r.x, r.y, r.width, 3), EnduranceColor);
            GUI.Label(new Rect(r.x, r.y + 14, r.width, 30), "Torvono  ·  Paused", new GUIStyle(_key) { fontSize = 18, alignment = TextAnchor.UpperCenter });
            if (arabicFont != null) DrawArabicCentered(new Rect(r.x, r.y + 40, r.width, 32), "الدانة", _arabicGold);
            var button = new GUIStyle(GUI.skin.button) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(18, 18, 0, 0) };
            float y = r.y + 90;
            bool Item(string english, string arabic)
            {
                Rect row = new Rect(r.x + 30, y, r.width - 60, 42);
                y += 52;
                bool clicked = GUI.Button(row, english, button);
                if (arabicFont != null)
                    DrawArabic(new Rect(row.x + 10, row.y + 6, row.width - 24, 30), arabic, _arabicSmall);
                return clicked;
            }
            if (Item("Resume", "رجوع للعبة")) ClosePause();
            if (Item("Settings   (P)", "الإعدادات")) { ClosePause(); OpenOptions(); }
            if (Item("Your character", "شخصيتك")) { ClosePause(); CharacterCreator.Instance?.Open(); }
            PlayerAccount account = PlayerAccount.Instance;
            if (account != null && CloudConfig.Ready)
            {
                if (account.LoggedIn) { if (Item("Log out", "تسجيل خروج")) { ClosePause(); account.LogOut(); } }
                else if (Item("Log in / create account", "تسجيل الدخول")) { ClosePause(); account.Open(PlayerAccount.Screen.Welcome); }
            }
            if (Item("Play online   (O)", "أونلاين")) { ClosePause(); NetSession.OpenMenu(); }
            if (Item("Save game   (F5)", "حفظ اللعبة"))
                Show(SaveSystem.Instance != null && SaveSystem.Instance.Save() ? "Game saved." : "Couldn't save right now.", 1.5f);
            if (Item("Quit game", "خروج من اللعبة")) QuitGame();
            GUI.Label(new Rect(r.x, r.yMax - 28, r.width - 18, 20), "Esc  back to the game   ·   v" + TorvonoVersion.Current, _smallRight);
        }

        /// <summary>Saves, leaves any online game and quits.</summary>
        public static void QuitGame()
        {
            SaveSystem.Instance?.Save();
            NetSession.Instance?.Leave();
#if UNITY_EDITOR
            UnityEditor.EditorApplication.isPlaying = false;
#else
            Application.Quit();
#endif
        }

        public static void OpenOptions()
        {
            OptionsOpen = true;
            TorvonoInput.Block("options", true);
        }

        /// <summary>The options screen's tabs: sound, the screen itself, and the
        /// controls.</summary>
        private void DrawOptions(float w, float h)
        {
            if (!OptionsOpen)
            {
                if (_customW != null) GUIUtility.keyboardControl = 0;
                _customW = _customH = null;
                return;
            }
            if (_customW == null)
            {
                _customW = GameSettings.Width.ToString();
                _customH = GameSettings.Height.ToString();
            }

            Rect r = new Rect(w / 2 - 330, h / 2 - 300, 660, 600);
            Fill(new Rect(-_uiOffset, 0, w + 2 * _uiOffset, h), new Color(0, 0, 0, 0.4f));
            Fill(r, new Color(0.04f, 0.08f, 0.10f, 0.96f));
            Fill(new Rect(r.x, r.y, r.width, 3), EnduranceColor);
            GUI.Label(new Rect(r.x + 18, r.y + 12, 300, 24), "Options", new GUIStyle(_key) { fontSize = 18 });
            if (arabicFont != null)
                DrawArabic(new Rect(r.x + 18, r.y + 6, r.width - 60, 32), "الإعدادات", _arabicGold);
            Rect x = new Rect(r.xMax - 36, r.y + 8, 28, 28);
            Fill(x, new Color(1, 1, 1, x.Contains(Event.current.mousePosition) ? 0.22f : 0.08f));
            GUI.Label(x, "X", new GUIStyle(_key) { alignment = TextAnchor.MiddleCenter, fontSize = 15 });
            if (GUI.Button(x, GUIContent.none, GUIStyle.none)) { CloseOptions(); return; }

            var toggle = new GUIStyle(GUI.skin.button) { fontSize = 14, fontStyle = FontStyle.Bold };
            string[] tabNames = { "Sound", "Display", "Controls" };
            for (int i = 0; i < tabNames.Length; i++)
            {
                Rect tab = new Rect(r.x + 18 + i * 140, r.y + 48, 132, 32);
                if (i == _optionsTab) Fill(new Rect(tab.x - 2, tab.y - 2, tab.width + 4, tab.height + 4), EnduranceColor);
                if (GUI.Button(tab, tabNames[i], toggle)) _optionsTab = i;
            }
            float left = r.x + 24;
            float right = r.xMax - 24;
            float y = r.y + 100;
            switch (_optionsTab)
            {
                case 0: DrawSoundOptions(left, right, y, toggle); break;
                case 1: DrawDisplayOptions(left, right, y, toggle); break;
                default: DrawControlOptions(left, right, y, toggle); break;
            }
            GUI.Label(new Rect(r.x + 18, r.yMax - 28, r.width - 36, 20), "P / Esc  close  (saved on this computer)", _smallRight);
            Updater updater = Updater.Instance;
            string status = "Version " + TorvonoVersion.Current +
                (updater != null && !string.IsNullOrEmpty(updater.Message) ? "   ·   " + updater.Message : "");
            GUI.Label(new Rect(r.x + 18, r.yMax - 28, r.width - 200, 20), status, _small);
        }

        /// <summary>A labelled slider with its value written out beside it.</summary>
        private float Slider(float left, float right, float y, string label, float value, float min, float max, string shown)
        {
            GUI.Label(new Rect(left, y, 200, 24), label, _label);
            float moved = GUI.HorizontalSlider(new Rect(left + 210, y + 7, right - left - 300, 20), value, min, max);
            GUI.Label(new Rect(right - 80, y, 80, 24), shown, _key);
            return moved;
        }

        /// <summary>A row of mutually exclusive buttons, the chosen one outlined.</summary>
        private int Choice(float left, float y, float width, string[] names, int chosen, GUIStyle button)
        {
            for (int i = 0; i < names.Length; i++)
            {
                Rect box = new Rect(left + i * (width + 8), y, width, 30);
                if (i == chosen) Fill(new Rect(box.x - 2, box.y - 2, box.width + 4, box.height + 4), EnduranceColor);
                if (GUI.Button(box, names[i], button)) chosen = i;
            }
            return chosen;
        }

        /// <summary>Volume, music on or off, and the folder for your own tracks.</summary>
        private void DrawSoundOptions(float left, float right, float y, GUIStyle button)
        {
            float master = Slider(left, right, y, "Master volume", GameSettings.MasterVolume, 0f, 1f, $"{Mathf.RoundToInt(GameSettings.MasterVolume * 100)}%");
            float music = Slider(left, right, y + 44, "Music", GameSettings.MusicVolume, 0f, 1f, $"{Mathf.RoundToInt(GameSettings.MusicVolume * 100)}%");
            if (!Mathf.Approximately(master, GameSettings.MasterVolume) || !Mathf.Approximately(music, GameSettings.MusicVolume))
            {
                GameSettings.MasterVolume = master;
                GameSettings.MusicVolume = music;
                GameSettings.ApplySoundAndControls();
            }

            GUI.Label(new Rect(left, y + 92, 200, 24), "Music on / off", _label);
            bool muted = MusicDirector.Muted;
            if (GUI.Button(new Rect(left + 210, y + 88, 140, 30), muted ? "Off" : "On", button))
                MusicDirector.Muted = !muted;

            GUI.Label(new Rect(left, y + 140, right - left, 40), "The music changes by itself: calm in town, the ney outside the wall, drums at the boss.",
                new GUIStyle(_small) { wordWrap = true });

            float rowY = y + 190;
            GUI.Label(new Rect(left, rowY, right - left, 22), "Your own music", _key);
            rowY += 26;
            foreach (Track track in System.Enum.GetValues(typeof(Track)))
            {
                string file = CustomMusic.FileFor(track);
                string name;
                switch (track)
                {
                    case Track.Outside: name = "Outside the wall"; break;
                    case Track.Town: name = "Town"; break;
                    default: name = "Boss fight"; break;
                }
                GUI.Label(new Rect(left + 10, rowY, 180, 22), name, _label);
                GUI.Label(new Rect(left + 200, rowY, right - left - 200, 22),
                    CustomMusic.Loading ? "loading..." : file != null ? "your music: " + file : "built-in   (add " + CustomMusic.NameOf(track) + ".mp3 to use yours)",
                    _small);
                rowY += 24;
            }
            rowY += 8;
            if (GUI.Button(new Rect(left, rowY, 220, 32), "Open music folder", button))
                CustomMusic.OpenFolder();
            if (GUI.Button(new Rect(left + 232, rowY, 220, 32), "Reload music", button) && MusicDirector.Instance != null)
                MusicDirector.Instance.ReloadCustomMusic();
        }

        /// <summary>Screen mode, size, quality, vsync, a frame-rate cap, the
        /// interface width and the field of view; the screen changes on Apply.</summary>
        private void DrawDisplayOptions(float left, float right, float y, GUIStyle button)
        {
            bool offersExclusive = Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;
            GUI.Label(new Rect(left, y + 4, 200, 24), "Screen", _label);
            string[] modes = offersExclusive
                ? new[] { "Full screen", "Window", "Exclusive full" }
                : new[] { "Full screen", "Window" };
            int mode = Mathf.Min((int)GameSettings.Display, modes.Length - 1);
            GameSettings.Display = (DisplayMode)Choice(left + 150, y, 140, modes, mode, button);
            y += 48;

            var sizes = GameSettings.ResolutionChoices();
            int pick = sizes.IndexOf(new Vector2Int(GameSettings.Width, GameSettings.Height));
            GUI.Label(new Rect(left, y + 4, 200, 24), "Size", _label);
            if (GUI.Button(new Rect(left + 150, y, 40, 30), "<", button) && sizes.Count > 0)
                pick = (pick - 1 + sizes.Count) % sizes.Count;
            GUI.Label(new Rect(left + 196, y + 4, 160, 24), $"{GameSettings.Width} x {GameSettings.Height}", new GUIStyle(_key) { alignment = TextAnchor.UpperCenter });
            if (GUI.Button(new Rect(left + 362, y, 40, 30), ">", button) && sizes.Count > 0)
                pick = (pick + 1) % sizes.Count;
            if (pick >= 0 && pick < sizes.Count && (sizes[pick].x != GameSettings.Width || sizes[pick].y != GameSettings.Height))
            {
                GameSettings.Width = sizes[pick].x;
                GameSettings.Height = sizes[pick].y;
                _customW = GameSettings.Width.ToString();
                _customH = GameSettings.Height.ToString();
            }
            y += 44;

            var field = new GUIStyle(GUI.skin.textField) { fontSize = 14, padding = new RectOffset(6, 6, 4, 4) };
            GUI.Label(new Rect(left, y + 4, 200, 24), "Custom size", _label);
            _customW = GUI.TextField(new Rect(left + 150, y, 80, 28), _customW, 5, field);
            GUI.Label(new Rect(left + 236, y + 4, 20, 24), "x", _label);
            _customH = GUI.TextField(new Rect(left + 256, y, 80, 28), _customH, 5, field);
            if (GUI.Button(new Rect(left + 346, y, 80, 28), "Use", button)
                && int.TryParse(_customW, out int cw) && int.TryParse(_customH, out int ch))
            {
                GameSettings.Width = Mathf.Clamp(cw, 640, 7680);
                GameSettings.Height = Mathf.Clamp(ch, 360, 4320);
                _customW = GameSettings.Width.ToString();
                _customH = GameSettings.Height.ToString();
            }
            y += 48;

            string[] levels = QualitySettings.names;
            int quality = GameSettings.Quality < 0 ? QualitySettings.GetQualityLevel() : GameSettings.Quality;
            quality = Mathf.Clamp(quality, 0, Mathf.Max(0, levels.Length - 1));
            GUI.Label(new Rect(left, y + 4, 200, 24), "Graphics quality", _label);
            if (GUI.Button(new Rect(left + 150, y, 40, 30), "<", button)) quality = Mathf.Max(0, quality - 1);
            GUI.Label(new Rect(left + 196, y + 4, 160, 24), levels.Length > 0 ? levels[quality] : "-", new GUIStyle(_key) { alignment = TextAnchor.UpperCenter });
            if (GUI.Button(new Rect(left + 362, y, 40, 30), ">", button)) quality = Mathf.Min(levels.Length - 1, quality + 1);
            GameSettings.Quality = quality;
            y += 44;

            GUI.Label(new Rect(left, y + 4, 200, 24), "VSync", _label);
            if (GUI.Button(new Rect(left + 150, y, 120, 30), GameSettings.VSync ? "On" : "Off", button))
                GameSettings.VSync = !GameSettings.VSync;
            y += 44;

            int fps = System.Array.IndexOf(GameSettings.FpsChoices, GameSettings.FpsCap);
            if (fps < 0) fps = 0;
            GUI.Label(new Rect(left, y + 4, 200, 24), "Frame rate cap", _label);
            if (GUI.Button(new Rect(left + 150, y, 40, 30), "<", button)) fps = Mathf.Max(0, fps - 1);
            GUI.Label(new Rect(left + 196, y + 4, 160, 24), GameSettings.FpsChoices[fps] == 0 ? "No cap" : $"{GameSettings.FpsChoices[fps]} fps", new GUIStyle(_key) { alignment = TextAnchor.UpperCenter });
            if (GUI.Button(new Rect(left + 362, y, 40, 30), ">", button)) fps = Mathf.Min(GameSettings.FpsChoices.Length - 1, fps + 1);
            GameSettings.FpsCap = GameSettings.FpsChoices[fps];
            y += 44;

            // How the HUD lines up on a screen wider than 16:9: full width, or
            // laid out in a centred 16:9 slice.
            GUI.Label(new Rect(left, y + 4, 200, 24), "Interface", _label);
            if (GUI.Button(new Rect(left + 150, y, 252, 30), GameSettings.CenterUi ? "Centered (16:9)" : "Full width", button))
                GameSettings.CenterUi = !GameSettings.CenterUi;
            GUI.Label(new Rect(left + 412, y + 6, right - left - 412, 22), "for very wide screens", _small);
            y += 44;

            float fov = Slider(left, right, y, "Field of view", GameSettings.FieldOfView, 40f, 100f, $"{Mathf.RoundToInt(GameSettings.FieldOfView)}°");
            if (!Mathf.Approximately(fov, GameSettings.FieldOfView))
            {
                GameSettings.FieldOfView = fov;
                GameSettings.ApplySoundAndControls();
            }
            y += 44;

            if (GUI.Button(new Rect(left, y, right - left, 40), "Apply", button))
            {
                GameSettings.ApplyDisplay();
                GameSettings.Save();
                Show($"Display: {GameSettings.Width} x {GameSettings.Height}, {(GameSettings.Display == DisplayMode.Window ? "window" : "full screen")}", 2f);
            }
        }

        /// <summary>Which device drives the game, how the mouse behaves, the camera
        /// speed and inversion, and a list of the buttons for the device in use.</summary>
        private void DrawControlOptions(float left, float right, float y, GUIStyle button)
        {
            GUI.Label(new Rect(left, y + 4, 200, 24), "Play with", _label);
            int mode = Choice(left + 120, y, 150, new[] { "Automatic", "Keyboard + mouse", "Controller" }, (int)GameSettings.Controls, button);
            if (mode != (int)GameSettings.Controls)
            {
                GameSettings.Controls = (ControlMode)mode;
                GameSettings.ApplySoundAndControls();
            }
            y += 40;

            string pad = TorvonoInput.ControllerName;
            GUI.Label(new Rect(left, y, right - left, 22),
                pad != null ? "Controller connected: " + pad : "No controller connected (Xbox, PlayStation and most USB / Bluetooth pads work)",
                _small);
            y += 30;

            GUI.Label(new Rect(left, y + 4, 200, 24), "Mouse", _label);
            int style = Choice(left + 120, y, 230, new[] { "GW2 style (hold to look)", "Action camera" }, (int)GameSettings.Mouse, button);
            if (style != (int)GameSettings.Mouse)
            {
                GameSettings.Mouse = (MouseStyle)style;
                GameSettings.ApplySoundAndControls();
            }
            y += 40;

            float speed = Slider(left, right, y, "Camera speed", GameSettings.CameraSpeed, 0.25f, 3f, $"{GameSettings.CameraSpeed:0.0}x");
            if (!Mathf.Approximately(speed, GameSettings.CameraSpeed))
            {
                GameSettings.CameraSpeed = speed;
                GameSettings.ApplySoundAndControls();
            }
            y += 38;

            GUI.Label(new Rect(left, y + 4, 200, 24), "Invert camera up / down", _label);
            if (GUI.Button(new Rect(left + 210, y, 120, 30), GameSettings.InvertCamera ? "On" : "Off", button))
                GameSettings.InvertCamera = !GameSettings.InvertCamera;
            y += 44;

            bool controller = GameSettings.Controls == ControlMode.Controller
                || (GameSettings.Controls == ControlMode.Automatic && pad != null);
            bool gw2 = GameSettings.Mouse == MouseStyle.Gw2;
            string[] lines = controller
                ? new[]
                {
                    "Left stick   move", "Right stick   camera", "A   jump", "B   dodge / close",
                    "X (hold)   attack (skill 1)", "Y   skill 2", "RB   skill 3", "LB   skill 4",
                    "RT   skill 5", "LT   full heal (6)", "D-pad < v >   buffs 7 8 9", "Right stick click   elite (0)",
                    "Left stick click   sprint", "D-pad up   talk / gather (F)", "View / Back   bag", "Menu / Start   options"
                }
                : new[]
                {
                    "W A S D / arrows   move", "Q / E   turn",
                    gw2 ? "Right mouse (hold)   look + steer" : "Mouse   look",
                    gw2 ? "Both mouse buttons   run" : "Left click   attack",
                    "Space   jump", "Shift   sprint", "V   dodge", "1-5   attacks", "6   full heal", "7 8 9   buffs",
                    "0   elite", "F   talk / gather", "I / B   bag", "C   class", "F1   checkpoint", "F5   save",
                    "H   help", "L   language", "M   map", "O   online", "P   options", "Space / Ctrl   swim up / down"
                };
            GUI.Label(new Rect(left, y, right - left, 20), controller ? "Controller buttons" : "Keyboard and mouse", _key);
            y += 24;
            int perColumn = (lines.Length + 1) / 2;
            for (int i = 0; i < lines.Length; i++)
            {
                float x = i < perColumn ? left : left + (right - left) / 2;
                float rowY = y + (i < perColumn ? i : i - perColumn) * 20;
                GUI.Label(new Rect(x, rowY, (right - left) / 2, 20), lines[i], _small);
            }
        }

        /// <summary>The sign-in screens: welcome, log in, sign up, confirm and
        /// password reset, with the account's message underneath.</summary>
        private void DrawLogin(float w, float h)
        {
            PlayerAccount account = PlayerAccount.Instance;
            if (account == null || account.Current == PlayerAccount.Screen.None) return;
            Fill(new Rect(-_uiOffset, 0, w + 2 * _uiOffset, h), new Color(0.02f, 0.04f, 0.05f, 0.92f));
            Rect r = new Rect(w / 2 - 270, h / 2 - 280, 540, 560);
            Fill(r, new Color(0.04f, 0.08f, 0.1f, 1f));
            Fill(new Rect(r.x, r.y, r.width, 3), EnduranceColor);
            GUI.Label(new Rect(r.x, r.y + 16, r.width, 34), "Torvono", new GUIStyle(_big) { fontSize = 28 });
            if (arabicFont != null) DrawArabicCentered(new Rect(r.x, r.y + 54, r.width, 34), "الدانة", _arabicGold);
            GUIStyle button = new GUIStyle(GUI.skin.button) { fontSize = 16, fontStyle = FontStyle.Bold };
            GUIStyle field = new GUIStyle(GUI.skin.textField) { fontSize = 16 };
            float y = r.y + 104;
            float x = r.x + 40;
            float fw = r.width - 80;
            bool enabled = GUI.enabled;
            GUI.enabled = !account.Busy;

            void Label(string text) { GUI.Label(new Rect(x, y, fw, 22), text, _label); y += 24; }
            string Field(string value, bool secret)
            {
                Rect box = new Rect(x, y, fw, 32);
                y += 42;
                return secret ? GUI.PasswordField(box, value ?? "", '*', 64, field) : GUI.TextField(box, value ?? "", 64, field);
            }
            bool Button(string text, float width = -1)
            {
                Rect box = new Rect(x, y, width < 0 ? fw : width, 40);
                y += 50;
                return GUI.Button(box, text, button);
            }
            bool Link(string text)
            {
                Rect box = new Rect(x, y, fw, 22);
                y += 28;
                GUIStyle style = new GUIStyle(_small) { normal = { textColor = EnduranceColor } };
                if (box.Contains(Event.current.mousePosition)) Fill(box, new Color(1, 1, 1, 0.05f));
                GUI.Label(box, text, style);
                return GUI.Button(box, GUIContent.none, GUIStyle.none);
            }

            switch (account.Current)
            {
                case PlayerAccount.Screen.Welcome:
                    GUI.Label(new Rect(x, y, fw, 44), "Log in to keep your progress on your account: it follows you to any computer.",
                        new GUIStyle(_label) { wordWrap = true });
                    y += 56;
                    if (Button("Log in")) account.Open(PlayerAccount.Screen.Login);
                    if (Button("Create an account")) account.Open(PlayerAccount.Screen.SignUp);
                    if (Button("Continue with Google")) account.ContinueWith("Google");
                    y += 10;
                    if (Button("Play without an account")) account.PlayWithoutAccount();
                    break;

                case PlayerAccount.Screen.Browser:
                    GUI.Label(new Rect(x, y, fw, 60), "Waiting for " + account.BrowserProvider + "...\nLog in in your browser; this window carries on by itself.",
                        new GUIStyle(_label) { wordWrap = true, alignment = TextAnchor.MiddleCenter });
                    y += 80;
                    GUI.enabled = true; // cancel stays clickable while it waits
                    if (Button("Cancel")) account.CancelBrowser();
                    break;

                case PlayerAccount.Screen.Login:
                    Label("Email"); account.FormEmail = Field(account.FormEmail, false);
                    Label("Password"); account.FormPassword = Field(account.FormPassword, true);
                    if (Button("Log in")) account.SubmitLogin();
                    if (Link("Forgot your password?")) account.Open(PlayerAccount.Screen.Forgot);
                    if (Link("Back")) account.Open(PlayerAccount.Screen.Welcome);
                    break;

                case PlayerAccount.Screen.SignUp:
                    Label("Email (we send it a code)"); account.FormEmail = Field(account.FormEmail, false);
                    Label("Password (8 or more letters and numbers)"); account.FormPassword = Field(account.FormPassword, true);
                    Label("Password again"); account.FormPassword2 = Field(account.FormPassword2, true);
                    if (Button("Create account")) account.SubmitSignUp();
                    if (Link("Back")) account.Open(PlayerAccount.Screen.Welcome);
                    break;

                case PlayerAccount.Screen.Confirm:
                    Label("The code sent to " + account.FormEmail); account.FormCode = Field(account.FormCode, false);
                    if (Button("Confirm")) account.SubmitConfirm();
                    if (Link("Send a new code")) account.ResendCode();
                    if (Link("Back")) account.Open(PlayerAccount.Screen.Welcome);
                    break;

                case PlayerAccount.Screen.Forgot:
                    Label("Email of your account"); account.FormEmail = Field(account.FormEmail, false);
                    if (Button("Send me a code")) account.SubmitForgot();
                    if (Link("Back")) account.Open(PlayerAccount.Screen.Login);
                    break;

                case PlayerAccount.Screen.ForgotConfirm:
                    Label("The code sent to " + account.FormEmail); account.FormCode = Field(account.FormCode, false);
                    Label("New password"); account.FormPassword = Field(account.FormPassword, true);
                    if (Button("Set new password")) account.SubmitForgotConfirm();
                    if (Link("Back")) account.Open(PlayerAccount.Screen.Login);
                    break;
            }
            GUI.enabled = enabled;

            if (!string.IsNullOrEmpty(account.Message))
            {
                GUI.Label(new Rect(r.x + 30, r.yMax - 62, r.width - 60, 48), account.Message,
                    new GUIStyle(_label) { wordWrap = true, alignment = TextAnchor.MiddleCenter,
                        normal = { textColor = account.MessageIsError ? new Color(1f, 0.5f, 0.45f) : new Color(0.85f, 0.95f, 0.85f) } });
            }
        }

        /// <summary>The character creator: name, man or woman, and the look,
        /// one choice per row with arrows.</summary>
        private void DrawCharacterCreator(float w, float h)
        {
            CharacterCreator creator = CharacterCreator.Instance;
            if (!CharacterCreator.IsOpen || creator == null || PlayerAccount.ScreenOpen) return;
            if (_look == null && _stats != null) _look = _stats.GetComponentInChildren<CharacterLook>();

            Rect r = new Rect(24, Mathf.Max(16, h / 2 - 350), 470, 700);
            Fill(r, new Color(0.04f, 0.08f, 0.10f, 1f));
            Fill(new Rect(r.x, r.y, r.width, 3), EnduranceColor);
            GUI.Label(new Rect(r.x + 18, r.y + 12, 300, 26), "Your character", new GUIStyle(_key) { fontSize = 19 });
            if (arabicFont != null)
                DrawArabic(new Rect(r.xMax - 220, r.y + 8, 200, 32), "صمم شخصيتك", _arabicGold);

            float y = r.y + 54;

            // Name (with a random one to start from).
            GUI.Label(new Rect(r.x + 18, y + 4, 90, 24), "Name", _label);
            GUI.SetNextControlName("CharacterName");
            var field = new GUIStyle(GUI.skin.textField) { fontSize = 16 };
            creator.DraftName = GUI.TextField(new Rect(r.x + 120, y, r.width - 140, 30), creator.DraftName ?? "", 20, field);
            y += 40;
            var small = new GUIStyle(GUI.skin.button) { fontSize = 13, fontStyle = FontStyle.Bold };
            float smallWidth = (r.width - 140 - 16) / 3;
            if (GUI.Button(new Rect(r.x + 120, y, smallWidth, 28), "Random name", small)) creator.RandomName();
            if (GUI.Button(new Rect(r.x + 128 + smallWidth, y, smallWidth, 28), "Random look", small)) creator.RandomLook();
            if (GUI.Button(new Rect(r.x + 136 + smallWidth * 2, y, smallWidth, 28), "Random all", small)) creator.RandomEverything();
            y += 42;

            CharacterAppearance draft = creator.Draft;
            var button = new GUIStyle(GUI.skin.button) { fontSize = 15, fontStyle = FontStyle.Bold };
            Rect manBox = new Rect(r.x + 120, y, 150, 34);
            Rect womanBox = new Rect(r.x + 280, y, 150, 34);
            GUI.Label(new Rect(r.x + 18, y + 6, 90, 24), "Character", _label);
            if (draft.female) Fill(womanBox, new Color(1f, 0.85f, 0.45f, 0.35f));
            else Fill(manBox, new Color(1f, 0.85f, 0.45f, 0.35f));
            bool changed = false;
            if (GUI.Button(manBox, "Man", button) && draft.female) { creator.SetFemale(false); draft = creator.Draft; }
            if (GUI.Button(womanBox, "Woman", button) && !draft.female) { creator.SetFemale(true); draft = creator.Draft; }
            y += 50;

            // One row with arrows for a choice, with its colour swatch if it has one.
            int Cycle(string label, int value, string[] names, Color[] swatches = null)
            {
                GUI.Label(new Rect(r.x + 18, y + 6, 100, 24), label, _label);
                if (GUI.Button(new Rect(r.x + 120, y, 40, 32), "<", button)) { value--; changed = true; }
                int shown = CharacterAppearance.Wrap(value, names.Length);
                if (swatches != null) Fill(new Rect(r.x + 172, y + 6, 20, 20), swatches[shown]);
                GUI.Label(new Rect(r.x + 200, y + 5, 180, 24), names[shown], _key);
                if (GUI.Button(new Rect(r.x + 390, y, 40, 32), ">", button)) { value++; changed = true; }
                y += 44;
                return value;
            }

            // Skin, eyes, hair and beard, the thobe or dress, the headwear and the cloak.
            draft.skin = Cycle("Skin", draft.skin, CharacterAppearance.SkinNames, CharacterAppearance.Skins);
            draft.eyes = Cycle("Eyes", draft.eyes, CharacterAppearance.EyeNames, CharacterAppearance.Eyes);
            if (!draft.female)
            {
                draft.hair = Cycle("Hair", draft.hair, CharacterAppearance.HairNames, null);
                draft.beard = Cycle("Beard", draft.beard, CharacterAppearance.BeardNames, null);
            }
            draft.cloth = Cycle(draft.female ? "Dress" : "Thobe", draft.cloth, CharacterAppearance.ClothNames, CharacterAppearance.Cloths);
            draft.head = Cycle(draft.female ? "Shayla" : "Ghutra", draft.head, CharacterAppearance.HeadNames, CharacterAppearance.Heads);
            draft.outer = Cycle(draft.female ? "Abaya" : "Bisht", draft.outer, CharacterAppearance.OuterNames, CharacterAppearance.Outers);
            if (changed) { draft.Clamp(); creator.Preview(); }

            GUI.Label(new Rect(r.x + 18, r.yMax - 104, r.width - 36, 40),
                draft.female ? "The abaya and shayla are worn over every class outfit."
                    : "The bisht shows on the Nokhatha's outfit; the ghutra on the Nahham's and Nokhatha's.",
                new GUIStyle(_small) { wordWrap = true });

            // A new character only starts; an existing one can also cancel.
            bool creating = _look != null && _look.Created;
            if (GUI.Button(new Rect(r.x + 18, r.yMax - 54, creating ? 270 : r.width - 36, 40), creating ? "Done" : "Start your journey", new GUIStyle(button) { fontSize = 16 })) creator.Done();
            if (creating && GUI.Button(new Rect(r.x + 300, r.yMax - 54, r.width - 318, 40), "Cancel", button)) creator.Cancel();
        }

        /// <summary>The class picker: three cards, clicked or chosen by number.</summary>
        private void DrawClassSelect(float w, float h)
        {
            ClassSelect menu = ClassSelect.Instance;
            if (menu == null || !menu.IsOpen || CharacterCreator.IsOpen || PlayerAccount.ScreenOpen) return;
            Fill(new Rect(-_uiOffset, 0, w + 2 * _uiOffset, h), new Color(0, 0, 0, 0.55f));
            GUI.Label(new Rect(0, h / 2 - 210, w, 30), "Choose your class", _big);
            if (arabicFont != null) DrawArabicCentered(new Rect(w / 2 - 200, h / 2 - 178, 400, 34), "اختار الكلاس", _arabicGold);
            float left = w / 2 - 455;
            Rect[] boxes = {
                new Rect(left, h / 2 - 130, 290, 260),
                new Rect(left + 290 + 20, h / 2 - 130, 290, 260),
                new Rect(left + 620, h / 2 - 130, 290, 260)
            };
            for (int i = 0; i < boxes.Length; i++) Option(boxes[i], i + 1);

            DrawClassCard(boxes[0], "1", "Diver", "الغوّاص", "Fast melee fighter",
                "Pearl Slash · Wave Leap (leap finisher)\nWhirlpool (whirl finisher)",
                new Color(0.30f, 0.75f, 0.85f));
            DrawClassCard(boxes[1], "2", "Nahham", "النهّام", "Support singer, places combo fields",
                "Drumbeat (projectile / blast finisher)\nSea field heals · Sun field burns\nYa Maal: speed, might and a heal",
                new Color(0.95f, 0.75f, 0.30f));
            DrawClassCard(boxes[2], "3", "Nokhatha", "النوخذة", "Captain and tank, heavy anchor",
                "Anchor Swing · Hull Breaker (blast finishers)\nHaul In drags enemies to you\nBrace blocks every hit and strikes back\n+40 health, takes 15% less damage",
                new Color(0.85f, 0.40f, 0.30f));
        }

        /// <summary>A class card: the name in English and Arabic, its role and
        /// its skills.</summary>
        private void DrawClassCard(Rect r, string key, string name, string arabic, string role, string skills, Color accent)
        {
            Fill(r, new Color(0.04f, 0.08f, 0.10f, 0.95f));
            Fill(new Rect(r.x, r.y, r.width, 4), accent);
            GUI.Label(new Rect(r.x + 14, r.y + 14, 60, 30), "[" + key + "]", new GUIStyle(_key) { fontSize = 20 });
            if (arabicFont != null)
                DrawArabic(new Rect(r.x + 14, r.y + 10, r.width - 28, 40), arabic, new GUIStyle(_arabic) { fontSize = 28, normal = { textColor = accent } });
            GUI.Label(new Rect(r.x + 14, r.y + 62, r.width - 28, 24), name, new GUIStyle(_label) { fontSize = 20, fontStyle = FontStyle.Bold });
            GUI.Label(new Rect(r.x + 14, r.y + 90, r.width - 28, 22), role, _subtitle);
            GUI.Label(new Rect(r.x + 14, r.y + 124, r.width - 28, 90), skills, _small);
            GUI.Label(new Rect(r.x, r.y + r.height - 34, r.width, 24), "Click or press " + key, _center);
        }

        private bool UseArabic => ArabicFirst && arabicFont != null;

        private void DrawArabicCentered(Rect r, string text, GUIStyle style)
        {
            var centered = new GUIStyle(style) { alignment = TextAnchor.UpperCenter };
            DrawArabic(r, text, centered);
        }

        // The wrapped lines for a given string, wrap width and text size:
        // built once, not re-measured through CalcSize every frame it's drawn.
        private readonly Dictionary<(string text, float width, int size), List<string>> _arabicCache = new();

        /// <summary>Draws right-to-left Arabic, wrapped to the width given.
        /// Returns the height used.</summary>
        private float DrawArabic(Rect r, string text, GUIStyle style)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            var key = (text, r.width, style.fontSize);
            if (!_arabicCache.TryGetValue(key, out List<string> lines))
            {
                lines = ArabicText.Wrap(text, s => style.CalcSize(new GUIContent(s)).x, r.width);
                _arabicCache[key] = lines;
            }
            float lineHeight = style.fontSize * 1.55f;
            float y = r.y;
            foreach (string line in lines)
            {
                GUI.Label(new Rect(r.x, y, r.width, lineHeight), line, style);
                y += lineHeight;
            }
            return y - r.y;
        }

        private void DrawWorldText()
        {
            if (_camera == null) return;
            foreach (var enemy in EnemyAI.All)
            {
                if (enemy == null || enemy.Health.IsDead) continue;
                if (!WorldToGui(enemy.transform.position + Vector3.up * 2.5f, out Vector2 at, out float distance)) continue;
                if (distance > 35f) continue;
                Bar(new Rect(at.x - 45, at.y, 90, 7), enemy.Health.Fraction, EnemyBarColor);
                if (enemy.IsAlerted || distance < 15f)
                {
                    int gap = enemy.level - (_stats != null ? _stats.Level : 1);
                    // Underleveled things go grey, the fight you're on is white, stronger goes gold then red; so the right fight reads before you start it.
                    Color tone = gap <= -5 ? new Color(0.65f, 0.65f, 0.65f) : gap <= 2 ? Color.white
                        : gap <= 5 ? new Color(1f, 0.65f, 0.25f) : new Color(1f, 0.35f, 0.3f);
                    var levelStyle = new GUIStyle(_smallCentered) { normal = { textColor = tone } };
                    GUI.Label(new Rect(at.x - 110, at.y - 20, 220, 18), $"Lv {enemy.level}  {enemy.displayName}", levelStyle);
                }
            }
            // Other players: their name in their class colour and their health.
            foreach (var friend in NetPlayer.All)
            {
                if (friend == null || friend.IsOwner) continue;
                if (!WorldToGui(friend.transform.position + Vector3.up * 1.6f, out Vector2 at, out float distance)) continue;
                if (distance > 60f) continue;
                var nameStyle = new GUIStyle(_center) { normal = { textColor = ClassColor(friend.Class) } };
                GUI.Label(new Rect(at.x - 100, at.y - 24, 200, 20), friend.DisplayName, nameStyle);
                Bar(new Rect(at.x - 40, at.y - 4, 80, 6), friend.HealthFraction, new Color(0.45f, 0.85f, 0.45f));
            }
            foreach (var entry in DamageNumbers.Active)
            {
                float life = Time.time - entry.Time;
                if (!WorldToGui(entry.Position + Vector3.up * life * 1.2f, out Vector2 at, out float _)) continue;
                var style = entry.Big ? _numberBig : _number;
                Color original = style.normal.textColor;
                style.normal.textColor = new Color(entry.Color.r, entry.Color.g, entry.Color.b, 1f - life * life);
                GUI.Label(new Rect(at.x - 80, at.y - 15, 160, 30), entry.Text, style);
                style.normal.textColor = original;
            }
        }

        private bool WorldToGui(Vector3 world, out Vector2 gui, out float distance)
        {
            Vector3 screen = _camera.WorldToScreenPoint(world);
            distance = screen.z;
            gui = new Vector2(screen.x / _scale - _uiOffset, (Screen.height - screen.y) / _scale);
            return screen.z > 0f;
        }

        private void Bar(Rect r, float fraction, Color color)
        {
            Fill(r, TrackColor);
            Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(fraction), r.height), color);
        }

        private void Fill(Rect r, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(r, _white);
            GUI.color = previous;
        }

        private void EnsureStyles()
        {
            if (_label != null) return;
            _white = Texture2D.whiteTexture;
            var light = new Color(0.93f, 0.96f, 0.95f);
            _label = new GUIStyle(GUI.skin.label) { fontSize = 15, normal = { textColor = light } };
            _small = new GUIStyle(_label) { fontSize = 13 };
            _smallCentered = new GUIStyle(_small) { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontSize = 11 };
            _smallRight = new GUIStyle(_small) { alignment = TextAnchor.MiddleRight, fontSize = 11, normal = { textColor = new Color(0.7f, 0.78f, 0.78f) } };
            _dialogue = new GUIStyle(_label) { fontSize = 17, wordWrap = true };
            _subtitle = new GUIStyle(_label) { fontSize = 13, wordWrap = true, fontStyle = FontStyle.Italic, normal = { textColor = new Color(0.75f, 0.82f, 0.82f) } };
            _arabic = new GUIStyle(GUI.skin.label) { font = arabicFont, fontSize = 22, alignment = TextAnchor.UpperRight, wordWrap = false, clipping = TextClipping.Overflow, normal = { textColor = light } };
            _arabicSmall = new GUIStyle(_arabic) { fontSize = 16 };
            _arabicGold = new GUIStyle(_arabic) { fontSize = 18, normal = { textColor = new Color(1f, 0.85f, 0.45f) } };
            _arabicTiny = new GUIStyle(_arabic) { fontSize = 12 };
            _buffStyleLeft = new GUIStyle(_label) { fontSize = 12, normal = { textColor = new Color(0.55f, 0.95f, 1f) } };
            _buffStyle = new GUIStyle(_label) { fontSize = 12, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.55f, 0.95f, 1f) } };
            _center = new GUIStyle(_label) { alignment = TextAnchor.MiddleCenter, fontSize = 13, fontStyle = FontStyle.Bold };
            _key = new GUIStyle(_label) { fontSize = 12, fontStyle = FontStyle.Bold, normal = { textColor = new Color(1f, 0.85f, 0.45f) } };
            _big = new GUIStyle(_label) { fontSize = 22, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, normal = { textColor = new Color(1f, 0.85f, 0.45f) } };
            _number = new GUIStyle(_label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _numberBig = new GUIStyle(_number) { fontSize = 24 };
        }

        private static string FormatTime(float seconds)
        {
            int minutes = (int)(seconds / 60f);
            // Cut to tenths, not rounded, so 59.97 s shows 59.9 and never 60.0.
            float rest = (int)((seconds - minutes * 60f) * 10f) / 10f;
            return $"{minutes:00}:{rest:00.0}";
        }
    }
}
