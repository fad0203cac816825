using System.ComponentModel;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine.Rendering;
// ReSharper disable InconsistentNaming
namespace ServerSync
{
	[PublicAPI]
	internal abstract class OwnConfigEntryBase
	{
		public abstract ConfigEntryBase BaseConfig { get; }

		public bool SynchronizedConfig = true;
		public object LocalBaseValue = null;

		protected OwnConfigEntryBase()
		{
		}
	}

	[PublicAPI]
	internal class SyncedConfigEntry<T> : OwnConfigEntryBase
	{
		public override ConfigEntryBase BaseConfig => SourceConfig;

		public readonly ConfigEntry<T> SourceConfig;

		public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

		public T Value { get => SourceConfig.Value; set => SourceConfig.Value = value; }
		public void AssignLocalValue(T value)
		{
			if (LocalBaseValue == null)
				Value = value;
			else
				LocalBaseValue = value;
		}
	}

	[PublicAPI]
	internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
	{
		public T Value { get => (T)BoxedValue; set => BoxedValue = value; }

		public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) : base(configSync, identifier, typeof(T), priority) => Value = value;

		public void AssignLocalValue(T value)
		{
			if (localIsOwner) Value = value;
			else this.LocalBaseValue = value;
		}
	}

	internal class ConfigurationManagerAttributes
	{
		[UsedImplicitly] public bool? ReadOnly = false;
	}
}
