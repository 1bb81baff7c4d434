// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon), the game's network
// library, which cannot be had here: one in-process room that the host fills; properties change at once.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
	public class Hashtable : Dictionary<object, object?>
	{
		internal void Merge(Hashtable properties)
		{
			foreach (var property in properties) this[property.Key] = property.Value;
		}
	}
}

namespace Photon.Realtime
{
	public class Player(int actorNumber)
	{
		public int ActorNumber { get; } = actorNumber;
		public Hashtable CustomProperties { get; } = [];
		public void SetCustomProperties(Hashtable propertiesToSet) => CustomProperties.Merge(propertiesToSet);
	}

	public class Room
	{
		public Hashtable CustomProperties { get; } = [];
		/// <summary>Stand-in only: the players in the room, filled by the host.</summary>
		public List<Player> Players { get; } = [];
		public void SetCustomProperties(Hashtable propertiesToSet) => CustomProperties.Merge(propertiesToSet);
	}
}

namespace Photon.Pun
{
	public static class PhotonNetwork
	{
		public static Player LocalPlayer { get; set; } = new(1);
		/// <summary>Set by the host when it joins a room; null out of a room.</summary>
		public static Room? CurrentRoom { get; set; }
		public static bool InRoom => CurrentRoom != null;
		public static Player[] PlayerList => CurrentRoom?.Players.ToArray() ?? [];
	}
}
