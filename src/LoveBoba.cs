/*
 * Reports whether a player's child PlayerFXController has its private _isBoba3 flag set; it
 * returns false when there is no player or no controller.
 */
using System.Reflection;
using HarmonyLib;

namespace BonkTogether;

internal static class LoveBoba
{
	private static readonly FieldInfo field = AccessTools.Field(typeof(PlayerFXController), "_isBoba3");

	internal static bool Active(PlayerController player)
	{
		PlayerFXController fx = (player ? player.GetComponentInChildren<PlayerFXController>() : null);
		return fx && (bool)field.GetValue(fx);
	}
}
