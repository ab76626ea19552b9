using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalvoRia.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JalvoRia.Tests
{
    // The plug-in loaded once per process as the example loads it: a temporary game folder with
    // generated WAVs for the four modules and a settings file, made the current directory, then
    // ZenvefenSoundsPlugin added to a kept GameObject, with a kept local player at the origin.
    internal static class Host
    {
        private const float Step = 0.05f;

        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "jalvoria-game-" + Guid.NewGuid().ToString("N"));
        public static readonly PlayerAvatar Player;

        static Host()
        {
            var clips = new Dictionary<string, string[]>
            {
                ["huntsman"] = new[] { "huntsman_header", "huntsman_1", "huntsman_2" },
                ["crewvoice"] = new[] { "crew_1", "crew_2" },
                ["headvoice"] = new[] { "headman_1", "headman_2" },
                ["apm"] = new[] { "apm_1", "apm_2" }
            };
            foreach (var module in clips)
            {
                string folder = Path.Combine(Folder, "BepInEx", "plugins", "JalvoRia", module.Key);
                Directory.CreateDirectory(folder);
                foreach (string clip in module.Value) File.WriteAllBytes(Path.Combine(folder, clip + ".wav"), Wav.Silence(1f));
            }
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            File.WriteAllText(SettingsPath, "[Character: Huntsman]\nAttackCooldown = 10\n");
            Directory.SetCurrentDirectory(Folder);

            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            loader.AddComponent<ZenvefenSoundsPlugin>();
            var player = new GameObject("Player");
            UnityEngine.Object.DontDestroyOnLoad(player);
            Player = player.AddComponent<PlayerAvatar>();
            Player.isLocal = true;
        }

        public static string SettingsPath => Path.Combine(Folder, "BepInEx", "config", ZenvefenSoundsPlugin.Guid + ".cfg");

        public static ModuleState State(string id) => ModuleRegistry.All.Single(s => s.Module.Id == id);

        // A new map: the last test's enemies are gone, the player is back at the origin and the
        // voice channel is free.
        public static void NewMap()
        {
            SceneManager.LoadScene("test");
            Player.transform.position = Vector3.zero;
            Run(3f);
        }

        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds; t += Step) Engine.Frame(Step);
        }

        public static AudioSource[] Voices() =>
            UnityEngine.Object.FindObjectsOfType(typeof(AudioSource)).Cast<AudioSource>().Where(s => s.isPlaying).ToArray();

        public static AudioSource Voice() => Voices().SingleOrDefault();

        // Runs frames for the given seconds and returns the clips that started meanwhile.
        public static List<string> Listen(float seconds)
        {
            var heard = new List<string>();
            AudioSource[] before = Voices();
            for (float t = 0f; t < seconds; t += Step)
            {
                Engine.Frame(Step);
                AudioSource[] now = Voices();
                heard.AddRange(now.Except(before).Select(v => v.clip.name));
                before = now;
            }
            return heard;
        }

        // A Huntsman: an EnemyParent named "Huntsman" with an EnemyHunter child, z m ahead.
        public static EnemyHunter Huntsman(float z)
        {
            GameObject root = Root("Huntsman", z);
            var body = new GameObject("Hunter");
            body.transform.SetParent(root.transform, false);
            EnemyHunter hunter = body.AddComponent<EnemyHunter>();
            root.AddComponent<EnemyParent>();
            return hunter;
        }

        // Any other enemy: an EnemyParent with its melee sounds in a child, z m ahead.
        public static EnemyMelee Enemy(string name, float z)
        {
            GameObject root = Root(name, z);
            var body = new GameObject(name + " body");
            body.transform.SetParent(root.transform, false);
            EnemyMelee melee = body.AddComponent<EnemyMelee>();
            root.AddComponent<EnemyParent>();
            return melee;
        }

        public static GameObject Root(string name, float z)
        {
            var root = new GameObject(name);
            root.transform.position = new Vector3(0f, 0f, z);
            return root;
        }
    }
}
