/*
 * Tracks, for one module, the game characters it has adopted and the game sound objects that count
 * as their attacks. GetOrCreate keys instances by Unity instance ID, or by identity hash for other
 * objects, and adopts a new character only when it is a companion or passes the name filter; it
 * then starts sound registration. Registration reads companion fields, name-scanned attack fields,
 * or the module's declared fields, and retries every 2 s, then every 30 s, until something
 * registers. AttackSounds and SoundOwners use reference equality, so the registry can map a played
 * sound object back to its instance. Once 32 or more instances exist, each new adoption prunes
 * dead or long-unseen instances and drops their sounds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalvoRia.Core
{
    // Per-module state: live instances keyed by Unity InstanceID.
    internal sealed class ModuleState
    {
        /// <summary>
        /// Compares by identity and hashes with RuntimeHelpers.GetHashCode, which ignores any
        /// Equals or GetHashCode override. Two distinct sound objects that compare equal therefore
        /// stay separate keys.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }

        /// <summary>
        /// With LastAttack at -9999, now minus LastAttack far exceeds any cooldown, so an
        /// instance's first attack is never throttled.
        /// </summary>
        private const float InitialTime = -9999f; // "never" sentinel, well outside any 0.25 s polling window
        /// <summary>
        /// An instance not seen for more than 180 s is removed on the next prune, even if it is
        /// still alive.
        /// </summary>
        private const float ForgetAfterSeconds = 180f;
        /// <summary>
        /// Claimed names are copied into a private array. Null lists become empty, so the members
        /// never need null checks.
        /// </summary>
        public ModuleState(ICharacterModule module, Type gameType, ModuleConfig config, IReadOnlyList<string> claimedNames = null, IReadOnlyList<Type> companionTypes = null, IReadOnlyList<string> companionSoundFields = null)
        {
            Module = module;
            GameType = gameType;
            Config = config;
            _claimedNames = claimedNames == null ? Array.Empty<string>() : ToArray(claimedNames);
            CompanionTypes = companionTypes ?? Array.Empty<Type>();
            CompanionSoundFields = companionSoundFields ?? Array.Empty<string>();
        }

        public ICharacterModule Module { get; }
        public Type GameType { get; }
        public ModuleConfig Config { get; }

        /// <summary>
        /// The registry sets this when a header actually plays and clears it when the map token
        /// changes.
        /// </summary>
        public bool HeaderPlayedThisMap;
        /// <summary>
        /// Keyed by IdOf. A reused ID maps to the existing entry, which then takes the new
        /// character reference.
        /// </summary>
        public Dictionary<int, Instance> Instances { get; } = new Dictionary<int, Instance>();

        private readonly string[] _claimedNames;

        /// <summary>
        /// Written by the registry with the most recently scheduled chase phrase time of any
        /// instance of this module.
        /// </summary>
        public float NextGlobalChase;
        private bool _nameFieldWarned; // shared path: one warning per module, the message is identical for every instance

        // Extra business-logic types this module handles.
        public IReadOnlyList<Type> CompanionTypes { get; }
        public IReadOnlyList<string> CompanionSoundFields { get; }
        /// <summary>
        /// Case-insensitive, so each enemy name is logged once per module in verbose mode, whatever
        /// its casing.
        /// </summary>
        private readonly HashSet<string> SeenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys are "ok:" or "none:" plus the character's short type name, so each outcome is
        /// logged once per type per module.
        /// </summary>
        private readonly HashSet<string> _soundLoggedTypes = new HashSet<string>(StringComparer.Ordinal); // one diagnostic per dead end, not one per frame
        /// <summary>
        /// Failed lookups 1 to 14 retry after 2 s. From the 15th failure on, retries come every 30
        /// s. Example: after the 15th failed attempt, the next try is 30 s later.
        /// </summary>
        private const float SoundRetrySeconds = 2f;
        private const float SlowSoundRetrySeconds = 30f;
        private const int MaxSoundLookupAttempts = 15;

        /// <summary>
        /// IsInstanceOfType also accepts subclasses of a companion type.
        /// </summary>
        public bool IsCompanion(object character)
        {
            if (character == null) return false;
            for (var i = 0; i < CompanionTypes.Count; i++)
                if (CompanionTypes[i].IsInstanceOfType(character)) return true;
            return false;
        }

        private static string[] ToArray(IReadOnlyList<string> values)
        {
            var result = new string[values.Count];
            for (var i = 0; i < result.Length; i++) result[i] = values[i];
            return result;
        }

        /// <summary>
        /// Returns null for null or unidentifiable characters, or for new ones that are neither
        /// companions nor name matches. Nothing is stored for them, so each later hook checks them
        /// again.
        /// </summary>
        public Instance GetOrCreate(object character)
        {
            if (character == null) return null;
            var id = IdOf(character);
            if (id == null) return null;

            if (Instances.TryGetValue(id.Value, out var existing))
            {
                // The stored reference is replaced, so an ID now held by a different object is
                // tracked under the new one.
                existing.Character = character;
                existing.LastSeen = Time.unscaledTime;
                // Throttled: a character that never resolves its sound fields (e.g. on a future game version)
                // must not pay the full reflection cost on every hook call.
                if (!existing.SoundsRegistered && existing.LastSeen >= existing.NextSoundRetry)
                    RegisterSounds(existing);
                return existing;
            }

            // Wildcard: adopts an unknown character only when its own 'enemyName' matches.
            // Character class names do not work because a custom character may live under many unrelated C# classes.
            if (!IsCompanion(character) && !MatchesName(character)) return null;

            // The first chase phrase is scheduled at a random point within one interval, so
            // characters adopted together do not speak in step. An interval of 0 leaves
            // NextChasePhrase at 0, which is already due.
            var interval = Config?.PhraseInterval ?? 0f;
            var now = Time.unscaledTime;
            var created = new Instance
            {
                Character = character,
                LastSeen = now,
                NextChasePhrase = interval > 0f ? now + UnityEngine.Random.Range(0f, interval) : 0f,
            };
            Instances[id.Value] = created;
            // Pruning runs after the insert; the new instance was just seen, so it survives the
            // age test.
            PruneIfNeeded();
            if (!created.SoundsRegistered) RegisterSounds(created);
            return created;
        }

        /// <summary>
        /// A non-Unity object makes the cast throw, and the identity hash is used instead. Identity
        /// hashes are not guaranteed unique, so two such characters can share an ID.
        /// </summary>
        private static int? IdOf(object character)
        {
            try { return ((UnityEngine.Object)character).GetInstanceID(); }
            catch
            {
                // Not a Unity object (e.g. a plain game class): fall back to the CLR identity hash.
                try { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(character); }
                catch { return null; }
            }
        }

        /// <summary>
        /// A non-fallback module with an empty filter accepts every character. Otherwise the
        /// character's 'enemyName' is read and checked by EnemyNameFilter.Matches against the
        /// filter, the claimed names and the fallback flag.
        /// </summary>
        private bool MatchesName(object character)
        {
            var match = Config?.NameMatch;
            var fallback = Module.IsFallback;
            if (!fallback && string.IsNullOrEmpty(match)) return true;

            // A missing member, or a value that is not a string, gives null here and is treated
            // like an unreadable name.
            var name = GameApi.Get(character, "enemyName") as string;
            if (string.IsNullOrEmpty(name))
            {
                if (!_nameFieldWarned)
                {
                    _nameFieldWarned = true;
                    var consequence = fallback
                        ? "The wildcard needs that name to know which enemies get APM, so it stays silent until it can be read."
                        : "Adjust 'EnemyName' or check the game version: the module stays silent.";
                    ZenvefenSoundsPlugin.LogWarn("[ZenvefenSounds] " + Module.Id + ": cannot read 'enemyName' on '"
                                                + character.GetType().Name + "'. " + consequence);
                }
                return false; // frame not initialised yet. Retried next hook.
            }

            if (ZenvefenSoundsPlugin.Verbose && SeenNames.Add(name))
                ZenvefenSoundsPlugin.LogInfo($"[{Module.Id}] enemy seen: '{name}' (filter '"
                                            + EnemyNameFilter.Describe(match, fallback) + "')");

            return EnemyNameFilter.Matches(name, match, _claimedNames, fallback);
        }

        // --- attack sound registration ----------------------------------------

        private void RegisterSounds(Instance instance)
        {
            // The attempt is counted before the lookup, so this call already counts toward the
            // 15-attempt threshold for slow retries.
            instance.SoundLookupAttempts++;

            // Companion fields take priority. Then fallback and attack-only modules use the name
            // scan, and other modules use their declared AttackSoundFields.
            if (IsCompanion(instance.Character) && CompanionSoundFields.Count > 0)
            {
                RegisterCompanionSounds(instance);
                return;
            }

            if (Module.IsFallback || Module.AttackOnly)
            {
                RegisterAttackSoundsByName(instance);
                return;
            }

            // Nothing to look up: the module relies on its hooks alone.
            if (Module.AttackSoundFields.Count == 0)
            {
                instance.SoundsRegistered = true;
                return;
            }

            var registered = false;
            foreach (var field in Module.AttackSoundFields)
            {
                registered |= TryRegister(GameApi.Get(instance.Character, field), instance);
            }

            // Searched only when no declared field yielded a sound.
            if (!registered)
                registered |= TryRegister(GameApi.GetByNameParts(instance.Character, "Sound", "shoot"), instance);

            instance.SoundsRegistered = registered;
            if (!registered)
            {
                var retry = instance.SoundLookupAttempts >= MaxSoundLookupAttempts
                    ? SlowSoundRetrySeconds : SoundRetrySeconds;
                instance.NextSoundRetry = Time.unscaledTime + retry;
            }
        }

        /// <summary>
        /// Reads only the module's companion sound fields. On success, one info line is logged per
        /// character type name; on failure, a retry is scheduled on the same 2 s or 30 s schedule.
        /// </summary>
        private void RegisterCompanionSounds(Instance instance)
        {
            var registered = false;
            foreach (var field in CompanionSoundFields)
                registered |= TryRegister(GameApi.Get(instance.Character, field), instance);

            instance.SoundsRegistered = registered;
            if (!registered)
            {
                var retry = instance.SoundLookupAttempts >= MaxSoundLookupAttempts
                    ? SlowSoundRetrySeconds : SoundRetrySeconds;
                instance.NextSoundRetry = Time.unscaledTime + retry;
                return;
            }

            var key = instance.Character.GetType().Name;
            if (_soundLoggedTypes.Add("ok:" + key))
                ZenvefenSoundsPlugin.LogInfo(
                    $"[{Module.Id}] companion voice on '{key}': " + string.Join(", ", CompanionSoundFields));
        }

        // Non-attack SFX whose names may also match an attack part, so they must be excluded.
        private static readonly string[] NonAttackSoundParts =
        {
            "hurt", "death", "die", "idle", "walk", "move", "footstep", "step", "spawn",
            "despawn", "notice", "land", "stun", "breath", "gasp", "teleport", "impact",
            "noise", "talk", "crack", "breaker", "jingle", "song", "bell", "wheel", "rattle",
            "squeak", "glitch", "release", "open", "close", "ground", "wall",
            "recharge", "confuse", "refuse", "scramble",
        };

        /// <summary>
        /// Passed to GameApi.GetSoundFields to select candidate fields by name.
        /// </summary>
        private static readonly string[] AttackSoundParts =
        {
            "attack", "shoot", "bite", "punch", "slam", "stab", "scratch", "swing",
            "throw", "spit", "explos", "kill", "laser", "claw", "kick", "ram", "peck",
            "bomb", "rocket", "projectile", "hit", "chomp", "thrust", "puke", "lunge",
            "grab", "melee", "smash", "charge", "swipe", "slash", "chop", "zap",
            "scare", "scream", "yell", "tongue", "gas",
            "pickaxe", "cleaver", "mace", "implosion", "fuse", "clap", "suck",
            "dropkick", "headdetach",
        };

        // Fallback and attack-only path: walk every sound host of the character (and its companions)
        // and register the fields whose names look like attacks.
        private void RegisterAttackSoundsByName(Instance instance)
        {
            // A companion passes null, so only the main character also scans the hosts of its
            // companion types.
            var hosts = GameApi.SoundCandidates(instance.Character, IsCompanion(instance.Character) ? null : CompanionTypes);

            var registered = false;
            var registeredNames = new List<string>();
            foreach (var host in hosts)
            {
                foreach (var field in GameApi.GetSoundFields(host, AttackSoundParts))
                {
                    // Names that also match a non-attack part are rejected.
                    if (SoundNameContains(field.Key, NonAttackSoundParts)) continue;
                    registeredNames.Add(field.Key);
                    registered |= TryRegister(field.Value, instance);
                }
            }

            // Lazy registration: nothing found yet, retry cheaply until an attack sound shows up.
            instance.SoundsRegistered = registered;
            if (!registered)
            {
                var retry = instance.SoundLookupAttempts >= MaxSoundLookupAttempts
                    ? SlowSoundRetrySeconds : SoundRetrySeconds;
                instance.NextSoundRetry = Time.unscaledTime + retry;
            }

            var key = instance.Character.GetType().Name;
            if (registered)
            {
                if (_soundLoggedTypes.Add("ok:" + key))
                    ZenvefenSoundsPlugin.LogInfo(
                        $"[{Module.Id}] attack sounds on '{key}' (hosts={hosts.Count}): " +
                        string.Join(", ", registeredNames));
                return;
            }

            // Empty only after the retries have had time to succeed.
            if (!registered && instance.SoundLookupAttempts >= MaxSoundLookupAttempts && _soundLoggedTypes.Add("none:" + key))
            {
                // List every sound field so the dead end can be diagnosed.
                var dump = new List<string>();
                foreach (var host in hosts)
                    foreach (var sound in GameApi.AllSoundFields(host))
                        dump.Add(host.GetType().Name + "." + sound.Key);
                ZenvefenSoundsPlugin.LogInfo(
                    $"[{Module.Id}] no attack sounds on '{key}' (hosts={hosts.Count}); " +
                    "Sound fields: " + (dump.Count > 0 ? string.Join(", ", dump) : "none"));
            }
        }

        /// <summary>
        /// Case-insensitive substring test; null or empty parts are ignored.
        /// </summary>
        private static bool SoundNameContains(string name, IReadOnlyList<string> parts)
        {
            for (var i = 0; i < parts.Count; i++)
                if (!string.IsNullOrEmpty(parts[i]) &&
                    name.IndexOf(parts[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        // Declared fields may be null before the frame builds its feedback.
        public bool HasUnregisteredInstances
        {
            // Dead instances also count here; RetryPendingSounds skips them, so a dead
            // unregistered instance keeps this true until it is pruned.
            get
            {
                foreach (var instance in Instances.Values)
                    if (!instance.SoundsRegistered) return true;
                return false;
            }
        }

        /// <summary>
        /// Only live, unregistered instances whose retry time has come are looked up again. Each
        /// call to RegisterSounds schedules its own next retry.
        /// </summary>
        public void RetryPendingSounds(float now)
        {
            foreach (var instance in Instances.Values)
            {
                if (instance.SoundsRegistered || now < instance.NextSoundRetry) continue;
                if (!IsAlive(instance.Character)) continue;
                RegisterSounds(instance);
            }
        }

        /// <summary>
        /// Arrays are walked element by element, and the result is true if any element registered.
        /// The first instance to register a sound becomes its owner; later instances holding the
        /// same object add nothing to SoundOwners.
        /// </summary>
        private bool TryRegister(object sound, Instance instance)
        {
            if (sound == null) return false;
            if (sound is Array array)
            {
                var any = false;
                foreach (var entry in array) any |= TryRegister(entry, instance);
                return any;
            }

            AttackSounds.Add(sound);
            if (!SoundOwners.ContainsKey(sound)) SoundOwners[sound] = instance;
            return true;
        }

        public Dictionary<object, Instance> SoundOwners { get; } =
            new Dictionary<object, Instance>(ReferenceComparer.Instance);

        public HashSet<object> AttackSounds { get; } =
            new HashSet<object>(ReferenceComparer.Instance);

        /// <summary>
        /// Unity's overloaded != treats destroyed objects as null. A non-Unity object makes the
        /// cast throw and counts as not alive.
        /// </summary>
        public static bool IsAlive(object character)
        {
            if (character == null) return false;
            try { return (UnityEngine.Object)character != null; }
            catch { return false; }
        }

        /// <summary>
        /// Does nothing below 32 instances. At 32 or more, it removes instances that are dead or
        /// unseen for over 180 s, and any sounds they own.
        /// </summary>
        private void PruneIfNeeded()
        {
            if (Instances.Count < 32) return;
            var now = Time.unscaledTime;
            var stale = new List<int>();
            foreach (var pair in Instances)
                if (!IsAlive(pair.Value.Character) || now - pair.Value.LastSeen > ForgetAfterSeconds)
                    stale.Add(pair.Key);
            foreach (var key in stale)
            {
                // Drop this instance's sounds too: IDs can be reused for a different object.
                if (!Instances.TryGetValue(key, out var removed)) continue;
                Instances.Remove(key);
                var orphans = new List<object>();
                foreach (var pair in SoundOwners)
                    if (ReferenceEquals(pair.Value, removed)) orphans.Add(pair.Key);
                foreach (var sound in orphans) UnregisterSound(sound, removed);
            }
        }

        public sealed class Instance
        {
            /// <summary>
            /// The latest reference seen for this ID; GetOrCreate overwrites it.
            /// </summary>
            public object Character;
            public float LastSeen;
            /// <summary>
            /// Starts at 0, so the first tick computes a real distance.
            /// </summary>
            public float NextProximityCheck;
            public bool SoundsRegistered;
            public int SoundLookupAttempts;
            public float NextSoundRetry;
            public float NextChasePhrase;
            public float LastAttack = InitialTime;

            // Time each sound last triggered an attack, keyed by the sound, so repeats of the
            // same sound can be collapsed. Entries go with the instance in PruneIfNeeded.
            public readonly Dictionary<object, float> LastSoundTrigger =
                new Dictionary<object, float>(ReferenceComparer.Instance);

            /// <summary>
            /// Infinity means out of every range, so no header or chase phrase plays before the
            /// first proximity check.
            /// </summary>
            public float NearestPlayer = float.PositiveInfinity;
        }

        /// <summary>
        /// The sound leaves AttackSounds even if other instances still hold it. Ownership is
        /// removed only when the given instance owns it.
        /// </summary>
        private void UnregisterSound(object sound, Instance instance)
        {
            if (sound == null) return;
            AttackSounds.Remove(sound);
            if (SoundOwners.TryGetValue(sound, out var owner) && ReferenceEquals(owner, instance))
                SoundOwners.Remove(sound);
            // Another instance may hold the same sound object: the rest look their sounds up
            // again, so a survivor adds it back and becomes its owner.
            foreach (var other in Instances.Values) other.SoundsRegistered = false;
        }
    }
}
