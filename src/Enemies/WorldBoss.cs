/*
 * Scales an EnemyAI boss to the number of players near it. Once a second it rescales max health
 * and attack damage from the values captured at Start, keeping the current health fraction.
 * Enabled bosses sit in a static list for Near lookups, and killing this boss's AI grants the
 * token reward.
 */
using System.Collections.Generic;
using Torvono.Combat;
using Torvono.Core;
using Torvono.Game;
using Torvono.Net;
using Torvono.Player;
using UnityEngine;

namespace Torvono.Enemies;

[RequireComponent(typeof(EnemyAI))]
public class WorldBoss : MonoBehaviour
{
	public static readonly List<WorldBoss> All = new List<WorldBoss>();

	public string town = "Sharq";

	public int tokenReward = World.BossTokens;

	[Tooltip("Rupees for each helper, as a multiple of an ordinary monster's here.")]
	public int rupeeMultiplier = 20;

	private float _baseHealth;

	private float _baseDamage;

	private float _nextCount;

	public EnemyAI Ai { get; private set; }

	public int Fighters { get; private set; }

	public float Scale { get; private set; } = 1f;

	private void OnEnable()
	{
		All.Add(this);
	}

	private void OnDisable()
	{
		All.Remove(this);
	}

	private void Awake()
	{
		Ai = GetComponent<EnemyAI>();
	}

	private void Start()
	{
		_baseHealth = Ai.Health.maxHealth;
		_baseDamage = Ai.attackDamage;
		Ai.respawnSeconds = World.BossRespawnSeconds;
		// Multiplies the rupee range once, at Start.
		Ai.minRupees *= rupeeMultiplier;
		Ai.maxRupees *= rupeeMultiplier;
		// Killed is a static event, so OnKilled checks that the dead enemy is this boss's AI.
		EnemyAI.Killed += OnKilled;
	}

	private void OnDestroy()
	{
		EnemyAI.Killed -= OnKilled;
	}

	private void Update()
	{
		if (!(Time.time < _nextCount))
		{
			_nextCount = Time.time + 1f;
			Fighters = CountFighters(transform.position);
			ApplyScale(World.BossScale(Fighters));
		}
	}

	public void ApplyScale(float scale)
	{
		// Skipped when the scale is unchanged, or when base health has not been captured yet
		// because Start has not run.
		if (!Mathf.Approximately(scale, Scale) && !(_baseHealth <= 0f))
		{
			// For example, a boss at 300 of 1000 health scaled by 1.5 from a base of 1000 gets
			// 1500 max health and 450 current health.
			float healthFraction = ((Ai.Health.maxHealth > 0f) ? (Ai.Health.Current / Ai.Health.maxHealth) : 1f);
			Scale = scale;
			Ai.Health.SetMax(_baseHealth * scale);
			Ai.Health.Sync(Ai.Health.maxHealth * healthFraction);
			Ai.attackDamage = _baseDamage * scale;
		}
	}

	public static int CountFighters(Vector3 at)
	{
		int count = 0;
		// A client-only session counts every network player in the radius without checking whether
		// they are alive. Otherwise only living targets are counted.
		if (NetSession.IsClientOnly)
		{
			foreach (NetPlayer player in NetPlayer.All)
			{
				if (player != null && PlayerTargets.Flat(at, player.transform.position) <= World.BossFightRadius)
				{
					count++;
				}
			}
			return count;
		}
		foreach (IPlayerTarget target in PlayerTargets.All)
		{
			if (target.Alive && PlayerTargets.Flat(at, target.Position) <= World.BossFightRadius)
			{
				count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Returns the first living boss within fight radius, in list order.
	/// </summary>
	public static WorldBoss Near(Vector3 at)
	{
		foreach (WorldBoss boss in All)
		{
			if (boss != null && !boss.Ai.IsDead && PlayerTargets.Flat(at, boss.transform.position) <= World.BossFightRadius)
			{
				return boss;
			}
		}
		return null;
	}

	private void OnKilled(EnemyAI who)
	{
		if (who == Ai)
		{
			PlayerStats stats = PlayerStats.Instance;
			if (stats != null && tokenReward > 0)
			{
				stats.AddTorvonoTokens(tokenReward);
			}
			PrototypeHUD.Show($"{Ai.displayName} has fallen!\n+{tokenReward} Torvono tokens. It returns in 30 minutes.", 5f);
		}
	}
}
