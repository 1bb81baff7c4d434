// Stand-in for the Unity engine (UnityEngine, UnityEngine.Networking, TMPro), which cannot be had here.
// Only the members that the plug-in and the example host call. Frames run when the host calls
// MonoBehaviour.RunFrame; an asset bundle is a JSON file (see README) and audio clips are read from WAV files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
	public class Object
	{
		public string name { get; set; } = "";
		private bool destroyed;

		public int GetInstanceID() => RuntimeHelpers.GetHashCode(this);

		// Unity's ==: a destroyed object equals null.
		public static bool operator ==(Object? a, Object? b) => Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b);
		public static bool operator !=(Object? a, Object? b) => !(a == b);
		private static bool Alive(Object? o) => o is not null && !o.destroyed;

		/// <summary>
		/// Destruction happens at once here, not at the end of the frame as in Unity. A destroyed
		/// component also stays in the list that GetComponent searches.
		/// </summary>
		public static void Destroy(Object? obj)
		{
			if (obj is null) return;
			obj.destroyed = true;
			if (obj is GameObject go)
			{
				go.transform.parent?.children.Remove(go.transform);
				go.components.ForEach(Destroy);
				go.transform.children.ForEach(child => Destroy(child.gameObject));
			}
		}

		public static GameObject Instantiate(GameObject original, Transform parent)
		{
			// The clone is an empty GameObject with only a Transform, where Unity copies the
			// original's components and children.
			var clone = new GameObject(original.name + "(Clone)");
			clone.transform.parent = parent;
			parent.children.Add(clone.transform);
			return clone;
		}

		public override string ToString() => $"{name} ({GetType().FullName})";
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = [];
		public Transform transform { get; }
		public bool activeSelf { get; private set; } = true;
		public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public GameObject(string name)
		{
			this.name = name;
			transform = AddComponent<Transform>();
		}

		/// <summary>
		/// Only the flag changes here, where Unity also calls OnEnable or OnDisable on the object's
		/// behaviours.
		/// </summary>
		public void SetActive(bool value) => activeSelf = value;

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		/// <summary>Calls Awake at once and Start on the next frame, as Unity does.</summary>
		public Component AddComponent(Type type)
		{
			var component = (Component)Activator.CreateInstance(type)!;
			component.gameObject = this;
			component.name = name;
			components.Add(component);
			// Awake runs even on an inactive GameObject and OnEnable is never called, unlike
			// Unity.
			if (component is MonoBehaviour behaviour) behaviour.Begin();
			return component;
		}

		public T? GetComponent<T>() => components.OfType<T>().FirstOrDefault();
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public T? GetComponent<T>() => gameObject.GetComponent<T>();
	}

	public class Transform : Component
	{
		internal readonly List<Transform> children = [];
		public Transform? parent { get; internal set; }
		public Vector3 position;
		public Vector3 localScale = Vector3.one;
		/// <summary>
		/// Here forward is a plain field, not derived from a rotation as in Unity, so it stays
		/// along z unless set.
		/// </summary>
		public Vector3 forward = new(0, 0, 1);
		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
		public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
	}

	public class MonoBehaviour : Behaviour
	{
		private static readonly List<Coroutine> running = [];
		private static readonly List<MonoBehaviour> starting = [];

		internal void Begin()
		{
			Call("Awake");
			starting.Add(this);
		}

		private void Call(string method) =>
			GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
				?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var coroutine = new Coroutine(this, routine);
			running.Add(coroutine);
			if (!coroutine.Step()) running.Remove(coroutine);
			return coroutine;
		}

		public void StopCoroutine(Coroutine routine) => running.Remove(routine);

		/// <summary>
		/// Stand-in only: the host's frame. Advances Time, calls the Start of components added since the
		/// last frame and steps every live coroutine. Returns how many coroutines are still running.
		/// </summary>
		public static int RunFrame(float deltaTime = 1 / 60f)
		{
			Time.deltaTime = deltaTime;
			Time.time += deltaTime;
			// Start is called here even on disabled behaviours, and Update is never called. Unity
			// calls Start only on enabled ones and Update every frame.
			foreach (var behaviour in starting.ToArray())
			{
				starting.Remove(behaviour);
				if (behaviour != null) behaviour.Call("Start");
			}
			foreach (var coroutine in running.ToArray())
			{
				if (running.Contains(coroutine) && !coroutine.Step()) running.Remove(coroutine);
			}
			return running.Count;
		}
	}

	public class Coroutine
	{
		private readonly MonoBehaviour owner;
		private readonly Stack<IEnumerator> routines = new();
		private object? waitingFor;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			routines.Push(routine);
		}

		/// <summary>Runs to the next yield that waits; false once the coroutine has ended.</summary>
		internal bool Step()
		{
			if (owner == null) return false;
			if (waitingFor is WaitForSeconds wait && Time.time < wait.until) return true;
			if (waitingFor is AsyncOperation operation && !operation.isDone) return true;
			try
			{
				while (routines.Count > 0)
				{
					if (!routines.Peek().MoveNext())
					{
						routines.Pop();
						continue;
					}
					waitingFor = routines.Peek().Current;
					if (waitingFor is not IEnumerator nested) return true;
					routines.Push(nested);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine($"[Error  :Unity Log] {e}");
			}
			return false;
		}
	}

	public static class Time
	{
		public static float deltaTime { get; internal set; }
		public static float time { get; internal set; }
	}

	public class WaitForSeconds(float seconds)
	{
		internal readonly float until = Time.time + seconds;
	}

	/// <summary>The stand-in reads its files at once, so every operation is done when it is returned.</summary>
	public class AsyncOperation
	{
		public bool isDone => true;
	}

	public struct Vector3(float x, float y, float z)
	{
		public float x = x, y = y, z = z;
		public static Vector3 one => new(1, 1, 1);
		public static Vector3 operator *(Vector3 v, float f) => new(v.x * f, v.y * f, v.z * f);
		public static float Distance(Vector3 a, Vector3 b) =>
			MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
	}

	public static class Mathf
	{
		public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
		public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
		public static float Pow(float f, float p) => MathF.Pow(f, p);
	}

	public static class Random
	{
		public static int Range(int minInclusive, int maxExclusive) => System.Random.Shared.Next(minInclusive, maxExclusive);
	}

	public class AnimationCurve
	{
		private float timeStart, valueStart, timeEnd, valueEnd;

		public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
			new() { timeStart = timeStart, valueStart = valueStart, timeEnd = timeEnd, valueEnd = valueEnd };

		public float Evaluate(float time) => Mathf.Lerp(valueStart, valueEnd, (time - timeStart) / (timeEnd - timeStart));
	}

	public class Animator : Behaviour
	{
		/// <summary>
		/// The body is empty, where Unity sets the trigger parameter.
		/// </summary>
		public void SetTrigger(string name) { }
	}

	public class Camera : Behaviour { }

	public class Renderer : Component
	{
		public bool enabled = true;
	}

	public class MaterialPropertyBlock { }

	public class Texture2D : Object { }

	public class ScriptableObject : Object
	{
		/// <summary>Makes the object without calling a constructor, as Unity does.</summary>
		public static T CreateInstance<T>() where T : ScriptableObject => (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
	}

	public enum AudioType { WAV }

	public class AudioClip : Object
	{
		public float length { get; private set; }

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
			new() { name = name, length = (float)lengthSamples / frequency };

		/// <summary>Reads a RIFF WAV file's header; null when the file is missing or is no WAV.</summary>
		internal static AudioClip? FromWav(string path)
		{
			if (!File.Exists(path)) return null;
			var bytes = File.ReadAllBytes(path);
			if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE") return null;
			int channels = 0, rate = 0, bits = 0;
			for (var i = 12; i + 8 <= bytes.Length; i += 8 + BitConverter.ToInt32(bytes, i + 4))
			{
				var chunk = Encoding.ASCII.GetString(bytes, i, 4);
				if (chunk == "fmt ")
				{
					channels = BitConverter.ToInt16(bytes, i + 10);
					rate = BitConverter.ToInt32(bytes, i + 12);
					bits = BitConverter.ToInt16(bytes, i + 22);
				}
				else if (chunk == "data" && channels * rate * bits > 0)
				{
					return Create(Path.GetFileNameWithoutExtension(path), BitConverter.ToInt32(bytes, i + 4) / (channels * bits / 8), channels, rate, false);
				}
			}
			return null;
		}
	}

	public class AudioSource : Behaviour
	{
		public float volume = 1, pitch = 1, spatialBlend;
		public bool mute, isPlaying;
		public object? outputAudioMixerGroup;
		public AudioClip? clip;

		/// <summary>Stand-in only: every clip that PlayOneShot played, oldest first.</summary>
		public readonly List<AudioClip> played = [];

		/// <summary>
		/// The clip is only recorded, where Unity plays it.
		/// </summary>
		public void PlayOneShot(AudioClip clip) => played.Add(clip);
		/// <summary>
		/// The body is empty, where Unity stops the source's playback.
		/// </summary>
		public void Stop() { }
	}

	public class AssetBundle : Object
	{
		private readonly string folder;
		private readonly Dictionary<string, JsonElement> assets;
		private readonly List<Object> loaded = [];

		private AssetBundle(string path)
		{
			folder = Path.GetDirectoryName(path)!;
			assets = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path))!;
		}

		/// <summary>The file is JSON: each asset's name mapped to its "type" and its fields.</summary>
		public static AssetBundleCreateRequest LoadFromFileAsync(string path) =>
			new() { assetBundle = File.Exists(path) ? new AssetBundle(path) : null };

		public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => new() { asset = Load<T>(name).FirstOrDefault() };

		public AssetBundleRequest LoadAllAssetsAsync<T>() where T : Object => new() { allAssets = Load<T>(null).ToArray() };

		public void Unload(bool unloadAllLoadedObjects)
		{
			if (unloadAllLoadedObjects) loaded.ForEach(Destroy);
			Destroy(this);
		}

		private IEnumerable<Object> Load<T>(string? name) =>
			from asset in assets
			where (name == null || asset.Key == name) && asset.Value.GetProperty("type").GetString() == typeof(T).Name
			select Make(typeof(T), asset.Key, asset.Value);

		// String fields are set by name; an AudioClip field names a WAV file beside the bundle.
		private Object Make(Type type, string name, JsonElement fields)
		{
			var obj = type == typeof(GameObject) ? new GameObject(name) : (Object)RuntimeHelpers.GetUninitializedObject(type);
			obj.name = name;
			foreach (var field in fields.EnumerateObject())
			{
				var target = type.GetField(field.Name);
				var value = field.Value.GetString()!;
				target?.SetValue(obj, target.FieldType == typeof(AudioClip) ? Keep(AudioClip.FromWav(Path.Combine(folder, value))) : value);
			}
			return Keep(obj)!;
		}

		private Object? Keep(Object? obj)
		{
			if (obj is not null) loaded.Add(obj);
			return obj;
		}
	}

	public class AssetBundleCreateRequest : AsyncOperation
	{
		public AssetBundle? assetBundle;
	}

	public class AssetBundleRequest : AsyncOperation
	{
		public Object? asset;
		public Object[]? allAssets;
	}
}

namespace UnityEngine.Networking
{
	public class UnityWebRequest(string uri) : IDisposable
	{
		public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

		internal AudioClip? clip;
		public Result result { get; private set; } = Result.InProgress;

		/// <summary>Reads the file of a file:// URI as a WAV clip.</summary>
		public UnityWebRequestAsyncOperation SendWebRequest()
		{
			var path = new Uri(uri).LocalPath;
			clip = AudioClip.FromWav(path);
			result = clip != null ? Result.Success : File.Exists(path) ? Result.DataProcessingError : Result.ConnectionError;
			return new();
		}

		public void Dispose() { }
	}

	public class UnityWebRequestAsyncOperation : AsyncOperation { }

	public static class UnityWebRequestMultimedia
	{
		public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri);
	}

	public class DownloadHandlerAudioClip
	{
		public static AudioClip GetContent(UnityWebRequest www) => www.clip!;
	}
}

namespace TMPro
{
	public class TextMeshPro : UnityEngine.Behaviour
	{
		public string text = "";
		public float alpha = 1;
	}
}
