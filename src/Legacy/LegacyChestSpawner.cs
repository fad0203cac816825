/*
 * Picks a random spot in a ring around the world centre for each legacy, thins out its items, and
 * writes a buried chest directly into the networked object data. PlaceAll calls Place for each
 * legacy. Place samples the terrain until ValidateLocation accepts a point, then passes a
 * FilterLegacy copy to CreateChest. CreateChest records the chest's ID in
 * LegacyChest.s_legacyChests and marks the legacy as spawned in LegacyStatus, which rewrites the
 * status file every time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace Legacy
{
    public class LegacyChestSpawner
    {
        /// <summary>
        /// Place only accepts ground at c_waterHeight + c_buryDepth = 32 or higher. Burying moves
        /// the chest at most 2 units down, so a chest always ends at y of 30 or more.
        /// </summary>
        private const float c_waterHeight = 30f;
        private const float c_buryDepth = 2f;
        /// <summary>
        /// This is 30 degrees in radians, about 0.524. It is compared with acos(normal.y), the
        /// slope's angle from vertical.
        /// </summary>
        private const float c_maxGroundAngle = 30f / 180f * Mathf.PI;
        /// <summary>
        /// These are limits on horizontal distance from the origin. A point passes only if its
        /// distance is strictly between 5000 and 8000.
        /// </summary>
        private const float c_minWorldRadius = 5000f;
        private const float c_maxWorldRadius = 8000f;

        /// <summary>
        /// FilterLegacy keeps this many shuffled entries whole, or fewer when the legacy has fewer
        /// entries.
        /// </summary>
        private const int c_guaranteedItemCount = 3;

        /// <summary>
        /// An empty legacy is logged and skipped, so its status stays unspawned. Otherwise the
        /// chest exists only as persistent object data with a prefab hash, with no GameObject
        /// created here.
        /// </summary>
        public static void CreateChest(Vector3 pos, PlayerLegacy legacy)
        {
            if (legacy.GetItems().Count == 0)
            {
                Debug.Log($"LEGACY :: Zero items in legacy for {legacy.GetIdentifier()} :: {legacy.GetAncestorName()}");

                return;
            }

            var zdo = ZDOMan.instance.CreateNewZDO(pos, 0);

            zdo.Persistent = true;
            zdo.Type = ZDO.ObjectType.Default;
            zdo.Distant = true;
            zdo.m_prefab = LegacyChest.s_legacyChestPrefabName.GetStableHashCode();
            // The rotation is a random yaw only, so the chest stays upright whatever the ground
            // slope.
            zdo.m_rotation.Set(0, UnityEngine.Random.Range(-180f, 180f), 0);

            // The items go into the entry a container reads its inventory from. They are laid out
            // on the chest's 8 by 4 grid by EncodeIntoLegacyChestInventory.
            zdo.Set(ZDOVars.s_items, legacy.EncodeIntoLegacyChestInventory().GetBase64());
            // These two tags are what the Container patches check to change the hover text,
            // opening and removal.
            zdo.Set(LegacyChest.s_legacyChestIDZDOTag, legacy.GetIdentifier());
            zdo.Set(LegacyChest.s_legacyChestNameZDOTag, legacy.GetAncestorName());

            LegacyChest.s_legacyChests.Add(zdo.m_uid);
            // NotifyChestSpawn also saves the status file. It logs an error if the legacy was
            // never registered.
            LegacyStatus.NotifyChestSpawn(legacy);

            Debug.Log($"LEGACY :: Spawned chest at {pos} for legacy {legacy.GetIdentifier()} :: {legacy.GetAncestorName()}");
        }

        /// <summary>
        /// Returns a thinned copy of the legacy. After a shuffle, the first c_guaranteedItemCount
        /// entries keep their full stacks, and every unit of every other stack survives its own
        /// random roll. The copy constructor duplicates the list, so Shuffle and RemoveRange leave
        /// the caller's legacy untouched.
        /// </summary>
        public static PlayerLegacy FilterLegacy(PlayerLegacy legacy)
        {
            var items = new PlayerLegacy(legacy).GetItems();
            var filteredItems = new List<Tuple<string, ItemDrop.ItemData.ItemType, ItemDrop.ItemData>>();

            ShuffleClass.Shuffle(items, false);

            // add N positions where we take every item type into account
            var guaranteedItemCount = Math.Min(c_guaranteedItemCount, items.Count);

            for (var i = 0; i < guaranteedItemCount; ++i)
            {
                filteredItems.Add(items[i]);
            }

            items.RemoveRange(0, guaranteedItemCount);

            foreach (var (name, type, item) in items)
            {
                // Types not listed keep every unit. Example: a stack of 20 at 0.4 keeps 8 units on
                // average, and a single weapon survives with chance 0.3.
                var dropChance = (type switch
                {
                    // high chance
                    ItemDrop.ItemData.ItemType.Material or
                    ItemDrop.ItemData.ItemType.Consumable or
                    ItemDrop.ItemData.ItemType.Ammo or
                    ItemDrop.ItemData.ItemType.Trophy or
                    ItemDrop.ItemData.ItemType.Torch or
                    ItemDrop.ItemData.ItemType.Misc or
                    ItemDrop.ItemData.ItemType.Utility or
                    ItemDrop.ItemData.ItemType.Fish or
                    ItemDrop.ItemData.ItemType.AmmoNonEquipable => 0.4f,

                    // medium
                    ItemDrop.ItemData.ItemType.OneHandedWeapon or
                    ItemDrop.ItemData.ItemType.Bow or
                    ItemDrop.ItemData.ItemType.Shield or
                    ItemDrop.ItemData.ItemType.Helmet or
                    ItemDrop.ItemData.ItemType.Chest or
                    ItemDrop.ItemData.ItemType.Legs or
                    ItemDrop.ItemData.ItemType.Hands or
                    ItemDrop.ItemData.ItemType.TwoHandedWeapon or
                    ItemDrop.ItemData.ItemType.Shoulder or
                    ItemDrop.ItemData.ItemType.Tool or
                    ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => 0.3f,

                    _ => 1f,
                });

                var newStackSize = 0;

                for(var i = 0; i < item.m_stack; ++i)
                    newStackSize += UnityEngine.Random.Range(0f, 1f) < dropChance ? 1 : 0;

                // An entry whose rolls all fail is dropped. A survivor is cloned so that the
                // reduced m_stack is not written into the shared source ItemData.
                if (newStackSize > 0)
                {
                    var newItem = item.Clone();
                    newItem.m_stack = newStackSize;
                    filteredItems.Add(Tuple.Create(name, type, newItem));
                }
            }

            return new PlayerLegacy(legacy.GetIdentifier(), legacy.GetAncestorName(), filteredItems);
        }

        /// <summary>
        /// A point passes only if every check holds: the biome is neither Ocean nor Mistlands, the
        /// horizontal radius is between 5000 and 8000, the height is at least 32, the slope is
        /// under 30 degrees, and the point is not inside a no-build location. Example: (6000, 40,
        /// 0) with normal.y 0.9 gives acos(0.9) of about 0.45 radians, so it passes the slope test.
        /// </summary>
        public static bool ValidateLocation(Heightmap.Biome biome, Vector3 groundPos, Vector3 normal, PlayerLegacy legacy)
        {
            // ProjectOnPlane drops y, so only x and z count toward the radius.
            var fromWorldCentre = Vector3.Distance(Vector3.zero, Vector3.ProjectOnPlane(groundPos, Vector3.up));

            var allowedBiomes = biome switch
            {
                Heightmap.Biome.Ocean or Heightmap.Biome.Mistlands => false,
                _ => true,
            };

            if (allowedBiomes &&
                fromWorldCentre > c_minWorldRadius &&
                fromWorldCentre < c_maxWorldRadius &&
                groundPos.y >= c_waterHeight + c_buryDepth &&
                Math.Acos(normal.y) < c_maxGroundAngle &&
                Location.IsInsideNoBuildLocation(groundPos) == false)
            {
                return true;
            }

            return false;
        }

        public static void Place(PlayerLegacy legacy)
        {
            Vector3 groundPos;
            Vector3 normal;
            Heightmap.Biome biome;

            // The loop keeps drawing fresh points until ValidateLocation accepts one.
            do
            {
                // Points are drawn from a square 30000 units wide, but only those inside the 5000
                // to 8000 ring can pass.
                groundPos = new Vector3(UnityEngine.Random.Range(-15000f, 15000f), 0, UnityEngine.Random.Range(-15000f, 15000f));
                biome = WorldGenerator.instance.GetBiome(groundPos);

                groundPos.y = WorldGenerator.instance.GetBiomeHeight(biome, groundPos.x, groundPos.z, out var _, false);

                WorldGenerator.instance.GetTerrainDelta(groundPos, c_buryDepth, out var _, out Vector3 tangentX);

                // This is a horizontal vector at right angles to tangentX's x/z part. Crossing the
                // two gives a surface normal.
                var tangentY = new Vector3(tangentX.z, 0, -tangentX.x);

                normal = Vector3.Cross(tangentX, tangentY);
                normal.Normalize();

                // The normal is flipped so it points up, because both the slope test and the
                // burial offset assume a positive y.
                if (normal.y < 0)
                    normal = -normal;
            }
            while (ValidateLocation(biome, groundPos, normal, legacy) == false);

            // The chest is buried 2 units along the normal, not straight down.
            LegacyChestSpawner.CreateChest(groundPos - normal * c_buryDepth, FilterLegacy(legacy));
        }

        /// <summary>
        /// Places one chest per legacy, in list order. Each call returns only once a valid spot has
        /// been found.
        /// </summary>
        public static void PlaceAll(List<PlayerLegacy> playerLegacies)
        {
            foreach(var legacy in playerLegacies)
            {
                LegacyChestSpawner.Place(legacy);
            }
        }
    }
}
