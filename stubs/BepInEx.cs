// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging), the plug-in loader that runs
// inside the game, which cannot be had here. The host sets Paths.ConfigPath and adds the plug-in's
// class to a GameObject, as the chainloader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin(string GUID, string Name, string Version) : Attribute
	{
		public string GUID { get; } = GUID;
		public string Name { get; } = Name;
		public string Version { get; } = Version;
	}

	public static class Paths
	{
		public static string ConfigPath { get; set; } = "";
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }

		protected BaseUnityPlugin()
		{
			var info = GetType().GetCustomAttribute<BepInPlugin>()!;
			Logger = new ManualLogSource(info.Name);
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
		}
	}
}

namespace BepInEx.Configuration
{
	public record ConfigDefinition(string Section, string Key);

	public class ConfigFile
	{
		private readonly string path;
		private readonly List<ConfigEntryBase> entries = [];

		/// <summary>Keys read from the file that no entry binds; Save writes them back.</summary>
		private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = [];

		public bool SaveOnConfigSet { get; set; } = true;

		public ConfigFile(string configPath)
		{
			path = configPath;
			if (!File.Exists(path)) return;
			var section = "";
			foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
			{
				if (line.StartsWith('[') && line.EndsWith(']'))
					section = line[1..^1];
				else if (!line.StartsWith('#') && line.Split('=', 2) is [var key, var value])
					OrphanedEntries[new(section, key.Trim())] = value.Trim();
			}
		}

		/// <summary>
		/// A key that was never bound throws InvalidOperationException from First here, where
		/// BepInEx's indexer throws KeyNotFoundException.
		/// </summary>
		public ConfigEntryBase this[string section, string key] => entries.First(e => e.Definition == new ConfigDefinition(section, key));

		/// <summary>
		/// Binding the same section and key twice adds a second entry here, where BepInEx returns
		/// the entry already bound.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			var entry = new ConfigEntry<T>(this, new(section, key), defaultValue, description);
			if (OrphanedEntries.Remove(entry.Definition, out var text)) entry.BoxedValue = text;
			entries.Add(entry);
			if (SaveOnConfigSet) Save();
			return entry;
		}

		/// <summary>
		/// Only section headers, descriptions and values are written, where BepInEx also writes
		/// each setting's type and default value as comment lines.
		/// </summary>
		public void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			using var writer = new StreamWriter(path);
			var all = entries.Select(e => (e.Definition, e.Description, Value: e.BoxedValue))
				.Concat(OrphanedEntries.Select(o => (Definition: o.Key, Description: "", Value: (object?)o.Value)));
			foreach (var section in all.GroupBy(e => e.Definition.Section))
			{
				writer.WriteLine($"[{section.Key}]");
				foreach (var (definition, description, value) in section)
				{
					writer.WriteLine();
					if (description != "") writer.WriteLine("## " + description.Replace("\n", "\n## "));
					writer.WriteLine($"{definition.Key} = {(value is bool b ? b ? "true" : "false" : value)}");
				}
				writer.WriteLine();
			}
		}
	}

	public abstract class ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, string description)
	{
		public ConfigFile ConfigFile { get; } = configFile;
		public ConfigDefinition Definition { get; } = definition;
		public string Description { get; } = description;
		public abstract object? BoxedValue { get; set; }
	}

	public sealed class ConfigEntry<T>(ConfigFile configFile, ConfigDefinition definition, T defaultValue, string description)
		: ConfigEntryBase(configFile, definition, description)
	{
		private T value = defaultValue;

		public event EventHandler? SettingChanged;

		public T Value
		{
			get => value;
			set
			{
				if (Equals(this.value, value)) return;
				this.value = value;
				SettingChanged?.Invoke(this, EventArgs.Empty);
				if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
			}
		}

		public override object? BoxedValue
		{
			get => Value;
			set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)!;
		}
	}
}

namespace BepInEx.Logging
{
	/// <summary>Writes every level to the console.</summary>
	public class ManualLogSource(string sourceName)
	{
		public void LogDebug(object data) => Log("Debug  ", data);
		public void LogError(object data) => Log("Error  ", data);

		private void Log(string level, object data) => Console.WriteLine($"[{level}:{sourceName,10}] {data}");
	}
}
