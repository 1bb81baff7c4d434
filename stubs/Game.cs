// Stand-in for the game itself (its Bing Bong toy, items, characters, sound player and camera), which
// cannot be had here: plain parts that let the plug-in's code run. Action_AskBingBong's own Ask plays
// the game's responses, so that the game's voice can be told from the mod's.
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Action_AskBingBong : MonoBehaviour
{
	public delegate void AskEvent(AudioClip clip);

	public class Response
	{
		public SFX_Instance sfx;
		public string subtitle;
	}

	public Response[] responses;
	public AudioSource source;
	public TextMeshPro subtitles;
	public Animator squishAnim;
	public SFX_Instance squeak;
	public AnimationCurve scaleCurve = AnimationCurve.Linear(0, 1, 10, 2);

	private Item item;
	private AskEvent? OnAsk;
	private Coroutine? askRoutine;
	private Coroutine? subtitleRoutine;

	// What the game's prefab holds: its own lines, sound source, subtitle text and squish animator.
	private void Awake()
	{
		item = GetComponent<Item>()!;
		source = gameObject.AddComponent<AudioSource>();
		squishAnim = gameObject.AddComponent<Animator>();
		subtitles = new GameObject("Subtitles").AddComponent<TextMeshPro>();
		subtitles.gameObject.SetActive(false);
		squeak = new SFX_Instance { clips = [AudioClip.Create("Squeak", 4410, 1, 44100, false)] };
		responses = Enumerable.Range(0, 3).Select(i => new Response
		{
			sfx = new SFX_Instance { clips = [AudioClip.Create($"BingBong_{i}", 44100 * (i + 1), 1, 44100, false)] },
			subtitle = $"(the game's line {i})",
		}).ToArray();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Ask(int index, bool spamming)
	{
		squishAnim.SetTrigger("Squish");
		SFX_Player.instance.PlaySFX(squeak, transform.position, transform);
		if (spamming) return;
		if (askRoutine != null) StopCoroutine(askRoutine);
		askRoutine = StartCoroutine(AskRoutine(responses[index]));
	}

	private IEnumerator AskRoutine(Response response)
	{
		yield return new WaitForSeconds(0.5f);
		var clip = response.sfx.clips[0];
		source.PlayOneShot(clip);
		OnAsk?.Invoke(clip);
		subtitleRoutine = StartCoroutine(SubtitleRoutine(response.subtitle, clip.length));
	}

	private IEnumerator SubtitleRoutine(string text, float length)
	{
		subtitles.gameObject.SetActive(true);
		subtitles.text = text;
		yield return new WaitForSeconds(length);
		subtitles.gameObject.SetActive(false);
	}
}

public class Item : MonoBehaviour
{
	public Character? holderCharacter;
	public Renderer? mainRenderer;
	public Renderer[] addtlRenderers = [];
	public Texture2D? icon;

	private void Start() { }
}

public class Character : MonoBehaviour
{
	public CharacterRefs refs = new();

	public class CharacterRefs
	{
		public CharacterItems items = new();
	}
}

public class CharacterItems
{
	public void UpdateAttachedItem() { }
}

public class SFX_Instance : ScriptableObject
{
	public AudioClip[] clips = [];
}

public class SFX_Player : MonoBehaviour
{
	public static SFX_Player instance;

	private void Awake() => instance = this;

	public void PlaySFX(SFX_Instance sfx, Vector3 position, Transform follow) { }
}

public class MainCamera : MonoBehaviour
{
	public static MainCamera? instance;

	private void Awake() => instance = this;
}
