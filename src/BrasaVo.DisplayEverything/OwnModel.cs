using HarmonyLib;
using UnityEngine;

namespace BrasaVo.DisplayEverything
{
    // When a stand asks for the prefab to attach and we have a model for the item, hand
    // it the model instead, unless the stand shows this item the game's own way.
    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.GetAttachPrefab))]
    public static class OwnModel
    {
        static void Postfix(GameObject item, ref GameObject __result)
        {
            var stand = Stands.Asking;
            // With no stand asking, or no model for the item, the game's own prefab stays the
            // result.
            if (stand == null || !DisplayModels.HasModel(item)) return;
            if (Stands.ShowsAsGame(stand, item)) return;

            __result = DisplayModels.For(item);
        }
    }
}
