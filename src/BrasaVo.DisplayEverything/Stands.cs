using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.DisplayEverything
{
    /// <summary>
    /// Item stands that will hold anything carried and show anything held.
    /// </summary>
    public static class Stands
    {
        public static BrasaVo.Core.Setting<bool> Enabled;

        /// <summary>The stand whose visual item is being set at the moment, if it is one of ours.</summary>
        internal static ItemStand Asking;

        /// <summary>
        /// Whether the game would show the item on the stand itself: it has an attach point, and the stand's
        /// own lists and supported types let it through.
        /// </summary>
        public static bool GameShows(ItemStand stand, GameObject itemPrefab)
        {
            var item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            if (item == null || DisplayModels.GameAttach(itemPrefab) == null) return false;

            var data = item.m_itemData;
            if (stand.IsUnsupported(data)) return false;
            if (stand.IsSupported(data)) return true;

            return stand.m_supportedTypes.Contains(data.m_shared.m_itemType);
        }

        /// <summary>Whether a stand is a player-built one this takes over, rather than one the game reserves for its own use.</summary>
        public static bool IsDisplayStand(ItemStand stand)
        {
            if (Enabled == null || !Enabled.Value) return false;

            // The game's own stands that hold a guardian power or pick an item up by themselves are left alone.
            return stand != null && stand.GetComponentInParent<Piece>(true) != null &&
                   stand.m_guardianPower == null && !stand.m_autoAttach;
        }

        /// <summary>Whether the stand lies flat rather than hanging on a wall.</summary>
        public static bool IsFlat(ItemStand stand) =>
            ((int)stand.m_orientationType & 2) != 0 && ((int)stand.m_orientationType & 1) == 0;

        /// <summary>Items the game draws wrongly on a wall stand.</summary>
        static readonly HashSet<string> WallRepose = new HashSet<string>
        {
            "Turnip",
        };

        /// <summary>Whether the item on a stand is left where the game draws it.</summary>
        public static bool ShowsAsGame(ItemStand stand, GameObject itemPrefab)
        {
            if (!GameShows(stand, itemPrefab)) return false;
            if (itemPrefab != null)
            {
                return IsFlat(stand) ? !IsFish(itemPrefab) : !WallRepose.Contains(itemPrefab.name);
            }
            return true;
        }

        /// <summary>Whether the item is a fish.</summary>
        public static bool IsFish(GameObject itemPrefab) =>
            itemPrefab != null && itemPrefab.GetComponent<Fish>() != null;
    }
}
