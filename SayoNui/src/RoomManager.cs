using ExitGames.Client.Photon;
using Photon.Pun;

namespace SayoNui
{
    /// <summary>
    /// Reads and writes the current room's custom properties; out of a room nothing is written and
    /// every property reads null.
    /// </summary>
    public static class RoomManager
    {
        public static void SetRoomProperty(string key, object value)
        {
            if (PhotonNetwork.InRoom)
            {
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { key, value } });
            }
        }

        public static object? GetRoomProperty(string key)
        {
            return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out var value) ? value : null;
        }
    }
}
