/*
 * xUnit tests that drive the plug-in through the stub engine. Each test builds enemies with Host,
 * plays their game sounds or calls hooked methods, and runs frames. It then checks, by clip name,
 * which voices started, or that none did. Host writes every clip with Wav.Silence(1f), so a 3 s
 * run is taken as long enough for a voice to end and free the channel. All tests share the one
 * plug-in instance and the kept local player that Host's static constructor made. Tests that
 * change a module's settings or PhotonNetwork.ServerTimestamp set them back in finally, so the
 * change does not reach later tests.
 */
using System.IO;
using System.Linq;
using JalvoRia.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace JalvoRia.Tests
{
    // One test a job (../shared/PLAN.md numbers them), through the plug-in as the example loads
    // it; each starts on a new map with the voice channel free.
    public class JobTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so NewMap runs before every test; the plug-in
        /// and player survive it only because Host marked them kept on load.
        /// </summary>
        public JobTests() => Host.NewMap();

        [Fact]
        public void Start_ActivatesTheFourModulesAndWritesTheirSettings()
        {
            // The registry's order is asserted as well as its contents, so adding or reordering
            // modules breaks this test.
            Assert.Equal(new[] { "huntsman", "crewvoice", "headvoice", "apm" }, ModuleRegistry.All.Select(s => s.Module.Id));
            // Host seeded this file with only a Huntsman section, so finding the Audio, Debug and
            // other character sections shows that the plug-in rewrote it at start.
            string saved = File.ReadAllText(Host.SettingsPath);
            foreach (string section in new[] { "Audio", "Debug", "Character: Huntsman", "Character: Cleanup Crew",
                                               "Character: Headman", "Character: APM (other enemies)" })
                Assert.Contains($"[{section}]", saved);
        }

        [Fact]
        public void HuntsmanHeader_PlaysOnceAMapWhenItComesNear()
        {
            EnemyHunter hunter = Host.Huntsman(30f);
            Assert.Empty(Host.Listen(2f));
            // The Hunter body sits at zero offset under the root, so moving the root from 30 m to
            // 10 m moves the hunter into header range.
            hunter.transform.parent.position = new Vector3(0f, 0f, 10f);
            Assert.Equal(new[] { "huntsman_header" }, Host.Listen(2f));
            // Five more seconds in range give nothing: the header is expected once, not on every
            // frame the Huntsman is near.
            Assert.Empty(Host.Listen(5f));

            // LoadScene is called directly rather than through NewMap, so no 3 s wait follows, and
            // the new map alone must allow the header again.
            SceneManager.LoadScene("next");
            Host.Huntsman(10f);
            Assert.Equal(new[] { "huntsman_header" }, Host.Listen(2f));
        }

        [Fact]
        public void HuntsmanShot_SpeaksAtMostOncePerAttackCooldown()
        {
            EnemyHunter hunter = Host.Huntsman(30f);
            // ShootRPC by itself, with no sound played, is expected to start a shot phrase; the
            // pattern takes either shot clip but never the header.
            hunter.ShootRPC();
            Assert.Matches("^huntsman_[12]$", Host.Voice().clip.name);

            // The channel is free again, but the settings file's AttackCooldown (10 s) is not over.
            Host.Run(3f);
            hunter.soundShoot.Play(Vector3.zero);
            Assert.Null(Host.Voice());
            // 3 s plus 8 s puts this play 11 s after the shot, past the 10 s AttackCooldown from
            // the settings file.
            Host.Run(8f);
            hunter.soundShoot.Play(Vector3.zero);
            Assert.Matches("^huntsman_[12]$", Host.Voice().clip.name);
        }

        [Fact]
        public void CleanupCrewAndHeadman_SpeakOnTheirAttackSoundsOnly()
        {
            EnemyMelee crew = Host.Enemy("Cleanup Crew", 8f);
            // A hurt sound is not an attack sound, so it must not speak.
            crew.soundHurt.Play(Vector3.zero);
            Assert.Null(Host.Voice());
            crew.soundAttack.Play(Vector3.zero);
            Assert.Matches("^crew_[12]$", Host.Voice().clip.name);
            Host.Run(3f);
            // Inside SameSoundCooldown (5 s).
            crew.soundAttack.Play(Vector3.zero);
            Assert.Null(Host.Voice());

            // The laugh is a different Sound from the attack, so the 5 s same-sound cooldown does
            // not block it; it is expected to speak with a crew clip.
            var head = Host.Root("Cleanup Crew head", 8f).AddComponent<EnemyBombThrowerHead>();
            head.soundLaugh.Play(Vector3.zero);
            Assert.Matches("^crew_[12]$", Host.Voice().clip.name);
            Host.Run(3f);

            Sound loop = Host.Enemy("Headman", 8f).soundAttack;
            loop.PlayLoop(true);
            Assert.Matches("^headman_[12]$", Host.Voice().clip.name);
            // Past SameSoundCooldown, but the same loop is still on: no new start.
            Host.Run(6f);
            loop.PlayLoop(true);
            Assert.Null(Host.Voice());
            // Turning the loop off and on again counts as a new start and speaks.
            loop.PlayLoop(false);
            loop.PlayLoop(true);
            Assert.Matches("^headman_[12]$", Host.Voice().clip.name);
        }

        [Fact]
        public void Apm_SpeaksForUnclaimedEnemiesOnly()
        {
            // The Huntsman module claims the name Huntsman, so the APM module stays silent for it,
            // while the unclaimed Wanderer gets an apm clip.
            Host.Enemy("Huntsman", 8f).soundAttack.Play(Vector3.zero);
            Assert.Null(Host.Voice());
            Host.Enemy("Wanderer", 8f).soundAttack.Play(Vector3.zero);
            Assert.Matches("^apm_[12]$", Host.Voice().clip.name);
        }

        [Fact]
        public void Apm_ASharedSoundStillSpeaksAfterItsFirstOwnerIsPruned()
        {
            // Two enemies under one pack that holds the attack sound; the first one registered
            // owns it, then dies and is pruned once enough enemies are held.
            GameObject pack = Host.Root("Pack", 8f);
            // The melee sits on the pack root, above both EnemyParents, so the sound belongs to
            // neither child directly.
            EnemyMelee melee = pack.AddComponent<EnemyMelee>();
            var owner = new GameObject("Wanderer");
            owner.transform.SetParent(pack.transform, false);
            owner.AddComponent<EnemyParent>();
            var survivor = new GameObject("Wanderer");
            survivor.transform.SetParent(pack.transform, false);
            survivor.AddComponent<EnemyParent>();
            // In this stub, Destroy takes effect at once, so the owner is already gone when the
            // next enemies are registered.
            UnityEngine.Object.Destroy(owner);
            // The 32 extra Wanderers are taken as enough enemies for pruning, and the 0.1 s of
            // frames lets it run before the shared sound plays.
            for (int i = 0; i < 32; i++) Host.Enemy("Wanderer", 8f);
            Host.Run(0.1f);

            melee.soundAttack.Play(Vector3.zero);
            Assert.Matches("^apm_[12]$", Host.Voice().clip.name);
        }

        [Fact]
        public void ChasePhrases_RepeatWhileThePlayerIsInRange()
        {
            // This object is the live config of the shared plug-in, so the finally block must undo
            // these changes for later tests.
            ModuleConfig config = Host.State("huntsman").Config;
            config.ChaseRadius.Value = 30f;
            config.ChaseInterval.Value = 3f;
            try
            {
                // 25 m: inside ChaseRadius, beyond HeaderRadius.
                EnemyHunter hunter = Host.Huntsman(25f);
                // Over 10 s at a 3 s interval, at least two phrases are expected, and only shot
                // clips, never the header.
                var heard = Host.Listen(10f);
                Assert.True(heard.Count >= 2);
                Assert.All(heard, clip => Assert.Matches("^huntsman_[12]$", clip));

                // 40 m is beyond the 30 m ChaseRadius, so the phrases must stop.
                hunter.transform.parent.position = new Vector3(0f, 0f, 40f);
                Assert.Empty(Host.Listen(10f));
            }
            finally
            {
                config.ChaseRadius.Value = 0f;
                config.ChaseInterval.Value = 0f;
            }
        }

        [Fact]
        public void VoiceChannel_OneVoiceInRangeQuieterOffScreenCutOutOfRange()
        {
            Host.Enemy("Wanderer", 8f).soundAttack.Play(Vector3.zero);
            Host.Enemy("Wanderer", 8f).soundAttack.Play(Vector3.zero);
            // Two attacks on the same frame still yield a single voice.
            Assert.Single(Host.Voices());
            Host.Run(3f);

            // Beyond MaxDistance (45 m).
            Host.Enemy("Wanderer", 50f).soundAttack.Play(Vector3.zero);
            Assert.Empty(Host.Voices());

            // Behind the player: off screen.
            Host.Enemy("Wanderer", -10f).soundAttack.Play(Vector3.zero);
            // The enemy is at z = -10 and the player at 0, so the stub's OnScreen reports it off
            // screen; 0.6 is the expected off-screen volume, checked to three decimals.
            Assert.Equal(0.6f, Host.Voice().volume, 3);
            Host.Run(3f);

            Host.Enemy("Wanderer", 8f).soundAttack.Play(Vector3.zero);
            AudioSource voice = Host.Voice();
            // With the player at -60 m, the enemy at 8 m is 68 m away, past the 45 m MaxDistance;
            // the next frames must stop the voice already playing, and the next test's NewMap
            // returns the player to the origin.
            Host.Player.transform.position = new Vector3(0f, 0f, -60f);
            Host.Run(0.1f);
            Assert.False(voice.isPlaying);
        }

        [Fact]
        public void Settings_ADisabledCharacterStaysSilent()
        {
            ModuleConfig config = Host.State("headvoice").Config;
            // A disabled module must not speak even for its own character's attack sound.
            config.Enabled.Value = false;
            try
            {
                Host.Enemy("Headman", 8f).soundAttack.Play(Vector3.zero);
                Assert.Null(Host.Voice());
            }
            finally
            {
                config.Enabled.Value = true;
            }
        }

        [Fact]
        public void Multiplayer_TheSharedSeedFollowsTheNetworkId()
        {
            // The first three hunters carry PhotonViews on their bodies; none has a null
            // photonView and must give no seed.
            EnemyHunter first = WithView(7), same = WithView(7), other = WithView(8), none = Host.Huntsman(30f);

            Assert.True(GameApi.TrySharedSeed(first, out int seed));
            Assert.True(GameApi.TrySharedSeed(same, out int sameSeed));
            Assert.True(GameApi.TrySharedSeed(other, out int otherSeed));
            Assert.False(GameApi.TrySharedSeed(none, out _));
            Assert.Equal(seed, sameSeed);
            Assert.NotEqual(seed, otherSeed);

            // The server's tick counter wraps, so its clock is often negative: still shared, and
            // the same on a client whose own clock reads otherwise.
            PhotonNetwork.ServerTimestamp = -100000;
            try
            {
                Assert.True(GameApi.TrySharedSeed(first, out int wrapped));
                // Run advances only the engine clock, not ServerTimestamp, so equal seeds show
                // that the seed does not follow the local clock.
                Host.Run(1f);
                Assert.True(GameApi.TrySharedSeed(first, out int later));
                Assert.Equal(wrapped, later);
            }
            finally
            {
                // 0 is the stub's value for no connection.
                PhotonNetwork.ServerTimestamp = 0;
            }
        }

        private static EnemyHunter WithView(int viewId)
        {
            EnemyHunter hunter = Host.Huntsman(30f);
            // The PhotonView goes on the Hunter body and is assigned to the field, as a hooked
            // EnemyHunter reads it.
            hunter.photonView = hunter.gameObject.AddComponent<PhotonView>();
            hunter.photonView.ViewID = viewId;
            return hunter;
        }
    }
}
