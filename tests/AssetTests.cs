/*
 * Tests how modes load their assets, including SayoEx lines read from voicelist.json in the config
 * folder. It also checks the fallback to the game's voice when the ex list, the mode or the asset
 * bundle is unusable.
 */
using System.IO;
using System.Linq;
using SayoNui;
using Xunit;

public class AssetTests : PluginTest
{
	[Fact]
	public void SayoEx_PutsReadableExLinesAfterTheStandardOnes()
	{
		// Only yona_01.wav is copied, as ex_yona_01.wav, so the gone.wav entry fails and is left
		// out of the list.
		WriteExVoice("""[{"filename":"ex_yona_01.wav","subtitle":"ex one"},{"filename":"gone.wav","subtitle":"ex gone"}]""", "yona_01.wav");
		Start("Mode = SayoEx\n");

		Assert.True(FileLoader.IsAllAssetsLoaded);
		Assert.Equal(["(Sayo placeholder line 1)", "(Sayo placeholder line 2)", "(Sayo placeholder line 3)", "ex one"],
			FileLoader.CurrentVoiceDataList.Select(v => v.subtitle));
		Assert.Contains("音声ファイルの読み込みに失敗しました: gone.wav", Log.ToString());

		// Room number 3 is expected to pick the fourth entry, the ex line after the three standard
		// ones.
		SetNumber(3);
		var (subtitle, clip, _) = Host.Ask(BingBong, 0);
		Assert.Equal("ex one", subtitle);
		Assert.Equal("ex_yona_01", clip?.name);
		// The 0.75 s length is the WAV's data size divided by its frame size and sample rate, as
		// AudioClip.FromWav computes it.
		Assert.Equal(0.75f, clip!.length);
	}

	/// <summary>
	/// The cases are no voicelist.json, an empty list, cut-off JSON, and a list whose only file is
	/// absent.
	/// </summary>
	[Theory]
	[InlineData(null)]
	[InlineData("[]")]
	[InlineData("""[{"filename":"gone.wav",""")]
	[InlineData("""[{"filename":"gone.wav","subtitle":"ex gone"}]""")]
	public void SayoEx_WithoutAReadableExLine_FailsAndLeavesTheGameVoice(string? voicelist)
	{
		if (voicelist != null) WriteExVoice(voicelist);
		Start("Mode = SayoEx\n");

		Assert.Equal(FileLoader.LoadStatus.Failed, FileLoader.ExVoiceLoadStatus);
		Assert.False(FileLoader.IsAllAssetsLoaded);
		AssertGameVoice();
	}

	[Fact]
	public void UnknownMode_LogsAnErrorAndLeavesTheGameVoice()
	{
		Start("Mode = Nonsense\n");

		Assert.Contains("不明なモード: Nonsense", Log.ToString());
		Assert.False(FileLoader.IsAllAssetsLoaded);
		AssertGameVoice();
	}

	[Fact]
	public void MissingBundle_LogsAnErrorAndLeavesTheGameVoice()
	{
		var bundle = Path.Combine(AssetFolder, "yona_bundle");
		// The bundle is always moved back, since AssetFolder is shared by every test.
		File.Move(bundle, bundle + ".away");
		try
		{
			Start("Mode = Yona\n");
		}
		finally
		{
			File.Move(bundle + ".away", bundle);
		}

		Assert.Contains("アセットバンドルのロードに失敗しました: yona_bundle", Log.ToString());
		Assert.Equal(FileLoader.LoadStatus.Failed, FileLoader.AssetBundleLoadStatus);
		AssertGameVoice();
	}
}
