/*
 * Captures a player's inventory as a legacy and converts it between the network format, the chest
 * inventory layout and live inventories. It also controls how legacy chests behave in play.
 * PlayerLegacy.Create snapshots the items, and Encode/Decode carry them across the StoreLegacy
 * RPC. EncodeIntoLegacyChestInventory lays them out for a chest. LegacyChest collects chest object
 * IDs on the server once the world data loads. Three Container patches use the owner tag to show
 * the ancestor's name, let only kin or god mode open the chest, and destroy the chest once it is
 * empty.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Legacy
{
    public class PlayerLegacy
    {
        private string m_identifier;
        private string m_ancestorName;

        // Triple (prefab name, item type, item data)
        private List<Tuple<string, ItemDrop.ItemData.ItemType, ItemDrop.ItemData>> m_items;

        /// <summary>
        /// The list is kept by reference, so later changes to it show in this legacy.
        /// </summary>
        public PlayerLegacy(string id, string name, List<Tuple<string, ItemDrop.ItemData.ItemType, ItemDrop.ItemData>> items)
        {
            this.m_identifier = id;
            this.m_ancestorName = name;
            this.m_items = items;
        }

        /// <summary>
        /// The list is copied but the tuples and ItemData objects are not, so both legacies share
        /// the same item instances.
        /// </summary>
        public PlayerLegacy(PlayerLegacy other)
        {
            this.m_identifier = other.m_identifier;
            this.m_ancestorName = other.m_ancestorName;

            this.m_items = new List<Tuple<string, ItemDrop.ItemData.ItemType, ItemDrop.ItemData>>();
            this.m_items.AddRange(other.m_items);
        }

        /// <summary>
        /// Finds the network player entry whose character ID matches this player's object and
        /// returns its m_host value as the identifier. Returns null when no entry matches.
        /// </summary>
        public static string GetIdentifier(Player p)
        {
            var pinfo = ZNet.instance.GetPlayerList();

            if (pinfo.Exists(pi => pi.m_characterID == p.GetZDOID()) == false)
            {
                Debug.Log("LEGACY :: Couldn't find a ZNet Playerinfo for player");
                return null;
            }

            var playerInfo = pinfo.Find(pi => pi.m_characterID == p.GetZDOID());

            return playerInfo.m_host;
        }

        /// <summary>
        /// The tuples hold the live inventory's ItemData objects, so the snapshot tracks those
        /// items until it is encoded. The identifier is null if GetIdentifier finds no entry.
        /// </summary>
        public static PlayerLegacy Create(Player p)
        {
            var itemList = new List<Tuple<string, ItemDrop.ItemData.ItemType, ItemDrop.ItemData>>();

            foreach (var invItem in p.m_inventory.m_inventory)
            {
                itemList.Add(Tuple.Create(invItem.m_dropPrefab.name, invItem.m_shared.m_itemType, invItem));
            }

            return new PlayerLegacy(GetIdentifier(p), p.GetPlayerName(), itemList);
        }

        /// <summary>
        /// This field order is the format Decode reads back, so adding or reordering a field needs
        /// the same change there. The version is written, but Decode only skips past it.
        /// </summary>
        public ZPackage Encode()
        {
            var pkg = new ZPackage();

            var version = 1;

            pkg.Write(version);
            pkg.Write(m_identifier);
            pkg.Write(m_ancestorName);
            pkg.Write(m_items.Count);

            foreach (var (name, type, item) in m_items)
            {
                pkg.Write(name);
                pkg.Write((int)type);

                // item ItemDrop.ItemData stuff
                pkg.Write(item.m_stack);
                pkg.Write(item.m_durability);

                pkg.Write(item.m_quality);
                pkg.Write(item.m_variant);
                pkg.Write(item.m_crafterID);
                pkg.Write(item.m_crafterName);

                pkg.Write(item.m_customData.Count);
                foreach (var kvp in item.m_customData)
                {
                    pkg.Write(kvp.Key);
                    pkg.Write(kvp.Value);
                }

                pkg.Write(item.m_worldLevel);
                pkg.Write(item.m_pickedUp);
            }

            return pkg;
        }

        /// <summary>
        /// Creates new ItemData objects and sets only the fields that the package carries. A
        /// repeated custom-data key keeps its last value.
        /// </summary>
        public static PlayerLegacy Decode(ZPackage zpkg)
        {
            var version = zpkg.ReadInt();

            var id = zpkg.ReadString();
            var ancestorName = zpkg.ReadString();
            var itemCount = zpkg.ReadInt();

            var lst = new List<Tuple<string, ItemDrop.ItemData.ItemType, ItemDrop.ItemData>>();

            for (var i = 0; i < itemCount; ++i)
            {
                var item = new ItemDrop.ItemData();

                var name = zpkg.ReadString();
                var type = (ItemDrop.ItemData.ItemType)zpkg.ReadInt();
                item.m_stack = zpkg.ReadInt();
                item.m_durability = zpkg.ReadSingle();

                item.m_quality = zpkg.ReadInt();
                item.m_variant = zpkg.ReadInt();
                item.m_crafterID = zpkg.ReadLong();
                item.m_crafterName = zpkg.ReadString();

                var customDataCount = zpkg.ReadInt();

                for (var j = 0; j < customDataCount; ++j)
                {
                    // C# evaluates the index before the assigned value, so the key is read before
                    // the value, matching Encode's order.
                    item.m_customData[zpkg.ReadString()] = zpkg.ReadString();
                }

                item.m_worldLevel = zpkg.ReadInt();
                item.m_pickedUp = zpkg.ReadBool();

                lst.Add(Tuple.Create(name, type, item));
            }

            return new PlayerLegacy(id, ancestorName, lst);
        }

        /// <summary>
        /// Each item is rebuilt by prefab name with its saved properties, in whatever slot
        /// FindEmptySlot returns. With wipe false, the items are added beside the existing
        /// contents.
        /// </summary>
        public void PlaceItemsInto(Inventory i, bool wipe)
        {
            if (wipe)
                i.RemoveAll();

            foreach (var (name, type, item) in m_items)
            {
                i.AddItem(name, item.m_stack, item.m_durability, i.FindEmptySlot(true), false, item.m_quality, item.m_variant, item.m_crafterID, item.m_crafterName, item.m_customData, item.m_worldLevel, item.m_pickedUp);
            }
        }

        /// <summary>
        /// Writes the items in the inventory layout that a container reads from its items entry.
        /// Grid positions fill row by row across the chest's columns. Example: with 8 columns, the
        /// item at index 9 gets position (1, 1).
        /// </summary>
        public ZPackage EncodeIntoLegacyChestInventory()
        {
            ZPackage zpackage = new ZPackage();
            zpackage.Write(106);
            zpackage.Write(m_items.Count);

            int posX = 0, posY = 0;

            foreach (var (name, type, item) in m_items)
            {
                // Unlike Encode, this layout has no item type but includes the grid position and
                // the equipped flag.
                zpackage.Write(name);
                zpackage.Write(item.m_stack);
                zpackage.Write(item.m_durability);
                zpackage.Write(new Vector2i(posX, posY));
                zpackage.Write(item.m_equipped);
                zpackage.Write(item.m_quality);
                zpackage.Write(item.m_variant);
                zpackage.Write(item.m_crafterID);
                zpackage.Write(item.m_crafterName);
                zpackage.Write(item.m_customData.Count);

                foreach (KeyValuePair<string, string> keyValuePair in item.m_customData)
                {
                    zpackage.Write(keyValuePair.Key);
                    zpackage.Write(keyValuePair.Value);
                }

                zpackage.Write(item.m_worldLevel);
                zpackage.Write(item.m_pickedUp);

                // Moves to the next row once s_legacyChestDimensions.x columns are filled.
                if (++posX >= LegacyChest.s_legacyChestDimensions.x)
                {
                    posX = 0;
                    ++posY;
                }
            }

            return zpackage;
        }

        public string GetIdentifier()
        {
            return m_identifier;
        }

        public string GetAncestorName()
        {
            return m_ancestorName;
        }

        public List<Tuple<string, ItemDrop.ItemData.ItemType, ItemDrop.ItemData>> GetItems()
        {
            return m_items;
        }
    }

    public class LegacyChest
    {
        public const string s_legacyChestPrefabName = "LegacyChest";
        public const string s_destroyFXPrefabName = "vfx_spawn_large";

        /// <summary>
        /// The chest is 8 columns by 4 rows. EncodeIntoLegacyChestInventory wraps rows on the
        /// column count.
        /// </summary>
        public static Vector2i s_legacyChestDimensions = new Vector2i(8, 4);

        /// <summary>
        /// These ZDO string keys hold the owner identifier and the ancestor name. Having the owner
        /// tag is what marks a container as a legacy chest for the patches.
        /// </summary>
        public static string s_legacyChestIDZDOTag = "LegacyChest_OwnerID";
        public static string s_legacyChestNameZDOTag = "LegacyChest_AncestralName";
        /// <summary>
        /// Object IDs of legacy chests: filled by Initialize on the server and extended by
        /// CreateChest.
        /// </summary>
        public static List<ZDOID> s_legacyChests = new List<ZDOID>();
        public static bool s_initialized = false;

        /// <summary>
        /// Runs once per session, and only on the server. The scan is called until it returns true,
        /// with distance carried between calls by reference, and the matches build up in list.
        /// </summary>
        public static void Initialize()
        {
            if (ZNet.instance.IsServer() && !s_initialized)
            {
                var distance = 0;
                var list = new List<ZDO>();

                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(s_legacyChestPrefabName, list, ref distance)) { }

                foreach (ZDO zdo in list)
                {
                    LegacyChest.s_legacyChests.Add(zdo.m_uid);
                }

                LegacyChest.s_initialized = true;
            }
        }
    }

    [HarmonyPatch(typeof(ZDOMan), "Load")]
    public class ZDOMan_Load_Patch
    {
        /// <summary>
        /// Runs right after ZDOMan loads the world's object data, so chests saved earlier are
        /// found.
        /// </summary>
        public static void Postfix(ZDOMan __instance)
        {
            LegacyChest.Initialize();
        }
    }

    [HarmonyPatch(typeof(Container), "GetHoverText")]
    public class Container_GetHoverText_Patch
    {
        [HarmonyPriority(Priority.Last)]
        public static bool Prefix(Container __instance, ref string __result)
        {
            if (__instance.m_nview.IsValid() &&
                __instance.m_nview.GetZDO().GetString(LegacyChest.s_legacyChestIDZDOTag, out var ownerID) &&
                __instance.m_nview.GetZDO().GetString(LegacyChest.s_legacyChestNameZDOTag, out var ancestorName))
            {
                var hoverText = "<color=orange><b>" + __instance.m_name + "</b> (" + ancestorName + ")</color>";

                // The open hint is shown only to the owner. GetIdentifier returns null when the
                // local player has no network entry.
                if (PlayerLegacy.GetIdentifier(Player.m_localPlayer) == ownerID)
                {
                    hoverText += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
                }

                __result = Localization.instance.Localize(hoverText);
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    public class Container_Interact_Patch
    {
        [HarmonyPriority(Priority.Last)]
        public static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            if (hold)
            {
                return true;
            }

            if (__instance.m_nview.IsValid() && __instance.m_nview.GetZDO().GetString(LegacyChest.s_legacyChestIDZDOTag, out var ownerID))
            {
                if (PlayerLegacy.GetIdentifier(Player.m_localPlayer) == ownerID || Player.m_localPlayer.InGodMode())
                {
                    __instance.m_nview.InvokeRPC("RequestOpen", new object[]
                    {
                        Game.instance.GetPlayerProfile().GetPlayerID()
                    });

                    // Sends the chest's owner identifier with the open notice, read with an
                    // empty-string default.
                    ZRoutedRpc.instance.InvokeRoutedRPC("LegacyNotifyOpen", new object[]
                    {
                        __instance.m_nview.GetZDO().GetString(LegacyChest.s_legacyChestIDZDOTag, "")
                    });
                }
                else
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "The ancestor spirit does not recognise you as kin");
                }

                __result = true;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Container), "CheckForChanges")]
    public class Container_CheckForChanges_Patch
    {
        /// <summary>
        /// Removes an emptied legacy chest. Only the ZDO's owner does this, and only while nobody
        /// is using the container, so one client acts and never mid-transfer. Containers without
        /// the owner tag are left alone. The effect spawns locally, and the ZDO is queued on
        /// m_destroySendList for destruction.
        /// </summary>
        public static void Postfix(Container __instance)
        {
            if (__instance.m_nview.IsValid() && __instance.m_nview.IsOwner() && !__instance.IsInUse())
            {
                if (__instance.m_inventory.NrOfItems() == 0)
                {
                    if (__instance.m_nview.GetZDO().GetString(LegacyChest.s_legacyChestIDZDOTag, out _))
                    {
                        var prefab = ZNetScene.instance.GetPrefab(LegacyChest.s_destroyFXPrefabName);

                        if (prefab != null)
                            GameObject.Instantiate(prefab, __instance.transform.position, __instance.transform.rotation);

                        ZDOMan.instance.m_destroySendList.Add(__instance.m_nview.GetZDO().m_uid);
                    }
                }
            }
        }
    }
}
