/*
 * Harmony patches that change tames following a player. Such a tame stops at Follow Distance and
 * can back away when crowded. It only picks enemies within Guard Radius of that player and drops
 * targets beyond the release radius. It also joins the player's last fight, takes less damage as
 * more bosses fall, keeps its nameplate up and shows a sleeping label. Per-tame memory lives in
 * States, created on first use by StateOf. UpdateAIPrefix clears each tame's decision list, the
 * Follow, FindEnemy and UpdateAI patches add to it, and UpdateAIPostfix logs it. DamagePostfix
 * records the assist target that UpdateAIPrefix reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Drarizo.TameLeash
{
    // The settings' behaviours. Settings are read on every call, so changes apply at once.
    internal static class Patches
    {
        /// <summary>
        /// Handles to MonsterAI's private target field and to BaseAI's protected MoveTo and
        /// StopMoving, built once when the class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(AccessTools.Method(typeof(BaseAI), "MoveTo"));
        private static readonly Action<BaseAI> StopMoving = AccessTools.MethodDelegate<Action<BaseAI>>(AccessTools.Method(typeof(BaseAI), "StopMoving"));
        private static readonly string[] BossKeys = { "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

        /// <summary>
        /// Per-tame memory kept across frames. TooCloseFor counts seconds spent inside Keep Away
        /// Distance, and KeepingAway holds once a retreat has started. NextDebugLog is the earliest
        /// time for the next log line, and Decisions collects this frame's choices.
        /// </summary>
        private class TameState
        {
            public float TooCloseFor, NextDebugLog;
            public bool KeepingAway;
            public string Decisions;
        }

        private static readonly Dictionary<BaseAI, TameState> States = new Dictionary<BaseAI, TameState>();

        /// <summary>
        /// The last creature the local player damaged and the time of that hit, shared by all of
        /// that player's tames.
        /// </summary>
        private static Character _assistTarget;
        private static float _assistHitTime;

        private static TameState StateOf(BaseAI ai)
        {
            if (!States.ContainsKey(ai))
                States[ai] = new TameState();
            return States[ai];
        }

        private static void Decide(BaseAI ai, string decision)
        {
            // Each decision gets a leading comma, so the log reads e.g. "target none, ignores
            // Troll beyond Guard Radius, follows".
            StateOf(ai).Decisions += ", " + decision;
        }

        private static Player FollowedPlayer(BaseAI ai)
        {
            var monster = ai as MonsterAI;
            // Returns null, and so leaves the game's behaviour, for wild creatures, non-monster
            // AIs, tames with no follow target and tames following a non-player.
            if (monster == null || !ai.GetComponent<Character>().IsTamed() || monster.GetFollowTarget() == null)
                return null;
            return monster.GetFollowTarget().GetComponent<Player>();
        }

        private static float Distance(Component a, Component b)
        {
            return Vector3.Distance(a.transform.position, b.transform.position);
        }

        [HarmonyPatch(typeof(BaseAI), "Follow")]
        [HarmonyPrefix]
        private static bool FollowPrefix(BaseAI __instance, GameObject go, float dt)
        {
            Player player = FollowedPlayer(__instance);
            if (player == null)
                return true;
            TameState state = StateOf(__instance);
            float followDistance = Plugin.FollowDistance.Value;
            float distance = Distance(__instance, player);
            // As Plugin.Start warns: else it would walk away and come back forever.
            bool keepAway = Plugin.KeepAway.Value && followDistance - 1f > Plugin.KeepAwayDistance.Value;
            // Counts continuous time spent too close. Any frame outside the distance, or with
            // keep-away off, sets it back to 0.
            state.TooCloseFor = keepAway && distance < Plugin.KeepAwayDistance.Value ? state.TooCloseFor + dt : 0f;
            // Once started, it walks straight away until it is 1 m inside Follow Distance.
            Vector3 away = go.transform.position + (__instance.transform.position - go.transform.position).normalized * (followDistance - 1f);
            // MoveTo runs only when every condition before it holds, so the tame moves away only
            // while retreating. The retreat ends once it arrives within 0.1 m or reaches Follow
            // Distance minus 1. At 8 m, inside 9, it then just stops.
            state.KeepingAway = keepAway && (state.KeepingAway || state.TooCloseFor >= Plugin.KeepAwayDelay.Value) &&
                                distance < followDistance - 1f && !MoveTo(__instance, dt, away, 0.1f, false);
            // Otherwise the tame stops inside Follow Distance and heads for the player outside it,
            // running beyond 10 m.
            if (!state.KeepingAway && distance < followDistance)
                StopMoving(__instance);
            else if (!state.KeepingAway)
                MoveTo(__instance, dt, go.transform.position, 0f, distance > 10f);
            Decide(__instance, state.KeepingAway ? "keeps away" : distance < followDistance ? "stops" : "follows");
            // False skips the game's own Follow.
            return false;
        }

        [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
        [HarmonyPostfix]
        private static void FindEnemyPostfix(BaseAI __instance, ref Character __result)
        {
            Player player = FollowedPlayer(__instance);
            // The distance is measured from the followed player, not from the tame.
            if (__result != null && player != null && Plugin.GuardEnabled.Value && Distance(__result, player) > Plugin.GuardRadius.Value)
            {
                Decide(__instance, "ignores " + __result.m_name + " beyond Guard Radius");
                __result = null;
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPrefix]
        private static bool UpdateAIPrefix(MonsterAI __instance)
        {
            Player player = FollowedPlayer(__instance);
            if (player == null)
                return true;
            StateOf(__instance).Decisions = "";
            // Never below Guard Radius, or a released target would be picked again at once.
            float releaseRadius = Mathf.Max(Plugin.ReleaseRadius.Value, Plugin.GuardRadius.Value);
            ZDO zdo = __instance.GetComponent<ZNetView>().GetZDO();
            long playerOwner = player.GetComponent<ZNetView>().GetZDO().GetOwner();
            Tameable tameable = __instance.GetComponent<Tameable>();
            // Only the ZDO owner runs the AI, so after the hand-over the followed player's game
            // drives the tame, and this frame's AI is skipped. A ridden tame is not handed over.
            if (Plugin.HandOverToFollowed.Value && playerOwner != zdo.GetOwner() && (tameable == null || !tameable.HaveRider()))
            {
                zdo.SetOwner(playerOwner);
                Decide(__instance, "hands over to " + player.GetPlayerName());
                return false;
            }
            Character target = TargetCreature(__instance);
            // Assist applies only to the local player's tames, and only while the hit creature is
            // alive, the hit is younger than Assist Duration and the creature is within the
            // release radius. It overrides any current target, even one beyond Guard Radius,
            // because FindEnemy is not consulted.
            if (Plugin.AssistEnabled.Value && player == Player.m_localPlayer && _assistTarget != null && !_assistTarget.IsDead() &&
                Time.time - _assistHitTime < Plugin.AssistDuration.Value && Distance(_assistTarget, player) <= releaseRadius)
            {
                Decide(__instance, "assists against " + _assistTarget.m_name);
                TargetCreature(__instance) = _assistTarget;
            }
            else if (target != null && Plugin.GuardEnabled.Value && Distance(target, player) > releaseRadius)
            {
                // Example: Guard Radius 20 and Release Radius 10 give 20. A target 21 m from the
                // player is dropped, and FindEnemy, now run by the game, won't pick it back.
                Decide(__instance, "releases " + target.m_name);
                TargetCreature(__instance) = null;
            }
            // True lets the game's UpdateAI run with the changed target.
            return true;
        }

        // A postfix runs after the AI, even when the prefix skipped it: the line names every decision of the frame.
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPostfix]
        private static void UpdateAIPostfix(MonsterAI __instance)
        {
            Player player = FollowedPlayer(__instance);
            if (player == null || !Plugin.DebugLog.Value || Time.time < StateOf(__instance).NextDebugLog)
                return;
            TameState state = StateOf(__instance);
            // At most one line per tame every 2 s. Over 3 s, the first frame logs and so does the
            // frame 2 s later.
            state.NextDebugLog = Time.time + 2f;
            Character target = TargetCreature(__instance);
            Plugin.Log.LogInfo(string.Format("[FOLLOW] {0}: {1:0.0} m from {2}, target {3}{4}", __instance.GetComponent<Character>().m_name,
                Distance(__instance, player), player.GetPlayerName(),
                target == null ? "none" : string.Format("{0} ({1:0.0} m from the player)", target.m_name, Distance(target, player)),
                state.Decisions));
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPostfix]
        private static void DamagePostfix(Character __instance, HitData hit)
        {
            // Only creatures that are neither players nor tames become assist targets, and a later
            // hit replaces the earlier one.
            if (Plugin.AssistEnabled.Value && hit.GetAttacker() == Player.m_localPlayer && !__instance.IsPlayer() && !__instance.IsTamed())
            {
                _assistTarget = __instance;
                _assistHitTime = Time.time;
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static void RPC_DamagePrefix(Character __instance, HitData hit)
        {
            if (!Plugin.DefenseEnabled.Value || !__instance.IsTamed())
                return;
            int bosses = BossKeys.Count(ZoneSystem.instance.GetGlobalKey);
            // Linear in defeated bosses. With Base 10, Max 50 and two of four keys set, the
            // reduction is 10 + 40 * 2 / 4 = 30 %, so a 10-damage hit becomes 7.
            float reduction = Plugin.BaseReduction.Value + (Plugin.MaxReduction.Value - Plugin.BaseReduction.Value) * bosses / BossKeys.Length;
            // Scales the shared HitData before the original RPC_Damage applies it.
            hit.ApplyModifier(1f - reduction / 100f);
        }

        // By the ZDO's follow name, as PassThrough matches tames to players.
        private static bool AlwaysShown(Character c, Player player)
        {
            ZNetView nview = c.GetComponent<ZNetView>();
            // Compares the ZDO's follow string with the player's name, not the follow object.
            return Plugin.NameplatesAlwaysShow.Value && c.IsTamed() && !c.IsDead() && nview != null && nview.IsValid() &&
                   nview.GetZDO().GetString(ZDOVars.s_follow) == player.GetPlayerName() && Distance(c, player) <= Plugin.NameplateDistance.Value;
        }

        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        [HarmonyPrefix]
        private static void UpdateHudsPrefix(EnemyHud __instance, Player player)
        {
            // Runs before UpdateHuds, so these characters already have a hud when it decides which
            // to keep.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (AlwaysShown(c, player))
                    __instance.ShowHud(c, false);
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "TestShow")]
        [HarmonyPostfix]
        private static void TestShowPostfix(Character c, ref bool __result)
        {
            // Keeps always-shown plates beyond the game's distance and hover time. It checks
            // against the local player, not against the argument.
            __result = __result || AlwaysShown(c, Player.m_localPlayer);
        }

        [HarmonyPatch(typeof(Character), "GetHoverName")]
        [HarmonyPostfix]
        private static void GetHoverNamePostfix(Character __instance, ref string __result)
        {
            var ai = __instance.GetComponent<MonsterAI>();
            // An empty label turns the suffix off. The colour goes into Unity rich text, giving
            // e.g. "Wolf <color=#7FE0FF>[zZz]</color>".
            if (__instance.IsTamed() && ai != null && ai.IsSleeping() && Plugin.SleepingLabel.Value.Length > 0)
                __result += " <color=" + Plugin.SleepingLabelColor.Value + ">" + Plugin.SleepingLabel.Value + "</color>";
        }
    }
}
