/*
 * Loads a character's sound effects as AudioClips. It prefers WAV files in a folder next to the
 * plugin and falls back to WAV resources embedded in the assembly. Clips whose names contain
 * header, cabecera or theme become the single Header clip, and all others go into a pool sorted by
 * name. Next plays the pool in shuffled rounds and avoids immediate repeats, while Pick maps a
 * seed to a fixed clip. Both share _lastIndex, so a clip chosen by Pick is also avoided by the
 * following Next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace JalvoRia.Core
{
    internal sealed class SfxSet
    {
        /// <summary>
        /// Seeded from the tick count in Load, so the shuffle order differs between loads; used by
        /// RefillBag and by the repeat swap in Next.
        /// </summary>
        private readonly System.Random _random;

        public AudioClip Header { get; private set; }
        public int Count => _pool.Count;
        /// <summary>
        /// A set that holds only a header clip is not empty, even though Next and Pick return null
        /// for it.
        /// </summary>
        public bool IsEmpty => _pool.Count == 0 && Header == null;

        private readonly List<AudioClip> _pool = new List<AudioClip>();
        /// <summary>
        /// Pool indices not yet played in the current shuffled round; Next takes them from the end.
        /// </summary>
        private readonly List<int> _bag = new List<int>();
        /// <summary>
        /// Index most recently returned by Next or Pick; -1 until the first pick.
        /// </summary>
        private int _lastIndex = -1;

        private SfxSet(int seed)
        {
            _random = new System.Random(seed);
        }

        /// <summary>
        /// The external folder is used only if it yields at least one clip; otherwise each embedded
        /// prefix is tried in order, and the first that yields any clip wins.
        /// </summary>
        public static SfxSet Load(string pluginDirectory, string folderName, IReadOnlyList<string> embeddedPrefixes, ManualLogSource log, string tag)
        {
            SfxSet set = new SfxSet(Environment.TickCount);

            string external = FindExternalFolder(pluginDirectory, folderName);
            if (external != null)
            {
                int loaded = set.LoadFromDirectory(external, log, tag);
                if (loaded > 0)
                {
                    log?.LogInfo($"[ZenvefenSounds] {tag}: {loaded} SFX from '{external}'.");
                    set.Sort();
                    return set;
                }
            }

            foreach (string prefix in embeddedPrefixes)
            {
                int loaded = set.LoadFromAssembly(Assembly.GetExecutingAssembly(), prefix, log, tag);
                if (loaded > 0)
                {
                    log?.LogInfo($"[ZenvefenSounds] {tag}: {loaded} embedded SFX ({prefix}).");
                    break;
                }
            }

            set.Sort();
            return set;
        }

        /// <summary>
        /// Checks the given plugin directory, then BepInEx's plugin path, and returns the first
        /// that exists and holds at least one .wav file; errors are swallowed, so the caller falls
        /// back to embedded sounds.
        /// </summary>
        private static string FindExternalFolder(string pluginDirectory, string folderName)
        {
            List<string> candidates = new List<string>();
            if (!string.IsNullOrEmpty(pluginDirectory))
            {
                candidates.Add(Path.Combine(pluginDirectory, folderName));
            }

            try
            {
                string pluginPath = BepInEx.Paths.PluginPath;
                if (!string.IsNullOrEmpty(pluginPath))
                {
                    candidates.Add(Path.Combine(pluginPath, folderName));
                }
            }
            catch
            {
            }

            foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (Directory.Exists(candidate) && Directory.EnumerateFiles(candidate, "*.wav").Any())
                    {
                        return candidate;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        private int LoadFromDirectory(string directory, ManualLogSource log, string tag)
        {
            int loaded = 0;
            // A file that fails to decode is logged and skipped, and does not count toward the
            // returned total.
            foreach (string path in Directory.EnumerateFiles(directory, "*.wav").OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    Add(WavLoader.Load(Path.GetFileNameWithoutExtension(path), File.ReadAllBytes(path)));
                    loaded++;
                }
                catch (Exception e)
                {
                    log?.LogWarning($"[ZenvefenSounds] {tag}: could not read '{Path.GetFileName(path)}': {e.Message}");
                }
            }
            return loaded;
        }

        private int LoadFromAssembly(Assembly assembly, string prefix, ManualLogSource log, string tag)
        {
            int loaded = 0;
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    using (Stream stream = assembly.GetManifestResourceStream(name))
                    {
                        if (stream == null)
                        {
                            continue;
                        }

                        using (MemoryStream buffer = new MemoryStream())
                        {
                            stream.CopyTo(buffer);
                            // Strips the prefix and the four-character .wav suffix: prefix "P." on
                            // "P.hit.wav" gives Substring(2, 3), which is "hit".
                            string clipName = name.Substring(prefix.Length, name.Length - prefix.Length - 4);
                            Add(WavLoader.Load(clipName, buffer.ToArray()));
                            loaded++;
                        }
                    }
                }
                catch (Exception e)
                {
                    log?.LogWarning($"[ZenvefenSounds] {tag}: could not read '{name}': {e.Message}");
                }
            }
            return loaded;
        }

        private void Add(AudioClip clip)
        {
            if (clip == null)
            {
                return;
            }

            // Only one header is kept: a later header clip replaces an earlier one, and headers
            // never enter the pool.
            if (IsHeader(clip.name))
            {
                Header = clip;
                return;
            }

            _pool.Add(clip);
        }

        private void Sort()
        {
            // Ordinal order fixes each clip's index, so Pick maps a seed to the same clip whenever
            // the same files are loaded.
            _pool.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
        }

        private static bool IsHeader(string name)
        {
            return name.IndexOf("header", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("cabecera", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("theme", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public AudioClip Next()
        {
            if (_pool.Count == 0)
            {
                return null;
            }

            if (_pool.Count == 1)
            {
                return _pool[0];
            }

            if (_bag.Count == 0)
            {
                RefillBag();
            }

            int index = _bag[_bag.Count - 1];
            _bag.RemoveAt(_bag.Count - 1);

            // If the drawn index repeats the last one, it is swapped with a random remaining
            // entry, so it still plays later in the round; when it was the last entry left, no
            // swap is possible.
            if (index == _lastIndex && _bag.Count > 0)
            {
                int alt = _random.Next(_bag.Count);
                int swap = _bag[alt];
                _bag[alt] = index;
                index = swap;
            }

            _lastIndex = index;
            return _pool[index];
        }

        public AudioClip Pick(int seed)
        {
            if (_pool.Count == 0)
            {
                return null;
            }

            // The uint casts keep a negative seed from giving a negative index: seed -1 with three
            // clips gives 4294967295 % 3 = 0.
            int index = (int)((uint)seed % (uint)_pool.Count);
            _lastIndex = index;
            return _pool[index];
        }

        private void RefillBag()
        {
            _bag.Clear();
            for (int i = 0; i < _pool.Count; i++)
            {
                _bag.Add(i);
            }

            // A Fisher–Yates shuffle, so each index appears exactly once per round.
            for (int i = _bag.Count - 1; i > 0; i--)
            {
                int j = _random.Next(i + 1);
                int tmp = _bag[i];
                _bag[i] = _bag[j];
                _bag[j] = tmp;
            }
        }

        public string Describe()
        {
            return $"header={(Header != null ? "yes" : "no")} · sounds={Count}";
        }
    }
}
