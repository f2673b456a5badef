/*
 * A heat boss that stays hidden and dormant until it is unlocked and the player enters its arena
 * in an offline session. It then runs a per-frame state machine: idle, chase, and stomp when near.
 * On a recurring timer it uses a special attack: a charge, mirage circles, or, in phase 2, an
 * expanding heat wave. Each attack grows a pooled telegraph, deals damage at most once, and then
 * recovers into chase. Hits the boss lands on the player choose the chest rarity on death. Leaving
 * the arena too long resets the fight, and after respawnSeconds dead it returns to dormant.
 */
using System;
using Torvono.Combat;
using Torvono.Core;
using Torvono.Game;
using Torvono.Loot;
using Torvono.Net;
using Torvono.Player;
using UnityEngine;

namespace Torvono.Enemies;

[RequireComponent(typeof(CharacterController), typeof(Health))]
public class HmaratBoss : MonoBehaviour
{
	public enum State
	{
		Dormant,
		Idle,
		Chase,
		Stomp,
		ChargeWindup,
		Charging,
		Mirage,
		Wave,
		Recover,
		Dead
	}

	public string displayName = "Hmarat Al-Gayla";

	public string arabicName = "حمارة القايلة";

	public float arenaRadius = 16f;

	[Header("Arena")]
	public Transform arenaCenter;

	public float leashSeconds = 8f;

	public float respawnSeconds = 120f;

	public int xpReward = 400;

	[Header("Telegraphs (pooled, made by the scene builder)")]
	public Transform[] circles;

	public Transform lane;

	/// <summary>
	/// DrawRing spreads every position of this line evenly around the circle, so positionCount sets
	/// how smooth the ring looks.
	/// </summary>
	public LineRenderer ring;

	public Light heatLight;

	public Transform model;

	[Header("Tuning")]
	public float moveSpeed = 3.8f;

	public float stompRange = 4f;

	public float stompRadius = 4f;

	public float stompDamage = 20f;

	public float chargeDamage = 28f;

	public float chargeLength = 16f;

	public float chargeWidth = 3.5f;

	public float chargeSpeed = 16f;

	public float mirageDamage = 18f;

	public float mirageRadius = 2.2f;

	public float waveDamage = 20f;

	public float waveSeconds = 3.2f;

	[Header("Reward")]
	public OysterChest rewardChest;

	private CharacterController _cc;

	private Renderer[] _renderers;

	private Transform _player;

	private ThirdPersonController _playerController;

	private Health _playerHealth;

	private Vector3 _home;

	/// <summary>
	/// A shared countdown whose meaning depends on the state: the idle delay, an attack windup or
	/// duration, the recover pause, or the respawn wait while dead.
	/// </summary>
	private float _timer;

	/// <summary>
	/// Counts down in every active state, but a special starts only from Chase once it reaches zero
	/// or below.
	/// </summary>
	private float _specialTimer;

	private float _awayTime;

	private float _verticalVelocity;

	/// <summary>
	/// Set to the current time when leaving Dead, so the boss can be summoned again straight away.
	/// </summary>
	private float _dormantUntil;

	private bool _announcedPhase2;

	private Vector3 _chargeDir;

	private float _chargeTravelled;

	private bool _chargeHit;

	private bool _waveHit;

	private readonly Vector3[] _mirageSpots = new Vector3[5];

	/// <summary>
	/// Throttles the offline-only notice to at most one every 20 seconds.
	/// </summary>
	private float _onlineNoticeAt;

	public static HmaratBoss Instance { get; private set; }

	public State Current { get; private set; }

	public Health Health { get; private set; }

	public bool Unlocked { get; private set; }

	public bool IsEngaged
	{
		get
		{
			if (Current != State.Dormant)
			{
				return Current != State.Dead;
			}
			return false;
		}
	}

	/// <summary>
	/// Phase 2 starts at or below half health, and the phase is read live each frame.
	/// </summary>
	public int Phase
	{
		get
		{
			if (!(Health.Fraction <= 0.5f))
			{
				return 1;
			}
			return 2;
		}
	}

	public int HitsTaken { get; private set; }

	public OysterRarity LastReward { get; private set; }

	public static event Action<HmaratBoss> Defeated;

	private void Awake()
	{
		Instance = this;
		_cc = GetComponent<CharacterController>();
		Health = GetComponent<Health>();
		_renderers = GetComponentsInChildren<Renderer>();
		Health.Died += OnDied;
	}

	private void Start()
	{
		_home = transform.position;
		ThirdPersonController thirdPersonController = UnityEngine.Object.FindFirstObjectByType<ThirdPersonController>();
		if (thirdPersonController != null)
		{
			_player = thirdPersonController.transform;
			_playerController = thirdPersonController;
			_playerHealth = thirdPersonController.GetComponent<Health>();
			// Counts only damage whose source is this boss. The count feeds RewardFor.
			_playerHealth.Damaged += delegate(float _, GameObject source)
			{
				if (source == gameObject)
				{
					HitsTaken++;
				}
			};
		}
		HideTelegraphs();
		// The boss starts hidden, and Current defaults to Dormant because that is the enum's first
		// value.
		SetVisible(false);
	}

	public void Unlock()
	{
		Unlocked = true;
	}

	/// <summary>
	/// Resets the boss to its home position with full health. It idles 1.5 s before chasing, and
	/// the first special comes after 8 s.
	/// </summary>
	public void Summon()
	{
		transform.position = _home;
		Health.ResetFull();
		HitsTaken = 0;
		_announcedPhase2 = false;
		SetVisible(true);
		_cc.enabled = true;
		Current = State.Idle;
		_timer = 1.5f;
		_specialTimer = 8f;
		PrototypeHUD.Show("Noon. The air shimmers with heat...\nHmarat Al-Gayla appears!", 4f);
	}

	private void Update()
	{
		float deltaTime = Time.deltaTime;
		if (heatLight != null && heatLight.enabled)
		{
			heatLight.intensity = 4f + Mathf.PerlinNoise(Time.time * 3f, 0f) * 3f;
		}
		bool playerAlive = _player != null && !_playerHealth.IsDead;
		// With no living player the distance is MaxValue, so the stomp range check can never pass.
		float toPlayer = (playerAlive ? Flat(transform.position, _player.position) : float.MaxValue);
		// The arena test allows a 2 m margin beyond arenaRadius.
		bool playerInArena = playerAlive && Flat(_player.position, Centre) < arenaRadius + 2f;
		if (Current == State.Dormant)
		{
			if (Unlocked && Time.time >= _dormantUntil && playerInArena)
			{
				if (NetSession.IsOnline)
				{
					if (Time.time >= _onlineNoticeAt)
					{
						PrototypeHUD.Show("Hmarat Al-Gayla only appears when you play offline (for now).", 3f);
						_onlineNoticeAt = Time.time + 20f;
					}
				}
				else
				{
					Summon();
				}
			}
			return;
		}
		if (Current == State.Dead)
		{
			_timer -= deltaTime;
			if (_timer <= 0f)
			{
				Current = State.Dormant;
				_dormantUntil = Time.time;
			}
			return;
		}
		_awayTime = (playerInArena ? 0f : (_awayTime + deltaTime));
		// The leash resets the fight to Idle at home with full health, not to Dormant.
		if (_awayTime > leashSeconds)
		{
			HideTelegraphs();
			transform.position = _home;
			Health.ResetFull();
			HitsTaken = 0;
			_announcedPhase2 = false;
			_awayTime = 0f;
			Current = State.Idle;
			return;
		}
		if (Phase == 2 && !_announcedPhase2)
		{
			_announcedPhase2 = true;
			PrototypeHUD.Show("Hmarat Al-Gayla burns hotter!\nJump over the heat waves!", 3f);
		}
		// While grounded, a small -2 velocity keeps the controller pressed down. In the air, the
		// velocity falls by 25 m/s².
		_verticalVelocity = (_cc.isGrounded ? (-2f) : (_verticalVelocity - 25f * deltaTime));
		float speedScale = ((Phase == 2) ? 1.15f : 1f);
		_specialTimer -= deltaTime;
		switch (Current)
		{
		case State.Idle:
			_timer -= deltaTime;
			Move(Vector3.zero, 0f);
			if (_timer <= 0f && playerInArena)
			{
				Current = State.Chase;
			}
			break;
		case State.Chase:
			if (!playerInArena)
			{
				Move(Vector3.zero, 0f);
			}
			else if (_specialTimer <= 0f)
			{
				StartSpecial(toPlayer);
			}
			else if (toPlayer <= stompRange)
			{
				StartStomp();
			}
			else
			{
				MoveTowards(_player.position, moveSpeed * speedScale);
			}
			break;
		case State.Stomp:
			_timer -= deltaTime;
			Move(Vector3.zero, 0f);
			// Progress runs from 0 to 1 over the windup. With a 1.3 s windup and 0.65 s left, the
			// circle is at half size.
			GrowCircle(circles[0], StompCentre, stompRadius, 1f - _timer / StompWindup);
			if (_timer <= 0f)
			{
				// Allows 0.3 m of leeway beyond the drawn radius.
				if (playerAlive && Flat(_player.position, StompCentre) <= stompRadius + 0.3f)
				{
					_playerHealth.TakeDamage(stompDamage, gameObject);
				}
				circles[0].gameObject.SetActive(false);
				Recover(0.9f);
			}
			break;
		case State.ChargeWindup:
			_timer -= deltaTime;
			Move(Vector3.zero, 0f);
			ShowLane(1f - _timer / ChargeWindup);
			if (_timer <= 0f)
			{
				lane.gameObject.SetActive(false);
				Current = State.Charging;
				_chargeTravelled = 0f;
				_chargeHit = false;
			}
			break;
		case State.Charging:
		{
			float step = chargeSpeed * deltaTime;
			// Calls the controller directly instead of Move, so the charge travels at chargeSpeed
			// along the locked direction.
			CollisionFlags flags = _cc.Move(_chargeDir * step + Vector3.up * _verticalVelocity * deltaTime);
			_chargeTravelled += step;
			// Deals at most one hit per charge, to a player within 2.6 m horizontally.
			if (!_chargeHit && playerAlive && Flat(transform.position, _player.position) < 2.6f)
			{
				_chargeHit = true;
				_playerHealth.TakeDamage(chargeDamage, gameObject);
			}
			bool hitWall = (flags & CollisionFlags.Sides) != 0;
			// The charge ends after chargeLength, on a side collision, or when the boss leaves the
			// arena radius.
			if (_chargeTravelled >= chargeLength || hitWall || Flat(transform.position, Centre) > arenaRadius)
			{
				Recover(1.2f);
			}
			break;
		}
		case State.Mirage:
			_timer -= deltaTime;
			Move(Vector3.zero, 0f);
			for (int j = 0; j < _mirageSpots.Length; j++)
			{
				GrowCircle(circles[j + 1], _mirageSpots[j], mirageRadius, 1f - _timer / MirageWindup);
			}
			if (_timer <= 0f)
			{
				bool caught = false;
				for (int k = 0; k < _mirageSpots.Length; k++)
				{
					circles[k + 1].gameObject.SetActive(false);
					// Overlapping circles still deal only one hit.
					if (!caught && playerAlive && Flat(_player.position, _mirageSpots[k]) <= mirageRadius + 0.2f)
					{
						caught = true;
					}
				}
				if (caught)
				{
					_playerHealth.TakeDamage(mirageDamage, gameObject);
				}
				Recover(0.8f);
			}
			break;
		case State.Wave:
		{
			_timer -= deltaTime;
			Move(Vector3.zero, 0f);
			// The radius grows from 1 to arenaRadius + 4 over waveSeconds. With the defaults of 16
			// and 3.2 s, the radius is 10.5 at 1.6 s.
			float waveRadius = Mathf.Lerp(1f, arenaRadius + 4f, 1f - _timer / waveSeconds);
			DrawRing(transform.position, waveRadius);
			if (!_waveHit && playerAlive)
			{
				float playerDistance = Flat(_player.position, transform.position);
				// A player jumps over the wave if airborne with feet above the boss's y minus 0.1.
				// Otherwise, being within 0.8 m of the ring's radius counts as a hit.
				bool jumpedOver = !_playerController.IsGrounded && _player.position.y > transform.position.y - 1.7f + 1.6f;
				if (Mathf.Abs(playerDistance - waveRadius) < 0.8f && !jumpedOver)
				{
					_waveHit = true;
					_playerHealth.TakeDamage(waveDamage, gameObject);
				}
			}
			if (_timer <= 0f)
			{
				ring.gameObject.SetActive(false);
				Recover(0.8f);
			}
			break;
		}
		case State.Recover:
			_timer -= deltaTime;
			Move(Vector3.zero, 0f);
			if (_timer <= 0f)
			{
				Current = State.Chase;
			}
			break;
		}
		AnimateModel();
	}

	/// <summary>
	/// The windup is read live from Phase, so the phase 2 windups are shorter.
	/// </summary>
	private float StompWindup
	{
		get
		{
			if (Phase != 2)
			{
				return 1.3f;
			}
			return 1.1f;
		}
	}

	private float ChargeWindup
	{
		get
		{
			if (Phase != 2)
			{
				return 1.6f;
			}
			return 1.3f;
		}
	}

	private float MirageWindup
	{
		get
		{
			if (Phase != 2)
			{
				return 1.9f;
			}
			return 1.6f;
		}
	}

	private Vector3 Centre
	{
		get
		{
			if (arenaCenter == null)
			{
				return _home;
			}
			return arenaCenter.position;
		}
	}

	/// <summary>
	/// Points 2.2 m ahead. StartStomp turns instantly toward the player, so the stomp aims where
	/// the player stood when it began.
	/// </summary>
	private Vector3 StompCentre => transform.position + transform.forward * 2.2f;

	private void StartStomp()
	{
		Face(_player.position, true);
		Current = State.Stomp;
		_timer = StompWindup;
	}

	private void StartSpecial(float toPlayer)
	{
		// Specials come every 6 to 8 s in phase 2, and every 8 to 10 s otherwise.
		_specialTimer = ((Phase == 2) ? UnityEngine.Random.Range(6f, 8f) : UnityEngine.Random.Range(8f, 10f));
		float roll = UnityEngine.Random.value;
		// The wave is phase 2 only, with a 35% chance. Otherwise a far player (over 6 m) always
		// gets a charge; nearer, the charge has a 60% chance (roll < 0.6) and the mirage takes
		// the rest.
		if (Phase == 2 && roll < 0.35f)
		{
			Current = State.Wave;
			_timer = waveSeconds;
			_waveHit = false;
			ring.gameObject.SetActive(true);
			return;
		}
		if (toPlayer > 6f || roll < 0.6f)
		{
			_chargeDir = _player.position - transform.position;
			_chargeDir.y = 0f;
			_chargeDir.Normalize();
			Face(_player.position, true);
			Current = State.ChargeWindup;
			_timer = ChargeWindup;
			lane.gameObject.SetActive(true);
			return;
		}
		// The first mirage lands on the player. The other four fall within 7 m of the player and
		// are kept at least 2 m inside the arena edge.
		_mirageSpots[0] = _player.position;
		for (int i = 1; i < _mirageSpots.Length; i++)
		{
			Vector2 offset = UnityEngine.Random.insideUnitCircle * 7f;
			Vector3 spot = _player.position + new Vector3(offset.x, 0f, offset.y);
			Vector3 fromCentre = spot - Centre;
			fromCentre.y = 0f;
			// For example, with a 16 m arena, a spot 20 m from the centre is pulled in to 14 m
			// along the same direction.
			if (fromCentre.magnitude > arenaRadius - 2f)
			{
				spot = Centre + fromCentre.normalized * (arenaRadius - 2f);
			}
			_mirageSpots[i] = spot;
		}
		Current = State.Mirage;
		_timer = MirageWindup;
	}

	private void Recover(float seconds)
	{
		Current = State.Recover;
		_timer = seconds;
	}

	private void OnDied(GameObject killer)
	{
		HideTelegraphs();
		Current = State.Dead;
		_timer = respawnSeconds;
		SetVisible(false);
		_cc.enabled = false;
		// The reward rarity is rolled once here and kept in LastReward for the chest and the
		// message.
		LastReward = RewardFor(HitsTaken);
		if (rewardChest != null)
		{
			// Moves the chest to the arena centre horizontally and keeps its own height.
			rewardChest.transform.position = new Vector3(Centre.x, rewardChest.transform.position.y, Centre.z);
			rewardChest.Present(LastReward);
		}
		if (PlayerStats.Instance != null)
		{
			PlayerStats.Instance.AddXp(xpReward);
		}
		string hitsLine = ((HitsTaken == 0) ? "Flawless!" : $"Hits taken: {HitsTaken}");
		PrototypeHUD.Show("Hmarat Al-Gayla flees into the heat haze!\n" + hitsLine + "   " + OysterChest.Name(LastReward) + " appeared", 6f);
		HmaratBoss.Defeated?.Invoke(this);
	}

	/// <summary>
	/// A negative luck value draws a random one. Luck below 0.05 gives Time regardless of hits.
	/// Otherwise 0 hits gives Gold, 1 to 4 hits gives Purple, and more gives Blue. For example,
	/// RewardFor(3, 0.5) returns Purple.
	/// </summary>
	public static OysterRarity RewardFor(int hitsTaken, float luck = -1f)
	{
		if (luck < 0f)
		{
			luck = UnityEngine.Random.value;
		}
		if (luck < 0.05f)
		{
			return OysterRarity.Time;
		}
		if (hitsTaken == 0)
		{
			return OysterRarity.Gold;
		}
		if (hitsTaken <= 4)
		{
			return OysterRarity.Purple;
		}
		return OysterRarity.Blue;
	}

	private void MoveTowards(Vector3 point, float speed)
	{
		Vector3 direction = point - transform.position;
		direction.y = 0f;
		Face(point, false);
		Move(direction.normalized, speed);
	}

	private void Move(Vector3 dir, float speed)
	{
		if (_cc.enabled)
		{
			// Does nothing while the controller is disabled, which covers the dormant and dead
			// states.
			_cc.Move((dir * speed + Vector3.up * _verticalVelocity) * Time.deltaTime);
		}
	}

	private void Face(Vector3 point, bool instant)
	{
		Vector3 direction = point - transform.position;
		direction.y = 0f;
		if (!(direction.sqrMagnitude < 0.001f))
		{
			Quaternion target = Quaternion.LookRotation(direction);
			// A non-instant turn rotates at up to 300 degrees per second.
			transform.rotation = (instant ? target : Quaternion.RotateTowards(transform.rotation, target, 300f * Time.deltaTime));
		}
	}

	private void AnimateModel()
	{
		if (model != null)
		{
			// The nod uses 1 - _timer, so it happens only in the last second of a stomp or charge
			// windup. It peaks at 18 degrees with half a second left.
			float pitch = ((Current == State.Stomp || Current == State.ChargeWindup) ? (-18f * Mathf.Sin(Mathf.Clamp01(1f - _timer) * MathF.PI)) : 0f);
			// While chasing, the model sways ±3 degrees around its forward axis.
			float z = ((Current == State.Chase) ? (Mathf.Sin(Time.time * 8f) * 3f) : 0f);
			model.localRotation = Quaternion.Euler(pitch, 0f, z);
		}
	}

	private void GrowCircle(Transform circle, Vector3 centre, float radius, float progress)
	{
		circle.gameObject.SetActive(true);
		// Drawn 0.06 m above the arena centre's height, whatever height the spot itself has.
		circle.position = new Vector3(centre.x, Centre.y + 0.06f, centre.z);
		float size = radius * 2f * Mathf.Clamp01(progress);
		circle.localScale = new Vector3(size, 0.02f, size);
	}

	private void ShowLane(float progress)
	{
		// The lane reaches full length two-thirds of the way through the windup. For example,
		// progress 0.33 gives 0.5, which is 9 m with the default length.
		float length = Mathf.Lerp(2f, chargeLength, Mathf.Clamp01(progress * 1.5f));
		// The lane is placed half its length along the charge direction, so it extends forward
		// from the boss.
		lane.position = transform.position + _chargeDir * (length / 2f) + Vector3.up * (Centre.y + 0.06f - transform.position.y);
		lane.rotation = Quaternion.LookRotation(_chargeDir);
		lane.localScale = new Vector3(chargeWidth, 0.04f, length);
	}

	private void DrawRing(Vector3 centre, float radius)
	{
		int positionCount = ring.positionCount;
		for (int i = 0; i < positionCount; i++)
		{
			float angle = i * MathF.PI * 2f / positionCount;
			ring.SetPosition(i, new Vector3(centre.x + Mathf.Cos(angle) * radius, Centre.y + 0.3f, centre.z + Mathf.Sin(angle) * radius));
		}
	}

	private void HideTelegraphs()
	{
		if (circles != null)
		{
			foreach (Transform circle in circles)
			{
				if (circle != null)
				{
					circle.gameObject.SetActive(false);
				}
			}
		}
		if (lane != null)
		{
			lane.gameObject.SetActive(false);
		}
		if (ring != null)
		{
			ring.gameObject.SetActive(false);
		}
	}

	private void SetVisible(bool visible)
	{
		foreach (Renderer rend in _renderers)
		{
			if (rend != null)
			{
				rend.enabled = visible;
			}
		}
		// Includes inactive children. The CharacterController is skipped here and toggled
		// separately below.
		foreach (Collider col in GetComponentsInChildren<Collider>(true))
		{
			if (col != _cc)
			{
				col.enabled = visible;
			}
		}
		if (heatLight != null)
		{
			heatLight.enabled = visible;
		}
		if (_cc != null)
		{
			_cc.enabled = visible;
		}
	}

	/// <summary>
	/// Horizontal distance only, with both heights ignored.
	/// </summary>
	private static float Flat(Vector3 a, Vector3 b)
	{
		a.y = 0f;
		b.y = 0f;
		return Vector3.Distance(a, b);
	}
}
