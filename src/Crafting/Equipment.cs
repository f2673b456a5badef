/*
 * Holds the gear the player has equipped. Each weapon bonus becomes a damage multiplier for the
 * matching class, and armor becomes extra maximum health on the required Health component. Restore
 * reapplies saved gear in one call.
 */
using Torvono.Combat;
using Torvono.Gathering;
using Torvono.Player;
using UnityEngine;

namespace Torvono.Crafting;

[RequireComponent(typeof(Health))]
public class Equipment : MonoBehaviour
{
	private Health _health;

	public string DaggerName { get; private set; } = "Starter dagger";

	public string DrumName { get; private set; } = "Starter drum";

	public string ArmorName { get; private set; } = "Cotton thobe";

	public string AnchorName { get; private set; } = "Starter anchor";

	public float AnchorBonus { get; private set; }

	public float DaggerBonus { get; private set; }

	public float DrumBonus { get; private set; }

	public float ArmorHealth { get; private set; }

	private void Awake()
	{
		_health = GetComponent<Health>();
	}

	/// <summary>
	/// Diver uses the dagger bonus, Nahham uses the drum bonus, and any other class uses the anchor
	/// bonus. For example, a bonus of 0.25 returns 1.25.
	/// </summary>
	public float WeaponMultiplier(PlayerClass playerClass)
	{
		float bonus = playerClass switch
		{
			PlayerClass.Diver => DaggerBonus, 
			PlayerClass.Nahham => DrumBonus, 
			_ => AnchorBonus, 
		};
		return 1f + bonus;
	}

	public void EquipAnchor(string name, float bonus)
	{
		AnchorName = name;
		AnchorBonus = bonus;
	}

	public void EquipDagger(string name, float bonus)
	{
		DaggerName = name;
		DaggerBonus = bonus;
	}

	public void EquipDrum(string name, float bonus)
	{
		DrumName = name;
		DrumBonus = bonus;
	}

	/// <summary>
	/// A null or empty name keeps the current one. Every bonus is overwritten, so leaving out the
	/// anchor arguments sets AnchorBonus to 0.
	/// </summary>
	public void Restore(string dagger, float daggerBonus, string drum, float drumBonus, string armor, float armorHealth, string anchor = null, float anchorBonus = 0f)
	{
		EquipAnchor(string.IsNullOrEmpty(anchor) ? AnchorName : anchor, anchorBonus);
		EquipDagger(string.IsNullOrEmpty(dagger) ? DaggerName : dagger, daggerBonus);
		EquipDrum(string.IsNullOrEmpty(drum) ? DrumName : drum, drumBonus);
		EquipArmor(string.IsNullOrEmpty(armor) ? ArmorName : armor, armorHealth);
	}

	public void EquipArmor(string name, float bonusHealth)
	{
		// Only the difference from the previous armor is applied, so armor bonuses never stack.
		// Going from 20 to 30 raises max health by 10 and heals 10. Going from 20 to 0 lowers max
		// health by 20 and heals nothing. This needs _health, so Awake must have run first.
		float healthGain = bonusHealth - ArmorHealth;
		ArmorName = name;
		ArmorHealth = bonusHealth;
		_health.SetMax(_health.maxHealth + healthGain);
		if (healthGain > 0f)
		{
			_health.Heal(healthGain);
		}
	}
}
