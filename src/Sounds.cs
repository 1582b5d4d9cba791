/*
 * Plays short synthesized beeps through one persistent 2D AudioSource. Beep applies the BeepSound
 * switch and a 1.5 s cooldown shared by both tones. Play then lazily builds the source and the two
 * clips through Ensure and Make, and plays one at the clamped BeepVolume.
 */
using System;
using UnityEngine;

namespace GhostBuster
{
    /// <summary>
    /// Beep for invisible players, two-tone for saved ghosts. Real audio (PCM clips played
    /// through a GameObject AudioSource).
    /// </summary>
    internal static class Sounds
    {
        private const int Rate = 44100;

        private static AudioSource _src;
        private static AudioClip _normal, _known;
        /// <summary>
        /// Starts 10 s in the past, so the first Beep is never held back.
        /// </summary>
        private static float _lastBeep = -10f;
        private const float BeepAgainSeconds = 1.5f;

        internal static void Beep(bool known)
        {
            if (!Settings.BeepSound.Value) return;
            float now = Time.realtimeSinceStartup;
            if (now - _lastBeep < BeepAgainSeconds) return;
            _lastBeep = now;
            Play(known);
        }

        /// <summary>
        /// Play ignores the BeepSound switch and the cooldown; only Beep applies them.
        /// </summary>
        internal static void Play(bool known)
        {
            try
            {
                if (!Ensure()) return;
                _src.PlayOneShot(known ? _known : _normal, Mathf.Clamp01(Settings.BeepVolume.Value));
            }
            catch (Exception e) { DebugLog.Error("Beep", e); }
        }

        private static bool Ensure()
        {
            if (_src == null)
            {
                GameObject go = new GameObject("GhostBuster_Audio");
                try { UnityEngine.Object.DontDestroyOnLoad(go); } catch (Exception) { }
                _src = go.AddComponent<AudioSource>();
                _src.spatialBlend = 0f;          // 2D, heard everywhere
                _src.playOnAwake = false;
                _src.loop = false;
            }
            if (_normal == null) _normal = Make("GhostBuster_beep",  new[] { 880f }, 0.18f);
            if (_known  == null) _known  = Make("GhostBuster_beep2", new[] { 660f, 990f }, 0.12f);
            // A missing source or clip is built again on the next call.
            return _src != null && _normal != null && _known != null;
        }

        private static AudioClip Make(string name, float[] freqs, float toneSeconds)
        {
            const float gap = 0.05f;
            // The normal beep is 0.18 × 44100 = 7938 samples; the two-tone beep is 2 × 5292
            // samples plus a 2205-sample gap, 12789 in total.
            int per = (int)(toneSeconds * Rate);           // samples per note
            int g = (int)(gap * Rate);
            int total = freqs.Length * per + (freqs.Length - 1) * g;
            float[] data = new float[total];
            int p = 0;
            for (int f = 0; f < freqs.Length; f++)
            {
                for (int i = 0; i < per; i++, p++)
                {
                    float t = i / (float)Rate;
                    // Each note fades in over 10 ms and out over its last 40 ms, with Max keeping
                    // the fade from going negative; the peak amplitude is 0.6.
                    float attack = Mathf.Min(1f, t / 0.01f);
                    float release = Mathf.Min(1f, (toneSeconds - t) / 0.04f);
                    data[p] = Mathf.Sin(2 * Mathf.PI * freqs[f] * t) * 0.6f * attack * Mathf.Max(0f, release);
                }
                // Skipping p leaves the gap samples at zero, so they play as silence.
                if (f < freqs.Length - 1) p += g;
            }
            AudioClip clip = AudioClip.Create(name, total, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
