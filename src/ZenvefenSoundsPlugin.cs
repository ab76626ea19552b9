using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JalvoRia.Core;
using JalvoRia.Modules;
using UnityEngine;

namespace JalvoRia
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class ZenvefenSoundsPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.Zenvefen.REPO.Sounds";
        public const string Name = "JalvoRia";
        public const string Version = BuildInfo.Version;

        // The .wav live under BepInEx/plugins/<SfxFolderName>/.
        internal const string SfxFolderName = Name;

        internal static ManualLogSource Log;
        internal static ZenvefenSoundsPlugin Instance;

        internal static ConfigEntry<float> CfgGlobalVolume;
        internal static ConfigEntry<float> CfgMinDistance;
        internal static ConfigEntry<float> CfgMaxDistance;
        internal static ConfigEntry<float> CfgGlobalCooldown;
        internal static ConfigEntry<float> CfgSameSoundCooldown;
        internal static ConfigEntry<bool> CfgVerbose;

        internal static SfxPlayer Player;
        private Harmony _harmony;
        private const int AudioSchemaVersion = 2;

        private void Awake()
        {
            Log = Logger;
            Instance = this;

            BindGlobalConfig();
            GameApi.Resolve();

            Player = SfxPlayer.Create(CfgMinDistance.Value, CfgMaxDistance.Value, CfgGlobalCooldown.Value);
            LogInfo("[ZenvefenSounds] audio channel: one voice at a time · global cooldown " +
                    $"{CfgGlobalCooldown.Value:0.##}s · same-sound cooldown " +
                    $"{CfgSameSoundCooldown.Value:0.##}s · hearing " +
                    $"{CfgMinDistance.Value:0.#}-{CfgMaxDistance.Value:0.#} m per client " +
                    $"· pool {SfxPlayer.PoolSize}");

            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            int loaded = ModuleRegistry.Initialise(ModuleCatalog.Create(), Config, folder, SfxFolderName, Volume);

            if (loaded == 0)
            {
                LogError("[ZenvefenSounds] no active modules. Check that the game types exist and " +
                         $"that there are WAVs in 'BepInEx/plugins/{SfxFolderName}/'.");
                return;
            }

            _harmony = new Harmony(Guid);
            ModuleHooks.Apply(_harmony);

            foreach (ModuleState state in ModuleRegistry.All)
            {
                LogInfo($"[ZenvefenSounds] {state.Module.DisplayName} ({state.GameType.Name}): {state.Module.Sounds.Describe()}");
            }

            LogInfo($"[ZenvefenSounds] v{Version} loaded on R.E.P.O. {SafeGameVersion()} " +
                    $"· {loaded} character module(s)");
        }

        private void BindGlobalConfig()
        {
            CfgGlobalVolume = Config.Bind("Audio", "Volume", 1f,
                "Default volume for the characters. Each one can be tuned in its own section; the clips are already normalized to -1 dBFS.");
            CfgMinDistance = Config.Bind("Audio", "MinDistance", 3f,
                "Distance at which a sound plays at 100 %.");
            CfgMaxDistance = Config.Bind("Audio", "MaxDistance", 45f,
                "Distance at which a sound can no longer be heard. Nothing is played when this " +
                "client's player is beyond it, so lower it to keep voices close and stop hearing " +
                "monsters from the other side of the map. Off-screen voices (behind you or behind a " +
                "wall) fade out at 55 % of this value and play quieter.");
            CfgGlobalCooldown = Config.Bind("Audio", "GlobalCooldown", 2f,
                "Minimum seconds between two sounds, counting every character. A clip always blocks the " +
                "channel until it finishes (plus a 0.35 s gap), so sounds never overlap. Raise it for " +
                "less chatter, lower it to hear more phrases.");
            CfgSameSoundCooldown = Config.Bind("Audio", "SameSoundCooldown", 5f,
                "Minimum seconds before the SAME enemy sound can trigger another phrase (attack-only " +
                "characters: APM wildcard, Cleanup Crew, Headman). Some enemies repeat one sound " +
                "while an action lasts (the Tick sucks about once per second) and in multiplayer the " +
                "same attack can reach this client twice (local call + network RPC). The first play " +
                "speaks; the repeats are ignored. 0 disables the filter.");
            CfgVerbose = Config.Bind("Debug", "VerboseLog", false,
                "Writes every played sound to the console.");

            ConfigEntry<int> schema = Config.Bind(
                "Audio", "ConfigSchemaVersion", 1,
                "Internal: do not edit. Used to migrate values from older versions.");
            if (schema.Value < AudioSchemaVersion)
            {
                // v2 resets the hearing range to the new defaults.
                CfgMinDistance.Value = 3f;
                CfgMaxDistance.Value = 45f;
                schema.Value = AudioSchemaVersion;
                try { Config.Save(); } catch { }
                LogInfo("[ZenvefenSounds] audio config migrated: hearing range 3-45 m " +
                        "(voices no longer reach players far from the enemy).");
            }
        }

        internal static bool Verbose => CfgVerbose?.Value ?? false;
        internal static float Volume => CfgGlobalVolume?.Value ?? 1f;
        internal static float SameSoundCooldown => Mathf.Max(0f, CfgSameSoundCooldown?.Value ?? 5f);

        internal static bool TryPlay(AudioClip clip, object character, float volume)
        {
            return TryPlay(clip, character, volume, out _);
        }

        internal static bool TryPlay(AudioClip clip, object character, float volume, out string reason)
        {
            reason = null;
            if (clip == null) { reason = "no clip"; return false; }
            try
            {
                if (Player == null) { reason = "no player"; return false; }
                return Player.TryPlay(
                    clip, GameApi.PositionOf(character), volume, GameApi.FollowTransformOf(character), out reason);
            }
            catch (Exception ex)
            {
                LogWarn($"[ZenvefenSounds] could not play '{clip.name}': {ex.Message}");
                reason = ex.Message;
            }
            return false;
        }

        internal static void LogInfo(string message) => SafeLog(log => log.LogInfo(message));
        internal static void LogWarn(string message) => SafeLog(log => log.LogWarning(message));
        internal static void LogError(string message) => SafeLog(log => log.LogError(message));

        private static void SafeLog(Action<ManualLogSource> write)
        {
            try { if (Log != null) write(Log); }
            catch { }
        }

        private static string SafeGameVersion()
        {
            try { return Application.version; }
            catch { return "unknown"; }
        }

        private void Update()
        {
            try
            {
                ModuleRegistry.Tick();
            }
            catch (Exception ex)
            {
                LogWarn($"[ZenvefenSounds] polling failed: {ex.Message}");
            }
        }

        private void OnDestroy()
        {
            try { _harmony?.UnpatchAll(Guid); } catch { }
        }
    }
}
