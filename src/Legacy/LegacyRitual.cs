/*
 * Lets a player store their current inventory as a legacy by walking into the portal trigger.
 * LegacyPortal, attached to the portal's trigger child, calls RunRitual for the local player,
 * which sends the encoded inventory through the routed StoreLegacy RPC. LegacyStoreResponse then
 * strips the player if the store succeeded. SetupAssets must run once the scene's prefabs can be
 * looked up, so that portals created from the prefab carry the trigger script.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace Legacy
{
    public class LegacyRitual
    {
        public static string legacyKey = "player_legacy_stored";
        public static string legacyMessage = "A blast of light strips you bare, before fading back into the aether";
        public static string legacyActivateFXName = "vfx_GodExplosion";
        public static string legacyPortalPrefabName = "LegacyPortal";

        public static GameObject legacyPortalPrefab = null;
        public static GameObject legacyFXPrefab = null;

        /// <summary>
        /// The legacyKey entry in the player's uniques marks a character that has already stored a
        /// legacy.
        /// </summary>
        public static void SetLegacyStored(Player p)
        {
            p.m_uniques.Add(LegacyRitual.legacyKey);
        }

        public static bool HasLegacyStored(Player p)
        {
            return p.m_uniques.Contains(LegacyRitual.legacyKey);
        }

        /// <summary>
        /// Nothing happens on failure. On success the player gets the message and effect, the flag
        /// is set, all gear is unequipped and removed, and the equipment visuals are rebuilt so the
        /// player appears bare.
        /// </summary>
        public static void LegacyStoreResponse(bool success)
        {
            if (success)
            {
                Player p = Player.m_localPlayer;

                p.Message(MessageHud.MessageType.Center, legacyMessage);
                UnityEngine.Object.Instantiate(LegacyRitual.legacyFXPrefab, p.transform.position, p.transform.rotation);

                SetLegacyStored(p);
                p.UnequipAllItems();
                p.m_inventory.RemoveAll();

                p.SetupVisEquipment(p.m_visEquipment, false);
                p.SetupEquipment();
            }
        }

        /// <summary>
        /// The component is added to the prefab itself, and only if it is missing. Calling this
        /// more than once does not stack scripts.
        /// </summary>
        public static void SetupAssets()
        {
            LegacyRitual.legacyPortalPrefab = ZNetScene.instance.GetPrefab(LegacyRitual.legacyPortalPrefabName);
            LegacyRitual.legacyFXPrefab = ZNetScene.instance.GetPrefab(LegacyRitual.legacyActivateFXName);

            if (LegacyRitual.legacyPortalPrefab != null)
            {
                Transform trigger = LegacyRitual.legacyPortalPrefab.transform.Find("trigger");

                if (trigger != null)
                {
                    if (trigger.gameObject.GetComponent<LegacyPortal>() == null)
                        trigger.gameObject.AddComponent<LegacyPortal>();
                }
                else
                    Debug.Log("Failed to add LegacyPortal component to object " + LegacyRitual.legacyPortalPrefab.name);
            }
        }

        /// <summary>
        /// A character that already carries the stored flag sends nothing. Otherwise only the
        /// encoded inventory is sent, and the flag is set later in LegacyStoreResponse.
        /// </summary>
        public static void RunRitual(Player p)
        {
            if (HasLegacyStored(p))
                return;

            ZRoutedRpc.instance.InvokeRoutedRPC("StoreLegacy", new object[] { PlayerLegacy.Create(p).Encode() });
        }
    }

    public class LegacyPortal : MonoBehaviour
    {
        public void Awake()
        {

        }

        private void OnTriggerEnter(Collider collider)
        {
            var player = collider.GetComponent<Player>();

            // Only the local player's own collision starts the ritual, so each client acts only
            // for its own character.
            if (player && Player.m_localPlayer == player)
            {
                LegacyRitual.RunRitual(player);
            }
        }
    }
}
