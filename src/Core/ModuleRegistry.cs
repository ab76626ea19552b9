/*
 * Maps game character types to per-module state and turns game events into plugin sounds.
 * Initialise runs once: it resolves each module's game type, loads its clips and binds its config,
 * then indexes the resulting state under its own type and every companion type. The Harmony entry
 * points find states by the hooked method's declaring type, or else by walking the character's
 * base-type chain, and play attack clips when hooks fire or when a registered game sound object
 * starts. Tick, called repeatedly, re-arms headers when the set of loaded scenes changes and
 * retries pending sound registration. It also plays header and chase clips against a cached
 * nearest-player distance, with player positions rescanned at most every half second.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JalvoRia.Core
{
    internal static class ModuleRegistry
    {
        /// <summary>
        /// Every module that resolved, in Initialise order. Tick and the sound paths walk this
        /// list, so its order decides which state claims a shared sound in OnSoundPlayed.
        /// </summary>
        private static readonly List<ModuleState> States = new List<ModuleState>();

        // logical game type -> states that resolve to it (the module itself and its companions)
        private static readonly Dictionary<Type, List<ModuleState>> ByType = new Dictionary<Type, List<ModuleState>>();
        /// <summary>
        /// Player positions reused between scans. GameApi.PlayerPositions fills it, and Tick
        /// rescans at once while it is empty.
        /// </summary>
        private static readonly List<Vector3> Players = new List<Vector3>();

        /// <summary>
        /// At 0.25 s each instance recomputes NearestPlayer at most four times a second. Between
        /// checks, TickState uses the cached value.
        /// </summary>
        private const float ProximityInterval = 0.25f;   // player-distance check per enemy
        private const float PlayerScanInterval = 0.5f;   // player positions do not move fast

        /// <summary>
        /// Starting at int.MinValue makes the first RefreshMap see a change, unless MapToken yields
        /// that exact value, so headers are armed and logged on the first tick.
        /// </summary>
        private static int _mapToken = int.MinValue;
        /// <summary>
        /// Unscaled time of the next player scan. It starts at 0, so the first Tick that needs
        /// players scans.
        /// </summary>
        private static float _nextPlayerScan;
        /// <summary>
        /// After the first call, Initialise returns the existing count and ignores its new
        /// arguments, so States and ByType are never filled twice.
        /// </summary>
        private static bool _initialised;

        /// <summary>All modules that resolved to a type in this version.</summary>
        public static IReadOnlyList<ModuleState> All => States;

        /// <summary>
        /// Resolves every module, loads its sounds and binds its config. Returns the number of active modules.
        /// Names claimed by enemy-specific modules keep the fallback away from those enemies.
        /// </summary>
        public static int Initialise(
            IReadOnlyList<ICharacterModule> modules,
            ConfigFile config,
            string pluginDirectory,
            string pluginFolder,
            float globalVolume)
        {
            if (_initialised) return States.Count;
            _initialised = true;

            // Resolve runs before CreateState calls GameApi.TypeByName for each module.
            GameApi.Resolve();

            // Names an enemy-specific module owns. Shared by every fallback module.
            var claimedNames = ClaimedNames(modules);

            foreach (var module in modules)
            {
                // A module that throws is logged and skipped while the others still load. A throw
                // raised before States.Add leaves nothing of that module in States or ByType.
                try
                {
                    var state = CreateState(module, config, pluginDirectory, pluginFolder, globalVolume, claimedNames);
                    // Null means the game type or the clips are missing; CreateState has already
                    // logged why.
                    if (state == null) continue;

                    ZenvefenSoundsPlugin.LogInfo(
                        $"[ZenvefenSounds] module '{module.Id}': " +
                        $"header={state.Config.Radius:0.#}m " +
                        $"chase={state.Config.Chase:0.#}m " +
                        $"cooldown={state.Config.Cooldown:0.##}s");

                    States.Add(state);
                    // Indexing under each companion type lets a hook declared on a companion class
                    // reach this module's state.
                    RegisterType(state.GameType, state);
                    foreach (var companion in state.CompanionTypes)
                        RegisterType(companion, state);
                }
                catch (Exception e)
                {
                    ZenvefenSoundsPlugin.LogWarn("[ZenvefenSounds] module '" + module.Id + "' disabled: " + e.Message);
                }
            }

            return States.Count;
        }

        /// <summary>
        /// Terms come only from non-fallback modules: EnemyNameMatch split by
        /// EnemyNameFilter.SplitTerms, plus ReservedNames trimmed, with null or blank entries
        /// dropped. Duplicates are kept. Example: ReservedNames {" Foo ", null, ""} adds only
        /// "Foo".
        /// </summary>
        private static List<string> ClaimedNames(IReadOnlyList<ICharacterModule> modules)
        {
            var claimed = new List<string>();
            foreach (var module in modules)
            {
                if (module.IsFallback) continue;
                foreach (var term in EnemyNameFilter.SplitTerms(module.EnemyNameMatch))
                    claimed.Add(term);
                foreach (var reserved in module.ReservedNames ?? Array.Empty<string>())
                {
                    var trimmed = reserved?.Trim();
                    if (!string.IsNullOrEmpty(trimmed)) claimed.Add(trimmed);
                }
            }
            return claimed;
        }

        /// <summary>
        /// Returns null, after a warning, when the game type cannot be found or no clip loads; in
        /// that case nothing is bound for the module. Otherwise the module's Sounds is set, its
        /// config is bound, and its companion types and fields are attached to the new state.
        /// </summary>
        private static ModuleState CreateState(
            ICharacterModule module, ConfigFile config, string pluginDirectory, string pluginFolder, float globalVolume,
            IReadOnlyList<string> claimedNames)
        {
            var gameType = GameApi.TypeByName(module.GameTypeName);
            if (gameType == null)
            {
                ZenvefenSoundsPlugin.LogWarn(
                    "[ZenvefenSounds] module '" + module.Id + "': cannot find type '" + module.GameTypeName + "' in this game version.");
                return null;
            }

            // Example: pluginFolder "Pack" and Id "wolf" give the disk folder "Pack/wolf" and the
            // embedded resource prefix "Sfx.wolf.".
            var sfxFolder = pluginFolder + "/" + module.Id;
            var embeddedPrefixes = new List<string> { "Sfx." + module.Id + "." };
            var sounds = SfxSet.Load(
                pluginDirectory, sfxFolder, embeddedPrefixes, ZenvefenSoundsPlugin.Log, module.DisplayName);

            if (sounds.IsEmpty)
            {
                ZenvefenSoundsPlugin.LogWarn(
                    "[ZenvefenSounds] module '" + module.Id + "': no clips. " +
                    "Drop WAVs into 'BepInEx/plugins/" + sfxFolder + "/'.");
                return null;
            }

            if (!sounds.IsEmpty && sounds.Header == null)
            {
                // Only the log text depends on DefaultChaseRadius; the module still loads without
                // a header.
                var mode = module.DefaultChaseRadius > 0f ? "chase phrases" : "attack sounds only";
                ZenvefenSoundsPlugin.LogInfo("[ZenvefenSounds] module '" + module.Id + "': no header, " + mode + ".");
            }

            module.Sounds = sounds;
            var cfg = ModuleConfig.Bind(module, config, globalVolume);
            var companionTypes = ResolveCompanionTypes(module);
            var companionFields = (module as ICompanionModule)?.CompanionSoundFields ?? Array.Empty<string>();
            return new ModuleState(module, gameType, cfg, claimedNames, companionTypes, companionFields);
        }

        /// <summary>
        /// Non-companion modules, or companion modules with a null or empty name list, get an empty
        /// list. Names that do not resolve are warned about and dropped, so the result can be
        /// shorter than CompanionTypeNames.
        /// </summary>
        private static IReadOnlyList<Type> ResolveCompanionTypes(ICharacterModule module)
        {
            var companion = module as ICompanionModule;
            if (companion?.CompanionTypeNames == null || companion.CompanionTypeNames.Count == 0)
                return Array.Empty<Type>();

            var resolved = new List<Type>();
            foreach (var name in companion.CompanionTypeNames)
            {
                var type = GameApi.TypeByName(name);
                if (type == null)
                    ZenvefenSoundsPlugin.LogWarn(
                        "[ZenvefenSounds] module '" + module.Id + "': cannot find companion type '" + name + "'.");
                else
                    resolved.Add(type);
            }
            return resolved;
        }

        // --- Harmony entry points -------------------------------------------

        public static void OnRegistered(object character, MethodBase original)
        {
            var states = StatesFor(original) ?? StatesForType(character);
            if (states == null) return;
            foreach (var state in states)
                state.GetOrCreate(character);
        }

        /// <summary>
        /// No trigger sound is passed, so only the per-instance cooldown applies here, not the
        /// same-sound window. The hook's method name is used only in verbose logs.
        /// </summary>
        public static void OnAttacked(object character, MethodBase original)
        {
            var states = StatesFor(original) ?? StatesForType(character);
            if (states == null) return;
            foreach (var state in states)
                PlayAttack(state, character, "hook:" + original?.Name, null);
        }

        // Robust path: fires on the frame a registered attack sound is played, whatever method the game used.
        public static void OnSoundPlayed(object sound)
        {
            if (sound == null) return;
            foreach (var state in States)
            {
                if (!state.AttackSounds.Contains(sound)) continue;
                if (!state.SoundOwners.TryGetValue(sound, out var instance)) continue;
                PlayAttack(state, instance.Character, "Sound.Play", sound);
                return;
            }
        }

        // Looping sounds have no discrete "started" event.
        // Falling edge removes the sound so its next start counts as new. HashSet is O(1), so this is safe for every sound the game plays.
        public static void OnSoundLoopPlayed(object sound, bool playing)
        {
            if (sound == null) return;

            // The falling edge is removed whether or not the sound is registered, which keeps
            // ActiveLoops from holding stopped loops.
            if (!playing)
            {
                ActiveLoops.Remove(sound);
                return;
            }

            // The registration check comes first so unrelated looping sounds never enter
            // ActiveLoops. Example: true, true counts one start; true, false, true counts two.
            if (!IsRegisteredSound(sound)) return;
            if (!ActiveLoops.Add(sound)) return; // still the same loop, not a new start

            OnSoundPlayed(sound);
        }

        /// <summary>
        /// Cost grows with the number of states, since every state's AttackSounds set is probed.
        /// </summary>
        private static bool IsRegisteredSound(object sound)
        {
            foreach (var state in States)
                if (state.AttackSounds.Contains(sound)) return true;
            return false;
        }

        /// <summary>
        /// Exact-type match only. A null method or an unindexed declaring type returns null, so
        /// callers fall back to StatesForType.
        /// </summary>
        private static List<ModuleState> StatesFor(MethodBase original)
        {
            var type = original?.DeclaringType;
            if (type == null) return null;
            return ByType.TryGetValue(type, out var states) ? states : null;
        }

        /// <summary>
        /// The Contains check keeps a state from being listed twice under one type, for example
        /// when a companion type equals the module's own game type.
        /// </summary>
        private static void RegisterType(Type type, ModuleState state)
        {
            if (!ByType.TryGetValue(type, out var states))
            {
                states = new List<ModuleState>();
                ByType[type] = states;
            }
            if (!states.Contains(state))
                states.Add(state);
        }

        // Hooks on inherited methods report the base type as declaring type.
        // Walk up from the character's own type so such a character is still matched.
        private static List<ModuleState> StatesForType(object character)
        {
            // The nearest indexed ancestor wins, so a derived type indexed on its own takes
            // precedence over its base.
            if (character == null) return null;
            var type = character.GetType();
            while (type != null)
            {
                if (ByType.TryGetValue(type, out var states))
                    return states;
                type = type.BaseType;
            }
            return null;
        }

        // --- attack sound -----------------------------------------------------

        private static void PlayAttack(ModuleState state, object character, string hook, object triggerSound)
        {
            // Disabled modules do nothing. So do characters that GetOrCreate rejects by name or
            // identity.
            if (character == null || !state.Config.IsEnabled) return;

            var instance = state.GetOrCreate(character);
            if (instance == null) return;

            var now = Time.unscaledTime; // real clock, unaffected by the game's time scale (slow motion, hit-pause)
            // A negative cooldown clamps to 0. Example: cooldown 1.5 s with LastAttack at 10.0: a
            // call at 11.2 is dropped (1.2 < 1.5) and a call at 11.6 plays. Because LastAttack
            // starts at -9999, the first attack always passes.
            var cooldown = Math.Max(0f, state.Config.Cooldown);
            if (now - instance.LastAttack < cooldown) return;

            // Fallback and attack-only modules find their sounds by name: collapse repeats of the same sound.
            var sameSound = state.Module.IsFallback || state.Module.AttackOnly
                ? ZenvefenSoundsPlugin.SameSoundCooldown : 0f;
            // This applies only on the Sound.Play path, where the trigger sound is known. Example:
            // a window of 2 s, a sound that triggered at 5.0 and fires again at 6.1 is skipped
            // even if the general cooldown has passed.
            if (triggerSound != null && sameSound > 0f
                && instance.LastSoundTrigger.TryGetValue(triggerSound, out var lastByThis)
                && now - lastByThis < sameSound)
            {
                if (ZenvefenSoundsPlugin.Verbose)
                {
                    ZenvefenSoundsPlugin.LogInfo($"[{state.Module.Id}] {hook} skipped " +
                        $"(same sound {now - lastByThis:0.0}s ago)");
                }
                return;
            }

            var clip = PickAttackClip(state, character);
            // With no clip, no timestamp is written, so the cooldown is not used up.
            if (clip == null) return;

            // Timestamps are written before TryPlay, so a refused play still starts the cooldown
            // and the same-sound window.
            instance.LastAttack = now;
            instance.LastSeen = now;
            if (triggerSound != null) instance.LastSoundTrigger[triggerSound] = now;
            var ok = ZenvefenSoundsPlugin.TryPlay(clip, character, state.Config.Level, out var result);
            if (ZenvefenSoundsPlugin.Verbose)
                ZenvefenSoundsPlugin.LogInfo(ok
                    ? $"[{state.Module.Id}] {clip.name} ← {hook}"
                    : $"[{state.Module.Id}] {clip.name} skipped ← {hook} ({result})");
        }

        /// <summary>
        /// When the game exposes a shared seed for the character, Pick(seed) is deterministic, so
        /// every listener hears the same clip. Otherwise the set's own Next order is used.
        /// </summary>
        private static AudioClip PickAttackClip(ModuleState state, object character)
        {
            var set = state.Module.Sounds;
            if (set == null) return null;

            // The game's own choice: every listener gets the same sound.
            if (GameApi.TrySharedSeed(character, out var seed))
                return set.Pick(seed);

            return set.Next();
        }

        // --- tick: proximity-gated header and chase phrase ---------------------

        public static void Tick()
        {
            if (States.Count == 0) return;

            // RefreshMap runs before the flags are computed, so headers re-armed for a new map
            // count as pending in this same tick.
            RefreshMap();

            var hasHeaderPending = false;
            var hasChase = false;
            var hasSoundRetry = false;
            // This first pass only gathers flags, so ticks with no header, chase or retry work end
            // before any player scan.
            for (var i = 0; i < States.Count; i++)
            {
                var state = States[i];
                hasHeaderPending |= PendingHeader(state);
                hasChase |= ChaseActive(state);
                // Attack sounds register lazily across several frames: retry instances whose
                // sound fields were not ready yet.
                hasSoundRetry |= state.HasUnregisteredInstances;
            }

            // The retry runs before the early return, so lazy registration still progresses for
            // modules that never use headers or chase.
            if (hasSoundRetry)
            {
                var retryNow = Time.unscaledTime;
                for (var i = 0; i < States.Count; i++)
                    States[i].RetryPendingSounds(retryNow);
            }

            if (!hasHeaderPending && !hasChase) return;

            var now = Time.unscaledTime;
            // A scan that reports no players ends the tick before any proximity work. A Players
            // list that is still empty forces another scan on the next tick instead of waiting out
            // the interval.
            if (now >= _nextPlayerScan || Players.Count == 0)
            {
                _nextPlayerScan = now + PlayerScanInterval;
                if (GameApi.PlayerPositions(Players) == 0) return;
            }

            for (var i = 0; i < States.Count; i++)
            {
                var state = States[i];
                // The flags are recomputed per state, because the first pass only recorded whether
                // any state needed work.
                var header = PendingHeader(state);
                var chase = ChaseActive(state);
                if (!header && !chase) continue;
                TickState(state, now, header, chase);
            }
        }

        // Fallback and AttackOnly modules play only on attack, never on approach.
        private static bool PendingHeader(ModuleState state) =>
            !state.Module.IsFallback && !state.Module.AttackOnly
            && state.Config.IsEnabled && state.Config.Radius > 0f
            && state.Module.Sounds?.Header != null && !state.HeaderPlayedThisMap
            && state.Instances.Count > 0;

        /// <summary>
        /// Requires a positive chase radius and phrase interval, at least one clip in the set, and
        /// at least one instance.
        /// </summary>
        private static bool ChaseActive(ModuleState state) =>
            !state.Module.IsFallback && !state.Module.AttackOnly
            && state.Config.IsEnabled && state.Config.Chase > 0f
            && state.Config.PhraseInterval > 0f
            && state.Module.Sounds != null && state.Module.Sounds.Count > 0
            && state.Instances.Count > 0;

        private static void TickState(ModuleState state, float now, bool header, bool chase)
        {
            // Configured values are clamped to at least 1 m for both ranges and 0.5 s for the
            // interval. Example: Chase 0.4 becomes 1 m, and PhraseInterval 0.2 becomes 0.5 s.
            var headerRange = Math.Max(1f, state.Config.Radius);
            var chaseRange = Math.Max(1f, state.Config.Chase);
            var interval = Math.Max(0.5f, state.Config.PhraseInterval);

            foreach (var instance in state.Instances.Values)
            {
                var character = instance.Character;
                // Dead instances are skipped but stay in Instances; only ModuleState.PruneIfNeeded
                // removes them.
                if (!ModuleState.IsAlive(character)) continue;

                if (now >= instance.NextProximityCheck)
                {
                    instance.NextProximityCheck = now + ProximityInterval;
                    instance.NearestPlayer = NearestDistance(character);
                }

                // The first instance found within range plays the header. HeaderPlayedThisMap then
                // blocks the rest of this loop and later ticks.
                if (header && !state.HeaderPlayedThisMap && instance.NearestPlayer <= headerRange)
                    PlayHeader(state, instance, now);

                if (chase && instance.NearestPlayer <= chaseRange && now >= instance.NextChasePhrase)
                {
                    if (state.Module.IsFallback && now < state.NextGlobalChase) continue;
                    PlayChasePhrase(state, instance, now, interval);
                }
            }
        }

        /// <summary>
        /// Returns float.MaxValue when Players is empty, which is beyond both clamped ranges.
        /// </summary>
        private static float NearestDistance(object character)
        {
            var position = GameApi.PositionOf(character);
            var nearest = float.MaxValue;
            foreach (var player in Players)
            {
                var d = Vector3.Distance(position, player);
                if (d < nearest) nearest = d;
            }
            return nearest;
        }

        /// <summary>
        /// On refusal nothing is recorded, so the next tick in range tries again.
        /// </summary>
        private static void PlayHeader(ModuleState state, ModuleState.Instance instance, float now)
        {
            if (!ZenvefenSoundsPlugin.TryPlay(state.Module.Sounds.Header, instance.Character, state.Config.Level, out var result))
            {
                if (ZenvefenSoundsPlugin.Verbose)
                    ZenvefenSoundsPlugin.LogInfo($"[{state.Module.Id}] header skipped ({result})");
                return;
            }

            // Armed only when it actually rang, so a clip heard too far away plays once
            // it is close enough.
            state.HeaderPlayedThisMap = true;
            instance.LastSeen = now;
            if (ZenvefenSoundsPlugin.Verbose) ZenvefenSoundsPlugin.LogInfo($"[{state.Module.Id}] header ← proximity");
        }

        private static void PlayChasePhrase(ModuleState state, ModuleState.Instance instance, float now, float interval)
        {
            // Chase phrases draw from the same set order as unseeded attacks.
            var clip = state.Module.Sounds.Next();
            if (clip == null) return;

            // Each phrase is followed by a randomised gap of 0.8 to 1.3 intervals. Example: an
            // interval of 4 s gives the next phrase 3.2 to 5.2 s later. The gap is set before
            // TryPlay, so a refused phrase still waits a full gap.
            instance.NextChasePhrase = now + interval * UnityEngine.Random.Range(0.8f, 1.3f);
            instance.LastSeen = now;
            state.NextGlobalChase = instance.NextChasePhrase;

            var ok = ZenvefenSoundsPlugin.TryPlay(clip, instance.Character, state.Config.Level, out var result);
            if (ZenvefenSoundsPlugin.Verbose)
                ZenvefenSoundsPlugin.LogInfo(ok
                    ? $"[{state.Module.Id}] {clip.name} ← chase " + $"({instance.NearestPlayer:0.0} m)"
                    : $"[{state.Module.Id}] {clip.name} skipped ← chase ({result})");
        }

        /// <summary>
        /// If MapToken throws, the check is skipped for this tick and the stored token is left as
        /// it was. A changed token re-arms every module's header.
        /// </summary>
        private static void RefreshMap()
        {
            int token;
            try { token = MapToken(); }
            catch { return; }

            if (token == _mapToken) return;
            _mapToken = token;

            for (var i = 0; i < States.Count; i++)
                States[i].HeaderPlayedThisMap = false;

            ZenvefenSoundsPlugin.LogInfo($"[ZenvefenSounds] new map ({token}): headers armed.");
        }

        /// <summary>
        /// Folds the scene count, each loaded scene's handle in index order, and the active scene's
        /// handle into one int through repeated multiply-by-31 steps. Loading, unloading or
        /// switching scenes changes the inputs.
        /// </summary>
        private static int MapToken()
        {
            var count = SceneManager.sceneCount;
            var token = count * 486187739;
            for (var i = 0; i < count; i++)
            {
                var s = SceneManager.GetSceneAt(i);
                token = token * 31 + s.handle;
            }
            return token * 31 + SceneManager.GetActiveScene().handle;
        }

        // Looping sounds currently playing, one lookup per falling edge.
        private static readonly HashSet<object> ActiveLoops = new HashSet<object>();
    }
}
