// Stand-in for the game's classes that the plug-in calls; no registry serves it. One process plays every machine.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name;
    public float m_health = 100f;
    protected ZNetView m_nview;
    protected CapsuleCollider m_collider;
    private bool m_tamed;

    public static List<Character> GetAllCharacters() { return s_characters; }

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<CapsuleCollider>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }
    public virtual bool IsPlayer() { return false; }
    public bool IsTamed() { return m_tamed; }
    public void SetTamed(bool tamed) { m_tamed = tamed; }
    public bool IsDead() { return m_health <= 0f; }
    public string GetHoverName() { return m_name; }
    /// <summary>
    /// Calls RPC_Damage directly, which here only subtracts the total. The game sends damage
    /// through its networking as an RPC.
    /// </summary>
    public void Damage(HitData hit) { RPC_Damage(0L, hit); }
    private void RPC_Damage(long sender, HitData hit) { m_health -= hit.GetTotalDamage(); }
}

public class Player : Character
{
    public static Player m_localPlayer;

    public static List<Player> GetAllPlayers() { return GetAllCharacters().OfType<Player>().ToList(); }
    public override bool IsPlayer() { return true; }
    public string GetPlayerName() { return m_name; }
}

// A creature as the game's prefabs make it.
public static class Prefabs
{
    public static T Spawn<T>(string name, Vector3 position) where T : Character, new()
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        go.AddComponent<CapsuleCollider>();
        T creature = go.AddComponent<T>();
        creature.m_name = name;
        return creature;
    }
}

public class HitData
{
    public float m_damage;
    public Character m_attacker;

    public Character GetAttacker() { return m_attacker; }
    public float GetTotalDamage() { return m_damage; }
    public void ApplyModifier(float multiplier) { m_damage *= multiplier; }
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    protected void Update()
    {
        if (m_nview.IsOwner())
            UpdateAI(Time.deltaTime);
    }

    public virtual bool UpdateAI(float dt) { return true; }

    protected void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        if (distance < 3f)
            StopMoving();
        else
            MoveTo(dt, go.transform.position, 0f, distance > 10f);
    }

    // Players and tames are on one side, every other creature on the other.
    protected Character FindEnemy()
    {
        Character enemy = null;
        float nearest = 30f;
        foreach (Character c in Character.GetAllCharacters())
        {
            float distance = Vector3.Distance(c.transform.position, transform.position);
            if (!c.IsDead() && (c.IsPlayer() || c.IsTamed()) != (m_character.IsPlayer() || m_character.IsTamed()) && distance < nearest)
            {
                enemy = c;
                nearest = distance;
            }
        }
        return enemy;
    }

    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 offset = point - transform.position;
        if (offset.magnitude <= dist)
            return true;
        float step = (run ? 6f : 2f) * dt;
        transform.position = offset.magnitude <= step ? point : transform.position + offset.normalized * step;
        return false;
    }

    /// <summary>
    /// Empty here, whereas the game's StopMoving halts the creature's movement.
    /// </summary>
    protected void StopMoving() { }
}

public class MonsterAI : BaseAI
{
    private GameObject m_follow;
    private Character m_targetCreature;
    public bool m_sleeping;

    // As the follow command does: every game sees whom a tame follows.
    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
        Player player = go == null ? null : go.GetComponent<Player>();
        m_nview.GetZDO().Set(ZDOVars.s_follow, player == null ? "" : player.GetPlayerName());
    }

    public GameObject GetFollowTarget() { return m_follow; }
    public bool IsSleeping() { return m_sleeping; }

    public override bool UpdateAI(float dt)
    {
        if (m_sleeping)
            return true;
        if (m_targetCreature != null && m_targetCreature.IsDead())
            m_targetCreature = null;
        if (m_targetCreature == null)
            m_targetCreature = FindEnemy();
        if (m_targetCreature != null)
            MoveTo(dt, m_targetCreature.transform.position, 2f, true);
        else if (m_follow != null)
            Follow(m_follow, dt);
        return true;
    }
}

public class Tameable : MonoBehaviour
{
    public bool m_haveRider;
    public bool HaveRider() { return m_haveRider; }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() { m_zdo = new ZDO { m_owner = ZDOMan.GetSessionID() }; }
    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return m_zdo.GetOwner() == ZDOMan.GetSessionID(); }
}

public class ZDO
{
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    internal long m_owner;

    public string GetString(int hash, string defaultValue = "") { return m_strings.ContainsKey(hash) ? m_strings[hash] : defaultValue; }

    public void Set(int hash, string value) { m_strings[hash] = value; }
    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
}

public static class ZDOVars { public static readonly int s_follow = "follow".GetHashCode(); }

/// <summary>
/// Always 1 in this stub, so every ZNetView starts owned by this session, and a ZDO set to another
/// owner makes IsOwner false.
/// </summary>
public static class ZDOMan { public static long GetSessionID() { return 1L; } }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }
    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }
    public void SetGlobalKey(string name) { m_globalKeys.Add(name); }
}

public class EnemyHud : MonoBehaviour
{
    public class HudData { public string m_name; public float m_hoverTimer; }

    public static EnemyHud instance;
    public float m_maxShowDistance = 10f;
    public float m_hoverShowDuration = 5f;
    public readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake() { instance = this; }
    private void LateUpdate() { UpdateHuds(Player.m_localPlayer, Time.deltaTime); }

    // A new hud restarts the hover timer; UpdateHuds sets its text.
    public void ShowHud(Character c, bool isMount) { m_huds[c] = new HudData(); }

    private void UpdateHuds(Player player, float dt)
    {
        foreach (Character c in m_huds.Keys.ToList())
        {
            m_huds[c].m_hoverTimer += dt;
            if (!Character.GetAllCharacters().Contains(c) || c.IsDead() || !TestShow(c, true))
                m_huds.Remove(c);
            else
                m_huds[c].m_name = c.GetHoverName();
        }
    }

    public bool TestShow(Character c, bool isVisible)
    {
        return Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) <= m_maxShowDistance &&
               m_huds.ContainsKey(c) && m_huds[c].m_hoverTimer < m_hoverShowDuration;
    }
}
