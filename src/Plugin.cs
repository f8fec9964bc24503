/*
 * Makes single-hand copies of the four Berserkir axe variants and keeps them registered whenever
 * the item database or the network scene is built or copied. Harmony hooks on ObjectDB and
 * ZNetScene call Register, which clones each variant into a hidden root and gives it the black
 * metal axe's equip type and attack animations. Register also copies the variant's native recipe,
 * and Network then adds the clones to the scene's prefab list and hash lookup. Two attack hooks
 * scale animation speed while the held weapon is a clone. VanillaVisuals shows other peers the
 * black metal axe and stores the real clone hash under separate keys. Shared state is the static
 * Instance and the failed flag, which stops all further registration after the first caught error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SingleBerserkir
{
    [BepInPlugin(Id, "Single Berserkir", Version)]
    public sealed class Plugin:BaseUnityPlugin
    {
        public const string Id = "au.quarazo.singleberserkir", Version = "0.1.1";
        public const string PrefabName = "SB_AxeBerserkir";
        /// <summary>
        /// Set in Awake; every static patch class reaches the prefab, recipe and config state
        /// through it, so Awake must run before any patched method fires.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Calling MemberwiseClone through reflection gives a shallow copy, so nested objects stay
        /// shared; that is why CreateItem copies the shared data and each Attack separately.
        /// </summary>
        internal static readonly MethodInfo CloneObject = AccessTools.Method(typeof(object), "MemberwiseClone");
        /// <summary>
        /// The three arrays are parallel by index: Sources[i] is cloned as Names[i] and shown as
        /// Titles[i], so "AxeBerzerkrNature" becomes "SB_AxeBerserkirNature".
        /// </summary>
        internal static readonly string[] Sources = {"AxeBerzerkr", "AxeBerzerkrBlood", "AxeBerzerkrNature", "AxeBerzerkrLightning"};
        internal static readonly string[] Names = {"SB_AxeBerserkir", "SB_AxeBerserkirBlood", "SB_AxeBerserkirNature", "SB_AxeBerserkirLightning"};
        internal static readonly string[] Titles = {"Berserkir axe", "Bleeding Berserkir axe", "Primal Berserkir axe", "Thundering Berserkir axe"};
        /// <summary>
        /// Keyed by the source variant's name, not the clone's; recipe lookup and requirement
        /// remapping in Register depend on that.
        /// </summary>
        readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        readonly Dictionary<string, Recipe> recipes = new Dictionary<string, Recipe>();
        internal ConfigEntry<float> SwingSpeed;
        /// <summary>
        /// The inactive parent keeps clones dormant as templates, and DontDestroyOnLoad keeps them
        /// across scene loads.
        /// </summary>
        GameObject root;
        /// <summary>
        /// Once set, Register and Network return early for the rest of the session.
        /// </summary>
        bool failed;

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class DB
        {
            /// <summary>
            /// Registering in the prefix puts the clones into the lists before the native Awake
            /// indexes them.
            /// </summary>
            static void Prefix(ObjectDB __instance) { Instance.Register(__instance); }
            static void Postfix() { Instance.Network(ZNetScene.instance); }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static class CopyDB
        {
            static void Postfix(ObjectDB __instance)
            {
                Instance.Register(__instance);
                // This runs after the copy, so the item and recipe lookups are rebuilt by calling
                // the non-public UpdateRegisters.
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(__instance, null);
                Instance.Network(ZNetScene.instance);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class Scene
        {
            static void Prefix(ZNetScene __instance)
            {
                // Repeat calls are cheap: existing clones and recipes are reused, never rebuilt.
                Instance.Register(ObjectDB.instance);
                if (Instance.failed) return;
                // Clones go into m_prefabs before the native Awake hashes that list; the postfix
                // then also fills the named lookup.
                foreach (GameObject item in Instance.prefabs.Values)
                    if (!__instance.m_prefabs.Contains(item)) __instance.m_prefabs.Add(item);
            }
            static void Postfix(ZNetScene __instance) { Instance.Network(__instance); }
        }

        [HarmonyPatch(typeof(Attack), "Start")]
        static class StartAttack
        {
            /// <summary>
            /// A false result means no attack started, so the speed is left alone.
            /// </summary>
            static void Postfix(bool __result, ItemDrop.ItemData ___m_weapon, ZSyncAnimation ___m_zanim)
            {
                if (__result && IsSingle(___m_weapon) && ___m_zanim)
                    ___m_zanim.SetSpeed(Instance.SwingSpeed.Value);
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        static class AnimationSpeed
        {
            /// <summary>
            /// Scales the animation event's speed argument: an event speed of 0.8 with a multiplier
            /// of 1.25 becomes 1.0.
            /// </summary>
            static void Prefix(ref float __0, Character ___m_character)
            {
                var holder = ___m_character as Humanoid;
                if (holder && holder.InAttack() && IsSingle(holder.GetCurrentWeapon()))
                    __0 *= Instance.SwingSpeed.Value;
            }
        }

        void Awake()
        {
            Instance = this;
            SwingSpeed = Config.Bind("Combat", "AttackSpeed", 1.25f, new ConfigDescription(
                "One-handed axe animation speed multiplier. 1 = normal; 1.25 = 25% faster. Use matching settings on all peers.",
                new AcceptableValueRange<float>(1f, 2f)));
            root = new GameObject("SingleBerserkir_Prefabs");
            root.SetActive(false);
            DontDestroyOnLoad(root);
            new Harmony(Id).PatchAll();
            Logger.LogInfo("Single Berserkir " + Version + " loaded.");
        }

        internal static T Copy<T>(T value) where T:class { return (T)CloneObject.Invoke(value, null); }

        internal static GameObject CreateItem(GameObject source, GameObject axe, Transform parent)
        {
            // Built under the inactive root so nothing activates half-made; on any error the clone
            // is destroyed and the exception passed on to Register, which sets failed.
            GameObject clone = Instantiate(source, parent, false);
            try
            {
                int index = Array.IndexOf(Sources, source.name);
                if (index < 0) throw new InvalidOperationException("Unknown Berserkir variant.");
                clone.name = Names[index];

                ItemDrop drop = clone.GetComponent<ItemDrop>();
                // The shared data is replaced with a shallow copy so the edits below do not alter
                // the source variant's shared data.
                drop.m_itemData = source.GetComponent<ItemDrop>().m_itemData.Clone();
                ItemDrop.ItemData.SharedData data = drop.m_itemData.m_shared = Copy(drop.m_itemData.m_shared);
                ItemDrop.ItemData.SharedData template = axe.GetComponent<ItemDrop>().m_itemData.m_shared;

                // Preserve runtime variant type/values, but expose an honest shield-free weapon.
                data.m_name = Titles[index];
                data.m_description += "\nForged for a single hand. Leaves your other hand free for a shield.";
                // Equip type, animation state and attach override come from the black metal axe;
                // damage and other values stay those of the variant.
                data.m_itemType = template.m_itemType;
                data.m_animationState = template.m_animationState;
                data.m_attachOverride = template.m_attachOverride;
                data.m_attack = Copy(data.m_attack);
                data.m_secondaryAttack = Copy(data.m_secondaryAttack);
                AdaptAnimation(data.m_attack, template.m_attack);
                AdaptAnimation(data.m_secondaryAttack, template.m_secondaryAttack);
                // IsSingle recognises the weapon by this drop prefab's name.
                drop.m_itemData.m_dropPrefab = clone;

                BuildVisual(clone, axe);
                clone.SetActive(true);
                return clone;
            }
            catch { DestroyImmediate(clone); throw; }
        }

        static void AdaptAnimation(Attack target, Attack template)
        {
            // Only the animation fields change; every other field of the copied Attack keeps the
            // variant's value.
            target.m_attackAnimation = template.m_attackAnimation;
            target.m_attackChainLevels = template.m_attackChainLevels;
            target.m_attackRandomAnimations = template.m_attackRandomAnimations;
            target.m_attackType = template.m_attackType;
        }

        static void BuildVisual(GameObject item, GameObject axe)
        {
            // Builds a new attach node: the variant's first mesh is posed where the black metal
            // axe's mesh sits, then the variant's own attach nodes are removed.
            Transform source = item.transform.Find("attach"),
                standard = axe.transform.Find("attach");
            MeshFilter model = source ? source.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault() : null;
            MeshFilter native = standard ? standard.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault() : null;
            if (!model || !native || !model.sharedMesh)
                throw new InvalidOperationException("Native axe visual layout changed.");

            Transform holder = new GameObject("single_attach").transform;
            holder.SetParent(item.transform, false);
            GameObject copy = Instantiate(model.gameObject, holder, false);
            copy.name = "BerserkirModel";
            // Converts the native mesh's world pose into its attach's local space, so the copy
            // sits in the holder as the native mesh sits in the axe's attach.
            copy.transform.localPosition = standard.InverseTransformPoint(native.transform.position);
            copy.transform.localRotation = Quaternion.Inverse(standard.rotation) * native.transform.rotation;
            copy.transform.localScale = native.transform.localScale;

            // Direct children of the variant's attach that carry no mesh are copied onto the
            // model, keeping their pose relative to it.
            foreach (Transform part in source)
                if (!part.GetComponent<MeshFilter>())
                {
                    Vector3 position = model.transform.InverseTransformPoint(part.position);
                    Quaternion rotation = Quaternion.Inverse(model.transform.rotation) * part.rotation;
                    GameObject puppet = Instantiate(part.gameObject, copy.transform, false);
                    puppet.transform.localPosition = position;
                    puppet.transform.localRotation = rotation;
                }

            // The axe's "equiped" child, if present, is copied into the holder under the same
            // name.
            Transform equipped = standard.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == "equiped");
            if (equipped) Instantiate(equipped.gameObject, holder, false).name = "equiped";

            // Children are snapshotted with ToArray because they are destroyed during the loop.
            foreach (Transform old in item.transform.Cast<Transform>().ToArray())
                if (old != holder && (old.name == "attach" || old.name == "attach_skin" || old.name == "attach_back"))
                    DestroyImmediate(old.gameObject);
            // Renamed last, so transform.Find("attach") now returns the new node.
            holder.name = "attach";
        }

        internal static Recipe CreateRecipe(Recipe source, GameObject item)
        {
            // Instantiate copies the recipe, and each requirement is copied too, so remapping in
            // Register does not touch the native recipe.
            Recipe recipe = Instantiate(source);
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item.GetComponent<ItemDrop>();
            recipe.m_resources = source.m_resources.Select(Copy).ToArray();
            return recipe;
        }

        internal void Register(ObjectDB db)
        {
            if (failed || !db) return;
            try
            {
                // Without the template axe this returns without setting failed, so a later call
                // can still register.
                GameObject axe = db.m_items.FirstOrDefault(x => x && x.name == "AxeBlackMetal");
                if (!axe) return;
                for (int i = 0; i < Sources.Length; i++)
                {
                    GameObject drop = db.m_items.FirstOrDefault(x => x && x.name == Sources[i]);
                    // Missing variants are skipped, and built clones are reused for every later
                    // database.
                    if (!drop || prefabs.ContainsKey(Sources[i])) continue;
                    if (db.m_items.Any(x => x && x.name == Names[i])) throw new InvalidOperationException("Duplicate Single Berserkir prefab name.");
                    prefabs.Add(Sources[i], CreateItem(drop, axe, root.transform));
                }

                foreach (KeyValuePair<string, GameObject> pair in prefabs.ToArray())
                {
                    // Each database has its own lists, so clones and recipes are re-added on every
                    // pass.
                    if (!db.m_items.Contains(pair.Value)) db.m_items.Add(pair.Value);
                    // Use only native recipe data. No manual station or version is invented here.
                    Recipe source = db.m_recipes.FirstOrDefault(x => x && x.m_item && x.m_item.name == pair.Key);
                    if (!source || !prefabs.ContainsKey(Sources[0])) continue;
                    // A recipe built earlier is only re-added, never rebuilt.
                    if (recipes.TryGetValue(pair.Key, out Recipe recipe)) { if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe); continue; }
                    recipe = CreateRecipe(source, pair.Value);
                    // A requirement naming a variant is switched to its clone: a cost of
                    // "AxeBerzerkr" becomes "SB_AxeBerserkir".
                    foreach (Piece.Requirement requirement in recipe.m_resources)
                        if (requirement.m_resItem && prefabs.TryGetValue(requirement.m_resItem.name, out GameObject cost))
                            requirement.m_resItem = cost.GetComponent<ItemDrop>();
                    recipes.Add(pair.Key, recipe);
                    Logger.LogInfo("Registered " + pair.Value.name + " with native recipe at " + source.m_craftingStation.name + ", level " + source.m_minStationLevel);
                    if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
                }
            }
            catch (Exception exception) { failed = true; Logger.LogError("Single Berserkir registration failed: " + exception); }
        }

        internal void Network(ZNetScene scene)
        {
            if (!scene || failed) return;
            // The non-public named lookup maps the stable hash of a prefab name to its prefab; a
            // different object already under a clone's hash stops registration with an exception.
            Dictionary<int, GameObject> named = (Dictionary<int, GameObject>)AccessTools.Field(
                typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            foreach (GameObject item in prefabs.Values)
            {
                int hash = item.name.GetStableHashCode();
                if (named.TryGetValue(hash, out GameObject existing) && existing != item)
                    throw new InvalidOperationException("Single Berserkir prefab hash collision.");
                if (!scene.m_prefabs.Contains(item)) scene.m_prefabs.Add(item);
                named[hash] = item;
            }
        }

        /// <summary>
        /// Returns false for a null item or one without a drop prefab.
        /// </summary>
        internal static bool IsSingle(ItemDrop.ItemData item) { return item != null && item.m_dropPrefab && Array.IndexOf(Names, item.m_dropPrefab.name) >= 0; }
    }

    static class VanillaVisuals
    {
        /// <summary>
        /// Hash that other peers see in the shared equipment slots while a clone is held.
        /// </summary>
        internal static readonly int Fallback = "AxeBlackMetal".GetStableHashCode();
        internal static readonly int HandKey = "au.quarazo.singleberserkir.rightHand".GetStableHashCode();
        internal static readonly int BackKey = "au.quarazo.singleberserkir.rightBack".GetStableHashCode();
        static readonly int[] Custom = Array.ConvertAll(Plugin.Names, n => n.GetStableHashCode());
        internal static bool IsCustom(int hash) { return Array.IndexOf(Custom, hash) >= 0; }

        /// <summary>
        /// Only the owner writes. Equipping a clone stores its hash under the marker and the black
        /// metal axe hash in the slot; any other item clears the marker to 0 and is stored as is.
        /// </summary>
        internal static void Publish(ZDO data, bool owner, int slot, int marker, int actual)
        {
            if (data == null || !owner) return;
            bool custom = IsCustom(actual);
            data.Set(marker, custom ? actual : 0);
            data.Set(slot, custom ? Fallback : actual);
        }

        /// <summary>
        /// Swaps back only when the slot holds the black metal axe hash and the marker names a
        /// clone this peer's ObjectDB knows; otherwise the black metal axe is shown.
        /// </summary>
        internal static int Resolve(ZDO data, int marker, int publicHash)
        {
            if (data == null || publicHash != Fallback) return publicHash;
            int actual = data.GetInt(marker, 0);
            return IsCustom(actual) && ObjectDB.instance && ObjectDB.instance.GetItemPrefab(actual) ? actual : publicHash;
        }

        [HarmonyPatch(typeof(VisEquipment), "SetRightItemVisual")]
        static class PublishHand
        {
            static void Postfix(int __0, ZNetView ___m_nview, bool ___m_isPlayer)
            {
                if (___m_isPlayer && ___m_nview) Publish(___m_nview.GetZDO(), ___m_nview.IsOwner(),
                    ZDOVars.s_rightItem, HandKey, __0);
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "SetRightBackItem")]
        static class PublishBack
        {
            static void Postfix(int __0, ZNetView ___m_nview, bool ___m_isPlayer)
            {
                if (___m_isPlayer && ___m_nview) Publish(___m_nview.GetZDO(), ___m_nview.IsOwner(),
                    ZDOVars.s_rightBackItem, BackKey, __0);
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "SetRightHandEquipped")]
        static class ResolveHand
        {
            static void Prefix(ref int __0, ZNetView ___m_nview, bool ___m_isPlayer)
            {
                // The first argument is the right-hand item hash about to be shown.
                if (___m_isPlayer && ___m_nview) __0 = Resolve(___m_nview.GetZDO(), HandKey, __0);
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "SetBackEquipped")]
        static class ResolveBack
        {
            static void Prefix(ref int __1, ZNetView ___m_nview, bool ___m_isPlayer)
            {
                // For the back slot the item hash is the second argument.
                if (___m_isPlayer && ___m_nview) __1 = Resolve(___m_nview.GetZDO(), BackKey, __1);
            }
        }
    }
}
