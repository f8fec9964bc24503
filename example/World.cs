// The game's side, built in code for the example and the tests.
using System;
using System.Collections.Generic;
using UnityEngine;
using AnimationState = ItemDrop.ItemData.SharedData.AnimationState;
using ItemType = ItemDrop.ItemData.SharedData.ItemType;

namespace SingleBerserkir.Example
{
    public static class World
    {
        // As in the game, the component wakes once its fields are filled.
        public static T Wake<T>(string name, Action<T> fill) where T:Component, new()
        {
            GameObject holder = new GameObject(name);
            // The holder starts inactive so AddComponent holds back Awake; SetActive(true) then
            // runs it after fill has set the fields.
            holder.SetActive(false);
            T component = holder.AddComponent<T>();
            fill(component);
            holder.SetActive(true);
            return component;
        }

        /// <summary>
        /// The list is stored as given, not copied, so anything registration adds to m_items also
        /// shows up in the caller's list.
        /// </summary>
        public static ObjectDB Database(List<GameObject> items) { return Wake<ObjectDB>("ObjectDB", db => { db.m_items = items; db.m_recipes = Recipes(items); }); }

        public static Humanoid Player()
        {
            GameObject body = new GameObject("Player");
            Humanoid player = body.AddComponent<Humanoid>();
            // CharacterAnimEvent.Speed reaches ZSyncAnimation through the Character, so all three
            // must share one object.
            body.AddComponent<ZSyncAnimation>();
            // Added after Humanoid because its Awake, which runs right here, looks up the
            // Character.
            body.AddComponent<CharacterAnimEvent>();
            return player;
        }

        public static VisEquipment Equipment(ZDO zdo, bool owner)
        {
            GameObject body = new GameObject("Player");
            VisEquipment equipment = body.AddComponent<VisEquipment>();
            // The ZDO and the owner flag are set directly; with owner false the stub setters leave
            // the ZDO untouched.
            ZNetView view = equipment.m_nview = body.AddComponent<ZNetView>();
            view.m_zdo = zdo;
            view.m_owner = owner;
            equipment.m_isPlayer = true;
            return equipment;
        }

        // The standard one-handed axe, a material and the four two-handed axes.
        public static List<GameObject> Items()
        {
            // The order matters: index 0 is the standard axe, index 1 the metal and index 2 the
            // first source, and Recipes and the callers rely on these indexes.
            GameObject axe = Item("AxeBlackMetal", "Black metal axe", ItemType.OneHandedWeapon, AnimationState.OneHanded);
            Transform attach = Child(axe.transform, "attach", new Vector3(0, 0.1f, 0));
            // 0.7071068 is the sine and cosine of 45 degrees, so this is a quarter turn about Y;
            // the blades below turn a quarter about Z instead.
            Mesh(Child(attach, "model", new Vector3(0.05f, 0.4f, -0.02f)), new Quaternion(0, 0.7071068f, 0, 0.7071068f));
            Child(attach, "equiped", new Vector3(0, -0.1f, 0));
            List<GameObject> items = new List<GameObject> {axe, new GameObject("BlackMetal")};
            // A bare ItemDrop with default data is enough for the metal, which only serves as a
            // recipe resource.
            items[1].AddComponent<ItemDrop>();
            foreach (string name in Plugin.Sources)
            {
                GameObject item = Item(name, "Two-handed " + name, ItemType.TwoHandedWeapon, AnimationState.TwoHandedAxe);
                attach = Child(item.transform, "attach", new Vector3(0, 0.2f, 0.1f));
                Mesh(Child(attach, "blade", new Vector3(0, 0.6f, 0)), new Quaternion(0, 0, 0.7071068f, 0.7071068f));
                // The tests expect the copies' attach to hold only BerserkirModel and equiped, so
                // neither this child nor the blade should carry over.
                Child(attach, "effect", new Vector3(0, 0.9f, 0.1f));
                items.Add(item);
            }
            return items;
        }

        static GameObject Item(string name, string title, ItemType type, AnimationState state)
        {
            GameObject item = new GameObject(name);
            ItemDrop.ItemData data = item.AddComponent<ItemDrop>().m_itemData;
            // The prefab points to itself, and the tests reach a registered copy's object through
            // m_dropPrefab.
            data.m_dropPrefab = item;
            data.m_shared.m_name = title;
            data.m_shared.m_itemType = data.m_shared.m_attachOverride = type;
            data.m_shared.m_animationState = state;
            // Animation names come from the enum name, so TwoHandedAxe gives "TwoHandedAxe_swing"
            // and "TwoHandedAxe_special".
            data.m_shared.m_attack.m_attackAnimation = state + "_swing";
            data.m_shared.m_secondaryAttack.m_attackAnimation = state + "_special";
            return item;
        }

        static Transform Child(Transform parent, string name, Vector3 position)
        {
            Transform child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = position;
            return child;
        }

        static void Mesh(Transform holder, Quaternion rotation)
        {
            holder.localRotation = rotation;
            // An empty Mesh only marks the holder as having one; the "missing mesh" test destroys
            // the first blade to make registration fail.
            holder.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        }

        // A native recipe for each two-handed axe; the variants consume the base axe.
        public static List<Recipe> Recipes(List<GameObject> items)
        {
            CraftingStation forge = new GameObject("forge").AddComponent<CraftingStation>();
            // Index 1 is the metal and index 2 is the first source axe, which the later variants
            // consume.
            ItemDrop metal = items[1].GetComponent<ItemDrop>(), axe = items[2].GetComponent<ItemDrop>();
            List<Recipe> recipes = new List<Recipe>();
            // The first source, at i == 2, needs level 3 and only the metal; each later one needs
            // level 4, the first source and the metal, so i == 3 gives [items[2], metal].
            for (int i = 2; i < items.Count; i++)
                recipes.Add(new Recipe {name = "Recipe_" + items[i].name, m_item = items[i].GetComponent<ItemDrop>(), m_craftingStation = forge, m_minStationLevel = i == 2 ? 3 : 4,
                    m_resources = i == 2 ? new[] {Need(metal)} : new[] {Need(axe), Need(metal)}});
            return recipes;
        }

        static Piece.Requirement Need(ItemDrop item) { return new Piece.Requirement {m_resItem = item}; }
    }
}
