// Stand-in for BepInEx, the plug-in loader (BaseUnityPlugin, BepInPlugin, ConfigFile, ConfigEntry,
// ManualLogSource) so the mod builds and runs here; not the real BepInEx. Settings live in memory;
// log lines go to the console and are kept for a host to read.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
		public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
	}

	public class BaseUnityPlugin : MonoBehaviour
	{
		protected ManualLogSource Logger { get; }
		protected ConfigFile Config { get; } = new ConfigFile();

		protected BaseUnityPlugin()
		{
			var info = GetType().GetCustomAttribute<BepInPlugin>();
			Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
		}
	}
}

namespace BepInEx.Configuration
{
	public class ConfigEntry<T>
	{
		public string Description { get; internal set; }
		public T DefaultValue { get; internal set; }
		public T Value { get; set; }
	}

	public class ConfigFile
	{
		readonly Dictionary<string, object> entries = new Dictionary<string, object>();

		// The same section and key give the same entry.
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			if (entries.TryGetValue(section + "." + key, out var found)) return (ConfigEntry<T>)found;
			var entry = new ConfigEntry<T> { Description = description, DefaultValue = defaultValue, Value = defaultValue };
			entries[section + "." + key] = entry;
			return entry;
		}
	}
}

namespace BepInEx.Logging
{
	public enum LogLevel { Error, Warning, Info }

	public class ManualLogSource
	{
		public string SourceName { get; }
		public readonly List<(LogLevel level, string text)> Lines = new List<(LogLevel, string)>();
		public ManualLogSource(string sourceName) { SourceName = sourceName; }

		void Log(LogLevel level, object data)
		{
			Lines.Add((level, data.ToString()));
			Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
		}

		public void LogInfo(object data) => Log(LogLevel.Info, data);
		public void LogWarning(object data) => Log(LogLevel.Warning, data);
		public void LogError(object data) => Log(LogLevel.Error, data);
	}
}
