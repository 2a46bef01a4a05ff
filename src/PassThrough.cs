/*
 * Keeps the physics engine's per-pair collision ignoring between player colliders and tamed
 * creatures' colliders in line with the configured mode. Update first builds the complete set of
 * pairs that should be ignored right now into _wanted. It switches ignoring on for all of those
 * pairs and switches it off for pairs ignored last time that are no longer wanted. It then swaps
 * the two dictionaries, so _ignored always holds exactly what was applied. RestoreAll undoes
 * everything in _ignored, because Physics.IgnoreCollision settings stay on the colliders until
 * reset.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Drarizo.TameLeash
{
    /// <summary>
    /// Read from Plugin.PassThroughTames on every Update. Off leaves the wanted set empty, so the
    /// next tick restores every pair. Following pairs a tame only with the player whose name
    /// matches its follow string. All pairs every tame with every player.
    /// </summary>
    internal enum PassThroughMode { Off, Following, All }

    // What Plugin.PassThroughTames does: which players walk through which tames (and the reverse, since collisions are
    // mutual). The whole scene is re-evaluated every 0.2 s, with colliders toggled through Physics.IgnoreCollision.
    internal static class PassThrough
    {
        internal const float UpdateInterval = 0.2f;

        /// <summary>
        /// Private Character fields read by name through Harmony field references, resolved once.
        /// For a player only this main capsule is paired; for a tame, every active collider is
        /// paired.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, CapsuleCollider> CharacterCollider = AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");
        private static readonly AccessTools.FieldRef<Character, ZNetView> CharacterNView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        /// <summary>
        /// The player collider's id fills the high 32 bits and the tame collider's id the low 32
        /// bits, so each ordered pair gets its own key. For ids 5 and -3 the key is
        /// 0x00000005FFFFFFFD. Callers always pass the player collider first.
        /// </summary>
        private static long PairKey(Collider a, Collider b)
        {
            return ((long)a.GetInstanceID() << 32) ^ (uint)b.GetInstanceID();
        }

        /// <summary>
        /// Pairs currently ignored, keyed by PairKey. Each Update swaps this dictionary with
        /// _wanted instead of allocating a new one.
        /// </summary>
        private static Dictionary<long, KeyValuePair<Collider, Collider>> _ignored = new Dictionary<long, KeyValuePair<Collider, Collider>>();
        private static Dictionary<long, KeyValuePair<Collider, Collider>> _wanted = new Dictionary<long, KeyValuePair<Collider, Collider>>();
        /// <summary>
        /// Shared buffer for one tame's colliders, cleared before each fill so that no list is
        /// allocated per creature.
        /// </summary>
        private static readonly List<Collider> TameColliders = new List<Collider>();
        /// <summary>
        /// Starts at -1 so the first debug log fires even when zero pairs are ignored.
        /// </summary>
        private static int _lastLoggedCount = -1;

        internal static void Update()
        {
            // After the previous swap, _wanted still holds the pairs from two ticks ago, so it
            // must be emptied first.
            _wanted.Clear();
            PassThroughMode mode = Plugin.PassThroughTames.Value;
            List<Player> players = Player.GetAllPlayers();
            if (mode != PassThroughMode.Off && players.Count > 0)
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsPlayer() || !c.IsTamed() || c.IsDead())
                        continue;
                    string follow = null;
                    if (mode == PassThroughMode.Following)
                    {
                        ZNetView nview = CharacterNView(c);
                        if (nview == null || !nview.IsValid())
                            continue;
                        // The follow string is compared to player names below; an empty value
                        // means the tame follows nobody, so it is skipped.
                        follow = nview.GetZDO().GetString(ZDOVars.s_follow);
                        if (string.IsNullOrEmpty(follow))
                            continue;
                    }
                    TameColliders.Clear();
                    c.GetComponentsInChildren<Collider>(false, TameColliders);
                    foreach (Player player in players)
                    {
                        // In All mode follow stays null, so every player is paired with this tame.
                        if (player == null || (follow != null && follow != player.GetPlayerName()))
                            continue;
                        Collider pc = CharacterCollider(player);
                        if (pc == null)
                            continue;
                        foreach (Collider tc in TameColliders)
                        {
                            if (tc != null && !tc.isTrigger && tc.enabled)
                                _wanted[PairKey(pc, tc)] = new KeyValuePair<Collider, Collider>(pc, tc);
                        }
                    }
                }
            }
            foreach (KeyValuePair<Collider, Collider> pair in _wanted.Values)
                Physics.IgnoreCollision(pair.Key, pair.Value, true); // no-op on pairs that are already ignored
            // Pairs whose tame died, stopped following or lost a collider are missing from _wanted
            // and are restored here. Destroyed colliders compare equal to null under Unity's ==
            // and are dropped by the swap.
            foreach (var kv in _ignored)
            {
                if (!_wanted.ContainsKey(kv.Key))
                {
                    Collider a = kv.Value.Key;
                    Collider b = kv.Value.Value;
                    if (a != null && b != null)
                        Physics.IgnoreCollision(a, b, false);
                }
            }
            var previous = _ignored;
            _ignored = _wanted;
            _wanted = previous;
            if (Plugin.DebugLog.Value && _ignored.Count != _lastLoggedCount)
            {
                _lastLoggedCount = _ignored.Count;
                Plugin.Log.LogInfo("[COLLISION] mode " + mode + ": " + _ignored.Count + " player/tame collider pairs pass through");
            }
        }

        // OnDestroy of the plugin (reload): never leave colliders ignored
        internal static void RestoreAll()
        {
            foreach (KeyValuePair<Collider, Collider> pair in _ignored.Values)
            {
                if (pair.Key != null && pair.Value != null)
                    Physics.IgnoreCollision(pair.Key, pair.Value, false);
            }
            _ignored.Clear();
        }
    }
}
