using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using SayoNui;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in in a fresh game folder through the example host, and takes it down after each test.</summary>
public abstract class PluginTest : IDisposable
{
	protected readonly string GameFolder = Directory.CreateTempSubdirectory().FullName;
	protected readonly StringWriter Log = new();
	protected BaseUnityPlugin Plugin = null!;
	protected Action_AskBingBong BingBong = null!;

	protected string ConfigFolder => Path.Combine(GameFolder, "BepInEx", "config");
	protected string ConfigFile => Path.Combine(ConfigFolder, SayoNui.Plugin.GUID + ".cfg");
	protected static string AssetFolder => Path.Combine(AppContext.BaseDirectory, "SayoNui_assets");

	/// <summary>
	/// Tests search Log for the plug-in's messages, and Dispose restores standard output.
	/// </summary>
	protected PluginTest() => Console.SetOut(Log);

	/// <summary>Writes the given lines under [General] when there are any, then starts as the host does.</summary>
	protected void Start(string general = "")
	{
		Directory.CreateDirectory(ConfigFolder);
		// With no lines given, no file is written, so the plug-in binds its defaults and writes
		// the file itself.
		if (general != "") File.WriteAllText(ConfigFile, "[General]\n" + general);
		Plugin = Host.LoadPlugin(GameFolder);
		Host.JoinRoom();
		BingBong = Host.HoldBingBong();
		Host.RunFrames();
	}

	/// <summary>Writes voicelist.json and copies the named placeholder WAVs beside it.</summary>
	protected void WriteExVoice(string voicelist, params string[] wavs)
	{
		var folder = Directory.CreateDirectory(Path.Combine(ConfigFolder, "SayoNui", "exVOICE")).FullName;
		File.WriteAllText(Path.Combine(folder, "voicelist.json"), voicelist);
		// Each WAV gets an ex_ prefix, so yona_01.wav becomes ex_yona_01.wav.
		foreach (var wav in wavs) File.Copy(Path.Combine(AssetFolder, wav), Path.Combine(folder, "ex_" + wav));
	}

	protected void SetNumber(int number) => PhotonNetwork.CurrentRoom!.CustomProperties["RandomNumber"] = number;

	protected void AssertGameVoice()
	{
		var (subtitle, clip, _) = Host.Ask(BingBong, 1);
		Assert.Equal("(the game's line 1)", subtitle);
		Assert.Equal("BingBong_1", clip?.name);
	}

	public void Dispose()
	{
		// Statics in FileLoader and Patch_Item outlive the plug-in object, so they are reset by
		// hand before the next test's Start.
		FileLoader.UnloadCurrentAssets();
		FileLoader.OnModelLoaded = null;
		FileLoader.CurrentLoadedModMode = null;
		Patch_Item.ItemModelManagerDict.Clear();
		new Harmony(SayoNui.Plugin.GUID).UnpatchAll(SayoNui.Plugin.GUID);
		UnityEngine.Object.Destroy(Plugin.gameObject);
		UnityEngine.Object.Destroy(BingBong.gameObject);
		PhotonNetwork.CurrentRoom = null;
		Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
		Directory.Delete(GameFolder, true);
	}
}
