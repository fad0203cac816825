/*
 * Copies chosen BepInEx config values from the server to each client as they join. Every
 * ConfigSync joins the static configSyncs list when built. A ZNet.Awake postfix registers one
 * routed RPC per instance, named after it. When the server adds a peer, each instance packs its
 * version strings, a lock flag and its synchronized entries into a ZPackage and sends it to that
 * peer. The client checks versions both ways, stops unless the lock flag is set, then applies each
 * value whose section and key match, saving its prior value in LocalBaseValue first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
// ReSharper disable InconsistentNaming
namespace ServerSync
{
	[PublicAPI]
	internal abstract class OwnConfigEntryBase
	{
		public abstract ConfigEntryBase BaseConfig { get; }

		/// <summary>
		/// When false, ConfigsToPackage leaves this entry out of what the server sends.
		/// </summary>
		public bool SynchronizedConfig = true;
		/// <summary>
		/// Stays null until a server value first overwrites this entry; from then on it holds the
		/// client's own value.
		/// </summary>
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
			// Before any server value arrives, writes go to the live config; afterwards they only
			// change the saved local value, so the server's value stays in effect.
			if (LocalBaseValue == null)
				Value = value;
			else
				LocalBaseValue = value;
		}
	}

	[PublicAPI]
	internal abstract class CustomSyncedValueBase
	{
		public object LocalBaseValue;
		public object BoxedValue;
		protected bool localIsOwner = true;

		protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
		{
		}
	}

	[PublicAPI]
	internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
	{
		public T Value { get => (T)BoxedValue; set => BoxedValue = value; }

		public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) : base(configSync, identifier, typeof(T), priority) => Value = value;

		public void AssignLocalValue(T value)
		{
			// When this side is not the owner, the local value is only saved and Value keeps what
			// it holds.
			if (localIsOwner) Value = value;
			else this.LocalBaseValue = value;
		}
	}

	[PublicAPI]
	internal class ConfigSync
	{
		public static readonly List<ConfigSync> configSyncs = new();

		public readonly string Name;
		public string DisplayName;
		public string CurrentVersion;
		public string MinimumRequiredVersion;

		public readonly List<OwnConfigEntryBase> allConfigs = new();
		/// <summary>
		/// Its boxed value, converted to bool, becomes the lock flag that ConfigsToPackage writes.
		/// </summary>
		private ConfigEntryBase lockedConfig;

		public ConfigSync(string name)
		{
			Name = name;
			configSyncs.Add(this);
		}

		public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
		{
			SyncedConfigEntry<T> syncedEntry = new(configEntry);
			allConfigs.Add(syncedEntry);
			return syncedEntry;
		}

		public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible => lockedConfig = lockingConfig;

		private ZPackage ConfigsToPackage()
		{
			ZPackage package = new();
			package.Write(CurrentVersion);
			package.Write(MinimumRequiredVersion);
			package.Write(lockedConfig != null && Convert.ToBoolean(lockedConfig.BoxedValue));
			// The count goes before the entries so the reader knows how many section, key and
			// value triplets follow.
			List<OwnConfigEntryBase> synced = allConfigs.FindAll(config => config.SynchronizedConfig);
			package.Write(synced.Count);
			foreach (OwnConfigEntryBase config in synced)
			{
				package.Write(config.BaseConfig.Section);
				package.Write(config.BaseConfig.Key);
				package.Write(config.BaseConfig.GetSerializedValue());
			}
			return package;
		}

		private void RPC_FromServerConfig(long sender, ZPackage package)
		{
			string serverVersion = package.ReadString();
			string serverMinimumVersion = package.ReadString();
			// Example: the server has 1.2.0 and requires 1.1.0, and the client has 1.0.0; since
			// 1.0.0 < 1.1.0 the package is rejected.
			if (new Version(serverVersion) < new Version(MinimumRequiredVersion) || new Version(CurrentVersion) < new Version(serverMinimumVersion))
			{
				Debug.LogError($"{DisplayName}: the server has version {serverVersion} and requires {serverMinimumVersion}; this client has {CurrentVersion} and requires {MinimumRequiredVersion}. The server's config is not taken.");
				return;
			}
			if (!package.ReadBool())
			{
				return;
			}
			for (int count = package.ReadInt(); count > 0; --count)
			{
				string section = package.ReadString();
				string key = package.ReadString();
				string value = package.ReadString();
				// A triplet with no matching local entry is still read in full, so the next one
				// starts at the right place.
				if (allConfigs.Find(config => config.BaseConfig.Section == section && config.BaseConfig.Key == key) is { } config)
				{
					// The ??= keeps the first pre-server value when later packages overwrite the
					// same entry again.
					config.LocalBaseValue ??= config.BaseConfig.BoxedValue;
					config.BaseConfig.SetSerializedValue(value);
				}
			}
		}

		[HarmonyPatch(typeof(ZNet), "Awake")]
		private static class RegisterRPCPatch
		{
			[UsedImplicitly]
			private static void Postfix()
			{
				foreach (ConfigSync configSync in configSyncs)
				{
					// The server sends under this same Name, which is what routes each package to
					// its own instance.
					ZRoutedRpc.instance.Register<ZPackage>(configSync.Name, configSync.RPC_FromServerConfig);
				}
			}
		}

		[HarmonyPatch(typeof(ZNet), "AddPeer")]
		private static class SendConfigsToPeerPatch
		{
			[UsedImplicitly]
			private static void Postfix(ZNet __instance, ZNetPeer peer)
			{
				if (!__instance.IsServer())
				{
					return;
				}
				foreach (ConfigSync configSync in configSyncs)
				{
					// A fresh package is built for each peer, so it carries the values current at
					// the moment that peer joins.
					ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, configSync.Name, configSync.ConfigsToPackage());
				}
			}
		}
	}

	internal class ConfigurationManagerAttributes
	{
		[UsedImplicitly] public bool? ReadOnly = false;
	}
}
