// Example host: does BepInEx's part (loads SayoNui.dll and adds its plug-in as the chainloader does)
// and the game's part (a room, a character holding a Bing Bong) on the stand-ins under stubs/, then
// asks the Bing Bong three times, and three times again after each further mode given.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

if (args.Length == 0)
{
	Console.WriteLine("usage: dotnet run --project example -- <game folder> [mode …]");
	return 1;
}

var plugin = Host.LoadPlugin(args[0]);
Host.JoinRoom();
var bingBong = Host.HoldBingBong();
Host.RunFrames();
foreach (var mode in args.Skip(1).Prepend(null))
{
	if (mode != null)
	{
		Console.WriteLine($"--- Mode = {mode}");
		plugin.Config["General", "Mode"].BoxedValue = mode;
		Host.RunFrames();
	}
	var item = bingBong.GetComponent<Item>()!;
	Console.WriteLine($"Bing Bong: own renderer {(item.mainRenderer!.enabled ? "shown" : "hidden")}, icon {item.icon?.name ?? "the game's"}, " +
		$"model {(bingBong.transform.childCount > 0 ? bingBong.transform.GetChild(0).name : "the game's")}");
	for (var i = 0; i < 3; i++)
	{
		var (subtitle, clip, squish) = Host.Ask(bingBong, i);
		Console.WriteLine($"Ask {i + 1}: subtitle \"{subtitle}\", clip {clip?.name} ({clip?.length:F2} s)" +
			(squish != null ? $", model squished to x{squish:F2}" : ""));
	}
}
return 0;

public static class Host
{
	public static BaseUnityPlugin LoadPlugin(string gameFolder)
	{
		Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
		var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SayoNui.dll"));
		var type = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
		return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
	}

	public static void JoinRoom()
	{
		PhotonNetwork.LocalPlayer = new Player(1);
		PhotonNetwork.CurrentRoom = new Room();
		PhotonNetwork.CurrentRoom.Players.Add(PhotonNetwork.LocalPlayer);
	}

	/// <summary>The game's scene: a camera, the sound player and a character holding a Bing Bong.</summary>
	public static Action_AskBingBong HoldBingBong()
	{
		var camera = new GameObject("MainCamera");
		camera.AddComponent<Camera>();
		camera.AddComponent<MainCamera>();
		new GameObject("SFX_Player").AddComponent<SFX_Player>();
		var toy = new GameObject("BingBong");
		var item = toy.AddComponent<Item>();
		item.mainRenderer = toy.AddComponent<Renderer>();
		item.holderCharacter = new GameObject("Character").AddComponent<Character>();
		return toy.AddComponent<Action_AskBingBong>();
	}

	/// <summary>Runs frames until no coroutine is left, for ten seconds at most.</summary>
	public static void RunFrames(Action? eachFrame = null)
	{
		for (var t = 0f; t < 10 && MonoBehaviour.RunFrame() > 0; t += Time.deltaTime) eachFrame?.Invoke();
	}

	/// <summary>Asks as the game does and returns the subtitle shown, the clip played and how far the model squished.</summary>
	public static (string? Subtitle, AudioClip? Clip, float? Squish) Ask(Action_AskBingBong bingBong, int index, bool spamming = false)
	{
		var played = bingBong.source.played.Count;
		var model = bingBong.transform.childCount > 0 ? bingBong.transform.GetChild(0) : null;
		string? subtitle = null;
		float? squish = null;
		bingBong.Ask(index, spamming);
		RunFrames(() =>
		{
			if (bingBong.subtitles.gameObject.activeSelf) subtitle = bingBong.subtitles.text;
			if (model != null) squish = Math.Min(squish ?? 1, model.localScale.x);
		});
		return (subtitle, bingBong.source.played.Skip(played).LastOrDefault(), squish);
	}
}
