using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace JalvoRia
{
    // Channel of play. Speech does not stack: a clip only starts when no other clip is
    // playing and the gap/global cooldown after the previous one has passed.
    //
    // Each source follows the character that made the sound. Off-screen sounds play
    // quieter and over a shorter range.
    public sealed class SfxPlayer : MonoBehaviour
    {
        public const int PoolSize = 12;
        private const float GapSeconds = 0.35f;
        private const float OffscreenVolume = 0.6f;
        /// <summary>
        /// Off-screen voices get 55 % of the hearing range, so a MaxDistance of 45 m drops them
        /// beyond 24.75 m.
        /// </summary>
        private const float OffscreenRange = 0.55f;

        private readonly List<AudioSource> _sources = new List<AudioSource>();
        private readonly List<Transform> _followers = new List<Transform>();
        private int _cursor;
        private float _busyUntil;
        private float _minDistance = 3f;
        private float _maxDistance = 90f;
        private float _globalCooldown = 2f;

        private static SfxPlayer _instance;

        public static SfxPlayer Create(float minDistance, float maxDistance, float globalCooldown)
        {
            // Only one player exists at a time. A second Create returns the first one unchanged,
            // and its new distances and cooldown are ignored.
            if (_instance != null)
            {
                ZenvefenSoundsPlugin.LogWarn("[ZenvefenSounds] audio player already exists: reusing it so voices cannot overlap.");
                return _instance;
            }

            var go = new GameObject("ZenvefenSoundsSfx");
            DontDestroyOnLoad(go);
            SfxPlayer player = go.AddComponent<SfxPlayer>();
            player._minDistance = Mathf.Max(0.1f, minDistance);
            // Both distances have a floor. Min 0 and max 0 become 0.1 and 0.2, so the linear
            // rolloff never has max at or below min.
            player._maxDistance = Mathf.Max(player._minDistance + 0.1f, maxDistance);
            player._globalCooldown = Mathf.Max(0f, globalCooldown);
            player.BuildPool();
            _instance = player;
            return player;
        }

        private void BuildPool()
        {
            for (int i = 0; i < PoolSize; i++)
            {
                var go = new GameObject($"Voice{i:00}");
                go.transform.SetParent(transform, false);
                AudioSource src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.loop = false;
                src.spatialBlend = 1f; // 3D
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = _minDistance;
                src.maxDistance = _maxDistance;
                // Doppler is off so the pitch stays steady while a source follows a moving
                // character.
                src.dopplerLevel = 0f;
                src.spread = 0f;
                // Unity treats 0 as the highest priority and 256 as the lowest, so these voices
                // are among the last to be culled.
                src.priority = 16;
                _sources.Add(src);
                _followers.Add(null);
            }
        }

        public bool TryPlay(
            AudioClip clip, Vector3 position, float volume, Transform follow, out string reason)
        {
            reason = null;
            if (clip == null || _sources.Count == 0) { reason = "no clip"; return false; }

            float distanceToListener = GameApi.LocalPlayerDistanceTo(position);
            // A negative distance skips both range checks, so the sound is allowed to play.
            if (distanceToListener >= 0f && distanceToListener > _maxDistance)
            { reason = $"out of range ({distanceToListener:0} m)"; return false; }

            bool onScreen = GameApi.IsOnScreen(position);
            if (!onScreen && distanceToListener >= 0f && distanceToListener > _maxDistance * OffscreenRange)
            { reason = $"out of range behind geometry ({distanceToListener:0} m)"; return false; }

            // The channel is sequential: a sound only starts when no other clip is playing
            // and the global cooldown has passed.
            float now = Time.unscaledTime;
            // Unscaled time keeps the cooldown running when the game's time scale changes.
            if (now < _busyUntil || AnySourcePlaying()) { reason = "channel busy"; return false; }

            AudioSource src = NextSource();
            // _followers is parallel to _sources, and this index ties the followed transform to
            // the chosen slot.
            int index = _sources.IndexOf(src);
            if (index >= 0 && index < _followers.Count) _followers[index] = follow;
            src.transform.position = position;
            src.clip = clip;
            // Off-screen volume example: 0.8 plays at 0.48. The value is clamped to 0-1 first.
            src.volume = Mathf.Clamp01(volume) * (onScreen ? 1f : OffscreenVolume);
            src.minDistance = _minDistance;
            src.maxDistance = onScreen ? _maxDistance : _maxDistance * OffscreenRange;
            // The channel is then blocked for max(clip length + 0.35 s, global cooldown). A 1.2 s
            // clip with a 2 s cooldown blocks 2 s, and a 3 s clip blocks 3.35 s.
            src.Play();

            // The channel stays busy until the clip finishes plus a small gap; the
            // global cooldown is a minimum between clip starts, never shorter than the
            // audio itself.
            _busyUntil = now + Mathf.Max(clip.length + GapSeconds, _globalCooldown);
            return true;
        }

        // Keeps voices attached to their character while they play and stops them when
        // the character is out of range; otherwise they keep playing wherever they were
        // started.
        private void LateUpdate()
        {
            for (int i = 0; i < _sources.Count && i < _followers.Count; i++)
            {
                AudioSource src = _sources[i];
                if (!src.isPlaying) { _followers[i] = null; continue; }
                Transform follow = _followers[i];
                if (follow != null)
                {
                    // If reading the followed transform throws, the source stops following and
                    // stays where it last was.
                    try { src.transform.position = follow.position; }
                    catch { _followers[i] = null; }
                }
                float distance = GameApi.LocalPlayerDistanceTo(src.transform.position);
                // The range checked here is the one set at start, so a voice that started
                // off-screen is cut at the shorter range.
                if (distance >= 0f && distance > src.maxDistance)
                {
                    src.Stop();
                    _followers[i] = null;
                }
            }
        }

        private bool AnySourcePlaying()
        {
            foreach (AudioSource src in _sources) if (src.isPlaying) return true;
            return false;
        }

        private AudioSource NextSource()
        {
            foreach (AudioSource src in _sources) if (!src.isPlaying) return src;
            // Every voice is already playing: reuse the round-robin one and retrigger it.
            AudioSource victim = _sources[_cursor % _sources.Count];
            _cursor = (_cursor + 1) % _sources.Count;
            victim.Stop();
            return victim;
        }

        public void StopAll()
        {
            for (int i = 0; i < _sources.Count; i++)
            {
                _sources[i].Stop();
                if (i < _followers.Count) _followers[i] = null;
            }
        }

        private void OnDestroy()
        {
            StopAll();
            // The static is cleared only when it points here, so Create can build a new player
            // later.
            if (_instance == this) _instance = null;
        }
    }
}
