// Does the host's part: loads the plug-in as the mod loader does, then plays the game's side so that
// each job of the plug-in runs through its patches, and prints what the game then sees.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SingleBerserkir.Example
{
    static class Program
    {
        /// <summary>
        /// Set in step 3 to the copied database; Name resolves every hash through it, so Name must
        /// not be called before that step.
        /// </summary>
        static ObjectDB db;

        static void Main()
        {
            Console.WriteLine("1. Load");
            // The new object is active, so AddComponent runs the plug-in's Awake at once, the way
            // the loader starting it would.
            Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Console.WriteLine("AttackSpeed = " + plugin.SwingSpeed.Value);

            Console.WriteLine("\n2. Register");
            List<GameObject> prefabs = World.Items();
            // The database gets its own copy of the list, so prefabs keeps only the host's six
            // objects while anything registration adds goes into first.m_items.
            ObjectDB first = World.Database(new List<GameObject>(prefabs));
            foreach (GameObject item in first.m_items.Where(x => x.name.StartsWith("SB_")))
            {
                // This placement is set beside the standard axe's mesh printed below;
                // RegisterAddsOneHandedCopies expects the two to be equal.
                Transform model = item.transform.Find("attach").Find("BerserkirModel");
                Console.WriteLine(Describe(item) + ", children " + Tree(item.transform) + "\n  BerserkirModel from attach: " + model.localPosition + " " + model.localRotation);
            }
            // World.Items puts AxeBlackMetal first, so index 0 is the standard axe.
            Transform mesh = prefabs[0].transform.Find("attach").Find("model");
            Console.WriteLine("AxeBlackMetal mesh from attach: " + mesh.localPosition + " " + mesh.localRotation);
            foreach (Recipe recipe in first.m_recipes.Where(x => x.name.StartsWith("Recipe_SB_")))
                Console.WriteLine(recipe.name + ": " + recipe.m_craftingStation.name + " level " + recipe.m_minStationLevel + ", needs " + string.Join(", ", recipe.m_resources.Select(x => x.m_resItem.name)));
            // Skip(2) passes over the axe and the metal, leaving the two-handed source axes, whose
            // lines show they keep their two-handed values.
            foreach (GameObject item in prefabs.Skip(2)) Console.WriteLine(Describe(item));

            Console.WriteLine("\n3. Copy");
            // The empty fill wakes an empty database, which CopyOtherDB then fills from first.
            db = World.Wake<ObjectDB>("ObjectDB", x => { });
            db.CopyOtherDB(first);
            // Count set beside Distinct shows whether anything was registered twice while copying.
            Console.WriteLine(db.m_items.Count + " items, " + db.m_items.Distinct().Count() + " distinct; " + db.m_recipes.Count + " recipes, " + db.m_recipes.Distinct().Count() + " distinct");
            Console.WriteLine("GetItemPrefab(hash of " + Plugin.PrefabName + "): " + Name(Plugin.PrefabName.GetStableHashCode()));

            Console.WriteLine("\n4. Network");
            // The scene is filled only with the host's prefabs, so each lookup below finds a
            // plug-in item only if registration put it there; a miss gives null and the .name call
            // throws.
            ZNetScene scene = World.Wake<ZNetScene>("_NetScene", x => x.m_prefabs.AddRange(prefabs));
            foreach (string name in Plugin.Names) Console.WriteLine("GetPrefab(hash of " + name + "): " + scene.GetPrefab(name.GetStableHashCode()).name);

            Console.WriteLine("\n5. Swing speed");
            Humanoid player = World.Player();
            ZSyncAnimation animation = player.GetComponent<ZSyncAnimation>();
            foreach (string name in new[] {Plugin.PrefabName, "AxeBlackMetal"})
            {
                player.m_rightItem = db.GetItemPrefab(name.GetStableHashCode()).GetComponent<ItemDrop>().m_itemData;
                // Start returns false while an attack is still on, so m_currentAttack is cleared
                // below before the next item.
                Console.Write(name + ": attack started " + player.m_rightItem.m_shared.m_attack.Start(player, animation) + ", speed " + animation.m_speed);
                player.GetComponent<CharacterAnimEvent>().Speed(0.5f);
                Console.WriteLine(", after Speed(0.5) " + animation.m_speed);
                player.m_currentAttack = null;
                // Puts the speed back to 1 so the second item starts from the same value.
                animation.SetSpeed(1f);
            }

            Console.WriteLine("\n6. Visuals");
            // One ZDO is shared by both equipments: the owner writes to it, and the peer only
            // reads it, since the stub setters write only when IsOwner is true.
            ZDO zdo = new ZDO();
            VisEquipment owner = World.Equipment(zdo, true), peer = World.Equipment(zdo, false);
            Func<int, string> slot = key => Name(zdo.GetInt(key, 0));
            foreach (string name in new[] {"SB_AxeBerserkirBlood", "AxeBlackMetal"})
            {
                owner.SetRightItemVisual(name.GetStableHashCode());
                owner.SetRightBackItem(name.GetStableHashCode());
                // The ZDO slots show what other clients receive, and the two marker keys show what
                // is kept beside them.
                Console.WriteLine("Owner shows " + name + ": ZDO slots " + slot(ZDOVars.s_rightItem) + ", " + slot(ZDOVars.s_rightBackItem) + "; markers " + slot(VanillaVisuals.HandKey) + ", " + slot(VanillaVisuals.BackKey));
                // The peer is fed the hashes read back from the ZDO, as a remote client would get
                // them.
                peer.SetRightHandEquipped(zdo.GetInt(ZDOVars.s_rightItem, 0));
                peer.SetBackEquipped(0, zdo.GetInt(ZDOVars.s_rightBackItem, 0));
                Console.WriteLine("  peer shows " + Name(peer.m_rightItem) + " in hand, " + Name(peer.m_rightBackItem) + " on its back");
            }
        }

        static string Describe(GameObject item)
        {
            ItemDrop.ItemData.SharedData data = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            return item.name + ": \"" + data.m_name + "\", " + data.m_itemType + ", " + data.m_animationState + ", " + data.m_attack.m_attackAnimation;
        }

        /// <summary>
        /// Recursive: a child that has children of its own is followed by their list, so
        /// AxeBlackMetal gives "[attach [model, equiped]]".
        /// </summary>
        static string Tree(Transform parent) { return "[" + string.Join(", ", parent.Cast<Transform>().Select(x => x.name + (x.Cast<Transform>().Any() ? " " + Tree(x) : ""))) + "]"; }

        /// <summary>
        /// Hash 0 is the ZDO default for an empty slot; any other hash that is not in db makes
        /// GetItemPrefab return null and .name throw.
        /// </summary>
        static string Name(int hash) { return hash == 0 ? "0" : db.GetItemPrefab(hash).name; }
    }
}
