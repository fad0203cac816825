/*
 * Tracks whether each legacy's chest has been spawned and opened, keyed by legacy identifier, and
 * keeps these flags in a file in the legacy folder. s_legacyStatus is seeded from LegacyStorage's
 * legacy files, then Load overlays the saved flags. The notify methods set a flag and rewrite the
 * whole file. The file holds a 32-bit byte count followed by a package of a version, an entry
 * count and (identifier, spawned, opened) records.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Legacy
{
    public class LegacyStatus
    {
        internal PlayerLegacy m_legacy;
        
        internal bool m_chestSpawned;
        internal bool m_chestOpened;

        /// <summary>
        /// New entries come only from RefreshLegacyFiles. The map is emptied only by Load's Clear.
        /// </summary>
        public static Dictionary<string, LegacyStatus> s_legacyStatus = new Dictionary<string, LegacyStatus>();

        public static string GetLegacyStatusFilePath()
        {
            return Path.Combine(LegacyStorage.GetLegacyFolder(), "legacy_status");
        }

        public LegacyStatus(PlayerLegacy pl)
        {
            m_legacy = pl;

            m_chestSpawned = false;
            m_chestOpened = false;
        }

        public LegacyStatus(PlayerLegacy pl, bool spawned, bool opened)
        {
            m_legacy = pl;

            m_chestSpawned = spawned;
            m_chestOpened = opened;
        }

        /// <summary>
        /// An unknown identifier is only logged, and the file is saved anyway.
        /// </summary>
        public static void NotifyChestSpawn(PlayerLegacy pl)
        {
            if (s_legacyStatus.ContainsKey(pl.GetIdentifier()))
                s_legacyStatus[pl.GetIdentifier()].m_chestSpawned = true;
            else
                Debug.Log("LEGACY :: Error, notified of chest spawn for unknown legacy");

            Save();
        }

        public static void NotifyChestOpen(PlayerLegacy pl)
        {
            if (s_legacyStatus.ContainsKey(pl.GetIdentifier()))
                s_legacyStatus[pl.GetIdentifier()].m_chestOpened = true;
            else
                Debug.Log("LEGACY :: Error, notified of chest spawn for unknown legacy");

            Save();
        }

        /// <summary>
        /// Adds an unspawned, unopened entry for each legacy file that is not tracked yet. Existing
        /// entries keep their flags.
        /// </summary>
        public static void RefreshLegacyFiles()
        {
            var legacyFiles = LegacyStorage.LoadAll();

            foreach(var pl in legacyFiles)
            {
                if (s_legacyStatus.ContainsKey(pl.GetIdentifier()) == false)
                {
                    s_legacyStatus.Add(pl.GetIdentifier(), new LegacyStatus(pl));
                }
            }
        }

        /// <summary>
        /// Returns null when the file cannot be opened. The reader is closed even when reading
        /// fails, but the read error still propagates to the caller.
        /// </summary>
        public static ZPackage ReadRawData()
        {
            BinaryReader reader;
            try
            {
                reader = new BinaryReader(new FileStream(LegacyStatus.GetLegacyStatusFilePath(), FileMode.Open, FileAccess.Read));
            }
            catch (Exception)
            {
                return null;
            }

            byte[] array;
            try
            {
                var count = reader.ReadInt32();
                array = reader.ReadBytes(count);
            }
            finally
            {
                reader.Close();
            }

            return new ZPackage(array);
        }

        /// <summary>
        /// The order matters. The map is rebuilt from the legacy files first, so saved records
        /// whose identifier has no legacy file are skipped. When no status file exists, the
        /// defaults are written at once.
        /// </summary>
        public static void Load()
        {
            LegacyStatus.s_legacyStatus.Clear();

            LegacyStatus.RefreshLegacyFiles();

            var pkg = LegacyStatus.ReadRawData();

            if (pkg == null)
            {
                LegacyStatus.Save();
                return;
            }

            // The version is read only to move past it.
            var version = pkg.ReadInt();
            var len = pkg.ReadInt();

            for (var i = 0; i < len; ++i)
            {
                var id = pkg.ReadString();
                var spawned = pkg.ReadBool();
                var opened = pkg.ReadBool();

                if (!LegacyStatus.s_legacyStatus.ContainsKey(id))
                    continue;

                LegacyStatus.s_legacyStatus[id].m_chestSpawned = spawned;
                LegacyStatus.s_legacyStatus[id].m_chestOpened = opened;
            }
        }

        /// <summary>
        /// Refreshes first, so newly found legacy files also get a record. Example: two tracked
        /// legacies give version 1, count 2, then two identifier/spawned/opened records.
        /// </summary>
        public static void Save()
        {
            LegacyStatus.RefreshLegacyFiles();

            var pkg = new ZPackage();

            var version = 1;
            pkg.Write(version);
            pkg.Write(LegacyStatus.s_legacyStatus.Count);

            foreach(var kvp in LegacyStatus.s_legacyStatus)
            {
                pkg.Write(kvp.Key);
                pkg.Write(kvp.Value.m_chestSpawned);
                pkg.Write(kvp.Value.m_chestOpened);
            }

            var writer = new BinaryWriter(new FileStream(GetLegacyStatusFilePath(), FileMode.OpenOrCreate, FileAccess.Write));

            var bytes = pkg.GetArray();

            writer.Write(bytes.Length);
            writer.Write(bytes);
            writer.Flush();

            writer.Close();
        }
    }
}
