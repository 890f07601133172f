using System.Linq;
using BrasaVo.Core;
using BrasaVo.DisplayEverything;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The game's side as the example and the tests play it: a Standard shader, an ObjectDB of placeholder items
    /// (blank boxes) and a ZNetScene with the horizontal stand itemstandh and the wall stand itemstand.
    /// </summary>
    public static class World
    {
        public const string Sword = "SwordIron";
        public const string FishItem = "Fish1";
        public const string Turnip = "Turnip";
        public const string Wood = "Wood";
        public const string Dandelion = "Dandelion";
        public const string Signpost = "Signpost";
        public const string Hair = "HairStyle";
        public const string Flat = "itemstandh";
        public const string Wall = "itemstand";

        public static readonly string[] Items = { Sword, FishItem, Turnip, Wood, Dandelion, Signpost, Hair };

        /// <summary>Makes the game's world, once a process.</summary>
        public static void Build()
        {
            if (ObjectDB.instance) return;
            new Shader("Standard");
            var vegetation = new Shader("Custom/Vegetation");
            var game = new GameObject("_GameMain");
            ObjectDB.instance = game.AddComponent<ObjectDB>();
            ZNetScene.instance = game.AddComponent<ZNetScene>();

            // Shown by the game on both stands: its display model is a blade standing up.
            var sword = Item(Sword, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            Box("blade", sword.transform, new Vector3(0, .45f, 0), new Vector3(.06f, .9f, .02f));
            Box("blade", Child("equipoffset", sword.transform).transform, Vector3.zero, new Vector3(.06f, .9f, .02f));
            Box("blade", Child("attach", sword.transform).transform, new Vector3(0, .3f, 0), new Vector3(.06f, .9f, .02f));

            var fish = Item(FishItem, ItemDrop.ItemData.ItemType.Fish);
            fish.AddComponent<Fish>();
            Box("body", fish.transform, Vector3.zero, new Vector3(.1f, .15f, .8f));
            Box("body", Child("attach", fish.transform).transform, Vector3.zero, new Vector3(.1f, .15f, .8f));

            var turnip = Item(Turnip, ItemDrop.ItemData.ItemType.Material);
            Box("root", turnip.transform, Vector3.zero, new Vector3(.1f, .15f, .1f));
            Box("root", Child("attach", turnip.transform).transform, Vector3.zero, new Vector3(.1f, .15f, .1f));

            // A log bigger than MaxSize, with everything a ground model carries that a stand does not want.
            var wood = Item(Wood, ItemDrop.ItemData.ItemType.Material);
            Box("log", wood.transform, Vector3.zero, new Vector3(.25f, .25f, 1.2f));
            wood.AddComponent<Joint>();
            wood.AddComponent<Collider>();
            Box("log", Child("equipoffset", wood.transform).transform, Vector3.zero, new Vector3(.25f, .25f, 1.2f));
            var glint = Child("glint", wood.transform);
            glint.AddComponent<ParticleSystem>();
            glint.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { new Material(vegetation) { name = "item_particle" } };

            var plant = new Material(vegetation) { name = "dandelion" };
            plant.SetFloat("_Cutoff", .3f);
            var dandelion = Item(Dandelion, ItemDrop.ItemData.ItemType.Material);
            Box("stem", dandelion.transform, new Vector3(0, .15f, 0), new Vector3(.02f, .3f, .02f), plant);
            Box("flower", dandelion.transform, new Vector3(0, .3f, 0), new Vector3(.08f, .04f, .08f), plant);

            // A board with a post at one corner: lying on the stand, the post reaches below its foot.
            var signpost = Item(Signpost, ItemDrop.ItemData.ItemType.Material);
            Box("board", signpost.transform, Vector3.zero, new Vector3(.5f, .02f, .5f));
            Box("post", signpost.transform, new Vector3(.23f, -.26f, .23f), new Vector3(.04f, .5f, .04f));

            Box("hair", Item(Hair, ItemDrop.ItemData.ItemType.Customization).transform, Vector3.zero, new Vector3(.2f, .1f, .2f));

            var flat = Stand(Flat, ItemStand.OrientationType.Horizontal, Quaternion.Euler(-90, 0, 0), new Vector3(0, .45f, 0));
            Box("base", flat.transform, new Vector3(0, .05f, 0), new Vector3(.4f, .1f, .4f));
            Box("top", flat.transform, new Vector3(0, .25f, 0), new Vector3(.2f, .3f, .2f));
            Box("peg", flat.transform, new Vector3(-.06f, .43f, 0), new Vector3(.02f, .06f, .02f));
            Box("peg", flat.transform, new Vector3(.06f, .43f, 0), new Vector3(.02f, .06f, .02f));

            var wall = Stand(Wall, ItemStand.OrientationType.Vertical, Quaternion.identity, new Vector3(0, 0, .12f));
            Box("plaque", wall.transform, new Vector3(0, 0, .025f), new Vector3(.5f, .5f, .05f));
            Box("peg", wall.transform, new Vector3(-.08f, 0, .08f), new Vector3(.03f, .03f, .12f));
            Box("peg", wall.transform, new Vector3(.08f, 0, .08f), new Vector3(.03f, .03f, .12f));
        }

        /// <summary>BepInEx's part: the core plugin, then Display Everything, on one GameObject.</summary>
        public static GameObject Load()
        {
            var loader = new GameObject("BepInEx_Manager");
            loader.AddComponent<CorePlugin>();
            loader.AddComponent<Plugin>();
            return loader;
        }

        /// <summary>A stand of that prefab, put up in the world.</summary>
        public static ItemStand Place(string prefab, Vector3 at) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<ItemStand>();

        /// <summary>The item as a player carries it.</summary>
        public static ItemDrop.ItemData Carried(string item) => ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData;

        /// <summary>What a player does at a stand: asks whether it takes the item, and puts it up if so.</summary>
        public static bool PutUp(ItemStand stand, string item)
        {
            if (!stand.CanAttach(Carried(item))) return false;
            stand.SetVisualItem(item.GetStableHashCode());
            return true;
        }

        /// <summary>The model the stand shows, if any.</summary>
        public static GameObject Shown(ItemStand stand)
        {
            var attach = stand.GetAttach(null);
            return attach.childCount > 0 ? attach.GetChild(0).gameObject : null;
        }

        /// <summary>Whether the stand shows a copy of the item's ground model: ours, rather than the game's attach model.</summary>
        public static bool Ours(ItemStand stand, string item)
        {
            var shown = Shown(stand);
            return shown != null && (shown.transform.Find(item) != null || shown.transform.Find("attach") != null);
        }

        /// <summary>Whether the shown model waits, hidden, to be fitted in a later frame.</summary>
        public static bool Waiting(ItemStand stand)
        {
            var shown = Shown(stand);
            return shown != null && shown.GetComponentsInChildren<Renderer>().Any(r => !r.enabled);
        }

        /// <summary>The box around what the stand shows.</summary>
        public static Bounds Size(ItemStand stand)
        {
            var parts = Shown(stand).GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToList();
            var box = parts[0].bounds;
            foreach (var r in parts) box.Encapsulate(r.bounds);
            return box;
        }

        public static bool PegsDrawn(ItemStand stand) =>
            stand.GetComponentsInChildren<Renderer>().Where(r => r.name == "peg").All(r => r.enabled);

        public static bool Stretched(ItemStand stand)
        {
            var top = stand.transform.Find("top");
            return top != null && top.localScale.y > 1.0001f;
        }

        /// <summary>An item prefab in the ObjectDB, carried with an icon.</summary>
        public static GameObject Item(string name, ItemDrop.ItemData.ItemType type)
        {
            var item = new GameObject(name);
            var data = item.AddComponent<ItemDrop>().m_itemData;
            data.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            data.m_shared.m_itemType = type;
            data.m_shared.m_icons = new[] { new Sprite() };
            data.m_dropPrefab = item;
            ObjectDB.instance.m_items.Add(item);
            return item;
        }

        static GameObject Stand(string name, ItemStand.OrientationType orientation, Quaternion hold, Vector3 attach)
        {
            var stand = new GameObject(name);
            stand.AddComponent<Piece>();
            var itemStand = stand.AddComponent<ItemStand>();
            itemStand.m_orientationType = orientation;
            itemStand.m_supportedTypes.Add(ItemDrop.ItemData.ItemType.OneHandedWeapon);
            itemStand.m_supportedTypes.Add(ItemDrop.ItemData.ItemType.Fish);
            itemStand.m_supportedItems.Add(ObjectDB.instance.GetItemPrefab(Turnip).GetComponent<ItemDrop>());
            var point = Child("attach", stand.transform);
            point.transform.localPosition = attach;
            point.transform.localRotation = hold;
            ZNetScene.instance.m_prefabs.Add(stand);
            return stand;
        }

        static GameObject Child(string name, Transform parent)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            return child;
        }

        /// <summary>A part drawn as a blank box of that size.</summary>
        public static GameObject Box(string name, Transform parent, Vector3 at, Vector3 size, Material material = null)
        {
            var part = Child(name, parent);
            part.transform.localPosition = at;
            part.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
            var renderer = part.AddComponent<MeshRenderer>();
            if (material != null) renderer.sharedMaterials = new[] { material };
            return part;
        }
    }
}
