/*
 * Tests the Bing Bong model swap. Items present before and after loading both carry the custom
 * model and icon until RestoreAllModels undoes it. Changing the Mode setting unloads the old
 * assets and loads the new mode's.
 */
using System.Linq;
using SayoNui;
using UnityEngine;
using Xunit;

public class ModelTests : PluginTest
{
	[Fact]
	public void ItemsFromBeforeAndAfterTheLoad_CarryTheModelAndIcon_UntilRestored()
	{
		Start();
		var later = Host.HoldBingBong();
		// One frame lets the later item's Start, and so the Item postfix, run.
		MonoBehaviour.RunFrame();

		var items = new[] { BingBong, later }.Select(b => b.GetComponent<Item>()!).ToArray();
		foreach (var item in items)
		{
			Assert.False(item.mainRenderer!.enabled);
			Assert.Same(Patch_Item.ItemModelManagerDict[item].CustomModelInstance, item.transform.GetChild(0).gameObject);
			Assert.Same(FileLoader.UIIcon, item.icon);
		}

		var instance = Patch_Item.ItemModelManagerDict[items[0]].CustomModelInstance;
		Patch_Item.RestoreAllModels(Patch_Item.ItemModelManagerDict);

		Assert.True(instance == null);
		// The icon returns to null, the item's original icon here, and the model child is gone.
		Assert.All(items, item => Assert.True(item.mainRenderer!.enabled && item.icon is null && item.transform.childCount == 0));
		Object.Destroy(later.gameObject);
	}

	[Fact]
	public void SwitchingTheMode_UnloadsTheOldAssets_AndLoadsTheNewOnes()
	{
		WriteExVoice("""[{"filename":"ex_yona_01.wav","subtitle":"ex one"}]""", "yona_01.wav");
		Start("Mode = SayoEx\n");
		var exVoice = FileLoader.ExVoiceDataList.Single();
		var sayoModel = Patch_Item.ItemModelManagerDict.Values.Single().CustomModelInstance;

		Plugin.Config["General", "Mode"].BoxedValue = "Yona";
		Host.RunFrames();

		// The == null checks use Unity equality, so the unloaded objects count as destroyed.
		Assert.True(exVoice == null && exVoice.audioClip == null && sayoModel == null);
		Assert.Equal("Yona", FileLoader.CurrentLoadedModMode);
		Assert.True(Patch_Item.ItemModelManagerDict.Values.Single().CustomModelInstance != null);
		Assert.StartsWith("yona_", Host.Ask(BingBong, 0).Clip?.name);
	}
}
