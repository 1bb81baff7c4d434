/*
 * Replaces Action_AskBingBong.Ask with a Harmony prefix. When the mod is enabled and every asset
 * is loaded, it chooses a voice from a room-shared random number, plays the squish and squeak, and
 * suppresses the default voice and subtitle. It then runs its own voice and subtitle coroutines;
 * otherwise the original method runs. The number is a Photon room property that only the mod
 * leader rerolls after each ask, so clients reading it with the same list get the same index.
 * Running coroutines are tracked per instance in two dictionaries, so a newer ask replaces an
 * older one and StopAllVoiceAndSubtitleRoutine can halt them all on unload.
 */
using System.Collections;
using UnityEngine;
using HarmonyLib;
using TMPro;
using System.Collections.Generic;
using static Action_AskBingBong;
using CyviNo.SayoNui;

namespace SayoNui
{
	[HarmonyPatch(typeof(Action_AskBingBong), nameof(Action_AskBingBong.Ask), new[] { typeof(int), typeof(bool) })]
	public static class Patch_Ask
	{
		// In debug mode this replaces the shared number and steps through the list in order: 0, 1,
		// 2, and so on.
		private static int debugNum = 0;

		// Holds at most one routine per instance; a new ask stops the stored one before its own is
		// saved.
		private static readonly Dictionary<Action_AskBingBong, Coroutine> ActiveAskRoutine = [];
		private static readonly Dictionary<Action_AskBingBong, Coroutine> ActiveSubtitleRoutine = [];

		// Gives access to the private OnAsk delegate so CustomAskRoutine can raise it by hand,
		// since the original Ask is skipped.
		private static readonly AccessTools.FieldRef<Action_AskBingBong, Action_AskBingBong.AskEvent> OnAskFieldRef =
			AccessTools.FieldRefAccess<Action_AskBingBong, Action_AskBingBong.AskEvent>("OnAsk");

		// Cached by EnsureCameraFound; while it is null the subtitle is shown but not scaled or
		// turned toward the camera.
		private static Camera cam;

		public static IEnumerator ReserveNextRandomRoutine()
		{
			// The reroll happens 0.1 seconds after the ask rather than in the same call.
			yield return new WaitForSeconds(0.1f);

			BingBongRandomManager.ReserveNextRandom();
		}

		// -----------------------------------
		// Prefix (置き換え版)
		// -----------------------------------
		/// <summary>
		/// Askメソッドにプレフィックスパッチ: デフォルトの音声・字幕を無効化し、
		/// 任意の音声を再生してデフォルトの処理を上書きする
		/// </summary>
		[HarmonyPrefix]
		public static bool Prefix(
			Action_AskBingBong __instance,
			int index,
			bool spamming,
			Item ___item,
			ref Coroutine ___askRoutine,
			ref Coroutine ___subtitleRoutine)
		{
			EnsureCameraFound();

            // Read before any checks; it is 0 when the room property is missing or not an int, for
            // example outside a room.
            int randomNumber = BingBongRandomManager.GetNextRandom();

			var VoiceDataList = FileLoader.CurrentVoiceDataList;

			// 音声リストが空か読み込み完了していないなら通常処理
			if (!Plugin.BoundConfig.modEnabled.Value || !FileLoader.IsAllAssetsLoaded || VoiceDataList.Count == 0)
			{
                // The leader still rerolls when falling back, so the shared number keeps changing
                // between asks.
                if (BingBongRandomManager.IsModLeader())
                {
                    __instance.StartCoroutine(ReserveNextRandomRoutine());
                }
				// Returning true lets the original Ask run with its default voice and subtitle.
				return true;
			}

			// リストサイズのインデックス
			if (Plugin.BoundConfig.debug.Value)
			{
				Plugin.Log.LogDebug("Debug mode is enabled.");

				randomNumber = debugNum;

                debugNum += 1;
			}

			// Wraps the number into the list, so 742 with 25 voices gives 742 % 25 = 17; in debug
			// mode debugNum 30 gives 5.
			int playNumber = randomNumber % VoiceDataList.Count;
			Plugin.Log.LogDebug($"Number: {randomNumber}, modIndex: {playNumber}, VoiceDataList.Count: {VoiceDataList.Count}");

			// 所持中の場合のみデフォ音声・字幕を無効化
			if (___item.holderCharacter != null)
			{
				// 既存の Squish アニメ開始処理
				__instance.squishAnim.SetTrigger("Squish");
				// The squish trigger and squeak are replayed here because the original Ask, which
				// would play them, is skipped.
				SFX_Player.instance.PlaySFX(
					__instance.squeak,
					__instance.transform.position,
					__instance.transform
				);

				Plugin.Log.LogDebug($"ItemID: {___item.GetInstanceID()}");
				// Only items that have a custom model get the scale animation on that model.
				if (Patch_Item.ItemModelManagerDict.TryGetValue(___item, out var itemModelManager))
				{
					// squishScale のコルーチンをこのオブジェクト上で開始する
					// (itemModelManager.CustomModelInstance は GameObject のインスタンスなので、
					//  そこからコンポーネントを取り出す)
					__instance.StartCoroutine(
						SquishRoutine(
							itemModelManager.CustomModelInstance.transform
						)
					);
				}
				// 字幕を非表示＆実行中のデフォルトAskRoutine/SubtitleRoutineを停止
				__instance.subtitles.gameObject.SetActive(false);
				// Stops routines that earlier runs of the original Ask may have left running on
				// this instance.
				if (___askRoutine != null)
					__instance.StopCoroutine(___askRoutine);
				if (___subtitleRoutine != null)
					__instance.StopCoroutine(___subtitleRoutine);

				if (ActiveAskRoutine.TryGetValue(__instance, out var existingRoutine))
				{
					__instance.StopCoroutine(existingRoutine);
				}

				// The original index is passed on only to pick the response whose sound is sent to
				// OnAsk.
				ActiveAskRoutine[__instance] = __instance.StartCoroutine(CustomAskRoutine(__instance, modIndex: playNumber, spamming, VoiceDataList, ___item, index));
			}

			if (BingBongRandomManager.IsModLeader())
			{
				__instance.StartCoroutine(ReserveNextRandomRoutine());
			}

			// The original Ask is skipped even when the item is not held, so in that case neither
			// the default nor the custom voice plays.
			return false;
		}

		// -----------------------------------
		// コルーチン (squishScale)
		// -----------------------------------
		/// <summary>
		/// スクイッシュアニメーションを実行するコルーチン
		/// </summary>
		private static IEnumerator SquishRoutine(Transform modelTransform)
		{
			// Only the x axis changes: it shrinks to 60% over 0.1 s, then eases back over 0.35 s.
			Vector3 originalScale = modelTransform.localScale;
			float elapsedTime = 0f;

			// 横方向の縮小
			while (elapsedTime < 0.1f)
			{
				float t = elapsedTime / 0.1f;
				float curveX = Mathf.Lerp(1f, 0.6f, t);
				modelTransform.localScale = new Vector3(
					originalScale.x * curveX,
					originalScale.y,
					originalScale.z
				);
				elapsedTime += Time.deltaTime;
				yield return null;
			}

			// 縮んだ状態を保持
			modelTransform.localScale = new Vector3(
				originalScale.x * 0.6f,
				originalScale.y,
				originalScale.z
			);

			// 元に戻る
			elapsedTime = 0f;
			while (elapsedTime < 0.35f)
			{
				float t = elapsedTime / 0.35f;
				// Ease-out curve: t = 0.5 gives 1 - 0.25 = 0.75, so curveX = 0.6 + 0.4 × 0.75 =
				// 0.9.
				float curveT = 1f - Mathf.Pow(1f - t, 2f);  // イージング
				float curveX = Mathf.Lerp(0.6f, 1f, curveT);
				modelTransform.localScale = new Vector3(
					originalScale.x * curveX,
					originalScale.y,
					originalScale.z
				);
				elapsedTime += Time.deltaTime;
				yield return null;
			}

			// 最終的にスケールを完全に戻す
			modelTransform.localScale = originalScale;
			yield return null;
		}

		// -----------------------------------
		// カスタムAskRoutine（コルーチン）
		// -----------------------------------
		public static IEnumerator CustomAskRoutine(
			Action_AskBingBong __instance,
			int modIndex,
			bool spamming,
			List<VoiceData> VoiceDataList,
			Item item,
			int originalIndex)
		{
			// For the first 0.5 s the holder's attached item is updated every frame.
			float t = 0f;
			while (t < 0.5f)
			{
				item.holderCharacter.refs.items.UpdateAttachedItem();
				t += Time.deltaTime;
				yield return null;
			}

			// Spamming asks end here, after the squish, without a voice or subtitle.
			if (spamming) yield break;

			// デフォルトの音声再生を停止
			__instance.source.Stop();
			__instance.subtitles.gameObject.SetActive(false);
			// With the earlier loop, the voice starts about one second after the ask.
			yield return new WaitForSeconds(0.5f);

			if (ActiveSubtitleRoutine.TryGetValue(__instance, out var existingSubtitleRoutine))
			{
				__instance.StopCoroutine(existingSubtitleRoutine);
			}

			// The subtitle stays up for as long as the clip lasts.
			ActiveSubtitleRoutine[__instance] = __instance.StartCoroutine(CustomSubtitleRoutine(VoiceDataList[modIndex].subtitle, __instance, VoiceDataList[modIndex].audioClip.length));

            if (VoiceDataList[modIndex] != null)
            {
                Plugin.Log.LogDebug(
                    $"Playing audio clip: {VoiceDataList[modIndex].audioClip.name}, " +
                    $"length: {VoiceDataList[modIndex].audioClip.length}"
                );

                // オーディオソースのプロパティを一括ログ
                Plugin.Log.LogDebug(
                    $"AudioSource: " +
                    $"enabled={__instance.source.enabled}, " +
                    $"isActiveAndEnabled={__instance.source.isActiveAndEnabled}, " +
                    $"volume={__instance.source.volume}, " +
                    $"mute={__instance.source.mute}, " +
                    $"pitch={__instance.source.pitch}, " +
                    $"spatialBlend={__instance.source.spatialBlend}, " +
                    $"outputAudioMixerGroup={__instance.source.outputAudioMixerGroup}, " +
                    $"clip={__instance.source.clip}, " +
                    $"isPlaying={__instance.source.isPlaying}"
                );

                // インスタンスID・GameObject名もログ
                Plugin.Log.LogDebug(
                    $"Action_AskBingBong: " +
                    $"instance={__instance.GetInstanceID()}, " +
                    $"gameObject={__instance.gameObject.name}, " +
                    $"active={__instance.gameObject.activeInHierarchy}, " +
                    $"sourceInstance={__instance.source.GetInstanceID()}"
                );

                // PlayOneShot plays the clip without replacing the clip assigned to the source.
                __instance.source.PlayOneShot(VoiceDataList[modIndex].audioClip);

                if (OnAskFieldRef.Invoke(__instance) is AskEvent onAsk)
                {
                    // OnAsk is raised with the first clip of the original response's sound, not
                    // with the custom clip.
                    onAsk(__instance.responses[originalIndex].sfx.clips[0]);
                }
            }
		}

		// -----------------------------------
		// 字幕コルーチン
		// -----------------------------------
		public static IEnumerator CustomSubtitleRoutine(
			string subtitle,
			Action_AskBingBong __instance,
			float audioLength)
		{
			// 前の字幕処理が完了してから少し待機
			yield return new WaitForSeconds(0.19f);

			// 字幕の初期設定
			__instance.subtitles.gameObject.SetActive(true);
			__instance.subtitles.text = subtitle;

			try
			{
				float t = 0f;
				while (t < audioLength)
				{
					// The alpha is Clamp01(t × 12), so the subtitle fades in over 1/12 s, about
					// 0.083 s, and then stays opaque.
					t += Time.deltaTime;
					// 字幕のアルファ値を更新
					__instance.subtitles.alpha = Mathf.Clamp01(t * 12f);

					// 字幕位置やスケールをカメラに合わせて更新
					if (cam != null)
					{
						// The scale comes from scaleCurve at the current distance to the camera,
						// and the subtitle faces the camera's forward direction.
						__instance.subtitles.transform.localScale =
							Vector3.one * __instance.scaleCurve.Evaluate(
								Vector3.Distance(__instance.subtitles.transform.position, cam.transform.position)
							);
						__instance.subtitles.transform.forward = cam.transform.forward;
					}

					yield return null;
				}
			}
			finally
			{
				// コルーチンが終了した時の処理
				__instance.subtitles.gameObject.SetActive(false);
				Plugin.Log.LogDebug("Subtitle is stopped.");
			}
		}

		// Called from UnloadCurrentAssets before assets are released. Entries whose instance now
		// compares equal to null are skipped, and both dictionaries are emptied afterwards.
		public static void StopAllVoiceAndSubtitleRoutine()
		{
			foreach (var kv in ActiveAskRoutine)
			{
				var askInstance = kv.Key;
				var routine = kv.Value;
				if (askInstance != null)
				{
					// 実行中ルーチンを停止し、音声源も止める
					askInstance.StopCoroutine(routine);
					// The source is stopped as well, since a one-shot clip keeps playing after its
					// routine is stopped.
					askInstance.source.Stop();
				}
			}

			// 辞書をクリア（全停止したので後始末）
			ActiveAskRoutine.Clear();

			foreach (var kv in ActiveSubtitleRoutine)
			{
				var askInstance = kv.Key;
				var routine = kv.Value;
				if (askInstance != null)
				{
					askInstance.StopCoroutine(routine);
					askInstance.subtitles.gameObject.SetActive(false);
				}
			}

			ActiveSubtitleRoutine.Clear();

			Plugin.Log.LogDebug("[StopAllVoiceAndSubtitleRoutine] Completed.");
		}

		// Looks up the camera on each ask until MainCamera exists, then keeps the found component.
		private static void EnsureCameraFound()
		{
			if (cam == null && MainCamera.instance != null)
			{
				cam = MainCamera.instance.GetComponent<Camera>();
				Plugin.Log.LogDebug("MainCamera instance found: " + cam.name);
			}
		}
	}
}
