/*
 * Groups, for one item, its original main and additional renderers with a custom model instance
 * and a MaterialPropertyBlock. Patch_Ask finds it by item in Patch_Item.ItemModelManagerDict to
 * squish the custom model.
 */
using HarmonyLib;
using UnityEngine;

namespace SayoNui
{
	public class ItemModelManager
	{
		public Renderer? OriginalMainRenderer;
		public Renderer[]? OriginalAddtlRenderers;

		public GameObject? CustomModelInstance;

		public MaterialPropertyBlock? MaterialPropertyBlock;

		public ItemModelManager(Renderer? originalMainRenderer, Renderer[]? originalAddtlRenderers, GameObject? customModelInstance, MaterialPropertyBlock? materialPropertyBlock)
		{
			OriginalMainRenderer = originalMainRenderer;
			OriginalAddtlRenderers = originalAddtlRenderers;
			CustomModelInstance = customModelInstance;
			MaterialPropertyBlock = materialPropertyBlock;
		}

	}
}
