// Stand-in for Valheim's item stand, written from what this mod calls and says of it: the stand's rules for
// what it takes, and how it shows an item, put up by the host as the game does.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    [Flags]
    public enum OrientationType
    {
        Vertical = 1,
        Horizontal = 2,
    }

    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public List<ItemDrop> m_unsupportedItems = new List<ItemDrop>();
    public StatusEffect m_guardianPower;
    public bool m_autoAttach;
    public OrientationType m_orientationType = OrientationType.Vertical;

    private GameObject m_visualItem;
    private int m_visualHash;

    // Not inlined, so that a patch reaches every caller.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject GetAttachPrefab(GameObject item)
    {
        var attach = item != null ? item.transform.Find("attach") : null;
        return attach != null ? attach.gameObject : null;
    }

    /// <summary>The stand's attach point: its own child, so that every copy of a stand finds its own.</summary>
    public Transform GetAttach(ItemDrop.ItemData item) => transform.Find("attach");

    public bool IsSupported(ItemDrop.ItemData item) => Holds(m_supportedItems, item);
    public bool IsUnsupported(ItemDrop.ItemData item) => Holds(m_unsupportedItems, item);

    static bool Holds(List<ItemDrop> items, ItemDrop.ItemData item) =>
        items.Exists(i => i != null && i.m_itemData.m_shared.m_name == item.m_shared.m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAttach(ItemDrop.ItemData item) =>
        GetAttachPrefab(item.m_dropPrefab) != null && !IsUnsupported(item) &&
        (IsSupported(item) || m_supportedTypes.Contains(item.m_shared.m_itemType));

    /// <summary>Shows the item of that hash on the stand, or nothing for 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisualItem(int itemHash)
    {
        if (m_visualHash == itemHash) return;
        if (m_visualItem != null) Destroy(m_visualItem);
        m_visualHash = itemHash;
        if (itemHash == 0) return;

        var prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        var attachPrefab = prefab != null ? GetAttachPrefab(prefab) : null;
        if (attachPrefab == null) return;
        m_visualItem = Instantiate(attachPrefab, GetAttach(null), false);
    }
}
