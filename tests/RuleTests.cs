/*
 * Tests four components with xUnit: decoding WAV bytes into AudioClips, loading a folder of clips
 * into an SfxSet and dealing or picking from it, matching enemy names against a bar-separated
 * filter, and migrating a saved per-character config by its schema version. The WAV input comes
 * from the Wav builder, so each case changes one header field or chunk. The folder and config
 * tests each write into a fresh temporary directory named by a GUID, so no test sees another's
 * files. Test parallelization is switched off for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using JalvoRia.Core;
using JalvoRia.Modules;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvoRia.Tests
{
    public class WavLoaderTests
    {
        // Each format decodes 0.5 and -1; two samples at 4 Hz last half a second.
        [Theory]
        [InlineData(1, 8, new byte[] { 192, 0 })]
        [InlineData(1, 16, new byte[] { 0, 0x40, 0, 0x80 })]
        [InlineData(1, 24, new byte[] { 0, 0, 0x40, 0, 0, 0x80 })]
        [InlineData(1, 32, new byte[] { 0, 0, 0, 0x40, 0, 0, 0, 0x80 })]
        [InlineData(3, 32, new byte[] { 0, 0, 0, 0x3F, 0, 0, 0x80, 0xBF })]
        public void ReadsEachFormat(short format, short bits, byte[] data)
        {
            // Format 1 is PCM. For 8 bits the samples are unsigned, so 192 gives (192-128)/128 =
            // 0.5 and 0 gives -1. For the wider sizes the samples are little-endian signed, so
            // 0x40 in the top byte is half of full scale and 0x80 there is the most negative
            // value. Format 3 is IEEE float, whose bytes 00 00 00 3F and 00 00 80 BF read as 0.5f
            // and -1f.
            AudioClip clip = WavLoader.Load("clip", Wav.Build(format, bits, data));

            Assert.Equal(new[] { 0.5f, -1f }, Samples(clip, 2));
            Assert.Equal(0.5f, clip.length);
        }

        [Fact]
        public void SkipsAPaddedOddChunkBeforeTheData()
        {
            // The three-byte LIST chunk is followed by one pad byte, so the loader must step over
            // 3 + 1 bytes to land on the data chunk.
            AudioClip clip = WavLoader.Load("clip", Wav.Build(1, 8, new byte[] { 192, 0 }, before: new byte[] { 1, 2, 3 }));

            Assert.Equal(new[] { 0.5f, -1f }, Samples(clip, 2));
        }

        [Fact]
        public void LoadsATruncatedDataChunk()
        {
            // The header claims 100 data bytes but only 2 follow, so a length of 0.5 s shows the
            // clip is cut to the bytes actually present.
            AudioClip clip = WavLoader.Load("clip", Wav.Build(1, 8, new byte[] { 192, 0 }, declaredSize: 100));

            Assert.Equal(0.5f, clip.length);
        }

        [Theory]
        [InlineData("too short")]
        [InlineData("not RIFF")]
        [InlineData("no data")]
        [InlineData("unsupported")]
        public void RefusesBadFiles(string fault)
        {
            // An empty-data file is 12 + 24 + 8 = 44 bytes (RIFF header, fmt chunk, data chunk
            // header), so 43 bytes falls one short. The "no data" case has only fmt and LIST
            // chunks, and the last case uses format code 2, which is neither PCM nor float.
            byte[] file = fault switch
            {
                "too short" => Wav.Build(1, 8, Array.Empty<byte>()).Take(43).ToArray(),
                "not RIFF" => Wav.Build(1, 8, new byte[] { 192, 0 }, riff: "RIFX"),
                "no data" => Wav.Build(1, 8, null, before: new byte[8], withData: false),
                _ => Wav.Build(2, 16, new byte[] { 0, 0x40 })
            };

            Assert.Throws<InvalidDataException>(() => WavLoader.Load("clip", file));
        }

        private static float[] Samples(AudioClip clip, int count)
        {
            var samples = new float[count];
            Assert.True(clip.GetData(samples, 0));
            return samples;
        }
    }

    public class SfxSetTests
    {
        private static SfxSet LoadFolder(params (string Name, byte[] Bytes)[] files)
        {
            string root = Path.Combine(Path.GetTempPath(), "jalvoria-sfx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "set"));
            foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(root, "set", name), bytes);
            return SfxSet.Load(root, "set", new[] { "Sfx.none." }, null, "test");
        }

        /// <summary>
        /// A valid two-sample, 8-bit clip shared by every folder.
        /// </summary>
        private static readonly byte[] Clip = Wav.Build(1, 8, new byte[] { 192, 0 });

        [Fact]
        public void KeepsTheHeaderOutOfThePoolAndSkipsAnUnreadableFile()
        {
            // The 10-byte file is shorter than any valid header and must be skipped without
            // failing the load. intro_theme becomes the Header and stays out of Count, so only a
            // and b are counted.
            SfxSet set = LoadFolder(("a.wav", Clip), ("broken.wav", new byte[10]), ("b.wav", Clip), ("intro_theme.wav", Clip));

            Assert.Equal("intro_theme", set.Header.name);
            Assert.Equal(2, set.Count);
        }

        [Fact]
        public void AFolderWithoutWavsGivesAnEmptySet()
        {
            Assert.True(LoadFolder(("notes.txt", new byte[1])).IsEmpty);
        }

        [Fact]
        public void NextDealsEveryClipOnceARoundWithoutRepeats()
        {
            SfxSet set = LoadFolder(("a.wav", Clip), ("b.wav", Clip), ("c.wav", Clip));
            // 30 draws from three clips make ten full rounds.
            List<string> dealt = Enumerable.Range(0, 30).Select(_ => set.Next().name).ToList();

            for (int round = 0; round < 10; round++)
                Assert.Equal(new[] { "a", "b", "c" }, dealt.Skip(round * 3).Take(3).OrderBy(n => n));
            // This runs across round boundaries too, so a round may not start with the clip that
            // ended the previous one.
            for (int i = 1; i < dealt.Count; i++)
                Assert.NotEqual(dealt[i - 1], dealt[i]);
        }

        [Fact]
        public void PickGivesTheSameClipForTheSameSeedANegativeOneToo()
        {
            SfxSet set = LoadFolder(("a.wav", Clip), ("b.wav", Clip), ("c.wav", Clip));

            Assert.Same(set.Pick(12345), set.Pick(12345));
            // (uint)-1 % 3 = 0: the first clip in name order.
            Assert.Equal("a", set.Pick(-1).name);
        }
    }

    public class EnemyNameFilterTests
    {
        [Fact]
        public void SplitsTermsOnBarsAndTrimsThem()
        {
            Assert.Equal(new[] { "a", "b" }, EnemyNameFilter.SplitTerms(" a | | b "));
        }

        [Theory]
        [InlineData("Anything", " | ", false, false)]
        [InlineData("CLEANUP Crew", "cleanup", false, true)]
        [InlineData("Huntsman", "", true, false)]
        [InlineData("Wanderer", "", true, true)]
        public void Matches(string name, string filter, bool isFallback, bool expected)
        {
            // Rows 3 and 4 show that, with an empty filter, a fallback match takes any name except
            // those in the given list, compared ignoring case.
            Assert.Equal(expected, EnemyNameFilter.Matches(name, filter, new[] { "huntsman" }, isFallback));
        }
    }

    public class ModuleConfigTests
    {
        /// <summary>
        /// Writes non-default values under the module's section with the given schema version,
        /// binds them, then rereads the file to see what Bind saved.
        /// </summary>
        private static (ModuleConfig Config, string Saved) Bind(ICharacterModule module, int schema)
        {
            string path = Path.Combine(Path.GetTempPath(), "jalvoria-cfg-" + Guid.NewGuid().ToString("N"), "test.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, $"[Character: {module.DisplayName}]\nHeaderRadius = 30\nChaseRadius = 9\n" +
                                    $"PhraseInterval = 7\nDetectAttackBySound = false\nConfigSchemaVersion = {schema}\n");
            ModuleConfig config = ModuleConfig.Bind(module, new ConfigFile(path), 1f);
            return (config, File.ReadAllText(path));
        }

        // APM is fallback and attack-only, the Headman attack-only, the Huntsman neither.
        [Theory]
        [InlineData("apm", true)]
        [InlineData("headvoice", true)]
        [InlineData("huntsman", false)]
        public void SchemaOneResetsFallbackAndAttackOnlyCharacters(string id, bool reset)
        {
            // Single throws unless exactly one catalogued module has this id.
            ICharacterModule module = ModuleCatalog.Create().Single(m => m.Id == id);
            var (config, saved) = Bind(module, 1);

            Assert.Equal(reset ? module.DefaultHeaderRadius : 30f, config.Radius);
            Assert.Equal(reset ? module.DefaultChaseRadius : 9f, config.Chase);
            Assert.Equal(reset ? module.DefaultChaseInterval : 7f, config.PhraseInterval);
            // The file says false, yet the result follows AttackOnly for every module, so schema 1
            // forces the sound hook on for attack-only characters.
            Assert.Equal(module.AttackOnly, config.UseSoundHook);
            Assert.Contains($"[Character: {module.DisplayName}]", saved);
            Assert.Contains("ConfigSchemaVersion = 3", saved);
        }

        [Fact]
        public void SchemaThreeChangesNothing()
        {
            // The Headman is attack-only, but at schema 3 its stored values and the false sound
            // hook are kept as written.
            var (config, _) = Bind(new HeadmanModule(), 3);

            Assert.Equal(30f, config.Radius);
            Assert.Equal(9f, config.Chase);
            Assert.False(config.UseSoundHook);
        }
    }
}
