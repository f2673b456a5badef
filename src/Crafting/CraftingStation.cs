/*
 * A world crafting station. Interacting with it makes it the one open station, held in static
 * state together with its user, and blocks other input under the "crafting" key. While it is open,
 * number keys craft the matching recipe and the menu-close input closes it.
 */
using System.Collections.Generic;
using Torvono.Core;
using Torvono.Game;
using Torvono.Player;
using Torvono.Story;
using UnityEngine;

namespace Torvono.Crafting;

public class CraftingStation : Interactable
{
	/// <summary>
	/// This is the frame on which Close last ran. Interact ignores requests that arrive in that
	/// same frame, so the station cannot reopen on the frame it was closed.
	/// </summary>
	private static int _closedFrame = -1;

	public Station station;

	/// <summary>
	/// Update skips the frame the station opened, so the input that opened it is not also read as a
	/// close or a number press.
	/// </summary>
	private int _openedFrame;

	public static CraftingStation Open { get; private set; }

	public static GameObject User { get; private set; }

	public List<Recipe> Recipes => Torvono.Crafting.Recipes.For(station);

	public override string Prompt => "Use the " + Torvono.Crafting.Recipes.StationName(station);

	public override string PromptArabic => "روح " + Torvono.Crafting.Recipes.StationArabicName(station);

	public override void Interact(GameObject player)
	{
		if (Time.frameCount != _closedFrame)
		{
			Open = this;
			User = player;
			_openedFrame = Time.frameCount;
			TorvonoInput.Block("crafting", true);
		}
	}

	public static void Close()
	{
		_closedFrame = Time.frameCount;
		Open = null;
		User = null;
		TorvonoInput.Block("crafting", false);
	}

	/// <summary>
	/// The index is zero-based. An out-of-range index returns false without showing any message.
	/// </summary>
	public bool CraftAt(int index, GameObject player)
	{
		List<Recipe> recipes = Recipes;
		if (index < 0 || index >= recipes.Count)
		{
			return false;
		}
		Recipe recipe = recipes[index];
		if (!recipe.Craft(player))
		{
			PrototypeHUD.Show("Not enough materials for " + recipe.Name, 2f);
			return false;
		}
		PrototypeHUD.Show("Made: " + recipe.Name + "\n" + recipe.Effect, 3f);
		return true;
	}

	private void Update()
	{
		if (Open == this && Time.frameCount != _openedFrame)
		{
			if (TorvonoInput.MenuClosePressed)
			{
				Close();
				return;
			}
			int number = TorvonoInput.NumberPressed;
			if (number > 0)
			{
				// Number keys are one-based, so pressing 1 crafts recipe index 0.
				CraftAt(number - 1, User);
			}
		}
	}

	protected override void OnDisable()
	{
		if (Open == this)
		{
			Close();
		}
		base.OnDisable();
	}
}
