/*
 * Tests what asking the held Bing Bong does under the mod: which line plays, how long its subtitle
 * shows, when nothing or the game's own line plays, and who writes the shared room number. Asks go
 * either directly to Action_AskBingBong with frames run by Host.RunFrames, or through Host.Ask,
 * which yields a subtitle, clip and squish.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using SayoNui;
using UnityEngine;
using Xunit;

public class AskTests : PluginTest
{
	[Fact]
	public void Ask_PlaysTheSharedNumbersLine_ShowsItsSubtitleForTheClipsLength()
	{
		Start();
		AudioClip? told = null;
		// Replaces the private OnAsk delegate so the test captures the clip it is handed. The last
		// asserts expect the game's response clip here, not the mod's.
		AccessTools.FieldRefAccess<Action_AskBingBong, Action_AskBingBong.AskEvent>(BingBong, "OnAsk") = clip => told = clip;
		SetNumber(7);

		BingBong.Ask(2, false);
		var shown = 0f;
		var squish = 1f;
		var model = Patch_Item.ItemModelManagerDict[BingBong.GetComponent<Item>()!].CustomModelInstance!.transform;
		Host.RunFrames(() =>
		{
			if (BingBong.subtitles.gameObject.activeSelf) shown += Time.deltaTime;
			squish = System.Math.Min(squish, model.localScale.x);
		});

		Assert.Equal("sayo_02", Assert.Single(BingBong.source.played).name);
		Assert.Equal("(Sayo placeholder line 2)", BingBong.subtitles.text);
		// The range leaves room for the 1/60 s frame step around the clip's length.
		Assert.InRange(shown, 1.2f, 1.3f);
		Assert.False(BingBong.subtitles.gameObject.activeSelf);
		Assert.True(squish < 0.7f);
		Assert.Same(BingBong.responses[2].sfx.clips[0], told);
		// After the ask, the room must still hold an int RandomNumber between 0 and 999.
		Assert.InRange((int)PhotonNetwork.CurrentRoom!.CustomProperties["RandomNumber"]!, 0, 999);
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void SpammingOrUnheldAsk_PlaysNothing(bool held)
	{
		Start();
		// Clearing holderCharacter makes the item unheld. The other case keeps it held but asks
		// while spamming.
		if (!held) BingBong.GetComponent<Item>()!.holderCharacter = null;

		var (subtitle, clip, squish) = Host.Ask(BingBong, 0, spamming: held);

		Assert.Null(subtitle);
		Assert.Null(clip);
		// Only the held, spamming ask squishes the model.
		Assert.Equal(held, squish < 0.7f);
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void ModDisabledOrNoLines_RunsTheGamesAsk(bool disabled)
	{
		Start(disabled ? "ModEnabled = false\n" : "");
		// With ModEnabled left on, an empty Sayo line list must also fall back to the game's
		// voice.
		if (!disabled) FileLoader.StandardVoiceDataList.Clear();

		AssertGameVoice();
	}

	[Fact]
	public void Debug_StepsTheLinesLocally()
	{
		Start("Debug = true\n");
		// With Debug on, three asks give sayo_01, sayo_02 and sayo_03 in turn, even though the
		// room number is 2.
		SetNumber(2);

		Assert.Equal("sayo_01", Host.Ask(BingBong, 0).Clip?.name);
		Assert.Equal("sayo_02", Host.Ask(BingBong, 0).Clip?.name);
		Assert.Equal("sayo_03", Host.Ask(BingBong, 0).Clip?.name);
	}

	[Fact]
	public void OnlyTheModPlayerWithTheLowestActorNumberWritesTheNumber()
	{
		Start();
		var room = PhotonNetwork.CurrentRoom!;
		// Actor 0 lacks the SayoNui property, so it is ignored. The first ask must write the
		// number, but the second must not, once a mod player with actor number -1 is present.
		var withoutMod = new Player(0);
		var otherModPlayer = new Player(5);
		otherModPlayer.SetCustomProperties(new Hashtable { { "SayoNui", true } });
		room.Players.AddRange([withoutMod, otherModPlayer]);

		Host.Ask(BingBong, 0);
		Assert.True(room.CustomProperties.Remove("RandomNumber"));

		otherModPlayer = new Player(-1);
		otherModPlayer.SetCustomProperties(new Hashtable { { "SayoNui", true } });
		room.Players.Add(otherModPlayer);
		Host.Ask(BingBong, 0);
		Assert.False(room.CustomProperties.ContainsKey("RandomNumber"));
	}

	[Fact]
	public void OutOfARoom_TheNumberIsZero()
	{
		Start();
		// Out of a room the number counts as zero, so repeated asks keep giving sayo_01.
		PhotonNetwork.CurrentRoom = null;

		Assert.Equal("sayo_01", Host.Ask(BingBong, 0).Clip?.name);
		Assert.Equal("sayo_01", Host.Ask(BingBong, 0).Clip?.name);
	}
}
