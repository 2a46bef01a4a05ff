/*
 * Runs the plug-in outside the game. Load builds the objects the plug-in expects and starts it.
 * Frame advances time by 0.1 s, then sends Update to the manager and to every character, and
 * LateUpdate to the HUD. Tame spawns a tamed creature whose AI follows a given component. Main
 * plays a 30 s scene and prints a status line every second, and the tests reuse Load, Frame and
 * Tame.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Drarizo.TameLeash;
using HarmonyLib;
using UnityEngine;

// The start plays BepInEx's and the game's part (a fixed scene on the x axis, frame by frame); the tests use its steps.
public static class Program
{
    public static GameObject Load()
    {
        // Plugin's Awake runs inside AddComponent. Start comes only from the message below, which
        // is sent after the registry entry and the ZoneSystem and EnemyHud singletons that the
        // patches read already exist.
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<Plugin>();
        Chainloader.PluginInfos[Plugin.ModGuid] = new PluginInfo();
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("EnemyHud").AddComponent<EnemyHud>();
        manager.SendMessage("Start");
        return manager;
    }

    public static void Frame(GameObject manager)
    {
        Time.deltaTime = 0.1f;
        Time.time += 0.1f;
        manager.SendMessage("Update");
        // Copied to an array so that characters spawned or destroyed during an update cannot break
        // the loop. The HUD goes last, so nameplates see this frame's positions.
        foreach (Character c in Character.GetAllCharacters().ToArray())
            c.gameObject.SendMessage("Update");
        EnemyHud.instance.gameObject.SendMessage("LateUpdate");
    }

    public static MonsterAI Tame(string name, float x, Component follow)
    {
        Character tame = Prefabs.Spawn<Character>(name, new Vector3(x, 0f, 0f));
        tame.SetTamed(true);
        // Added after Spawn so that the AI's Awake finds the Character and ZNetView.
        // SetFollowTarget writes the follow name into that ZNetView's ZDO.
        MonsterAI ai = tame.gameObject.AddComponent<MonsterAI>();
        ai.SetFollowTarget(follow == null ? null : follow.gameObject);
        return ai;
    }

    // Ann looks at the wolf at 1 s, walks 20 m toward the troll from 6 s to 16 s, and hits it at 17 s.
    private static void Main()
    {
        GameObject manager = Load();
        Player ann = Player.m_localPlayer = Prefabs.Spawn<Player>("Ann", new Vector3());
        MonsterAI wolf = Tame("Wolf", -2f, ann);
        Character troll = Prefabs.Spawn<Character>("Troll", new Vector3(45f, 0f, 0f));
        // 300 frames of 0.1 s make 30 s. Frames 61 to 160 move Ann 0.2 m each, 20 m in all.
        for (int frame = 1; frame <= 300; frame++)
        {
            if (frame == 10)
                EnemyHud.instance.ShowHud(wolf.GetComponent<Character>(), false);
            Frame(manager);
            if (frame > 60 && frame <= 160)
                ann.transform.position += new Vector3(0.2f, 0f, 0f);
            if (frame == 170)
                troll.Damage(new HitData { m_damage = 10f, m_attacker = ann });
            var target = Traverse.Create(wolf).Field("m_targetCreature").GetValue<Character>();
            if (frame % 10 == 0)
                Console.WriteLine("{0}s  Wolf {1:0.0} m from Ann, target {2}; nameplates: {3}", frame / 10,
                    Vector3.Distance(wolf.transform.position, ann.transform.position), target == null ? "none" : target.m_name,
                    string.Join(", ", EnemyHud.instance.m_huds.Values.Select(h => h.m_name)));
        }
        UnityEngine.Object.Destroy(manager);
    }
}
