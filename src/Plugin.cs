/*
 * Registers the mod with BepInEx, binds every setting into static ConfigEntry fields that other
 * classes read, and applies the Harmony patches in Patches during Awake. Start only writes
 * diagnostics: which patches are on two BaseAI methods when debug logging is on, and warnings for
 * an unusable Keep Away setup or a loaded FollowDistance plugin. Update drives PassThrough on a
 * fixed interval, and OnDestroy restores collisions and removes this plugin's patches.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Drarizo.TameLeash
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID, so UnpatchSelf removes only the patches registered
        /// under this string.
        /// </summary>
        public const string ModGuid = "drarizo.TameLeash";
        public const string ModName = "DorraTia";
        public const string ModVersion = "1.8.0";

        /// <summary>
        /// Looked up in Chainloader.PluginInfos during Start, once all plugins have loaded, to warn
        /// about overlapping follow-distance handling.
        /// </summary>
        private const string FollowDistanceModGuid = "blacks7ar.FollowDistance";

        /// <summary>
        /// Assigned at the start of Awake, so nothing may log through it before the plugin wakes.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Static so patches and PassThrough can reach the settings without a Plugin instance.
        /// PassThrough reads PassThroughTames.Value on every tick, so a mode change takes effect
        /// within one update interval.
        /// </summary>
        internal static ConfigEntry<float> FollowDistance;
        internal static ConfigEntry<bool> KeepAway;
        internal static ConfigEntry<float> KeepAwayDistance;
        internal static ConfigEntry<float> KeepAwayDelay;
        internal static ConfigEntry<bool> GuardEnabled;
        internal static ConfigEntry<float> GuardRadius;
        internal static ConfigEntry<float> ReleaseRadius;
        internal static ConfigEntry<bool> DebugLog;
        internal static ConfigEntry<bool> DefenseEnabled;
        internal static ConfigEntry<float> BaseReduction;
        internal static ConfigEntry<float> MaxReduction;
        internal static ConfigEntry<bool> AssistEnabled;
        internal static ConfigEntry<float> AssistDuration;
        internal static ConfigEntry<bool> HandOverToFollowed;
        internal static ConfigEntry<bool> NameplatesAlwaysShow;
        internal static ConfigEntry<float> NameplateDistance;
        internal static ConfigEntry<string> SleepingLabel;
        internal static ConfigEntry<string> SleepingLabelColor;
        internal static ConfigEntry<PassThroughMode> PassThroughTames;

        /// <summary>
        /// Starts at 0, so the first Update after load runs PassThrough at once.
        /// </summary>
        private float _nextPassThroughUpdate;

        private readonly Harmony _harmony = new Harmony(ModGuid);

        private void Awake()
        {
            Log = Logger;

            // AcceptableValueRange limits the values the entry accepts; the 2 to 30 range here
            // bounds how far a following tame stops.
            FollowDistance = Config.Bind(
                "Follow", "Follow Distance", 9f,
                new ConfigDescription(
                    "When not fighting, a tame following you stops this many meters away from you. " +
                    "Vanilla is 3. Changes apply immediately, no restart needed. If you lower it, check Keep Away Distance: " +
                    "it must stay below Follow Distance minus 1.",
                    new AcceptableValueRange<float>(2f, 30f)));

            // The rule that Follow Distance minus 1 must exceed Keep Away Distance is checked in
            // Start, once at startup, and only produces a warning.
            KeepAway = Config.Bind(
                "Follow", "Keep Away", true,
                "When not fighting, a tame that stays too close to you (see Keep Away Distance and Keep Away Delay) " +
                "walks away until it is 1 m inside Follow Distance. Useful after portals and teleports drop it at your feet. " +
                "Only works if Follow Distance minus 1 is greater than Keep Away Distance.");
            KeepAwayDistance = Config.Bind(
                "Follow", "Keep Away Distance", 4f,
                new ConfigDescription(
                    "A tame closer than this distance (meters) to you counts as too close. " +
                    "Must be less than Follow Distance minus 1, otherwise Keep Away is off (e.g. with Follow Distance 5, use 3 or less).",
                    new AcceptableValueRange<float>(1f, 20f)));
            KeepAwayDelay = Config.Bind(
                "Follow", "Keep Away Delay", 3f,
                new ConfigDescription(
                    "How many seconds a tame must stay too close before it walks away. Leaves you time to mount, pet or feed it.",
                    new AcceptableValueRange<float>(0f, 30f)));

            // The guard settings live in the General section, so the key Enabled appears in three
            // sections: General, Defense and Assist.
            GuardEnabled = Config.Bind(
                "General", "Enabled", true,
                "Turns the guard radius on or off.");
            GuardRadius = Config.Bind(
                "General", "Guard Radius", 20f,
                new ConfigDescription(
                    "A tame following you only picks enemies within this distance (meters) of you.",
                    new AcceptableValueRange<float>(10f, 50f)));
            ReleaseRadius = Config.Bind(
                "General", "Release Radius", 28f,
                new ConfigDescription(
                    "A tame only gives up its current target once that target is farther than this distance (meters) " +
                    "from you. If set lower than Guard Radius, Guard Radius is used instead.",
                    new AcceptableValueRange<float>(10f, 60f)));
            // Besides the tame diagnostics, this flag also controls the patch report in Start and
            // the pair-count log in PassThrough.Update.
            DebugLog = Config.Bind(
                "Debug", "Debug Log", false,
                "Every 2 seconds, writes to LogOutput.log what each following tame sees and decides. " +
                "Only meant for troubleshooting: keep it off during normal play.");

            // A toggle with no range; the two reduction entries below are bounded from 0 to 90
            // percent.
            DefenseEnabled = Config.Bind(
                "Defense", "Enabled", true,
                "Tamed creatures take less damage, more as the world progresses (see the other Defense settings). " +
                "Applies to all tames, following or not. In multiplayer every player should use the same values: " +
                "the reduction is applied by whoever owns the creature at that moment.");
            BaseReduction = Config.Bind(
                "Defense", "Base Reduction", 0f,
                new ConfigDescription(
                    "Damage reduction (percent) that tames have before Moder is defeated.",
                    new AcceptableValueRange<float>(0f, 90f)));
            MaxReduction = Config.Bind(
                "Defense", "Max Reduction", 50f,
                new ConfigDescription(
                    "Damage reduction (percent) that tames have once all of Moder, Yagluth, The Queen and Fader are " +
                    "defeated in the world. Each of those bosses adds a quarter of the gap between Base Reduction and this value " +
                    "(defaults: 12.5% per boss).",
                    new AcceptableValueRange<float>(0f, 90f)));

            AssistEnabled = Config.Bind(
                "Assist", "Enabled", true,
                "[Experimental] When you hit an enemy, the tames following you attack that enemy, even if they were " +
                "fighting another one or had not noticed it yet. Only enemies within Release Radius of you.");
            AssistDuration = Config.Bind(
                "Assist", "Assist Duration", 10f,
                new ConfigDescription(
                    "After your last hit on an enemy, tames keep focusing it for this many seconds, then they go back to " +
                    "picking enemies on their own.",
                    new AcceptableValueRange<float>(2f, 60f)));
            // Defaults to on even though its description marks the feature as experimental.
            HandOverToFollowed = Config.Bind(
                "Multiplayer", "Hand Over To Followed Player", true,
                "[Experimental] In multiplayer, a creature is run by one player's game at a time, often not the one it " +
                "follows. With this on, a tame following a player is handed over to that player's game, so it uses that " +
                "player's settings, Assist works, and it reacts without lag. Ridden tames are never handed over. " +
                "Works only if the game currently running the tame has TameLeash installed.");

            NameplatesAlwaysShow = Config.Bind(
                "Nameplates", "Always Show", true,
                "The name and health bar of the tames following you stay visible (vanilla hides them shortly after " +
                "you stop looking at a creature, and never shows them beyond 10 m).");
            NameplateDistance = Config.Bind(
                "Nameplates", "Show Distance", 30f,
                new ConfigDescription(
                    "Up to this distance (meters) from you, the nameplates of your following tames are shown. Vanilla is 10.",
                    new AcceptableValueRange<float>(10f, 60f)));
            SleepingLabel = Config.Bind(
                "Nameplates", "Sleeping Label", "[zZz]",
                "Text shown next to the name of a sleeping tame. With BetterTames, a downed (recovering) tame is asleep. " +
                "Leave empty to show nothing.");
            SleepingLabelColor = Config.Bind(
                "Nameplates", "Sleeping Label Color", "#7FE0FF",
                "Color of the Sleeping Label, as #RRGGBB. The default light blue stands out from BetterTames' yellow " +
                "(downed) and blue (protected) names.");

            // Defaults to All, so collisions between players and tames are ignored unless the user
            // picks another mode.
            PassThroughTames = Config.Bind(
                "Collision", "Pass Through Tames", PassThroughMode.All,
                "Players walk through tamed creatures instead of bumping into them, so tames can't block doors, corridors " +
                "or bridges. Tames still collide with enemies, walls and each other, and you can still hit, pet and ride them. " +
                "All = every tamed creature. Following = only tames following that player. " +
                "Off = vanilla.");

            // Patching comes last, so every static entry is already assigned before any patched
            // code could read it.
            _harmony.PatchAll(typeof(Patches));
            Logger.LogInfo(ModName + " " + ModVersion + " loaded.");
        }

        private void Start()
        {
            if (DebugLog.Value)
            {
                // Harmony.GetPatchInfo returns null for a method that nothing has patched;
                // otherwise it lists the owner IDs and the number of each patch kind.
                foreach (var methodName in new[] { "Follow", "FindEnemy" })
                {
                    var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(BaseAI), methodName));
                    Logger.LogInfo(info == null
                        ? "BaseAI." + methodName + ": NOT patched"
                        : "BaseAI." + methodName + " patched by: " + string.Join(", ", info.Owners) +
                          string.Format(" (prefixes={0}, postfixes={1}, transpilers={2})",
                              info.Prefixes.Count, info.Postfixes.Count, info.Transpilers.Count));
                }
            }

            // Fires when Follow Distance minus 1 is at most Keep Away Distance. For Follow
            // Distance 9.5 and Keep Away Distance 9, 8.5 is less than or equal to 9, so it warns
            // and suggests Max(1, Ceil(8.5) - 1) = 8, which is below 8.5.
            if (KeepAway.Value && FollowDistance.Value - 1f <= KeepAwayDistance.Value)
            {
                Logger.LogWarning(string.Format(
                    "Keep Away is on but can't work: Follow Distance ({0:0.#}) minus 1 must be greater than " +
                    "Keep Away Distance ({1:0.#}). Lower Keep Away Distance to {2:0} or less, or raise Follow Distance.",
                    FollowDistance.Value, KeepAwayDistance.Value, Mathf.Max(1f, Mathf.Ceil(FollowDistance.Value - 1f) - 1f)));
            }
            // Only warns; nothing here disables or alters the other plugin.
            if (Chainloader.PluginInfos.ContainsKey(FollowDistanceModGuid))
            {
                Logger.LogWarning(
                    "FollowDistance is also installed. TameLeash now handles the follow distance itself " +
                    "(see '" + FollowDistance.Definition.Key + "' in its config) and overrides FollowDistance, which can be removed.");
            }
        }

        private void Update()
        {
            // Uses Unity's Time.time clock, in seconds since the game started.
            float now = Time.time;
            if (now < _nextPassThroughUpdate)
                return;
            // The next run is scheduled from the current frame time, so any overshoot is not
            // carried over and runs are at least 0.2 s apart.
            _nextPassThroughUpdate = now + PassThrough.UpdateInterval;
            PassThrough.Update();
        }

        private void OnDestroy()
        {
            // Collider ignoring is undone first, so no player and tame stay able to pass through
            // each other after the plugin unloads; then every patch under this Harmony ID is
            // removed.
            PassThrough.RestoreAll();
            _harmony.UnpatchSelf();
        }
    }
}
