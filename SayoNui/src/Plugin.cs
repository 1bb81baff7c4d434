/*
 * Entry point of the plugin. Awake binds the config, applies every Harmony patch in the assembly,
 * hooks model loading to Patch_Item.ApplyAllModels and starts loading the configured mode.
 * Whenever the mode setting changes, it unloads and loads again. ExVoice describes one entry of
 * voicelist.json. BingBongRandomManager shares a random number through a room property, rerolled
 * only by the mod player with the lowest actor number.
 */
using UnityEngine;
using System.Linq;
using Photon.Pun;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace SayoNui
{
    [BepInPlugin(GUID, "SayoNui", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "CyviNo.SayoNui";

        internal static ManualLogSource Log = null!;
        internal static SayoNuiConfig BoundConfig = null!;

        private void Awake()
        {
            // Log and BoundConfig are set first because the patches and the loader read them.
            Log = Logger;
            BoundConfig = new SayoNuiConfig(Config);

            new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
            FileLoader.OnModelLoaded += Patch_Item.ApplyAllModels;

            // モードが変更されたら現在のアセットを破棄して新しいモードを読み込む
            BoundConfig.mode.SettingChanged += (_, _) =>
            {
                // The old assets are released before the new load starts, because Sayo and SayoEx
                // read the same bundle file again.
                FileLoader.UnloadCurrentAssets();
                StartCoroutine(FileLoader.Load(BoundConfig.mode.Value));
            };

            StartCoroutine(FileLoader.Load(BoundConfig.mode.Value));
        }
    }

    public class ExVoice
    {
        /// <summary>
        /// File name relative to the exVOICE folder, plus the subtitle shown while that clip plays.
        /// </summary>
        public required string filename { get; set; }
        public required string subtitle { get; set; }
    }

    public static class BingBongRandomManager
    {
        private const string PROP_RANDOM_NUMBER = "RandomNumber";

        /// <summary>
        /// ルームでActorNumberが最小のモッドプレイヤーであるかどうかを確認します。
        /// </summary>
        public static bool IsModLeader()
        {
            // Outside a room nobody is leader, so no rerolls happen and GetNextRandom returns 0.
            if (!PhotonNetwork.InRoom)
            {
                return false;
            }

            PlayerManager.UpdateModPlayerList();

            // Mod有効なプレイヤーをActorNumber昇順に
            var modPlayersOrdered = PlayerManager.GetModPlayers()
                .OrderBy(p => p.ActorNumber);

            // 先頭（最小ActorNumber）にローカルプレイヤーが来ているかで判定
            var firstMod = modPlayersOrdered.FirstOrDefault();
            // With mod players whose actor numbers are 3 and 5, only the local player with 3
            // returns true.
            return firstMod != null && firstMod.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber;
        }

        public static void ReserveNextRandom()
        {
            // The upper bound of the int overload is exclusive, so values run from 0 to 999.
            int nextRandom = Random.Range(0, 1000);
            RoomManager.SetRoomProperty(PROP_RANDOM_NUMBER, nextRandom);
            Plugin.Log.LogDebug($"RandomNumber set to {RoomManager.GetRoomProperty(PROP_RANDOM_NUMBER)}");
        }

        public static int GetNextRandom()
        {
            // A missing or non-int property falls back to 0.
            return RoomManager.GetRoomProperty(PROP_RANDOM_NUMBER) as int? ?? 0;
        }

    }

}
