/*
 * Hosts a two-player local co-op hero mod: Awake reads BepInEx config, builds up to two
 * HeroSession objects and installs Harmony patches. Unity's Update, LateUpdate, OnGUI, OnDisable
 * and OnDestroy callbacks are forwarded to each existing session. Game-side movement, input,
 * knockout and water methods are hooked and routed through Find to the session whose Movement
 * matches. Heroes.All is a fixed table, and its indices are shared by the StartingHero setting and
 * HeroState.Index, which also tracks per-hero ability cooldowns.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HeroWobbly
{
    [BepInPlugin(Id, "HeroWobbly - Local Co-op Superheroes", "2.0.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "dratetec.spiderwobbly";
        /// <summary>
        /// Static handle the Harmony patches use to reach the sessions; it stays null until Awake
        /// runs.
        /// </summary>
        internal static Plugin Instance;
        internal ConfigEntry<float> WebRange, SpeedLimit, ClimbSpeed;
        internal ConfigEntry<bool> ShowHud, Suits;
        /// <summary>
        /// Slot 1 stays null when its LocalPlayerId duplicates slot 0's, so every loop below skips
        /// null sessions.
        /// </summary>
        internal HeroSession[] Sessions = new HeroSession[2];
        private Harmony harmony;

        private void Awake()
        {
            Instance = this;
            WebRange = Config.Bind("HeroPowers", "WebRange", 90f,
                new ConfigDescription("Attachment range in metres.",
                    new AcceptableValueRange<float>(10f, 150f)));
            SpeedLimit = Config.Bind("HeroPowers", "SpeedLimit", 46f,
                new ConfigDescription("Maximum powered speed.",
                    new AcceptableValueRange<float>(10f, 48f)));
            ClimbSpeed = Config.Bind("HeroPowers", "ClimbSpeed", 6f,
                new ConfigDescription("Wall climbing speed.",
                    new AcceptableValueRange<float>(1f, 12f)));
            ShowHud = Config.Bind("HeroGeneral", "ShowHUD", true,
                "Each player gets a HUD within their own screen area.");
            Suits = Config.Bind("HeroGeneral", "Costumes", true,
                "Procedural superhero costumes. D-pad Right toggles each player's suit.");
            // Each player gets a section named HeroPlayer1 or HeroPlayer2, holding its own local
            // id, pad slot and starting hero.
            for (int index = 0; index < Sessions.Length; index++) {
                string section = "HeroPlayer" + (index + 1);
                int localId = Config.Bind(section, "LocalPlayerId", index,
                        new ConfigDescription("Wobbly local player id.",
                            new AcceptableValueRange<int>(0, 3))).Value;
                int pad = Config.Bind(section, "ControllerIndex", -1,
                        new ConfigDescription("-1 automatically follows the Xbox controller assigned by Wobbly Life. Otherwise force XInput slot 0-3.",
                            new AcceptableValueRange<int>(-1, 3))).Value;
                // The upper bound follows the table length, so with 14 heroes valid values run
                // from 0 to 13.
                int hero = Config.Bind(section, "StartingHero", index == 0 ? 0 : 1,
                        new ConfigDescription("Hero index: 0 Spider-Man, 1 Batman, 2 Flash ... see README.",
                            new AcceptableValueRange<int>(0, Heroes.All.Length - 1))).Value;
                // With two slots, comparing against slot 0 covers every duplicate; slot 0 is never
                // skipped, so it is non-null here.
                if (index > 0 && Sessions[0].LocalId == localId) {
                    Logger.LogError("Player 2 disabled: duplicate LocalPlayerId.");
                    continue;
                }
                Sessions[index] = new HeroSession(this, localId, pad, hero);
            }
            try {
                harmony = new Harmony(Id);
                // If patching throws, disabling the component makes Find and the knockout patch
                // return early, so no session receives game callbacks.
                harmony.PatchAll(typeof(Plugin).Assembly);
                Logger.LogInfo("HeroWobbly 2.0.1: 14 heroes / two local players / superhero knockout protection. Tap LB to toggle powers; tap RB to switch hero.");
            } catch (Exception error) { Logger.LogError(error); enabled = false; }
        }

        internal void LogInfo(string text) { Logger.LogInfo(text); }
        internal void Error(object error) { Logger.LogError(error); }

        private void Update() { foreach (var session in Sessions) session?.Update(); }
        private void LateUpdate() { foreach (var session in Sessions) session?.LateUpdate(); }
        private void OnGUI()
        {
            if (ShowHud != null && ShowHud.Value)
                foreach (var session in Sessions) session?.DrawHud();
        }
        /// <summary>
        /// Setting enabled to false in Awake's catch also lands here, releasing any character a
        /// session holds.
        /// </summary>
        private void OnDisable() { foreach (var session in Sessions) session?.ReleaseCharacter(); }
        private void OnDestroy()
        {
            // Sessions are disposed before unpatching, and Instance is cleared only if it still
            // points at this plugin.
            foreach (var session in Sessions) session?.Dispose();
            if (harmony != null) harmony.UnpatchSelf();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Reports whether a different session with a live Character already uses pad index;
        /// sessions with no character do not block the slot.
        /// </summary>
        internal bool ControllerClaimed(int index, HeroSession requester)
        {
            foreach (var session in Sessions)
                if (session != null && session != requester && session.Character &&
                    session.AssignedPad == index) return true;
            return false;
        }

        /// <summary>
        /// Linear search over the sessions by Movement reference; it returns null while the plugin
        /// is missing or disabled, which turns every patch into a no-op.
        /// </summary>
        private static HeroSession Find(PlayerCharacterMovement movement)
        {
            if (!Instance || !Instance.enabled) return null;
            foreach (var session in Instance.Sessions)
                if (session != null && session.Movement == movement) return session;
            return null;
        }

        [HarmonyPatch(typeof(PlayerCharacterMovement), "FixedUpdate")]
        private static class PhysicsPatch { private static void Postfix(PlayerCharacterMovement __instance)
            { var session = Find(__instance); if (session != null) session.PhysicsTick(); } }

        [HarmonyPatch(typeof(PlayerCharacterMovement), "SimulateInput")]
        private static class InputPatch { private static void Prefix(PlayerCharacterMovement __instance, ref PlayerInput __0)
            { var session = Find(__instance); if (session != null) session.FilterInput(ref __0); } }

        [HarmonyPatch(typeof(RagdollController), "Knockout")]
        private static class HeroKnockoutPatch { private static bool Prefix(PlayerCharacter ___playerCharacter)
        { if (!Instance || !Instance.enabled || !___playerCharacter) return true;
            foreach (var session in Instance.Sessions)
                if (session != null && session.Character == ___playerCharacter && session.KnockoutProtection) return false;
            return true; } }

        [HarmonyPatch(typeof(PlayerCharacterMovement), "SimulateWater")]
        private static class AquamanWaterPatch { private static void Prefix(PlayerCharacterMovement __instance, ref float ___timeDrowning)
        { var session = Find(__instance);
            if (session != null && session.AquaticProtection) ___timeDrowning = Time.time; } }
    }

    enum Ability
    {
        Swing, Zip, Pull, Climb, Glide, Blast, Lightning, Ricochet, Shockwave,
        Dash, Speed, Flight, Swim, Blink, Leap, Guard
    }

    sealed class Hero
    {
        public readonly string Name, Symbol;
        public readonly Ability Primary, Secondary, Utility, Defense;
        public readonly float Jump, Speed;
        public readonly uint MainColor, SecondColor, EnergyColor;
        /// <summary>
        /// Parameters rt, y, x and b fill Primary, Secondary, Utility and Defense, in that order.
        /// </summary>
        public Hero(string name, Ability rt, Ability y, Ability x, Ability b,
            float jump, float speed, uint main, uint second, uint energy, string symbol)
        {
            Name = name; Primary = rt; Secondary = y; Utility = x; Defense = b;
            Jump = jump; Speed = speed; MainColor = main; SecondColor = second; EnergyColor = energy; Symbol = symbol;
        }
    }

    static class Heroes
    {
        /// <summary>
        /// Guard has no case of its own: it and any unlisted value fall to the default text.
        /// </summary>
        public static string Label(Ability ability)
        {
            switch (ability) {
                case Ability.Swing: return "hold swing / grapple";
                case Ability.Zip: return "grapple zip";
                case Ability.Pull: return "hold object pull";
                case Ability.Climb: return "hold wall grip + stick";
                case Ability.Glide: return "hold cape glide";
                case Ability.Blast: return "energy blast";
                case Ability.Lightning: return "chain lightning";
                case Ability.Ricochet: return "ricochet throw";
                case Ability.Shockwave: return "shockwave";
                case Ability.Dash: return "dash";
                case Ability.Speed: return "hold super speed";
                case Ability.Flight: return "toggle flight";
                case Ability.Swim: return "toggle water flight";
                case Ability.Blink: return "blink teleport";
                case Ability.Leap: return "mega leap";
                default: return "hold kinetic guard";
            }
        }

        /// <summary>
        /// Array position is the hero index. The fields after the name are Primary, Secondary,
        /// Utility, Defense, Jump, Speed, the three colours and Symbol. An entry may repeat an
        /// ability across slots.
        /// </summary>
        public static readonly Hero[] All = {
            new Hero("Spider-Man", Ability.Swing, Ability.Zip, Ability.Pull, Ability.Climb, 17, 34, 0xC70719, 0x163FBB, 0xFFFFFF, "spider"),
            new Hero("Batman", Ability.Swing, Ability.Zip, Ability.Ricochet, Ability.Glide, 12, 29, 0x252836, 0x10121C, 0xFFE66B, "bat"),
            new Hero("The Flash", Ability.Speed, Ability.Dash, Ability.Shockwave, Ability.Guard, 15, 46, 0xC90818, 0x9B0B17, 0xFFD12B, "bolt"),
            new Hero("Superman", Ability.Blast, Ability.Flight, Ability.Shockwave, Ability.Guard, 23, 40, 0x1555CD, 0xB80E25, 0xFF4433, "S"),
            new Hero("Iron Man", Ability.Blast, Ability.Flight, Ability.Ricochet, Ability.Guard, 14, 37, 0xB90E21, 0xE9B943, 0x65EDFF, "reactor"),
            new Hero("Hulk", Ability.Shockwave, Ability.Leap, Ability.Shockwave, Ability.Guard, 27, 29, 0x57A938, 0x64338C, 0x93FF58, "H"),
            new Hero("Thor", Ability.Lightning, Ability.Flight, Ability.Shockwave, Ability.Guard, 21, 36, 0x596B86, 0x2D3549, 0x8FD8FF, "hammer"),
            new Hero("Wonder Woman", Ability.Pull, Ability.Dash, Ability.Shockwave, Ability.Guard, 21, 34, 0xB61231, 0x244CAF, 0xFFE067, "W"),
            new Hero("Captain America", Ability.Ricochet, Ability.Dash, Ability.Shockwave, Ability.Guard, 16, 30, 0x244A96, 0xB11F35, 0xEAF5FF, "star"),
            new Hero("Aquaman", Ability.Blast, Ability.Swim, Ability.Pull, Ability.Guard, 19, 30, 0xD89729, 0x14704A, 0x4AFFFF, "trident"),
            new Hero("Black Panther", Ability.Dash, Ability.Leap, Ability.Shockwave, Ability.Climb, 20, 36, 0x171522, 0x252036, 0xAC66FF, "claw"),
            new Hero("Doctor Strange", Ability.Blast, Ability.Flight, Ability.Blink, Ability.Guard, 13, 29, 0x244C79, 0x192A4A, 0xFFA62B, "ring"),
            new Hero("Green Lantern", Ability.Blast, Ability.Flight, Ability.Pull, Ability.Guard, 17, 38, 0x13873E, 0x171D24, 0x54FF80, "lantern"),
            new Hero("Scarlet Witch", Ability.Pull, Ability.Flight, Ability.Shockwave, Ability.Guard, 14, 30, 0x9B1236, 0x38172C, 0xFF3765, "crown")
        };
    }

    sealed class HeroState
    {
        public int Index { get; private set; }
        public bool Enabled;
        /// <summary>
        /// Ready times, one row per hero and three columns per row, so switching heroes keeps each
        /// hero's own timers; zero-initialised, so all abilities start ready.
        /// </summary>
        private readonly float[,] cooldown = new float[Heroes.All.Length, 3];
        /// <summary>
        /// Clamps out-of-range input, for example 20 becomes 13 and -1 becomes 0.
        /// </summary>
        public HeroState(int initial) { Index = Math.Max(0, Math.Min(Heroes.All.Length - 1, initial)); }
        public void Toggle() { Enabled = !Enabled; }
        /// <summary>
        /// Wraps around, so from 13 the next index is 0.
        /// </summary>
        public void Next() { Index = (Index + 1) % Heroes.All.Length; }
        public void Disconnect() { Enabled = false; }
        /// <summary>
        /// Returns bit flags: 1 when LB toggled powers and 2 when RB advanced the hero, so pressing
        /// both at once returns 3.
        /// </summary>
        public int ReadButtons(Controls pad)
        {
            int events = 0;
            if (pad.DownNow(Controls.LB)) { Toggle(); events |= 1; }
            if (pad.DownNow(Controls.RB)) { Next(); events |= 2; }
            return events;
        }
        /// <summary>
        /// Slots outside 0 to 2 are always rejected. Example: Consume(0, 10, 2) stores 12, so a
        /// call at 11.5 returns false and one at 12 returns true, since the check is strictly
        /// less-than.
        /// </summary>
        public bool Consume(int slot, float now, float delay)
        {
            if (slot < 0 || slot > 2 || now < cooldown[Index, slot]) return false;
            cooldown[Index, slot] = now + delay; return true;
        }
    }
}
