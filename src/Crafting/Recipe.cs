/*
 * A recipe's materials, rupee cost, station and Make callback. Craft checks affordability through
 * CanAfford, removes every material, spends the rupees, and then calls Make on the player.
 */
using System;
using System.Collections.Generic;
using Torvono.Gathering;
using Torvono.Player;
using UnityEngine;

namespace Torvono.Crafting;

public class Recipe
{
	public string Name;

	public string ArabicName;

	public string Effect;

	public Station Station;

	public (Item item, int amount)[] Materials = Array.Empty<(Item, int)>();

	public int Rupees;

	public Action<GameObject> Make;

	/// <summary>
	/// Builds one entry per shortfall, such as "3 &lt;item name&gt;, 50 rupees", and returns true
	/// only when the list is empty.
	/// </summary>
	public bool CanAfford(Inventory bag, PlayerStats stats, out string missing)
	{
		List<string> shortfalls = new List<string>();
		(Item, int)[] materials = Materials;
		for (int i = 0; i < materials.Length; i++)
		{
			var (item, amount) = materials[i];
			if (bag.Count(item) < amount)
			{
				shortfalls.Add($"{amount - bag.Count(item)} {Items.Name(item)}");
			}
		}
		if (stats.Rupees < Rupees)
		{
			shortfalls.Add($"{Rupees - stats.Rupees} rupees");
		}
		missing = string.Join(", ", shortfalls);
		return shortfalls.Count == 0;
	}

	public bool Craft(GameObject player)
	{
		Inventory bag = player.GetComponent<Inventory>();
		PlayerStats stats = player.GetComponent<PlayerStats>();
		// Everything is checked before anything is removed, so a failed craft takes nothing. A
		// player without Inventory or PlayerStats cannot craft.
		if (bag == null || stats == null || !CanAfford(bag, stats, out var _))
		{
			return false;
		}
		(Item, int)[] materials = Materials;
		for (int i = 0; i < materials.Length; i++)
		{
			var (item, count) = materials[i];
			bag.TryRemove(item, count);
		}
		stats.TrySpend(Rupees);
		Make(player);
		return true;
	}
}
