// A plain stand-in of the BepInEx host, not the real one: only the members the plugin calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
	{
		public string GUID { get; } = GUID;
		public string Name { get; } = Name;
		public string Version { get; } = Version;
	}

	public static class Paths
	{
		/// <summary>
		/// Settable here so the host can choose the folder; BepInEx sets this path itself from its
		/// install folder and gives no public setter.
		/// </summary>
		public static string ConfigPath { get; set; } = "config";
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
			Logger = new ManualLogSource(info.Name);
		}
		protected ConfigFile Config { get; }
		protected ManualLogSource Logger { get; }
	}
}

namespace BepInEx.Configuration
{
	/// <summary>Reads [Section] and Key = Value lines of the file once; a missing file gives the defaults.</summary>
	public sealed class ConfigFile
	{
		private readonly Dictionary<string, string> values = new();
		public ConfigFile(string path)
		{
			if (!File.Exists(path)) return;
			string section = "";
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
				else if (!line.StartsWith('#') && line.Contains('='))
					values[section + "." + line[..line.IndexOf('=')].Trim()] = line[(line.IndexOf('=') + 1)..].Trim();
			}
		}
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
			Bind(section, key, defaultValue, new ConfigDescription(description));
		/// <summary>
		/// This stub never writes the file, unlike BepInEx, whose Bind saves the entry with its
		/// default and description to the .cfg, so here a value other than the default needs an
		/// existing file.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
		{
			var entry = new ConfigEntry<T>(configDescription) { Value = defaultValue };
			if (values.TryGetValue(section + "." + key, out string text))
			{
				try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
				catch (FormatException) { }
			}
			return entry;
		}
	}

	public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
	{
		public string Description { get; } = description;
		public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
	{
		public override object Clamp(object value) =>
			minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
	}

	public sealed class ConfigEntry<T>(ConfigDescription description)
	{
		private T value;
		public T Value
		{
			get => value;
			set => this.value = description.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value);
		}
	}
}

namespace BepInEx.Logging
{
	public sealed class ManualLogSource(string sourceName)
	{
		public void LogWarning(object data) => Console.WriteLine("[Warning:" + sourceName + "] " + data);
	}
}
