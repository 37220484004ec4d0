using HarmonyLib;
using UnityEngine;

namespace Peanut;

[HarmonyPatch]
internal static class Patches
{
	// Builds and registers the Peanut before the director's Awake runs.
	[HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.Awake))]
	[HarmonyPrefix]
	[HarmonyPriority(Priority.First)]
	static void BuildBeforeDirector(EnemyDirector __instance)
	{
		// The error is logged, so the director's Awake still runs.
		try
		{
			PeanutBuilder.BuildAndRegister(__instance);
		}
		catch (System.Exception e)
		{
			Plugin.Log.LogError("Failed to build the Peanut: " + e);
		}
	}

	// With AlwaysSpawn on, the Peanut takes the slot at the director's list index, or is
	// appended when the index is past the end of the list.
	[HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.AmountSetup))]
	[HarmonyPostfix]
	static void ForcePeanut(EnemyDirector __instance)
	{
		if (!Plugin.AlwaysSpawn.Value || PeanutBuilder.Setup == null)
			return;

		var list = __instance.enemyList;
		int i = __instance.enemyListIndex;
		// Replacing a slot keeps the count, so only an append raises totalAmount.
		if (i < list.Count)
			list[i] = PeanutBuilder.Setup;
		else
		{
			list.Add(PeanutBuilder.Setup);
			__instance.totalAmount++;
		}
	}
}
