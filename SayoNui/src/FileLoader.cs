/*
 * Loads the assets for the selected mode from a Unity asset bundle: voice entries, the "NuiModel"
 * prefab and the "UIIcon" texture. In "SayoEx" mode it also builds extra voice entries from WAV
 * files listed in a JSON file under the config folder. Load is a coroutine that runs these steps
 * in a fixed order. Each step records its outcome in a LoadStatus field, and IsAllAssetsLoaded
 * combines them so the Ask patch can fall back to the game's own behaviour until everything is
 * ready. The results sit in static fields shared with the patches, and UnloadCurrentAssets has to
 * run before a new Load so the old bundle and the created voice objects are released first.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.IO;
using System.Reflection;
using System;
using CyviNo.SayoNui;
using Newtonsoft.Json;

namespace SayoNui
{
    internal class FileLoader
    {

        /// <summary>
        /// Entries taken from the bundle; LoadStandardVoiceDataAsync replaces the whole list and
        /// UnloadCurrentAssets clears it.
        /// </summary>
        public static List<VoiceData> StandardVoiceDataList = [];
        /// <summary>
        /// Entries built at runtime with ScriptableObject.CreateInstance, so UnloadCurrentAssets
        /// destroys each one and its clip explicitly instead of relying on the bundle unload.
        /// </summary>
        public static List<VoiceData> ExVoiceDataList = [];
        /// <summary>
        /// One status per loading step; each stays NotLoaded until its loader runs, and
        /// IsAllAssetsLoaded reads them together.
        /// </summary>
        public static LoadStatus AssetBundleLoadStatus = LoadStatus.NotLoaded;
        public static LoadStatus StandardVoiceDataLoadStatus = LoadStatus.NotLoaded;
        public static LoadStatus ExVoiceLoadStatus = LoadStatus.NotLoaded;
        public static LoadStatus ModelLoadStatus = LoadStatus.NotLoaded;
        public static LoadStatus UIIconLoadStatus = LoadStatus.NotLoaded;

        /// <summary>
        /// Set only at the end of a Load that got past the bundle step; UnloadCurrentAssets does
        /// not reset it.
        /// </summary>
        public static string? CurrentLoadedModMode = null;
        /// <summary>
        /// Source for every in-bundle loader; while it is null those loaders mark themselves Failed
        /// and load nothing.
        /// </summary>
        private static AssetBundle? CurrentBundle = null;

        /// <summary>
        /// Raised by LoadModelAsync right after the prefab is stored and marked Loaded; Plugin
        /// subscribes Patch_Item.ApplyAllModels here.
        /// </summary>
        internal static Action? OnModelLoaded;

        /// <summary>
        /// 再生で使用可能な VoiceData のリストを返すプロパティ
        /// 標準モードでは StandardVoiceDataList のみ
        /// ExVoiceモードでは StandardVoiceDataList と ExVoiceDataList を結合してランダム再生
        /// </summary>
        internal static List<VoiceData> CurrentVoiceDataList
        {
            // In "SayoEx" mode a new combined list is built on every read, so 20 standard and 5 ex
            // entries give a 25-entry copy. Other modes return the stored list itself.
            get
            {
                if (Plugin.BoundConfig.mode.Value == "SayoEx")
                {
                    // 標準モードと Exモードを結合
                    return StandardVoiceDataList.Concat(ExVoiceDataList).ToList();
                }

                return StandardVoiceDataList;
            }
        }

        public enum LoadStatus
        {
            NotLoaded,
            Loading,
            Loaded,
            Failed
        }

        public static GameObject? CustomModelPrefab = null;

        public static Texture2D? UIIcon = null;

        /// <summary>
        /// Reads the mode from config at call time, so the ex-voice status only counts while the
        /// mode setting is "SayoEx".
        /// </summary>
        public static bool IsAllAssetsLoaded =>
            AssetBundleLoadStatus == LoadStatus.Loaded &&
            StandardVoiceDataLoadStatus == LoadStatus.Loaded &&
            ModelLoadStatus == LoadStatus.Loaded &&
            UIIconLoadStatus == LoadStatus.Loaded &&
            (Plugin.BoundConfig.mode.Value != "SayoEx" || ExVoiceLoadStatus == LoadStatus.Loaded);


        /// <summary>
        /// Folder that holds the plugin assembly; bundles are read from its SayoNui_assets
        /// subfolder.
        /// </summary>
        internal static string ModDirectory =>
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Folder under the BepInEx config path that LoadExVoicesAsync expects to hold
        /// voicelist.json and the audio files it names.
        /// </summary>
        internal static string ExVoiceDirectory =>
            Path.Combine(Paths.ConfigPath, "SayoNui", "exVOICE");

        internal static void UnloadCurrentAssets()
        {
            // Running voice routines are stopped first so no clip keeps playing while its assets
            // are released below.
            Patch_Ask.StopAllVoiceAndSubtitleRoutine();

            // Items are restored before the bundle is unloaded, while the prefab they were built
            // from still exists.
            Patch_Item.RestoreAllModels(Patch_Item.ItemModelManagerDict);

            // CurrentBundleがあれば破棄してリストをクリア
            if (CurrentBundle != null)
            {
                // Unload(true) also destroys assets already loaded from the bundle, which is why
                // every reference taken from it is nulled below.
                CurrentBundle.Unload(true);
                CurrentBundle = null;
                AssetBundleLoadStatus = LoadStatus.NotLoaded;

                StandardVoiceDataList.Clear();
                StandardVoiceDataLoadStatus = LoadStatus.NotLoaded;

                CustomModelPrefab = null;
                ModelLoadStatus = LoadStatus.NotLoaded;

                UIIcon = null;
                UIIconLoadStatus = LoadStatus.NotLoaded;
            }

            // Ex voices do not come from the bundle, so they are released even when no bundle is
            // loaded.
            foreach (var voiceData in ExVoiceDataList)
            {
                UnityEngine.Object.Destroy(voiceData.audioClip);
                UnityEngine.Object.Destroy(voiceData);
            }

            ExVoiceDataList.Clear();
            ExVoiceLoadStatus = LoadStatus.NotLoaded;
        }

        /// <summary>
        /// モードに応じてアセットバンドルとVoiceDataをロードする
        /// </summary>
        /// <param name="modMode">Sayo または Yona</param>
        internal static IEnumerator Load(string modMode)
        {
            // Both Sayo modes share one bundle file. An unknown mode throws here, which ends the
            // coroutine before anything is loaded.
            string bundleName = modMode switch
            {
                "Sayo" => "sayo_bundle",
                "SayoEx" => "sayo_bundle",
                "Yona" => "yona_bundle",
                _ => throw new ArgumentException($"不明なモード: {modMode}")
            };

            // アセットバンドルを読み込む
            yield return LoadAssetBundleAsync(bundleName);

            // A failed bundle load leaves CurrentBundle null; stopping here skips every later step
            // and leaves CurrentLoadedModMode untouched.
            if (CurrentBundle == null)
            {
                Plugin.Log.LogError("既にバンドルがロードされているのでロードを中断します。");
                yield break;
            }

            // UIアイコンとボイスデータ、3Dモデルを読み込む
            yield return LoadUIIconAsync();
            // The icon, voice and model steps run one after another, each waiting for the previous
            // one to finish.
            yield return LoadStandardVoiceDataAsync();
            yield return LoadModelAsync();

            // SayoEx用: さらに外部の指定フォルダから vox と json を読み込む
            if (modMode == "SayoEx")
            {
                // Runs after the bundle steps but needs no bundle, since it reads only from
                // ExVoiceDirectory.
                yield return LoadExVoicesAsync();
            }

            CurrentLoadedModMode = modMode;
            Plugin.Log.LogDebug($"現在のモード: {modMode}");
        }

        /// <summary>
        /// アセットバンドルを非同期で取得
        /// </summary>
        internal static IEnumerator LoadAssetBundleAsync(string bundleName)
        {
            Plugin.Log.LogDebug($"アセットバンドルのロードを開始します: {bundleName}");
            AssetBundleLoadStatus = LoadStatus.Loading;

            // 共通バンドルを非同期でロード
            var bundleRequest = AssetBundle.LoadFromFileAsync(Path.Combine(ModDirectory, "SayoNui_assets", bundleName));
            // Yielding suspends the coroutine until Unity has finished reading
            // ModDirectory/SayoNui_assets/<bundleName>.
            yield return bundleRequest;

            // A null bundle means the file could not be loaded; the status becomes Failed and
            // CurrentBundle keeps whatever value it had before.
            if (bundleRequest.assetBundle != null)
            {
                Plugin.Log.LogDebug($"アセットバンドルのロードに成功しました: {bundleName}");
                CurrentBundle = bundleRequest.assetBundle;
                AssetBundleLoadStatus = LoadStatus.Loaded;
            }
            else
            {
                Plugin.Log.LogError($"アセットバンドルのロードに失敗しました: {bundleName}");
                AssetBundleLoadStatus = LoadStatus.Failed;
            }

        }

        /// <summary>
        /// VoiceDataを非同期で一括取得
        /// </summary>
        internal static IEnumerator LoadStandardVoiceDataAsync()
        {
            StandardVoiceDataLoadStatus = LoadStatus.Loading;

            if (CurrentBundle == null)
            {
                Plugin.Log.LogError("アセットバンドルがロードされていません");
                StandardVoiceDataLoadStatus = LoadStatus.Failed;
                yield break;
            }

            // VoiceData 一括取得
            var request = CurrentBundle.LoadAllAssetsAsync<VoiceData>();
            yield return request;

            if (request.allAssets != null)
            {
                // A new list replaces the old one rather than being appended to, so a repeated
                // call does not duplicate entries; OfType drops anything that is not a VoiceData.
                StandardVoiceDataList = request.allAssets.OfType<VoiceData>().ToList();
                StandardVoiceDataLoadStatus = LoadStatus.Loaded;
                Plugin.Log.LogDebug($"VoiceDataの一括読み込みに成功しました。読み込まれた音声データの数: {StandardVoiceDataList.Count}");
            }
            else
            {
                Plugin.Log.LogError("VoiceDataの一括読み込みに失敗しました。");
                StandardVoiceDataLoadStatus = LoadStatus.Failed;
            }
        }

        /// <summary>
        /// exVOICEフォルダ内のvoicelist.jsonと音声ファイルを一括取得
        /// </summary>
        internal static IEnumerator LoadExVoicesAsync()
        {
            ExVoiceLoadStatus = LoadStatus.Loading;

            var exVoiceDirectory = ExVoiceDirectory;
            var exVoiceJsonPath = Path.Combine(exVoiceDirectory, "voicelist.json");

            // Without the JSON file the step fails and ExVoiceDataList stays as it was.
            if (!File.Exists(exVoiceJsonPath))
            {
                Plugin.Log.LogError($"JSONファイルが見つかりません: {exVoiceJsonPath}");
                ExVoiceLoadStatus = LoadStatus.Failed;
                yield break;
            }

            var json = File.ReadAllText(exVoiceJsonPath);
            List<ExVoice>? voices = null;
            try
            {
                // If the JSON is malformed, the exception is swallowed and voices stays null. That
                // case goes through the same check as a literal null or an empty array.
                voices = JsonConvert.DeserializeObject<List<ExVoice>>(json);
            }
            catch (JsonException)
            {
                // 壊れたJSONは下の null と同じく「内容が壊れています」として扱う
            }

            if (voices == null || voices.Count == 0)
            {
                Plugin.Log.LogError("JSONファイルの内容が壊れています。");
                ExVoiceLoadStatus = LoadStatus.Failed;
                yield break;
            }

            // Each entry loads independently. A file that fails is logged and skipped, so the list
            // can end up shorter than the JSON array.
            foreach (var voice in voices)
            {
                var filePath = Path.Combine(exVoiceDirectory, voice.filename);
                // Turned into an absolute file URI so UnityWebRequest can fetch the local file.
                var uri = new Uri(filePath).AbsoluteUri;

                // The using declaration disposes each request at the end of its loop pass; every
                // file is requested as WAV whatever its extension.
                using var request = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.WAV);

                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogError($"音声ファイルの読み込みに失敗しました: {voice.filename}");
                    continue;
                }

                var clip = DownloadHandlerAudioClip.GetContent(request);
                // Wraps the runtime clip in the same VoiceData type the bundle uses, so playback
                // treats both sources alike.
                var voiceData = ScriptableObject.CreateInstance<VoiceData>();
                voiceData.audioClip = clip;
                voiceData.subtitle = voice.subtitle;

                ExVoiceDataList.Add(voiceData);
            }

            // One readable file is enough for success: 3 JSON entries with 1 loadable file give
            // Loaded with a single voice.
            if (ExVoiceDataList.Count == 0)
            {
                Plugin.Log.LogError("exVOICEフォルダ内に音声データが見つかりません\nexVOICEを使用しない場合はモードを「Sayo」に変更してください。");
                ExVoiceLoadStatus = LoadStatus.Failed;
            }
            else
            {
                Plugin.Log.LogDebug($"exVOICEの一括読み込みに成功しました。読み込まれた音声データの数: {ExVoiceDataList.Count}");
                ExVoiceLoadStatus = LoadStatus.Loaded;
            }
        }

        /// <summary>
        /// モデルを非同期で取得
        /// </summary>
        internal static IEnumerator LoadModelAsync()
        {
            ModelLoadStatus = LoadStatus.Loading;

            if (CurrentBundle == null)
            {
                Plugin.Log.LogError("アセットバンドルがロードされていません");
                ModelLoadStatus = LoadStatus.Failed;
                yield break;
            }

            // NuiModel のみ ロード (コルーチン)
            var request = CurrentBundle.LoadAssetAsync<GameObject>("NuiModel");
            // Only the asset named "NuiModel" is requested, typed as GameObject.
            yield return request;

            if (request.asset != null)
            {
                CustomModelPrefab = request.asset as GameObject;
                ModelLoadStatus = LoadStatus.Loaded;

                // Invoked after the status is set to Loaded, so handlers see the prefab as ready.
                OnModelLoaded?.Invoke();
                Plugin.Log.LogDebug("3Dモデルの読み込みに成功しました。");
            }
            else
            {
                Plugin.Log.LogError("3Dモデルの読み込みに失敗しました。");
                ModelLoadStatus = LoadStatus.Failed;
            }
        }

        /// <summary>
        /// UIアイコンを非同期で取得
        /// </summary>
        internal static IEnumerator LoadUIIconAsync()
        {
            // Unlike the other loaders, this one never sets Loading; the status goes straight from
            // NotLoaded to Loaded or Failed.
            if (CurrentBundle == null)
            {
                Plugin.Log.LogError("アセットバンドルがロードされていません");
                UIIconLoadStatus = LoadStatus.Failed;
                yield break;
            }

            // UIIcon のみロード (コルーチン)
            var request = CurrentBundle.LoadAssetAsync<Texture2D>("UIIcon");
            yield return request;

            if (request.asset != null)
            {
                UIIcon = request.asset as Texture2D;
                UIIconLoadStatus = LoadStatus.Loaded;

                Plugin.Log.LogDebug("UIアイコンの読み込みに成功しました。");
            }
            else
            {
                Plugin.Log.LogError("UIアイコンの読み込みに失敗しました。");
                UIIconLoadStatus = LoadStatus.Failed;
            }
        }
    }
}
