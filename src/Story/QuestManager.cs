/*
 * Tracks chapter progress as a linear sequence of steps. Start subscribes to dummy damage, enemy
 * kills, chest opening and boss defeat. Each handler acts only while Current is the step it
 * belongs to, and Advance resets Progress, updates Bu Saleh's marker and raises StepChanged.
 * Talking to Bu Saleh plays a conversation through DialogueRunner, and that conversation's end
 * callback hands out reward chests and moves to the next step. Journal text and the waypoint are
 * read from Current, while Restore loads saved state without any of these reactions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Torvono.Combat;
using Torvono.Enemies;
using Torvono.Game;
using Torvono.Loot;
using Torvono.Puzzles;

namespace Torvono.Story
{
    /// <summary>
    /// Chapter 1: the First Shard. Bu Saleh sends Torvono to the training dummies,
    /// then to drive the monsters out of the old quarter, then up the Shard Tower, and once the
    /// shard is back Hmarat Al-Gayla wakes and must be driven off.
    /// Progress is counted by events (punching a dummy, killing a monster, opening the
    /// tower chest) so nothing has to be hunted for to finish a step.
    /// </summary>
    public class QuestManager : MonoBehaviour
    {
        /// <summary>
        /// Declaration order matters: Restore compares steps with &gt; and &gt;= to work out the
        /// reward index and whether the boss is unlocked, so inserting or reordering values changes
        /// those results.
        /// </summary>
        public enum Step
        {
            TalkToNokhatha,    // find Bu Saleh in the souq
            PracticeOnDummies, // land the hits
            DriveOutMonsters,  // Umm Al-Saaf wal-Leef, west of the souq
            ReturnToNokhatha,  // report back - gift: blue oyster
            ClimbTheTower,     // claim the shard
            BringTheShard,     // report back - gift: gold oyster
            DefeatHmarat,      // the boss
            ChapterComplete,
        }

        public static QuestManager Instance { get; private set; }
        public Step Current { get; private set; } = Step.TalkToNokhatha;
        /// <summary>
        /// Count within the current step. Only PracticeOnDummies and DriveOutMonsters increment it,
        /// and Advance resets it to 0.
        /// </summary>
        public int Progress { get; private set; }

        [Header("Scene references")]
        public Npc nokhatha;
        public Transform dummiesArea;
        public Transform monsterCamp;
        public Transform towerTop;
        public Transform sidraTop;
        public HmaratBoss boss;
        public Transform bossArena;

        /// <summary>
        /// GiveReward hands these out in array order: index 0 gets the blue oyster and index 1 the
        /// gold one. UnopenedRewards and Restore refer to chests by this same index.
        /// </summary>
        public OysterChest[] rewardChests;

        [Header("Goals")]
        public int dummyHitsNeeded = 10;
        public int monstersNeeded = 4;
        /// <summary>
        /// Each amount is granted once, when its step is completed.
        /// </summary>
        public int practiceXp = 30, monstersXp = 120, shardXp = 250, bossQuestXp = 200;

        private const string BuSaleh = "Bu Saleh";
        private const string BuSalehArabic = "بو صالح";

        /// <summary>
        /// Index of the next chest GiveReward will present. It only grows, and Restore rebuilds it
        /// from the saved step.
        /// </summary>
        private int _nextReward;
        /// <summary>
        /// Used to count only the player's own dummy hits. If no controller is found it stays null,
        /// and then only hits with a null source are counted.
        /// </summary>
        private GameObject _player;

        /// <summary>
        /// Raised by Advance and by Restore with the step just entered, after Current and Progress
        /// are set.
        /// </summary>
        public event Action<Step> StepChanged;

        /// <summary>
        /// Npc.Interact reaches the quest through this, and if several exist the last one to wake
        /// wins.
        /// </summary>
        private void Awake() => Instance = this;

        private void Start()
        {
            // Player.cs owns its controller; the quest just needs the reference.
            var player = FindFirstObjectByType<Player.ThirdPersonController>();
            if (player != null) _player = player.gameObject;

            // Only dummies that exist when Start runs are subscribed. Dummies added later never
            // advance practice.
            foreach (var dummy in FindObjectsByType<TrainingDummy>(FindObjectsSortMode.None))
                dummy.Health.Damaged += OnDummyHit;
            // These events are static, so OnDestroy removes the same handlers to keep a destroyed
            // manager from reacting.
            EnemyAI.Killed += OnMonsterKilled;
            TorvonoChest.Opened += OnShardFound;
            HmaratBoss.Defeated += OnBossDefeated;

            // Rewards hide until their quest is done.
            foreach (var c in rewardChests) if (c != null) c.gameObject.SetActive(false);
            // Sets Bu Saleh's marker to match the starting step.
            RefreshMarker();
        }

        private void OnDestroy()
        {
            EnemyAI.Killed -= OnMonsterKilled;
            TorvonoChest.Opened -= OnShardFound;
            HmaratBoss.Defeated -= OnBossDefeated;
        }

        // ---- Journal text for the UI -------------------------------------

        /// <summary>The chapter's name as shown in the journal.</summary>
        public string ChapterTitle => "Chapter 1  ·  The First Shard";

        /// <summary>
        /// Counted steps show their progress, e.g. "3/10" after three hits with dummyHitsNeeded =
        /// 10.
        /// </summary>
        public string Objective
        {
            get
            {
                switch (Current)
                {
                    case Step.TalkToNokhatha:    return "Talk to Nokhatha Bu Saleh in the souq";
                    case Step.PracticeOnDummies: return $"Practise on the training dummies  {Progress}/{dummyHitsNeeded}";
                    case Step.DriveOutMonsters:  return $"Drive out Umm Al-Saaf wal-Leef  {Progress}/{monstersNeeded}";
                    case Step.ReturnToNokhatha:  return "Return to Bu Saleh";
                    case Step.ClimbTheTower:     return "Climb the Shard Tower and claim the shard";
                    case Step.BringTheShard:     return "Bring the shard to Bu Saleh";
                    case Step.DefeatHmarat:      return "Drive Hmarat Al-Gayla out of Al-Safat Square";
                    default:                     return "Chapter complete!  Optional: climb the Old Sidra beyond the gate";
                }
            }
        }

        public string ChapterTitleArabic => "الفصل الأول: الشظية الأولى";

        /// <summary>
        /// Mirrors Objective case for case, with the same Progress and goal numbers.
        /// </summary>
        public string ObjectiveArabic
        {
            get
            {
                switch (Current)
                {
                    case Step.TalkToNokhatha:    return "كلّم النوخذة بو صالح في السوق";
                    case Step.PracticeOnDummies: return $"تدرّب على الدمى  {Progress} من {dummyHitsNeeded}";
                    case Step.DriveOutMonsters:  return $"اطرد أم السعف والليف  {Progress} من {monstersNeeded}";
                    case Step.ReturnToNokhatha:  return "ارجع لبو صالح";
                    case Step.ClimbTheTower:     return "اطلع برج الشظية وخذ الشظية";
                    case Step.BringTheShard:     return "سلّم الشظية لبو صالح";
                    case Step.DefeatHmarat:      return "اطرد حمارة القايلة من ساحة الصفاة";
                    default:                     return "خلص الفصل! اختياري: اطلع السدرة العتيجة برا البوابة";
                }
            }
        }

        /// <summary>World position of the current goal, for the journal's bearing arrow.</summary>
        public Vector3? Waypoint
        {
            // Three steps share Bu Saleh as the target. Any missing Transform gives null, so there
            // is no arrow.
            get
            {
                switch (Current)
                {
                    case Step.TalkToNokhatha:
                    case Step.ReturnToNokhatha:
                    case Step.BringTheShard:     return Pos(nokhatha != null ? nokhatha.transform : null, 2.6f);
                    case Step.PracticeOnDummies: return Pos(dummiesArea, 2.6f);
                    case Step.DriveOutMonsters:  return Pos(monsterCamp, 2.6f);
                    case Step.ClimbTheTower:     return Pos(towerTop, 1.5f);
                    case Step.DefeatHmarat:      return Pos(bossArena, 2f);
                    case Step.ChapterComplete:   return Pos(sidraTop, 1.5f);
                    // Reached only by values outside the declared steps.
                    default:                     return null;
                }
            }
        }

        /// <summary>
        /// Lifts the point by up metres, e.g. 2.6 above Bu Saleh's pivot, so it sits above the
        /// target rather than at its feet.
        /// </summary>
        private static Vector3? Pos(Transform t, float up) => t != null ? t.position + Vector3.up * up : (Vector3?)null;

        // ---- Reactions to the world ---------------------------------------

        /// <summary>Torvono walked up to an NPC and talked.</summary>
        public void TalkTo(Npc npc)
        {
            var dialogue = DialogueRunner.Instance;
            switch (Current)
            {
                // The callback runs only when the conversation closes, either after Next passes
                // the last line or through Finish, so the step advances only then.
                case Step.TalkToNokhatha:
                    dialogue.Play(new[] {
                        Line("Easy, son! Don't stare like that. Yes, that's a car parked next to a mud house.", "على هونك يا ولدي! لا تطالع جذي. إي، هذي سيارة واقفة جنب بيت طين."),
                        Line("Last night a diver brought the Great Torvono up from the bottom of the Gulf, and it shattered in his hands.", "البارحة غواص طلّع الدانة الكبرى من قاع الخليج، وانكسرت بين إيدينه."),
                        Line("Time is tangled now. Old Kuwait and new Kuwait got mixed up, and the creatures from the old tales walk our alleys.", "الزمن تخربط. الكويت القديمة اختلطت بالجديدة، ومخلوقات السوالف قامت تمشي بفرجانا."),
                        Line("Before anything else, let me see how you hold that dagger. Go to the dummies and land ten hits.", "قبل كل شي، خلني أشوف شلون تمسك هالخنجر. روح للدمى واضربها عشر ضربات."),
                    }, () => Advance(Step.PracticeOnDummies));
                    break;

                case Step.ReturnToNokhatha:
                    // The reward is presented before advancing, so the blue oyster uses chest 0
                    // while _nextReward is still 0.
                    dialogue.Play(new[] {
                        Line("Mashallah! You fight like a real diver.", "ما شاء الله! تقاتل مثل الغواص الصج."),
                        Line("Take this. The sea pays those who work hard.", "خذ هذي. البحر يعطي اللي يتعب."),
                        Line("Now look up, at the top of the Shard Tower. Something is shining up there... the first shard! Climb up and bring it to me.", "الحين طالع فوق، على راس برج الشظية. فيه شي يلمع... الشظية الأولى! اطلع وجيبها لي."),
                    }, () => { GiveReward(OysterRarity.Blue); Advance(Step.ClimbTheTower); });
                    break;

                // The boss is unlocked after Advance, so DefeatHmarat is already current when the
                // fight becomes possible.
                case Step.BringTheShard:
                    dialogue.Play(new[] {
                        Line("You did it! The first shard of the Great Torvono... feel how warm it is.", "سويتها! الشظية الأولى من الدانة الكبرى... حس شكثر هي دافية."),
                        Line("This deserves a proper reward. A golden oyster, from my own pearls.", "هذي تستاهل جزا زين. محارة ذهبية، من لولو حلالي."),
                        Line("Wait... feel that heat? It's noon already.", "لحظة... حاس بهالحر؟ صارت القايلة."),
                        Line("Hmarat Al-Gayla! The shard woke her. She's heading for Al-Safat Square. Drive her out before she burns the souq!", "حمارة القايلة! الشظية صحّتها. رايحة صوب ساحة الصفاة. اطردها قبل لا تحرق السوق!"),
                        Line("Watch the red on the ground, and when the heat wave comes, jump!", "انتبه للأحمر على الأرض، ولما تجي موجة الحر، نط!"),
                    }, () => { GiveReward(OysterRarity.Gold); Advance(Step.DefeatHmarat); if (boss != null) boss.Unlock(); });
                    break;

                // Other steps get one idle line with no callback, so talking there changes
                // nothing.
                default:
                    dialogue.Play(new[] { IdleLine() });
                    break;
            }
        }

        /// <summary>
        /// Only called from TalkTo's default branch, so the three steps that advance on talking
        /// never reach here. Their Bu Saleh lines come from the cases above.
        /// </summary>
        private DialogueLine IdleLine()
        {
            switch (Current)
            {
                case Step.PracticeOnDummies: return Line("The dummies are right there in the plaza. Ten good hits.", "الدمى هناك بالساحة. عشر ضربات زينة.");
                case Step.DriveOutMonsters:  return Line("West of the souq, where the dead palms are. Watch for the red circle and roll out of it!", "غرب السوق، عند النخل الميت. انتبه للدايرة الحمرا وتفاداها!");
                case Step.DefeatHmarat:      return Line("Al-Safat Square, east of the souq! Roll out of the red and jump her heat waves!", "ساحة الصفاة، شرق السوق! تفادى الأحمر ونط فوق موجات الحر!");
                case Step.ChapterComplete:   return Line("You drove off Hmarat Al-Gayla! And the second shard? The fishermen say it fell on Failaka...", "طردت حمارة القايلة! والشظية الثانية؟ الصيادين يقولون إنها طاحت في فيلكا...");
                case Step.ClimbTheTower:     return Line("Up the tower! Run for the far jumps, and the orange stones don't last.", "اطلع البرج! اركض للنطات البعيدة، والحجار البرتقالية ما تدوم.");
                default:                     return Line("The sea is calm today, thank God.", "البحر هادي اليوم، الحمدلله.");
            }
        }

        /// <summary>
        /// Every line built here is spoken by Bu Saleh in both languages.
        /// </summary>
        private static DialogueLine Line(string en, string ar) => new DialogueLine(BuSaleh, BuSalehArabic, en, ar);

        // ---- Event counters ------------------------------------------------

        private void OnDummyHit(float amount, GameObject source)
        {
            // The damage amount is ignored: each qualifying hit counts as 1.
            if (Current != Step.PracticeOnDummies || source != _player) return;
            Progress++;
            // With dummyHitsNeeded = 10, the tenth hit brings Progress to 10. That grants
            // practiceXp, and Advance then resets Progress to 0 for the monster count.
            if (Progress >= dummyHitsNeeded)
            {
                AddXp(practiceXp);
                PrototypeHUD.Show("Bu Saleh: \"Not bad! Now the real thing.\"\nUmm Al-Saaf wal-Leef are west of the souq.", 5f);
                Advance(Step.DriveOutMonsters);
            }
        }

        private void OnMonsterKilled(EnemyAI enemy)
        {
            // Any EnemyAI kill counts during this step, wherever it happens.
            if (Current != Step.DriveOutMonsters) return;
            Progress++;
            if (Progress >= monstersNeeded)
            {
                AddXp(monstersXp);
                PrototypeHUD.Show("The old quarter is quiet again.\nReturn to Bu Saleh.", 4f);
                Advance(Step.ReturnToNokhatha);
            }
        }

        /// <summary>
        /// Acts once: after Advance, later chest openings fail the step check.
        /// </summary>
        private void OnShardFound()
        {
            if (Current != Step.ClimbTheTower) return;
            AddXp(shardXp);
            Advance(Step.BringTheShard);
        }

        private void OnBossDefeated(HmaratBoss defeated)
        {
            if (Current != Step.DefeatHmarat) return;
            AddXp(bossQuestXp);
            Advance(Step.ChapterComplete);
        }

        /// <summary>
        /// Exposed so a save can record which chest is next.
        /// </summary>
        public int NextReward => _nextReward;

        /// <summary>Every reward oyster still shut (its quest step already done, chest never opened) - for the save to record.</summary>
        public List<(int reward, OysterRarity rarity)> UnopenedRewards()
        {
            var unopened = new List<(int, OysterRarity)>();
            if (rewardChests != null)
                for (int i = 0; i < rewardChests.Length; i++)
                {
                    var c = rewardChests[i];
                    // Active but not open means the chest was already presented and its oyster not
                    // yet taken. The tuple keeps the array index so Restore can find the same
                    // chest.
                    if (c != null && c.gameObject.activeSelf && !c.IsOpen) unopened.Add((i, c.rarity));
                }
            return unopened;
        }

        /// <summary>Restore saved progress without firing reactions.</summary>
        public void Restore(Step step, int progress, int nextReward = -1, System.Collections.Generic.IEnumerable<(int reward, OysterRarity rarity)> unopened = null)
        {
            // Sets state directly: no XP, HUD messages, dialogue or rewards fire here.
            Current = step;
            Progress = Mathf.Max(0, progress);
            // Without a saved index, it is derived from the step. Past BringTheShard gives 2,
            // since both oysters were given; past ReturnToNokhatha gives 1; otherwise 0. For
            // example, ClimbTheTower gives 1.
            _nextReward = nextReward >= 0 ? nextReward : step > Step.BringTheShard ? 2 : step > Step.ReturnToNokhatha ? 1 : 0;
            // Only the ones that were still sitting there SHUT at save time - the
            // rest were opened and simply aren't part of the world yet.
            if (unopened != null && rewardChests != null)
                foreach (var (reward, rarity) in unopened)
                    if (reward >= 0 && reward < rewardChests.Length && rewardChests[reward] != null)
                        rewardChests[reward].Present(rarity);
            // Restore only presents chests, so chests from an earlier Start stay hidden unless
            // they are listed in unopened.
            RefreshMarker();
            // Covers DefeatHmarat and ChapterComplete, since a loaded game skips the dialogue that
            // normally unlocks the boss.
            if (step >= Step.DefeatHmarat && boss != null) boss.Unlock();
            StepChanged?.Invoke(step);
        }

        /// <summary>
        /// State is updated before StepChanged so listeners read the new Current and a Progress of
        /// 0.
        /// </summary>
        private void Advance(Step next)
        {
            Current = next;
            Progress = 0;
            RefreshMarker();
            StepChanged?.Invoke(next);
        }

        /// <summary>
        /// The marker shows only on steps where talking to Bu Saleh advances the quest.
        /// </summary>
        private void RefreshMarker()
        {
            if (nokhatha != null)
                nokhatha.HasSomethingToSay = Current == Step.TalkToNokhatha || Current == Step.ReturnToNokhatha || Current == Step.BringTheShard;
        }

        private void GiveReward(OysterRarity rarity)
        {
            // Once every chest is used, further rewards do nothing and the index stops growing.
            if (rewardChests == null || _nextReward >= rewardChests.Length) return;
            rewardChests[_nextReward++].Present(rarity);
            PrototypeHUD.Show(OysterChest.Name(rarity) + " received!  Press F to open it.", 4f);
        }

        private void AddXp(int amount)
        {
            // XP is skipped if no PlayerStats instance exists. The step still advances.
            if (Player.PlayerStats.Instance != null) Player.PlayerStats.Instance.AddXp(amount);
        }
    }
}
