using HarmonyLib;
using UnityEngine;

namespace BrasaVo.DisplayEverything
{
    /// <summary>
    /// Makes the stand take whatever its list has no room for, given a model for it.
    /// </summary>
    [HarmonyPatch(typeof(ItemStand), "CanAttach")]
    public static class TakeAnything
    {
        /// <summary>
        /// Returning false skips the game's check and uses __result. Returning true leaves
        /// non-display stands and items without a drop prefab to the game.
        /// </summary>
        static bool Prefix(ItemStand __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Stands.IsDisplayStand(__instance) || item == null || item.m_dropPrefab == null) return true;

            // Only what can be carried is offered.
            if (!DisplayModels.Carried(item))
            {
                __result = false;
                return false;
            }

            // Taken when the game can show it itself or a model exists for it.
            __result = Stands.GameShows(__instance, item.m_dropPrefab) || DisplayModels.HasModel(item.m_dropPrefab);
            return false;
        }
    }

    /// <summary>
    /// Makes the stand show its model instead of declining to put the item up.
    /// </summary>
    [HarmonyPatch(typeof(ItemStand), "SetVisualItem")]
    public static class ShowAnything
    {
        static readonly AccessTools.FieldRef<ItemStand, GameObject> VisualItem =
            AccessTools.FieldRefAccess<ItemStand, GameObject>("m_visualItem");

        static readonly AccessTools.FieldRef<ItemStand, int> VisualHash =
            AccessTools.FieldRefAccess<ItemStand, int>("m_visualHash");

        internal static GameObject VisualOf(ItemStand stand) => VisualItem(stand);

        /// <summary>
        /// Captures the visual and its hash before the game changes them, so the postfix can tell
        /// whether anything changed.
        /// </summary>
        static void Prefix(ItemStand __instance, out (bool display, GameObject visual, int hash) __state)
        {
            __state = (Stands.IsDisplayStand(__instance), VisualItem(__instance), VisualHash(__instance));
            // Set only while the game's method runs, and only for display stands.
            Stands.Asking = __state.display ? __instance : null;
        }

        /// <summary>
        /// The postfix does not run if the game's method throws, so Asking is cleared here too.
        /// Returning the exception rethrows it.
        /// </summary>
        static System.Exception Finalizer(System.Exception __exception) { Stands.Asking = null; return __exception; }

        static void Postfix(ItemStand __instance, int itemHash, (bool display, GameObject visual, int hash) __state)
        {
            Stands.Asking = null;

            // Nothing changed on the stand, so there is nothing to do.
            if (VisualHash(__instance) == __state.hash && VisualItem(__instance) == __state.visual) return;

            var wallMounted = !Stands.IsFlat(__instance);

            if (!__state.display)
            {
                // Only for built stands: floor ones get their pedestal back, and pegs are set with
                // true.
                if (__instance.GetComponentInParent<Piece>(true) != null)
                {
                    if (!wallMounted) Pedestals.PutBack(__instance.transform);

                    Pegs.Set(__instance, true);
                }
                return;
            }

            // A zero hash means the stand was emptied.
            var wanted = itemHash != 0 ? VisualOf(__instance) : null;
            var prefab = itemHash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;

            // An item the game draws right is left where the game put it; anything else is fitted by us.
            var fitted = wanted != null && prefab != null && !Stands.ShowsAsGame(__instance, prefab);

            if (!wallMounted) Pedestals.PutBack(__instance.transform);

            Pegs.Set(__instance, !fitted);

            if (wanted == null || prefab == null) return;

            // The glint an item has lying on the ground does not belong on a stand.
            foreach (var system in wanted.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (system == null || !DisplayModels.IsPickupGlint(system)) continue;
                var ps = system.GetComponent<ParticleSystem>();
                // A glint on the visual's root loses only its component, so the visual survives.
                // Renderers without a ParticleSystem are switched off instead.
                if (ps != null) Object.Destroy(ps.gameObject == wanted ? (Object)ps : ps.gameObject);
                else system.enabled = false;
            }

            if (!fitted) return;

            DisplayModels.FitOnStand(__instance, wanted, prefab.name);
        }
    }
}
