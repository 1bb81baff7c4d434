/*
 * Tests the first start, checking the default settings file the bound entries write. It also
 * checks that a user's Mode is read back while an unknown key is dropped.
 */
using System.IO;
using SayoNui;
using Xunit;

public class StartTests : PluginTest
{
	[Fact]
	public void Start_WritesTheSettingsAndLoadsSayo()
	{
		Start();

		var cfg = File.ReadAllText(ConfigFile);
		Assert.Contains("## Enable or disable the mod\n", cfg);
		Assert.Contains("ModEnabled = true\n", cfg);
		Assert.Contains("Mode = Sayo\n", cfg);
		Assert.Contains("Debug = false\n", cfg);
		Assert.Equal("Sayo", FileLoader.CurrentLoadedModMode);
		Assert.True(FileLoader.IsAllAssetsLoaded);
		Assert.Equal(3, FileLoader.CurrentVoiceDataList.Count);
	}

	[Fact]
	public void Settings_UsersValueIsReadBack_OrphanedKeyIsRemoved()
	{
		Start("Mode = Yona\nOld = 1\n");

		Assert.Equal("Yona", SayoNui.Plugin.BoundConfig.mode.Value);
		Assert.Equal("Yona", FileLoader.CurrentLoadedModMode);
		Assert.All(FileLoader.CurrentVoiceDataList, v => Assert.StartsWith("(Yona", v.subtitle));
		var cfg = File.ReadAllText(ConfigFile);
		Assert.Contains("Mode = Yona\n", cfg);
		// ConfigFile's Save writes orphaned keys back, so Old is absent only because it was
		// removed from the orphaned entries.
		Assert.DoesNotContain("Old", cfg);
	}
}
