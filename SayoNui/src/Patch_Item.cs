/*
 * After every Item's Start, it tracks each Bing Bong, meaning an item with Action_AskBingBong, in
 * a static dictionary of ItemModelManagers. Once FileLoader has a model, it hides the item's own
 * renderers, parents a clone of the prefab under it and swaps its icon. ApplyAllModels covers
 * items that started before loading finished. RestoreAllModels undoes all of it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SayoNui
{
	/// <summary>
	/// Keeps an ItemModelManager for every Bing Bong item and puts the loaded model and UI icon in
	/// place of the item's own.
	/// </summary>
	[HarmonyPatch(typeof(Item), "Start")]
	public static class Patch_Item
	{
		public static readonly Dictionary<Item, ItemModelManager> ItemModelManagerDict = [];

		// 元のUIアイコン (RestoreAllModels で戻す)
		private static readonly Dictionary<Item, Texture2D?> OriginalIcons = [];

		[HarmonyPostfix]
		public static void Postfix(Item __instance)
		{
			// ビンボン以外のアイテムは対象外
			if (__instance.GetComponent<Action_AskBingBong>() == null)
				return;

			var itemModelManager = new ItemModelManager(__instance.mainRenderer, __instance.addtlRenderers, null, null);
			// Assigning by indexer means a second Start of the same item replaces its entry
			// instead of throwing.
			ItemModelManagerDict[__instance] = itemModelManager;

			// モデルが既に読み込まれていれば今すぐ差し替える
			if (FileLoader.ModelLoadStatus == FileLoader.LoadStatus.Loaded)
				ApplyModel(__instance, itemModelManager);
		}

		/// <summary>
		/// FileLoader.OnModelLoaded から呼ばれ、既存のアイテムすべてにモデルを適用する
		/// </summary>
		internal static void ApplyAllModels()
		{
			foreach (var kv in ItemModelManagerDict)
			{
				// A destroyed item compares equal to null under Unity's rules, so it is skipped.
				if (kv.Key != null)
					ApplyModel(kv.Key, kv.Value);
			}
		}

		private static void ApplyModel(Item item, ItemModelManager itemModelManager)
		{
			// An existing clone means this item is already swapped, so repeated calls never add a
			// second model.
			if (itemModelManager.CustomModelInstance != null || FileLoader.CustomModelPrefab == null)
				return;

			SetRenderersEnabled(itemModelManager, false);
			itemModelManager.CustomModelInstance = Object.Instantiate(FileLoader.CustomModelPrefab, item.transform);

			// TryAdd keeps the first icon seen, so a later swap never records the custom icon as
			// the original.
			OriginalIcons.TryAdd(item, item.icon);
			item.icon = FileLoader.UIIcon;
		}

		public static void RestoreAllModels(Dictionary<Item, ItemModelManager> itemModelManagerDict)
		{
			foreach (var kv in itemModelManagerDict)
			{
				SetRenderersEnabled(kv.Value, true);

				if (kv.Value.CustomModelInstance != null)
					Object.Destroy(kv.Value.CustomModelInstance);
				kv.Value.CustomModelInstance = null;

				// Remove runs before the null check, so a destroyed item's saved icon is still
				// dropped from the table.
				if (OriginalIcons.Remove(kv.Key, out var icon) && kv.Key != null)
					kv.Key.icon = icon;
			}
		}

		private static void SetRenderersEnabled(ItemModelManager itemModelManager, bool enabled)
		{
			if (itemModelManager.OriginalMainRenderer != null)
				itemModelManager.OriginalMainRenderer.enabled = enabled;

			foreach (var renderer in itemModelManager.OriginalAddtlRenderers ?? [])
				renderer.enabled = enabled;
		}
	}
}
