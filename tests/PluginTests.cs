/*
 * xUnit tests that load the plug-in through Load, build the game's side with World, drive the stub
 * game calls and assert what the patches should produce: the bound setting, one-handed copies with
 * recipes, registration into a copied database, network prefabs and a name collision, swing speed,
 * equipment visuals over a shared ZDO, and registration failures. Harmony patches,
 * ObjectDB.instance, ZNetScene.instance and the config file under the working directory are shared
 * across tests, so each test starts with Load and the config test deletes its file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using SingleBerserkir;
using SingleBerserkir.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class PluginTests
{
    // The plug-in and its patches are process-wide: each test loads it afresh, without the last
    // database and scene.
    static Plugin Load()
    {
        // UnpatchAll with the plug-in's id removes only the patches that id owns, so the next
        // AddComponent patches from scratch.
        new Harmony(Plugin.Id).UnpatchAll(Plugin.Id);
        // DestroyImmediate leaves instance pointing at a destroyed object, which then tests false.
        if (ObjectDB.instance) Object.DestroyImmediate(ObjectDB.instance.gameObject);
        if (ZNetScene.instance) Object.DestroyImmediate(ZNetScene.instance.gameObject);
        return new GameObject("BepInEx").AddComponent<Plugin>();
    }

    static ItemDrop.ItemData Data(List<GameObject> items, string name) { return items.Find(x => x.name == name).GetComponent<ItemDrop>().m_itemData; }

    static string Names(IEnumerable<Object> values) { return string.Join(" ", values.Select(x => x.name)); }

    [Fact]
    public void LoadBindsTheSettingAndPatches()
    {
        // With no config file yet, Bind returns the default, 1.25.
        Assert.Equal(1.25f, Load().SwingSpeed.Value);
        string path = Directory.CreateDirectory("BepInEx/config").FullName + "/" + Plugin.Id + ".cfg";
        // The section header selects [Combat], the # line is skipped, and the spaces around the
        // key and value are trimmed before 1.5 is parsed with the invariant culture.
        File.WriteAllText(path, "[Combat]\n# faster\nAttackSpeed = 1.5\n");
        try { Assert.Equal(1.5f, Load().SwingSpeed.Value); }
        finally { File.Delete(path); }
        // After several Loads the owners hold only the plug-in's id, which shows that unpatching
        // kept patches from piling up.
        Assert.Equal(new[] {Plugin.Id}, Harmony.GetPatchInfo(AccessTools.Method(typeof(ObjectDB), "Awake")).Owners);
    }

    [Fact]
    public void RegisterAddsOneHandedCopies()
    {
        Load();
        List<GameObject> prefabs = World.Items();
        ObjectDB db = World.Database(new List<GameObject>(prefabs));
        Transform mesh = prefabs[0].transform.Find("attach").Find("model");
        // Plugin.Names, Sources and Titles are paired by index, four entries each.
        for (int i = 0; i < 4; i++)
        {
            ItemDrop.ItemData single = Data(db.m_items, Plugin.Names[i]);
            ItemDrop.ItemData.SharedData data = single.m_shared, source = Data(prefabs, Plugin.Sources[i]).m_shared;
            // One tuple checks that the copy is one-handed throughout while its source keeps its
            // two-handed type and swing.
            Assert.Equal(("OneHandedWeapon OneHanded OneHandedWeapon OneHanded_swing", Plugin.Titles[i], "TwoHandedWeapon TwoHandedAxe_swing"),
                (data.m_itemType + " " + data.m_animationState + " " + data.m_attachOverride + " " + data.m_attack.m_attackAnimation, data.m_name, source.m_itemType + " " + source.m_attack.m_attackAnimation));
            Transform item = single.m_dropPrefab.transform, model = item.Find("attach").Find("BerserkirModel");
            Assert.Equal("attach: BerserkirModel equiped", Names(item.Cast<Transform>()) + ": " + Names(item.Find("attach").Cast<Transform>()));
            // Compared as strings because these structs have no equality here; the F2 format means
            // they agree to two decimals.
            Assert.Equal(mesh.localPosition + " " + mesh.localRotation, model.localPosition + " " + model.localRotation);
            // The first copy needs only the metal, and each later copy needs SB_AxeBerserkir plus
            // the metal, mirroring the sources' recipes checked on the next line.
            Assert.Equal(i == 0 ? "BlackMetal" : "SB_AxeBerserkir BlackMetal", Names(db.m_recipes.Find(x => x.name == "Recipe_" + Plugin.Names[i]).m_resources.Select(x => x.m_resItem)));
            Assert.Equal(i == 0 ? "BlackMetal" : "AxeBerzerkr BlackMetal", Names(db.m_recipes.Find(x => x.name == "Recipe_" + Plugin.Sources[i]).m_resources.Select(x => x.m_resItem)));
        }
    }

    [Fact]
    public void CopyRegistersIntoTheCopiedDatabase()
    {
        Load();
        // It never woke, so the plug-in first registers into the copy.
        ObjectDB other = new ObjectDB {m_items = World.Items()};
        // Made with new and never added to a GameObject, so it has no owner; CopyOtherDB only
        // reads its lists.
        other.m_recipes = World.Recipes(other.m_items);
        ObjectDB db = World.Wake<ObjectDB>("ObjectDB", x => { });
        db.CopyOtherDB(other);
        // Six host items plus four copies give 10, and four plus four recipes give 8; the Distinct
        // counts show nothing was registered twice.
        Assert.Equal((10, 10, 8, 8), (db.m_items.Count, db.m_items.Distinct().Count(), db.m_recipes.Count, db.m_recipes.Distinct().Count()));
        foreach (string name in Plugin.Names) Assert.Equal(name, db.GetItemPrefab(name.GetStableHashCode()).name);
    }

    [Fact]
    public void NetworkKnowsEachItemAndRefusesACollision()
    {
        Load();
        List<GameObject> prefabs = World.Items();
        ObjectDB db = World.Database(new List<GameObject>(prefabs));
        ZNetScene scene = World.Wake<ZNetScene>("_NetScene", x => x.m_prefabs.AddRange(prefabs));
        Assert.Equal((10, 8), (db.m_items.Count, db.m_recipes.Count));
        foreach (string name in Plugin.Names) Assert.Equal(name, scene.GetPrefab(name.GetStableHashCode()).name);
        // The second Load destroys the scene, so the one woken next holds only an object already
        // named Plugin.PrefabName.
        Load();
        World.Wake<ZNetScene>("_NetScene", x => x.m_prefabs.Add(new GameObject(Plugin.PrefabName)));
        // The stub's Wake runs Awake through MethodInfo.Invoke, which wraps the thrown exception,
        // so the test looks at InnerException.
        Assert.IsType<InvalidOperationException>(Record.Exception(() => World.Database(World.Items())).InnerException);
    }

    [Fact]
    public void SwingSpeedAppliesOnlyDuringStartedSingleAttacks()
    {
        Load();
        ObjectDB db = World.Database(World.Items());
        Humanoid player = World.Player();
        ZSyncAnimation animation = player.GetComponent<ZSyncAnimation>();
        CharacterAnimEvent events = player.GetComponent<CharacterAnimEvent>();
        player.m_rightItem = Data(db.m_items, "AxeBlackMetal");
        // With the standard axe, starting an attack leaves the speed at 1.
        Assert.Equal((true, 1f), (new Attack().Start(player, animation), animation.m_speed));
        events.Speed(0.5f);
        // The standard axe keeps the scale given to Speed, 0.5.
        float plain = animation.m_speed;
        player.m_currentAttack = null;
        player.m_rightItem = Data(db.m_items, Plugin.PrefabName);
        events.Speed(0.75f);
        Attack attack = new Attack();
        // No attack was on when 0.75 was set, so it stayed unscaled; starting with the plug-in's
        // item then sets the speed to 1.25.
        Assert.Equal((0.5f, 0.75f, true, 1.25f), (plain, animation.m_speed, attack.Start(player, animation), animation.m_speed));
        events.Speed(0.5f);
        // During that attack 0.5 becomes 0.5 × 1.25 = 0.625, and a second Start is refused while
        // the first is still on.
        Assert.Equal((0.625f, false, 0.625f), (animation.m_speed, attack.Start(player, animation), animation.m_speed));
    }

    [Fact]
    public void VisualsPublishAndResolveTheMarker()
    {
        Load();
        World.Database(World.Items());
        ZDO zdo = new ZDO();
        VisEquipment owner = World.Equipment(zdo, true), peer = World.Equipment(zdo, false);
        // The club hash belongs to no registered item; Fallback is the hash the ZDO slots are
        // expected to carry instead.
        int blood = Plugin.Names[1].GetStableHashCode(), axe = VanillaVisuals.Fallback, club = "Club".GetStableHashCode();
        owner.SetRightItemVisual(blood);
        owner.SetRightBackItem(blood);
        // The peer is not the owner, so nothing it sets reaches the ZDO.
        peer.SetRightItemVisual(club);
        // The owner's slots get the fallback while the marker keys keep the plug-in item's hash.
        Assert.Equal((axe, axe, blood, blood), (zdo.GetInt(ZDOVars.s_rightItem, 0), zdo.GetInt(ZDOVars.s_rightBackItem, 0), zdo.GetInt(VanillaVisuals.HandKey, 0), zdo.GetInt(VanillaVisuals.BackKey, 0)));
        foreach (VisEquipment equipment in new[] {owner, peer})
        {
            equipment.SetRightHandEquipped(axe);
            equipment.SetBackEquipped(club, axe);
            // Both the owner and the peer turn the fallback back into the plug-in item through the
            // markers, and the club in the left back slot passes through unchanged.
            Assert.Equal((blood, club, blood), (equipment.m_rightItem, equipment.m_leftBackItem, equipment.m_rightBackItem));
        }
        // The new empty database becomes ObjectDB.instance and holds none of the plug-in items.
        World.Wake<ObjectDB>("ObjectDB", x => { });
        peer.SetRightHandEquipped(axe);
        owner.SetRightItemVisual(club);
        // With the items gone, the peer keeps the hash as given, the owner writes the club as it
        // is, and the hand marker is cleared to 0.
        Assert.Equal((axe, club, 0), (peer.m_rightItem, zdo.GetInt(ZDOVars.s_rightItem, 0), zdo.GetInt(VanillaVisuals.HandKey, 0)));
    }

    [Theory]
    [InlineData("duplicate name")]
    [InlineData("missing mesh")]
    [InlineData("no standard axe")]
    public void RegistrationStopsOrWaitsOnUnexpectedData(string fault)
    {
        Load();
        List<GameObject> items = World.Items();
        if (fault == "duplicate name") items.Add(new GameObject(Plugin.PrefabName));
        // DestroyImmediate takes the blade off its parent, so Find("blade") on that axe returns
        // null afterwards.
        if (fault == "missing mesh") Object.DestroyImmediate(items[2].transform.Find("attach").Find("blade").gameObject);
        if (fault == "no standard axe") items[0].name = "AxeIron";
        int count = items.Count;
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        // The stub logger writes to Console, so redirecting Console.Out captures the error line
        // checked below.
        Console.SetOut(log);
        World.Database(items);
        Console.SetOut(console);
        // The list passed in is the database's own m_items, so an unchanged count shows that
        // nothing was added after the fault.
        Assert.Equal(count, items.Count);
        Assert.Equal(fault != "no standard axe", log.ToString().Contains("[Error  :Single Berserkir] Single Berserkir registration failed"));
        // A fresh, valid database gets only the six host items after an error, because
        // registration has stopped; with no standard axe it waited and registers into the later
        // one, giving 10.
        Assert.Equal(fault == "no standard axe" ? 10 : 6, World.Database(World.Items()).m_items.Count);
    }
}
