/*
 * xUnit tests that write a config file, load the plug-in through Program.Load, place creatures on
 * the x axis and step 0.1 s frames. They then check positions, targets, ownership, collisions,
 * damage, nameplates and the captured console log. Each test gets a fresh instance whose
 * constructor resets the shared static state and whose Dispose destroys the manager.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using Drarizo.TameLeash;
using HarmonyLib;
using UnityEngine;
using Xunit;

// Ann, the local player, at 0 on the x axis, then the plug-in. One class: tests run one at a time (patches are global).
public class PluginTests : IDisposable
{
    private readonly StringWriter _log = new StringWriter();
    private readonly Player _ann;
    private GameObject _manager;

    public PluginTests()
    {
        // Statics survive between tests. The console is captured for the log checks, and the
        // character list and plug-in registry are emptied. Time jumps 100 s so that timestamps
        // left in static fields by an earlier test lie far in the past.
        Console.SetOut(_log);
        Character.GetAllCharacters().Clear();
        Chainloader.PluginInfos.Clear();
        Time.time += 100f;
        _ann = Player.m_localPlayer = Prefabs.Spawn<Player>("Ann", new Vector3());
    }

    public void Dispose() { UnityEngine.Object.Destroy(_manager); }

    private void Load(params string[] settings)
    {
        Directory.CreateDirectory("BepInEx/config");
        // The path that ConfigFile reads for this GUID. Each argument is one line, either a
        // [Section] or Key = Value.
        File.WriteAllLines("BepInEx/config/drarizo.TameLeash.cfg", settings);
        _manager = Program.Load();
    }

    private void Run(float seconds)
    {
        // Rounded because seconds * 10 in float may land just under a whole number, which would
        // drop a frame.
        for (int frame = 0; frame < Math.Round(seconds * 10); frame++)
            Program.Frame(_manager);
    }

    private static MonsterAI Tame(string name, float x, Component follow) { return Program.Tame(name, x, follow); }
    private static Character Wild(string name, float x) { return Prefabs.Spawn<Character>(name, new Vector3(x, 0f, 0f)); }
    private static float X(Component c) { return c.transform.position.x; }
    private static void Move(Component c, float x) { c.transform.position = new Vector3(x, 0f, 0f); }
    private static Traverse Target(MonsterAI ai) { return Traverse.Create(ai).Field("m_targetCreature"); }

    private static float Hit(Character c, Character attacker)
    {
        float health = c.m_health;
        c.Damage(new HitData { m_damage = 10f, m_attacker = attacker });
        return health - c.m_health;
    }

    [Fact]
    public void Loading()
    {
        Load("[Follow]", "Follow Distance = 40");
        // The test expects 40 to be held at 30 by the setting's acceptable range.
        Assert.Equal(30f, Plugin.FollowDistance.Value);
        Assert.Equal("[Info   :DorraTia] DorraTia 1.8.0 loaded.\n", _log.ToString());
    }

    [Fact]
    public void StartChecks()
    {
        // A registry entry under another plug-in's GUID should raise the also-installed warning,
        // and Follow Distance 5 the keep-away warning.
        Chainloader.PluginInfos["blacks7ar.FollowDistance"] = null;
        Load("[Follow]", "Follow Distance = 5", "[Debug]", "Debug Log = true");
        Assert.Matches("(?s)BaseAI.Follow patched by: drarizo.TameLeash .*BaseAI.FindEnemy patched by: drarizo.TameLeash " +
                       ".*Keep Away Distance to 3 or less.*FollowDistance is also installed", _log.ToString());
    }

    [Fact]
    public void PassThroughAndUnloading()
    {
        Load("[Debug]", "Debug Log = true");
        Collider ann = _ann.GetComponent<Collider>(), bob = Prefabs.Spawn<Player>("Bob", new Vector3()).GetComponent<Collider>();
        Collider wolf = Tame("Wolf", 2f, _ann).GetComponent<Collider>(), boar = Tame("Boar", 3f, null).GetComponent<Collider>();
        Tame("Deer", 7f, _ann).GetComponent<Collider>().isTrigger = true;
        Wild("Troll", 4f);
        Run(0.1f);
        // Two players times the two tames with solid colliders gives 4 pairs. The Deer's trigger
        // collider is left out and the wild Troll is not counted.
        Assert.Contains("mode All: 4 player/tame collider pairs", _log.ToString());
        Plugin.PassThroughTames.Value = PassThroughMode.Off;
        Run(0.3f);
        Assert.False(Physics.GetIgnoreCollision(ann, wolf));
        Plugin.PassThroughTames.Value = PassThroughMode.Following;
        Run(0.3f);
        // Following mode pairs a tame only with the player it follows. Ann and Wolf are paired,
        // but not Bob and Wolf, nor Ann and the Boar, which follows no one.
        Assert.False(Physics.GetIgnoreCollision(bob, wolf) || Physics.GetIgnoreCollision(ann, boar));
        Assert.True(Physics.GetIgnoreCollision(ann, wolf));
        UnityEngine.Object.Destroy(_manager);
        // Destroying the manager restores collisions and removes every patch.
        Assert.False(Physics.GetIgnoreCollision(ann, wolf) || Harmony.HasAnyPatches(Plugin.ModGuid));
    }

    [Fact]
    public void FollowDistance()
    {
        Load();
        MonsterAI wolf = Tame("Wolf", 20f, _ann), pup = Tame("Pup", 6f, Tame("Lox", 0f, null));
        Run(4f);
        Assert.Equal(9f, X(wolf), 0);
        // Pup follows a tame, so the patch leaves it to the game's Follow, which in this stub
        // stops inside 3 m.
        Assert.Equal(3f, X(pup), 0);
        Plugin.FollowDistance.Value = 5f;
        Run(0.1f);
        Assert.InRange(X(wolf), 8.6f, 8.8f);
    }

    [Fact]
    public void KeepAway()
    {
        Load("[Follow]", "Follow Distance = 5");
        MonsterAI wolf = Tame("Wolf", 2f, _ann);
        Run(4f);
        Plugin.FollowDistance.Value = 9f;
        Run(2f);
        Move(_ann, -3f);
        Run(0.1f);
        Move(_ann, 0f);
        Run(2.9f);
        Assert.Equal(2f, X(wolf));
        Run(4f);
        // After Follow Distance rises to 9, the wolf backs away to 1 m inside it, at 8.
        Assert.Equal(8f, X(wolf), 0);
    }

    [Fact]
    public void GuardAndReleaseRadius()
    {
        Load("[General]", "Release Radius = 10");
        MonsterAI wolf = Tame("Wolf", 20f, _ann);
        Character troll = Wild("Troll", 25f);
        // The Troll 25 m from Ann is beyond Guard Radius, and at 19 m it is taken. At 21 m it is
        // dropped, because the release radius is raised from 10 to Guard Radius.
        Run(0.1f);
        Assert.Null(Target(wolf).GetValue());
        Move(troll, 19f);
        Run(0.2f);
        Assert.Same(troll, Target(wolf).GetValue());
        Move(troll, 21f);
        Run(0.1f);
        Assert.Null(Target(wolf).GetValue());
    }

    [Fact]
    public void DebugLog()
    {
        Load("[Debug]", "Debug Log = true");
        Tame("Wolf", 20f, _ann);
        Wild("Troll", 25f);
        Run(3f);
        // Three parts mean two log lines in 3 s, one every 2 s.
        Assert.Equal(3, _log.ToString().Split("[FOLLOW] Wolf: ").Length);
        Assert.Contains("target none, ignores Troll beyond Guard Radius, follows", _log.ToString());
    }

    [Fact]
    public void Defense()
    {
        Load("[Defense]", "Base Reduction = 10");
        Character wolf = Tame("Wolf", 1f, null).GetComponent<Character>();
        ZoneSystem.instance.SetGlobalKey("defeated_dragon");
        ZoneSystem.instance.SetGlobalKey("defeated_fader");
        // With Base Reduction 10, these expectations mean 30 % at two bosses and 50 % at four,
        // while a wild Troll takes full damage.
        Assert.Equal(7f, Hit(wolf, null), 3);
        ZoneSystem.instance.SetGlobalKey("defeated_goblinking");
        ZoneSystem.instance.SetGlobalKey("defeated_queen");
        Assert.Equal(5f, Hit(wolf, null), 3);
        Assert.Equal(10f, Hit(Wild("Troll", 2f), null));
    }

    [Fact]
    public void Assist()
    {
        Load();
        MonsterAI wolf = Tame("Wolf", 5f, _ann);
        Character boar = Wild("Boar", 6f), troll = Wild("Troll", 15f);
        Run(0.1f);
        Hit(troll, _ann);
        // The hit is 9.6 s old at the first check, so the wolf is pulled back to the Troll. It is
        // 10.2 s old at the second, so the Boar is kept.
        Run(9.5f);
        Target(wolf).SetValue(boar);
        Run(0.1f);
        Assert.Same(troll, Target(wolf).GetValue());
        Run(0.5f);
        Target(wolf).SetValue(boar);
        Run(0.1f);
        Assert.Same(boar, Target(wolf).GetValue());
    }

    [Fact]
    public void HandOver()
    {
        Load();
        Player bob = Prefabs.Spawn<Player>("Bob", new Vector3());
        bob.GetComponent<ZNetView>().GetZDO().SetOwner(2L);
        MonsterAI wolf = Tame("Wolf", 20f, bob), horse = Tame("Horse", 20f, bob);
        horse.gameObject.AddComponent<Tameable>().m_haveRider = true;
        // Wolf's ZDO goes to Bob's session 2 and its AI is skipped, so it does not move. The
        // ridden Horse stays owned here.
        Run(1f);
        Assert.Equal(2L, wolf.GetComponent<ZNetView>().GetZDO().GetOwner());
        Assert.Equal(20f, X(wolf));
        Assert.True(horse.GetComponent<ZNetView>().IsOwner());
    }

    [Fact]
    public void AlwaysShowAndSleepingLabel()
    {
        Load();
        MonsterAI wolf = Tame("Wolf", 25f, _ann);
        Tame("Boar", 35f, _ann).m_sleeping = wolf.m_sleeping = true;
        // The Wolf at 25 m keeps a nameplate beyond EnemyHud's 10 m because it follows Ann, while
        // the Boar at 35 m gets none.
        Run(6f);
        Assert.Equal("Wolf <color=#7FE0FF>[zZz]</color>", Assert.Single(EnemyHud.instance.m_huds.Values).m_name);
        Plugin.SleepingLabel.Value = "";
        // An empty label removes the suffix.
        Assert.Equal("Wolf", wolf.GetComponent<Character>().GetHoverName());
    }
}
