using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace SayoNui
{
    /// <summary>
    /// Knows which players in the room run this mod, through a player property that each mod client
    /// sets on itself.
    /// </summary>
    public static class PlayerManager
    {
        private const string PROP_MOD_PLAYER = "SayoNui";

        private static List<Player> modPlayers = [];

        public static void UpdateModPlayerList()
        {
            // ローカルプレイヤーにModプレイヤーの印を付ける
            if (!PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(PROP_MOD_PLAYER))
            {
                PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { PROP_MOD_PLAYER, true } });
            }

            modPlayers = PhotonNetwork.PlayerList.Where(p => p.CustomProperties.ContainsKey(PROP_MOD_PLAYER)).ToList();
        }

        public static List<Player> GetModPlayers()
        {
            return modPlayers;
        }
    }
}
