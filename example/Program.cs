// The start: plays the host's part that the game and BepInEx play for the real plugin. It builds a small world with
// the stand-ins, spawns two local split-screen players, loads the plugin as BepInEx's chainloader does, then runs
// the steps given on the command line and prints what each player sees after every step.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace HeroWobbly.Example
{
    /// <summary>
    /// Holds the state every step shares: the crates, both players and whether each pad slot is
    /// plugged. Main fills it in order (world, players, pads, plugin, one frame) before any step
    /// reads it.
    /// </summary>
    internal static class Program
    {
        const string Usage = "usage: dotnet run --project example -- [P2:]NAME[+NAME...][*FRAMES] ...  names: LB RB RT LT A B X Y UP DOWN LEFT RIGHT stick=X,Y look=YAW,PITCH water dry hit unplug plug F8 wait";
        /// <summary>
        /// Paired by index with ButtonBits: "A" at index 6 sets 0x1000 and "B" at index 7 sets
        /// 0x2000, the two bits RunStep tests for jump and ragdoll.
        /// </summary>
        static readonly string[] ButtonNames = { "UP", "DOWN", "LEFT", "RIGHT", "LB", "RB", "A", "B", "X", "Y" };
        static readonly ushort[] ButtonBits = { 0x0001, 0x0002, 0x0004, 0x0008, 0x0100, 0x0200, 0x1000, 0x2000, 0x4000, 0x8000 };
        static readonly Rigidbody[] Crates = new Rigidbody[4];
        static readonly PlayerController[] Players = new PlayerController[2];
        /// <summary>
        /// Kept between steps: after "unplug", a slot stays empty on every later step until a step
        /// says "plug".
        /// </summary>
        static readonly bool[] Plugged = { true, true };

        /// <summary>
        /// Returns 0 when every step parses and 2 at the first that does not; the steps after it
        /// never run. With no arguments, one frame runs and nothing is printed.
        /// </summary>
        static int Main(string[] args)
        {
            BuildWorld();
            Players[0] = PlayerController.SpawnLocal(0, Vector3.zero);
            Players[1] = PlayerController.SpawnLocal(1, new Vector3(4f, 0f, 0f));
            XInputPads.Plug(0);
            XInputPads.Plug(1);
            // BepInEx's chainloader: a GameObject with the plugin component, so Awake runs at once.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            EngineLoop.Frame();
            foreach (string step in args)
            {
                if (!RunStep(step))
                {
                    Console.WriteLine(Usage);
                    return 2;
                }
                Print(step);
            }
            return 0;
        }

        /// <summary>
        /// Walls and ground get a collider but no Rigidbody, which the movement's grounded test
        /// counts as ground. Crates get a 20 kg Rigidbody and are stored in spot order for Print.
        /// </summary>
        static void BuildWorld()
        {
            // The ground is 1 m thick and centred 0.5 m down, so its top is at y = 0, where both
            // players' feet spawn.
            Static("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
            // The building's face stands 20 m ahead of player 1, who faces +z.
            Static("Building", new Vector3(0f, 20f, 25f), new Vector3(16f, 40f, 10f));
            Static("Low wall", new Vector3(-4f, 0.5f, 3f), new Vector3(3f, 1f, 0.3f));
            Vector3[] spots = { new Vector3(-2f, 0.4f, 6f), new Vector3(3f, 0.4f, 8f), new Vector3(7f, 0.4f, 3f), new Vector3(-4f, 0.4f, 4f) };
            for (int i = 0; i < spots.Length; i++)
            {
                GameObject crate = new GameObject("Crate " + (i + 1));
                crate.transform.position = spots[i];
                crate.AddComponent<BoxCollider>().size = Vector3.one * 0.8f;
                Crates[i] = crate.AddComponent<Rigidbody>();
                Crates[i].mass = 20f;
            }
        }

        static void Static(string name, Vector3 position, Vector3 size)
        {
            GameObject block = new GameObject(name);
            block.transform.position = position;
            block.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>
        /// An optional "P2:" prefix picks the second player, and an optional "*N" suffix runs N
        /// frames; N must be plain digits and at least 1. For "P2:A+stick=0,1*30" the player index
        /// is 1, the names are "A" and "stick=0,1", and 30 frames run. Returns false on a bad count
        /// or an unknown name.
        /// </summary>
        static bool RunStep(string step)
        {
            int player = step.StartsWith("P2:", StringComparison.Ordinal) ? 1 : 0;
            string body = player == 1 ? step.Substring(3) : step;
            int frames = 1;
            int star = body.IndexOf('*');
            if (star >= 0)
            {
                if (!int.TryParse(body.Substring(star + 1), NumberStyles.None, CultureInfo.InvariantCulture, out frames) || frames < 1)
                {
                    return false;
                }
                body = body.Substring(0, star);
            }
            // Everything starts released and centred on each step, so a button holds only for that
            // step's frames.
            ushort buttons = 0;
            byte leftTrigger = 0, rightTrigger = 0;
            float stickX = 0f, stickY = 0f;
            PlayerCharacterMovement movement = Players[player].GetPlayerCharacter().GetPlayerCharacterMovement();
            GameplayCamera view = Players[player].GetGameplayCamera();
            // A "stick=" or "look=" value that fails to parse falls through to return false. The
            // stick is clamped, so "stick=2,0" gives 1, 0. "wait" sets nothing, so "wait*60" runs
            // 60 idle frames.
            foreach (string name in body.Split('+'))
            {
                int button = Array.IndexOf(ButtonNames, name);
                float[] pair = null;
                if (button >= 0) buttons |= ButtonBits[button];
                else if (name == "RT") rightTrigger = 255;
                else if (name == "LT") leftTrigger = 255;
                else if (name == "water" || name == "dry") movement.InWater = name == "water";
                else if (name == "hit") Players[player].GetPlayerCharacter().GetRagdollController().Knockout();
                else if (name == "unplug" || name == "plug") Plugged[player] = name == "plug";
                else if (name == "F8") Input.PressKey(KeyCode.F8);
                else if (name == "wait") { }
                else if (name.StartsWith("stick=", StringComparison.Ordinal) && (pair = Pair(name)) != null) { stickX = Mathf.Clamp(pair[0], -1f, 1f); stickY = Mathf.Clamp(pair[1], -1f, 1f); }
                else if (name.StartsWith("look=", StringComparison.Ordinal) && (pair = Pair(name)) != null) { view.Yaw = pair[0]; view.Pitch = pair[1]; }
                else return false;
            }
            // Rewrites both slots on every step. A plugged slot gets this step's state if it
            // belongs to the stepping player and zeros otherwise. The stick scales by 32767, so -1
            // gives -32767, which fits a short because the stick was clamped.
            for (int slot = 0; slot < 2; slot++)
            {
                if (!Plugged[slot])
                {
                    XInputPads.Unplug(slot);
                    continue;
                }
                XInputPads.Plug(slot);
                bool mine = slot == player;
                XInputPads.Set(slot, mine ? buttons : (ushort)0, mine ? leftTrigger : (byte)0, mine ? rightTrigger : (byte)0,
                    mine ? (short)(stickX * 32767f) : (short)0, mine ? (short)(stickY * 32767f) : (short)0);
                // The game reads the same pad: A jumps, LT and RT grab, B ragdolls, the stick walks.
                PlayerCharacterMovement walker = Players[slot].GetPlayerCharacter().GetPlayerCharacterMovement();
                // The other player gets a default PlayerInput: everything false and the stick
                // centred.
                walker.Input = mine && Plugged[slot]
                    ? new PlayerInput { bJump = (buttons & 0x1000) != 0, bLeftArmGrab = leftTrigger > 0, bRightArmGrab = rightTrigger > 0, bRagdoll = (buttons & 0x2000) != 0, horizontal = stickX, vertical = stickY }
                    : new PlayerInput();
            }
            EngineLoop.Run(frames);
            return true;
        }

        /// <summary>
        /// Needs exactly two comma-separated invariant-culture numbers after the first '='.
        /// "look=90,10" gives {90, 10}, while "look=90" or "look=a,b" gives null.
        /// </summary>
        static float[] Pair(string name)
        {
            string[] parts = name.Substring(name.IndexOf('=') + 1).Split(',');
            float x = 0f, y = 0f;
            bool ok = parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y);
            return ok ? new[] { x, y } : null;
        }

        static void Print(string step)
        {
            Console.WriteLine("== " + step + "  (t=" + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + " s)");
            for (int i = 0; i < Players.Length; i++)
            {
                PlayerCharacter character = Players[i].GetPlayerCharacter();
                PlayerCharacterMovement movement = character.GetPlayerCharacterMovement();
                Rigidbody hip = character.GetHipRigidbody();
                // Each player's HUD is drawn inside its own half of the screen.
                string hud = string.Join(" | ", GUI.Drawn.Where(label => (label.Rect.x < Screen.width / 2f) == (i == 0)).Select(label => label.Text.Replace("\n", "; ")));
                Console.WriteLine("P" + (i + 1) + " HUD: " + hud);
                Console.WriteLine("   hip " + V(hip.position) + " vel " + V(hip.velocity) + (movement.IsGrounded() ? "  grounded" : "  airborne")
                    + (movement.IsInWater() ? "  in water" : "") + (character.GetRagdollController().IsKnockedout() ? "  KNOCKED OUT" : ""));
                // Inactive children count too; pieces that share a name are grouped, so two
                // children named N print as "N x2".
                var pieces = character.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("SpiderWobbly", StringComparison.Ordinal) || t.name.StartsWith("HeroWobbly", StringComparison.Ordinal));
                // All is true on an empty set, so a character with no SkinnedMeshRenderer would
                // also print "hidden".
                bool meshHidden = character.GetComponentsInChildren<SkinnedMeshRenderer>(true).All(mesh => !mesh.enabled);
                Console.WriteLine("   costume: " + (pieces.Any() ? string.Join(", ", pieces.GroupBy(t => t.name).Select(g => g.Key + " x" + g.Count())) : "none") + "; body mesh " + (meshHidden ? "hidden" : "shown"));
                // Names carry the zero-based index: player 1's lines are "HeroWobbly P0 effect".
                int effects = UnityEngine.Object.FindObjectsOfType<LineRenderer>().Count(line => line.name == "HeroWobbly P" + i + " effect");
                // Each web starts at its own player's right hand.
                Vector3 hand = character.GetPlayerBody().GetRightHand().transform.position;
                // Takes the first enabled web whose first point is within 0.5 m of this hand. A
                // missing one tests false and prints "none".
                LineRenderer web = UnityEngine.Object.FindObjectsOfType<LineRenderer>().FirstOrDefault(line => line.name == "SpiderWobbly Web" && line.enabled && Vector3.Distance(line.GetPosition(0), hand) < 0.5f);
                Console.WriteLine("   web: " + (web ? V(web.GetPosition(0)) + " -> " + V(web.GetPosition(web.positionCount - 1)) : "none") + "; effect lines: " + effects);
                // Shows what the movement actually received, so it reflects any change made after
                // RunStep set Input.
                PlayerInput input = movement.LastInput;
                Console.WriteLine("   game input: jump " + input.bJump + ", grab L " + input.bLeftArmGrab + " R " + input.bRightArmGrab + ", ragdoll " + input.bRagdoll
                    + ", stick (" + input.horizontal.ToString("0.00", CultureInfo.InvariantCulture) + ", " + input.vertical.ToString("0.00", CultureInfo.InvariantCulture) + ")");
            }
            foreach (Rigidbody crate in Crates)
            {
                Console.WriteLine("   " + crate.name + " at " + V(crate.position) + " vel " + V(crate.velocity));
            }
        }

        /// <summary>
        /// Invariant culture keeps the output the same on any locale.
        /// </summary>
        static string V(Vector3 v)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);
        }
    }
}
