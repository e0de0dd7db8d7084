// Stand-in for BepInEx: BaseUnityPlugin with its Logger (named from BepInPlugin) and Config; Config.Bind
// gives a ConfigEntry<T> that keeps its value range; the log goes to stdout as BepInEx prints it.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute
	{
		public string GUID { get; }
		public string Name { get; }
		public Version Version { get; }
		public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
	}

	public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
			Logger = new ManualLogSource(info?.Name ?? GetType().Name);
			Config = new ConfigFile();
		}
		public ManualLogSource Logger { get; }
		public ConfigFile Config { get; }
	}
}

namespace BepInEx.Logging
{
	public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

	public sealed class ManualLogSource
	{
		/// <summary>Every line logged so far, as printed.</summary>
		public static readonly List<string> Lines = new List<string>();
		public string SourceName { get; }
		public ManualLogSource(string sourceName) { SourceName = sourceName; }
		public void Log(LogLevel level, object data)
		{
			string line = $"[{level,-7}:{SourceName,10}] {data}";
			Lines.Add(line);
			Console.WriteLine(line);
		}
		public void LogInfo(object data) => Log(LogLevel.Info, data);
		public void LogWarning(object data) => Log(LogLevel.Warning, data);
		public void LogError(object data) => Log(LogLevel.Error, data);
		public void LogDebug(object data) => Log(LogLevel.Debug, data);
	}
}

namespace BepInEx.Configuration
{
	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}
	public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public T MinValue { get; }
		public T MaxValue { get; }
		public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
		public override object Clamp(object value)
			=> MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
	}

	public sealed class ConfigDescription
	{
		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
	}

	public sealed class ConfigDefinition
	{
		public string Section { get; }
		public string Key { get; }
		public ConfigDefinition(string section, string key) { Section = section; Key = key; }
		public override string ToString() => Section + "." + Key;
	}

	public abstract class ConfigEntryBase
	{
		public ConfigDefinition Definition { get; protected set; }
		public ConfigDescription Description { get; protected set; }
		public object DefaultValue { get; protected set; }
		public abstract object BoxedValue { get; set; }
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		T value;
		public event EventHandler SettingChanged;
		internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
		{
			Definition = definition; Description = description ?? new ConfigDescription("");
			DefaultValue = defaultValue; value = defaultValue;
		}
		public T Value
		{
			get => value;
			set
			{
				T clamped = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
				if (Equals(this.value, clamped)) return;
				this.value = clamped;
				SettingChanged?.Invoke(this, EventArgs.Empty);
			}
		}
		public override object BoxedValue { get => Value; set => Value = (T)value; }
	}

	public sealed class ConfigFile
	{
		readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
			=> Bind(section, key, defaultValue, new ConfigDescription(description));
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
		{
			var definition = new ConfigDefinition(section, key);
			if (entries.TryGetValue(definition.ToString(), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
			var entry = new ConfigEntry<T>(definition, defaultValue, description);
			entries[definition.ToString()] = entry;
			return entry;
		}
	}
}
