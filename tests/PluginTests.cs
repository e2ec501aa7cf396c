/*
 * Each test rebuilds the world and plugin with Host.Load, drives the plugin through the pads and
 * the engine loop, then checks the written config, the console log, the HUD labels, session fields
 * and Harmony's patch table. The helpers below only read state, except KnockedOut, which tries a
 * real knockout and so can leave a player down. Tests run one at a time because they share the
 * plugin, the patches and the pads, and each one begins by calling Host.Load, which destroys the
 * previous objects and unplugs every slot.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Rewired.Platforms.Windows.XInput;
using UnityEngine;
using Xunit;

namespace HeroWobbly.Tests
{
    /// <summary>
    /// The plugin's own jobs: load, unload, attach, pads, toggles, HUD, costume and the game patches.
    /// </summary>
    public class PluginTests
    {
        /// <summary>
        /// The four game methods the plugin patches under Plugin.Id: the load test requires every
        /// one to be owned, and the destroy test requires none.
        /// </summary>
        static readonly MethodBase[] Patched =
        {
            AccessTools.Method(typeof(PlayerCharacterMovement), "FixedUpdate"),
            AccessTools.Method(typeof(PlayerCharacterMovement), "SimulateInput"),
            AccessTools.Method(typeof(PlayerCharacterMovement), "SimulateWater"),
            AccessTools.Method(typeof(RagdollController), "Knockout")
        };

        // BepInEx logs to the console, so the log is read there.
        static string Logged(Action action)
        {
            // Console.Out is swapped for a StringWriter only while the action runs.
            TextWriter old = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally, so a throwing action does not leave later output going into
                // a writer nobody reads.
                System.Console.SetOut(old);
            }
            return log.ToString();
        }

        static bool Owned(MethodBase method)
        {
            // GetPatchInfo gives null for a method that was never patched, hence the null check
            // before Owners.
            Patches info = Harmony.GetPatchInfo(method);
            return info != null && info.Owners.Contains(Plugin.Id);
        }

        static int Suit(int player)
        {
            // Includes inactive children, so costume parts are counted even when hidden: above 7
            // with the costume on, 0 with it off.
            return Host.Character(player).GetComponentsInChildren<Transform>(true).Count(t => t.name.StartsWith("SpiderWobbly"));
        }

        static bool MeshShown(int player)
        {
            // All is true on an empty set, so a character with no skinned meshes also counts as
            // shown.
            return Host.Character(player).GetComponentsInChildren<SkinnedMeshRenderer>(true).All(mesh => mesh.enabled);
        }

        static float Drowning(int player)
        {
            // timeDrowning is private; Traverse reads it by name.
            return Traverse.Create(Host.Movement(player)).Field<float>("timeDrowning").Value;
        }

        static bool KnockedOut(int player)
        {
            // The patch's refusal shows up as a false result; a knockout that goes through leaves
            // the player down afterwards.
            Host.Character(player).GetRagdollController().Knockout();
            return Host.Character(player).GetRagdollController().IsKnockedout();
        }

        [Fact]
        public void LoadWritesEveryEntryClampsRefusesADuplicatePlayerAndPatches()
        {
            Plugin plugin = null;
            // 99 is above the allowed speed limit, and player 2's LocalPlayerId 0 repeats player
            // 1's.
            string log = Logged(() => plugin = Host.Load("[HeroPowers]\nSpeedLimit = 99\n[HeroPlayer2]\nLocalPlayerId = 0\n"));
            string file = File.ReadAllText(Host.ConfigPath);
            // Player 2's entries are bound before the duplicate is refused, so all 11 keys are written.
            Assert.Equal(11, Regex.Matches(file, @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("[HeroPlayer2]", file);
            // The file gets the clamped 48, not the 99 it was given.
            Assert.Contains("SpeedLimit = 48", file);
            Assert.Equal(48f, plugin.SpeedLimit.Value);
            // A refused player gets no session at all, not an inert one.
            Assert.Null(plugin.Sessions[1]);
            Assert.Contains("Player 2 disabled: duplicate LocalPlayerId.", log);
            Assert.All(Patched, method => Assert.True(Owned(method), method.Name));
        }

        [Fact]
        public void DisableReleasesThePlayersAndDestroyRemovesThePatches()
        {
            Plugin plugin = Host.Load();
            // Powers on, so disabling has a powered, costumed player to release.
            Host.Tap(0, Controls.LB);
            plugin.enabled = false;
            // Sessions survive disabling; only their characters are dropped.
            Assert.All(plugin.Sessions, session => Assert.Null(session.Character));
            // Released players get their interaction input and body back.
            Assert.True(Host.Players[0].GetPlayerControllerInputManager().IsInteratorInputEnabled());
            Assert.True(MeshShown(0) && Suit(0) == 0);
            plugin.enabled = true;
            // Sixty frames give the re-enabled plugin time to reattach both players.
            EngineLoop.Run(60);
            Host.Tap(0, Controls.LB);
            // Refused knockout proves player 1 is attached and powered again.
            Assert.False(KnockedOut(0));
            // A swing at the building makes the web and its material, which disposing destroys.
            Host.Hold(0, 0, 1, rt: 255);
            Material web = UnityEngine.Object.FindObjectsOfType<LineRenderer>().Single(line => line.name == "SpiderWobbly Web").sharedMaterial;
            UnityEngine.Object.Destroy(plugin.gameObject);
            // A destroyed Unity object converts to false, so the web's material went with the
            // plugin.
            Assert.False(web);
            Assert.All(Patched, method => Assert.False(Owned(method), method.Name));
            // With the patches gone the knockout goes through, although powers were on.
            Assert.True(KnockedOut(0));
        }

        [Fact]
        public void AttachGreetsHostPlayersAndTurnsClientOnesAway()
        {
            // Default load: host world, both players attached.
            string log = Logged(() => Host.Load());
            Assert.Contains("Player 1: tap LB for powers, RB for next hero.", Host.Hud(0));
            Assert.Contains("Player 2: tap LB for powers, RB for next hero.", Host.Hud(1));
            Assert.Contains("HeroWobbly attached to local player 0; 9 ragdoll bodies.", log);
            // A client's player is left alone: no HUD, only the notice.
            Plugin plugin = Host.Load(server: false);
            // server: false spawns the players as a client's.
            Assert.Null(plugin.Sessions[0].Character);
            Assert.Empty(GUI.Drawn);
            // message is private; it holds the notice the client sees instead of a HUD.
            Assert.Equal("Load your own world: single-player or local co-op host.", Traverse.Create(plugin.Sessions[0]).Field<string>("message").Value);
        }

        [Fact]
        public void PadsFollowTheGameUnlessForcedAreNeverSharedAndUnpluggingTurnsPowersOff()
        {
            Plugin plugin = Host.Load();
            // The game hands player 1 the pad in slot 3.
            Host.Character(0).GetRewiredPlayer().controllers.Joysticks[0].GetExtension<XInputControllerExtension>().userIndex = 3;
            EngineLoop.Run(1);
            Assert.Equal(3, plugin.Sessions[0].AssignedPad);
            // Player 2 still follows the game to slot 1, which Host.Load plugged.
            Host.Tap(1, Controls.LB);
            Assert.Contains("POWERS ON", Host.Hud(1));
            XInputPads.Unplug(1);
            EngineLoop.Run(1);
            Assert.Contains("Controller disconnected. Reconnect, then tap LB.", Host.Hud(1));
            XInputPads.Plug(1);
            EngineLoop.Run(1);
            // Reconnecting brings the pad back with powers off; LB is needed again.
            Assert.Contains("POWERS OFF", Host.Hud(1));

            // Both forced onto slot 2: player 1 takes it, player 2 gets none, the game's slot 0 is ignored.
            Host.Load("[HeroPlayer1]\nControllerIndex = 2\n[HeroPlayer2]\nControllerIndex = 2\n");
            // Host.Load only plugs slots 0 and 1.
            XInputPads.Plug(2);
            // Slot 0 is the game's choice for player 1, ignored while ControllerIndex forces slot
            // 2.
            Host.Tap(0, Controls.LB);
            Assert.Contains("POWERS OFF", Host.Hud(0));
            Host.Tap(2, Controls.LB);
            Assert.Contains("POWERS ON", Host.Hud(0));
            // Player 1 claimed slot 2 first, so player 2's identical claim is refused.
            Assert.Contains("No assigned Xbox pad - see README", Host.Hud(1));
        }

        [Fact]
        public void LbTogglesPowersAndInteractionRbStepsHeroesAndPowersWakeTheKnockedOut()
        {
            // Hero 13 is the last of the fourteen.
            Host.Load("[HeroPlayer1]\nStartingHero = 13\n");
            PlayerControllerInputManager input = Host.Players[0].GetPlayerControllerInputManager();
            // Knocks player 1 down while powers are still off, so the LB tap below must wake them.
            Assert.True(KnockedOut(0));
            Host.Tap(0, Controls.LB);
            Assert.False(Host.Character(0).GetRagdollController().IsKnockedout());
            // While powered, the game's interaction input is switched off.
            Assert.False(input.IsInteratorInputEnabled());
            Assert.Contains("P1  SCARLET WITCH", Host.Hud(0));
            // The fourteenth hero wraps round to the first.
            Host.Tap(0, Controls.RB);
            Assert.Contains("P1  SPIDER-MAN", Host.Hud(0));
            Host.Tap(0, Controls.LB);
            Assert.True(input.IsInteratorInputEnabled());
            Assert.Contains("POWERS OFF", Host.Hud(0));
        }

        [Fact]
        public void HudDrawsEachPanelInItsViewportShowsBindingsAndCanBeTurnedOff()
        {
            Host.Load();
            Assert.Contains("P1  SPIDER-MAN", Host.Hud(0));
            Assert.Contains("POWERS OFF", Host.Hud(0));
            Assert.Contains("P2  BATMAN", Host.Hud(1));
            // Host.Hud splits labels by screen half, so each panel must sit in its own player's
            // viewport.
            Assert.DoesNotContain("P2  ", Host.Hud(0));
            Assert.DoesNotContain("P1  ", Host.Hud(1));
            // D-pad left shows the bindings list; a second tap hides it.
            Host.Tap(0, Controls.Left);
            Assert.Contains("RT: hold swing / grapple", Host.Hud(0));
            Host.Tap(0, Controls.Left);
            Assert.DoesNotContain("RT: ", Host.Hud(0));
            // F8 is player 1's only.
            Input.PressKey(KeyCode.F8);
            EngineLoop.Run(1);
            Assert.Contains("RT: hold swing / grapple", Host.Hud(0));
            Assert.DoesNotContain("RT: ", Host.Hud(1));
            // With ShowHUD false, neither player's panel is drawn.
            Host.Load("[HeroGeneral]\nShowHUD = false\n");
            Assert.Empty(GUI.Drawn);
        }

        [Fact]
        public void CostumeHidesTheBodyTogglesWithDpadRightAndGoesWithPowers()
        {
            Host.Load();
            Host.Tap(0, Controls.LB);
            // Powering on dresses the suit and hides the body meshes.
            Assert.True(Suit(0) > 7 && !MeshShown(0));
            Host.Tap(0, Controls.Right);
            Assert.True(Suit(0) == 0 && MeshShown(0));
            Host.Tap(0, Controls.Right);
            // D-pad right undresses and then redresses without turning powers off.
            Assert.True(Suit(0) > 7 && !MeshShown(0));
            Host.Tap(0, Controls.LB);
            Assert.True(Suit(0) == 0 && MeshShown(0));
            // Costumes = false keeps powers working but never dresses the suit.
            Host.Load("[HeroGeneral]\nCostumes = false\n");
            Host.Tap(0, Controls.LB);
            Assert.Contains("POWERS ON", Host.Hud(0));
            Assert.True(Suit(0) == 0 && MeshShown(0));
        }

        [Fact]
        public void KnockoutIsRefusedOnlyForAPoweredPlayer()
        {
            Host.Load();
            Host.Tap(0, Controls.LB);
            Assert.False(KnockedOut(0));
            // Player 2 never powered up, so the game's knockout goes through.
            Assert.True(KnockedOut(1));
            Host.Tap(0, Controls.LB);
            Assert.True(KnockedOut(0));
        }

        [Fact]
        public void DrowningIsHeldOffOnlyForTheWaterHero()
        {
            // Player 1 is Aquaman, player 2 Superman.
            Host.Load("[HeroPlayer1]\nStartingHero = 9\n[HeroPlayer2]\nStartingHero = 3\n");
            Host.Tap(0, Controls.LB);
            Host.Tap(1, Controls.LB);
            Host.Movement(0).InWater = Host.Movement(1).InWater = true;
            float entered = Time.time;
            // About 5 s, taking the 0.02 s per frame that the power tests' timings imply.
            EngineLoop.Run(250);
            Assert.False(Host.Character(0).GetRagdollController().IsKnockedout());
            // Aquaman's clock is pushed up to the current time every step, so it never builds up.
            Assert.Equal(Time.time, Drowning(0), 3);
            // Superman's knockout is refused too, so the drowning clock tells the patch apart.
            Assert.Contains("Paused / menu / vehicle", Host.Hud(1));
            // Superman's clock stays near the moment he entered the water.
            Assert.InRange(Drowning(1), entered, entered + 0.05f);
        }

        [Fact]
        public void InputFilterClearsButtonsWhilePoweredAndTheStickWhileTravelling()
        {
            Host.Load("[HeroPlayer1]\nStartingHero = 3\n");
            PlayerCharacterMovement movement = Host.Movement(0);
            // Game input asking to jump, grab, ragdoll and walk.
            movement.Input = new PlayerInput { bJump = true, bLeftArmGrab = true, bRightArmGrab = true, bRagdoll = true, horizontal = 0.5f, vertical = 1f };
            EngineLoop.Run(1);
            // Powers off: the filter passes the game's input through unchanged.
            Assert.Equal(movement.Input, movement.LastInput);
            Host.Tap(0, Controls.LB);
            PlayerInput seen = movement.LastInput;
            Assert.False(seen.bJump || seen.bLeftArmGrab || seen.bRightArmGrab || seen.bRagdoll);
            // Powered: the buttons are cleared but the stick is kept.
            Assert.Equal(1f, seen.vertical);
            // Y is Superman's flight; on its first step the filter runs before flight drives the body.
            Host.Hold(0, Controls.Y);
            Assert.Contains("FLYING", Host.Hud(0));
            // Travelling: the stick is cleared as well.
            Assert.True(movement.LastInput.horizontal == 0f && movement.LastInput.vertical == 0f);
        }

        [Fact]
        public void AFaultMakesOnlyThatSessionInertAndIsLogged()
        {
            Plugin plugin = Host.Load();
            // A wobbly mid-despawn, its hip body gone: player 1's hero sense meets it and throws.
            PlayerCharacter ghost = PlayerController.SpawnLocal(2, new Vector3(3f, 0f, 0f)).GetPlayerCharacter();
            UnityEngine.Object.Destroy(ghost.GetHipRigidbody());
            Host.Tap(0, Controls.LB);
            // Up is hero sense; its exception is caught and logged with the player number.
            string log = Logged(() => Host.Tap(0, Controls.Up));
            Assert.Contains("HeroWobbly P1: System.NullReferenceException", log);
            // Inert for good: no rescan reattaches it, no HUD, no protection.
            EngineLoop.Run(60);
            Host.Tap(0, Controls.LB);
            // The faulted session loses its character and is never reattached.
            Assert.Null(plugin.Sessions[0].Character);
            Assert.DoesNotContain("P1  ", Host.Hud(0));
            // Knockout goes through, so the patch no longer protects the faulted player.
            Assert.True(KnockedOut(0));
            // Player 2's session keeps working.
            Host.Tap(1, Controls.LB);
            Assert.Contains("POWERS ON", Host.Hud(1));
        }
    }
}
