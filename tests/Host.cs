using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The tests share the plugin instance, Harmony's patches, the stand-in world and the pads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HeroWobbly.Tests
{
    /// <summary>
    /// Plays the host's part as the example does: a world, two spawned local players, pads and the plugin.
    /// </summary>
    internal static class Host
    {
        public const string ConfigPath = "BepInEx/config/" + Plugin.Id + ".cfg";
        public static readonly PlayerController[] Players = new PlayerController[2];

        /// <summary>
        /// Clears the world, writes the given config lines, spawns the players and loads the plugin.
        /// </summary>
        public static Plugin Load(string config = "", bool server = true, int players = 2)
        {
            foreach (GameObject old in Object.FindObjectsOfType<GameObject>()) Object.Destroy(old);
            for (int slot = 0; slot < 4; slot++) XInputPads.Unplug(slot);
            Application.isFocused = true;
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText(ConfigPath, config);
            Block(new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
            // The building's face stands 20 m ahead of player 1.
            Block(new Vector3(0f, 20f, 25f), new Vector3(16f, 40f, 10f));
            for (int i = 0; i < 2; i++)
            {
                Players[i] = i < players ? PlayerController.SpawnLocal(i, new Vector3(i * 40f, 0f, 0f), server) : null;
                XInputPads.Plug(i);
            }
            Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            EngineLoop.Run(2);
            return plugin;
        }

        public static GameObject Block(Vector3 position, Vector3 size)
        {
            GameObject block = new GameObject("Block");
            block.transform.position = position;
            block.AddComponent<BoxCollider>().size = size;
            return block;
        }

        public static Rigidbody Crate(Vector3 position)
        {
            GameObject crate = Block(position, Vector3.one * 0.8f);
            Rigidbody body = crate.AddComponent<Rigidbody>();
            body.mass = 20f;
            return body;
        }

        public static void Hold(int slot, ushort buttons, int frames = 1, byte rt = 0, byte lt = 0, short lx = 0, short ly = 0)
        {
            XInputPads.Set(slot, buttons, lt, rt, lx, ly);
            EngineLoop.Run(frames);
        }

        /// <summary>
        /// Presses and releases, so the next press is a fresh one.
        /// </summary>
        public static void Tap(int slot, ushort buttons)
        {
            Hold(slot, buttons);
            Hold(slot, 0);
        }

        public static string Hud(int player)
        {
            return string.Join("\n", GUI.Drawn.Where(label => (label.Rect.x < Screen.width / 2f) == (player == 0)).Select(label => label.Text));
        }

        public static PlayerCharacter Character(int player) { return Players[player].GetPlayerCharacter(); }
        public static Rigidbody Hip(int player) { return Character(player).GetHipRigidbody(); }
        public static PlayerCharacterMovement Movement(int player) { return Character(player).GetPlayerCharacterMovement(); }
        public static GameplayCamera View(int player) { return Players[player].GetGameplayCamera(); }
        public static int Effects(int player) { return Object.FindObjectsOfType<LineRenderer>().Count(line => line.name == "HeroWobbly P" + player + " effect"); }
    }
}
