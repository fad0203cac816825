/*
 * Loads prefabs and recipes from an asset bundle embedded in the executing assembly, then
 * registers them with the object database and the network scene through Harmony patches on their
 * Awake methods. Both patches call LoadAssets first, so whichever Awake runs first does the load
 * and later calls reuse the cached static arrays.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Legacy
{
    public class Assets
    {
        private static AssetBundle GetAssetBundleFromResources(string filename)
        {
            var execAssembly = Assembly.GetExecutingAssembly();
            // Single throws unless exactly one embedded resource name ends with the filename, so
            // the suffix must be unique.
            var resourceName = execAssembly.GetManifestResourceNames().Single(str => str.EndsWith(filename));

            return AssetBundle.LoadFromStream(execAssembly.GetManifestResourceStream(resourceName));
        }

        /// <summary>
        /// Set only after a successful load, so a failed load is retried on the next call.
        /// </summary>
        private static bool assetsLoaded = false;

        /// <summary>
        /// Custom assets
        /// </summary>
        public static string s_resourceName = "legacy";
        public static GameObject[] s_prefabs = null;
        public static Recipe[] s_recipes = null;

        public static void LoadAssets()
        {
            if (assetsLoaded)
                return;

            var assets = GetAssetBundleFromResources(s_resourceName);

            if (assets == null)
            {
                Debug.Log("Failed to load AssetBundle " + s_resourceName);

                return;
            }

            s_prefabs = assets.LoadAllAssets<GameObject>();
            s_recipes = assets.LoadAllAssets<Recipe>();

            Debug.Log($"Loaded {s_prefabs.Count()} prefabs and {s_recipes.Count()} recipes from assetBundle {s_resourceName}");

            // Passing false releases the bundle but keeps the loaded objects alive, so the cached
            // arrays stay usable.
            assets.Unload(false);
            assetsLoaded = true;
        }

        // Register items and recipes with the object database
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        public class ObjectDB_Awake_Patch
        {
            public static void Postfix(ObjectDB __instance)
            {
                Assets.LoadAssets();

                foreach (var prefab in s_prefabs)
                {
                    // Only prefabs carrying an ItemDrop count as items; each is also indexed by
                    // the stable hash of its name.
                    if (prefab.GetComponent<ItemDrop>() != null)
                    {
                        __instance.m_items.Add(prefab);
                        __instance.m_itemByHash.Add(prefab.name.GetStableHashCode(), prefab);
                    }
                }

                foreach (var recipe in s_recipes)
                {
                    __instance.m_recipes.Add(recipe);
                }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        public class ZNetScene_Awake_Patch
        {
            public static bool Prefix(ZNetScene __instance)
            {
                Assets.LoadAssets();

                foreach(var prefab in s_prefabs)
                {
                    if (prefab.GetComponent<ZNetView>() != null)
                        __instance.m_prefabs.Add(prefab);
                }

                // Returning true lets the original Awake run afterwards, so it sees the added
                // prefabs.
                return true;
            }
            public static void Postfix(ZNetScene __instance)
            {
                // Runs after the original Awake has finished setting up the scene.
                LegacyRitual.SetupAssets();
            }
        }
    }
}
