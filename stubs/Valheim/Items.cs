// Stand-ins for Valheim's items, pieces, object database and net scene, written from what this mod calls and
// says of them.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public enum ItemType
        {
            Material = 1,
            OneHandedWeapon = 3,
            Customization = 10,
            Fish = 21,
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Piece : MonoBehaviour { }

public class Fish : MonoBehaviour { }

public class StatusEffect : Object { }

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i != null && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(i => i != null && i.name.GetStableHashCode() == hash);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while a copy is made that must not join the network.</summary>
    public static bool m_forceDisableInit;
}

public static class StringExtensionMethods
{
    /// <summary>The hash of a name the game goes by: the same on every run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // Not the game's formula, so hashes here need not match the game's.
            var hash = (int)2166136261;
            foreach (var c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}
