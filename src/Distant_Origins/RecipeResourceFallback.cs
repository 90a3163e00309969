using System.Collections.Generic;
using HarmonyLib;

namespace Distant_Origins.Shared;

/// <summary>
/// The recipes name custom resources that other mods provide. While the recipes are built
/// (ObjectDB.Awake and CopyOtherDB), a lookup of such a resource answers its vanilla alternative
/// when custom resources are turned off or the resource's item is not there.
/// </summary>
public static class RecipeResourceFallback
{
	public static bool UseCustomResources = true;

	/// <summary>Custom resource, and the plainest vanilla item of the same kind.</summary>
	private static readonly Dictionary<string, string> Fallbacks = new()
	{
		{ "CoarseThread_DO", "LinenThread" },
		{ "FittingsBlackmetal_DO", "BlackMetal" },
		{ "FittingsBronze_DO", "Bronze" },
		{ "FittingsFlametal_DO", "FlametalNew" },
		{ "LeatherFrosted_DO", "WolfPelt" },
		{ "LeatherGreased_DO", "TrollHide" },
		{ "LeatherResined_DO", "TrollHide" },
		{ "LeatherSapped_DO", "ScaleHide" },
		{ "LeatherTarred_DO", "LoxPelt" }
	};

	private static int _buildingRecipes;

	[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
	private static class ObjectDBAwake
	{
		private static void Prefix() => _buildingRecipes++;
		private static void Finalizer() => _buildingRecipes--;
	}

	[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
	private static class ObjectDBCopyOtherDB
	{
		private static void Prefix() => _buildingRecipes++;
		private static void Finalizer() => _buildingRecipes--;
	}

	[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.GetItemPrefab), typeof(string))]
	private static class ObjectDBGetItemPrefab
	{
		private static void Postfix(ObjectDB __instance, string name, ref UnityEngine.GameObject __result)
		{
			if (_buildingRecipes == 0 || !Fallbacks.TryGetValue(name, out string fallback))
			{
				return;
			}

			if (UseCustomResources && __result != null)
			{
				return;
			}

			__result = __instance.GetItemPrefab(fallback);
		}
	}
}
