/*
 * Builds mono AudioClips in code by filling a float sample buffer one sample at a time, mixing
 * sines, a sawtooth and UnityEngine.Random noise that is shaped by one- or two-stage Lerp low-pass
 * filters and envelopes, then clamping each sample to [-1, 1] and handing the buffer to
 * AudioClip.Create and SetData. The engine, noise, squeal, nitrous and scrape clips go through
 * CrossfadeLoop, which shortens the buffer so its end runs straight into its start. The other
 * clips keep their full length and shape their loudness over u = i / n. The methods share no state
 * between calls.
 */
using System;
using UnityEngine;

namespace MIBENIX.AudioSystems
{
    /// <summary>
    /// Synthesises sound clips at runtime: engine loop, noise beds, tyre squeal, nitrous,
    /// turbo, boost, blow-off, impacts, scrapes, sweeps, swells and UI blips.
    /// </summary>
    public static class ProceduralAudio
    {
        /// <summary>
        /// Used both to size the buffers and as the clip frequency, and every oscillator divides by
        /// it, so pitches in Hz stay right if it changes.
        /// </summary>
        public const int SampleRate = 44100;

        public static AudioClip CreateInlineFiveEngine(string name, float baseHz = 55f, float duration = 0.6f)
        {
            // Example with the defaults: 44100 × 0.6 gives 26460 samples, and CrossfadeLoop(900)
            // later trims that to 25560 samples, about 0.58 s.
            int n = Mathf.RoundToInt(SampleRate * duration);
            var data = new float[n];
            float[] mult = { 0.5f, 1f, 1.5f, 2f, 2.5f, 3f, 3.5f, 4f, 5f, 6f, 7.5f, 10f };
            float[] w = { 0.30f, 0.52f, 0.26f, 0.40f, 1.00f, 0.34f, 0.22f, 0.30f, 0.20f, 0.14f, 0.10f, 0.06f };
            float[] phase = new float[mult.Length];
            // Each partial gets a random start phase, so the partials don't all peak together at t
            // = 0 and each clip comes out slightly different.
            for (int m = 0; m < mult.Length; m++) phase[m] = UnityEngine.Random.value * Mathf.PI * 2f;
            double tau = Math.PI * 2;
            double state = 0;
            float wsum = 0;
            // The weights add up to 3.84, and dividing by this keeps the summed partials within ±1
            // before the noise is added.
            for (int i = 0; i < w.Length; i++) wsum += w[i];
            for (int i = 0; i < n; i++)
            {
                // Time and phase use double, so the phase products stay precise to the last
                // sample.
                double t = (double)i / SampleRate;
                double s = 0;
                for (int m = 0; m < mult.Length; m++)
                {
                    // With baseHz 55 the heaviest partial (weight 1.00) is at 2.5 × 55 = 137.5 Hz.
                    double h = baseHz * mult[m];
                    double sine = Math.Sin(tau * h * t + phase[m]);
                    // Sawtooth from the fractional part of the elapsed cycles plus the phase
                    // offset in cycles. Both terms are non-negative, so % gives [0, 1), which is
                    // mapped to [-1, 1).
                    double saw = 2 * ((h * t + phase[m] / tau) % 1.0) - 1;
                    s += w[m] * (sine * 0.86 + saw * 0.14);
                }
                s /= wsum;
                // A little noise keeps the sample from reading as a synthesiser test tone.
                s += (UnityEngine.Random.value - 0.5f) * 0.035;
                // Each output sample moves 55% of the way from the filter state to the new mix,
                // which softens the sawtooth edges and the noise.
                state += (s - state) * 0.55;   // one-pole low-pass
                data[i] = Mathf.Clamp((float)state, -1f, 1f);
            }
            data = CrossfadeLoop(data, 900);
            var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>Low-passed white noise, optionally with a faint sine tone mixed in.</summary>
        public static AudioClip CreateNoise(string name, float duration, float lowpass, float seedTone = 0f)
        {
            int n = Mathf.RoundToInt(SampleRate * duration);
            var data = new float[n];
            float y = 0f;
            // Used as the Lerp factor: 1 passes raw white noise, and smaller values smooth it more
            // and also lower its level.
            float k = Mathf.Clamp01(lowpass);
            for (int i = 0; i < n; i++)
            {
                float x = UnityEngine.Random.value * 2f - 1f;
                y = Mathf.Lerp(y, x, k);
                float v = y;
                // A seedTone of zero or less adds no sine; otherwise its value is taken as the
                // tone frequency in Hz.
                if (seedTone > 0f) v += Mathf.Sin(Mathf.PI * 2f * seedTone * i / SampleRate) * 0.18f;
                data[i] = Mathf.Clamp(v * 0.75f, -1f, 1f);
            }
            data = CrossfadeLoop(data, 1400);
            var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        public static AudioClip CreateTyreSqueal(string name, float duration = 0.8f)
        {
            int n = Mathf.RoundToInt(SampleRate * duration);
            var data = new float[n];
            float bp1 = 0f, bp2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float x = UnityEngine.Random.value * 2f - 1f;
                bp1 = Mathf.Lerp(bp1, x, 0.42f);
                bp2 = Mathf.Lerp(bp2, bp1, 0.42f);
                // Two cascaded low-passes subtracted from each other leave a middle band: bp1
                // removes the fastest changes and bp2 holds the slow part that gets taken away.
                float band = bp1 - bp2;
                float whistle = Mathf.Sin(Mathf.PI * 2f * 1080f * i / SampleRate);
                // Wobbles the level ±22% at 7.3 Hz.
                float gate = 1f + 0.22f * Mathf.Sin(Mathf.PI * 2f * 7.3f * i / SampleRate);
                data[i] = Mathf.Clamp((band * 3.2f + whistle * 0.30f) * gate * 0.55f, -1f, 1f);
            }
            data = CrossfadeLoop(data, 1000);
            var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        public static AudioClip CreateNitrousLoop(string name, float duration = 1.4f)
        {
            int n = Mathf.RoundToInt(SampleRate * duration);
            var data = new float[n];
            float bp1 = 0f, bp2 = 0f, lp = 0f, lp2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / SampleRate;
                float x = UnityEngine.Random.value * 2f - 1f;
                bp1 = Mathf.Lerp(bp1, x, 0.055f);
                bp2 = Mathf.Lerp(bp2, bp1, 0.055f);
                lp = Mathf.Lerp(lp, bp2, 0.13f);
                lp2 = Mathf.Lerp(lp2, lp, 0.13f);
                // bp2 is the noise after two heavy low-pass stages, and body is the band left
                // between the two further stages on top of it.
                float highBed = bp2 * 3.4f;
                float body = (lp - lp2) * 1.5f;
                // Swings between 0.64 and 1.0 at 1.7 Hz. The 34 Hz term below adds a faster ±6%
                // ripple.
                float pulse = 0.82f + 0.18f * Mathf.Sin(Mathf.PI * 2f * 1.7f * t);
                float pressure = 1f + 0.06f * Mathf.Sin(Mathf.PI * 2f * 34f * t);
                data[i] = Mathf.Clamp((highBed + body) * pulse * pressure * 0.62f, -1f, 1f);
            }
            data = CrossfadeLoop(data, 2200);
            var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        public static AudioClip CreateTurboSpool(string name, float duration = 1f)
        {
            int n = Mathf.RoundToInt(SampleRate * duration);
            var data = new float[n];
            double phase = 0;
            float prev = 0f;
            for (int i = 0; i < n; i++)
            {
                float u = (float)i / n;
                // Rises from 900 to 3200 Hz along u², so it climbs slowly at first: at u = 0.5 it
                // is 900 + 2300 × 0.25 = 1475 Hz.
                float f = Mathf.Lerp(900f, 3200f, u * u);
                // Adding phase up sample by sample keeps the wave continuous while its frequency
                // changes.
                phase += Mathf.PI * 2f * f / SampleRate;
                float whistle = (float)Math.Sin(phase);
                prev = Mathf.Lerp(prev, UnityEngine.Random.value * 2f - 1f, 0.35f);
                // Half a sine over the clip, zero at the first sample and near zero at the end.
                float envelope = Mathf.Sin(Mathf.PI * u);
                data[i] = Mathf.Clamp((whistle * 0.42f + prev * 0.22f) * envelope * 0.55f, -1f, 1f);
            }
            var clip = AudioClip.Create(name, n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        public static AudioClip CreateBoostWhoosh(string name, float duration = 0.6f)
        {
            int n = Mathf.RoundToInt(SampleRate * duration);
            var data = new float[n];
            float lo = 0f, hi = 0f;
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                float u = (float)i / n;
                // Starts at 0.03, peaks at 0.16 near u ≈ 0.36 and is back at 0.03 from u ≈ 0.71
                // onwards, because Min caps the sine argument at π.
                float cutoffMix = Mathf.Lerp(0.03f, 0.16f,
                    Mathf.Sin(Mathf.PI * Mathf.Min(1f, u * 1.4f)));
                lo = Mathf.Lerp(lo, UnityEngine.Random.value * 2f - 1f, cutoffMix);
                hi = Mathf.Lerp(hi, lo, cutoffMix);  // second low-pass stage
                // Rises linearly over the first 1/14 of the clip, then decays. At u = 1/14 it is
                // exp(-0.3) ≈ 0.74.
                float envelope = Mathf.Min(1f, u * 14f) * Mathf.Exp(-u * 4.2f);
                phase += Mathf.PI * 2f * Mathf.Lerp(70f, 45f, u) / SampleRate;  // 70 down to 45 Hz body
                float body = (float)Math.Sin(phase) * Mathf.Exp(-u * 16f);
                // The 0.8 is applied after the clamp, so output peaks at ±0.8.
                data[i] = Mathf.Clamp((hi * 3.2f * envelope + body * 0.45f), -1f, 1f) * 0.8f;
            }
            var clip = AudioClip.Create(name, n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        public static AudioClip CreateBlowOff(string name, float duration = 0.42f)
        {
            int n = Mathf.RoundToInt(SampleRate * duration);
            var data = new float[n];
            float lo = 0f, hi = 0f;
            for (int i = 0; i < n; i++)
            {
                float u = (float)i / n;
                float x = UnityEngine.Random.value * 2f - 1f;
                lo = Mathf.Lerp(lo, x, 0.30f);
                hi = Mathf.Lerp(hi, lo, 0.30f);          // two-stage filter
                // Reaches full level at u = 0.025, about 10.5 ms at the default length, and decays
                // to about 0.0006 by the end.
                float env = Mathf.Min(1f, u * 40f) * Mathf.Exp(-u * 7.5f);
                // Subtracting only 55% of the second stage keeps some low end but lets the first
                // stage's brighter part dominate.
                data[i] = Mathf.Clamp((lo - hi * 0.55f) * 2.4f * env, -1f, 1f);
            }
            var clip = AudioClip.Create(name, n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        public static AudioClip CreateImpact(string name, float duration = 0.22f, float pitch = 120f)
        {
            int n = Mathf.RoundToInt(SampleRate * duration);
            var data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float u = (float)i / n;
                float body = Mathf.Exp(-u * 19f);
                // Scaling the phase argument by (1 - 0.05u) lowers the tone slightly as the clip
                // goes on.
                float tone = Mathf.Sin(Mathf.PI * 2f * pitch * i / SampleRate * (1f - u * 0.05f));
                // This decays more than twice as fast as body, so the noise only dominates the
                // first moments.
                float thud = (UnityEngine.Random.value * 2f - 1f) * Mathf.Exp(-u * 42f);  // initial crack
                data[i] = Mathf.Clamp((tone * 0.32f + thud * 0.95f) * body, -1f, 1f);
            }
            var clip = AudioClip.Create(name, n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>Single UI tone: short exponential blip, optionally with an octave shimmer.</summary>
        public static AudioClip CreateBlip(string name, float freq, float duration = 0.18f, bool bright = false)
        {
            int n = Mathf.RoundToInt(SampleRate * duration);
            var data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float u = (float)i / n;
                // Full level at u = 1/28, then exponential decay.
                float env = Mathf.Min(1f, u * 28f) * Mathf.Exp(-u * 5.5f);
                float s = Mathf.Sin(Mathf.PI * 2f * freq * i / SampleRate);
                // With bright set the peak sum is at most 1.35, and after × 0.7 it stays within
                // the clamp.
                if (bright) s += 0.35f * Mathf.Sin(Mathf.PI * 2f * freq * 2f * i / SampleRate);
                data[i] = Mathf.Clamp(s * env * 0.7f, -1f, 1f);
            }
            var clip = AudioClip.Create(name, n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        public static AudioClip CreateScrape(string name, float duration = 0.7f)
        {
            int n = Mathf.RoundToInt(SampleRate * duration);
            var data = new float[n];
            float high = 0f, low = 0f;
            for (int i = 0; i < n; i++)
            {
                float x = UnityEngine.Random.value * 2f - 1f;
                low = Mathf.Lerp(low, x, 0.05f);
                // The input minus its own low-pass leaves only the fast changes, which acts as a
                // high-pass.
                high = x - low; // high-passed friction texture
                // About 1.2% of samples get a random spike on top.
                float grit = (UnityEngine.Random.value > 0.988f ? UnityEngine.Random.value * 2f - 1f : 0f);
                data[i] = Mathf.Clamp(high * 0.55f + grit * 0.8f, -1f, 1f);
            }
            data = CrossfadeLoop(data, 800);
            var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        public static AudioClip CreateSweep(string name, float fromHz, float toHz, float duration = 0.9f)
        {
            int n = Mathf.RoundToInt(SampleRate * duration);
            var data = new float[n];
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                float u = (float)i / n;
                // The ease-out curve 1 - (1 - u)² has gone 75% of the way by u = 0.5, for example
                // 500 Hz on a 200→600 Hz sweep.
                float f = Mathf.Lerp(fromHz, toHz, 1f - (1f - u) * (1f - u)); // fast at the start
                f *= 1f + 0.06f * Mathf.Sin(Mathf.PI * 2f * 11f * i / SampleRate); // engine flutter
                phase += Mathf.PI * 2f * f / SampleRate;
                // Pow(1 - u, 1.4) brings the level to zero at the last sample.
                float env = Mathf.Min(1f, u * 40f) * Mathf.Pow(1f - u, 1.4f);
                // The second partial at 2.01 × phase sits just off the octave, so the two beat
                // slowly against each other.
                float s = (float)Math.Sin(phase) + 0.3f * (float)Math.Sin(phase * 2.01); // grit
                data[i] = Mathf.Clamp(s * env * 0.55f, -1f, 1f);
            }
            var clip = AudioClip.Create(name, n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        public static AudioClip CreateSwell(string name, float duration = 2.2f, float lowpass = 0.08f)
        {
            int n = Mathf.RoundToInt(SampleRate * duration);
            var data = new float[n];
            float y = 0f, z = 0f;
            for (int i = 0; i < n; i++)
            {
                float u = (float)i / n;
                float x = UnityEngine.Random.value * 2f - 1f;
                y = Mathf.Lerp(y, x, lowpass);      // low-pass
                z = Mathf.Lerp(z, y, 0.3f);         // second stage, softer
                // Fades in over the first 35% and out over the last 50%, and both factors are 1
                // between u = 0.35 and 0.5.
                float env = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(u / 0.35f))
                            * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - u) / 0.5f));
                // Low 48 Hz tone at the start that dies away quickly.
                float drone = Mathf.Sin(Mathf.PI * 2f * 48f * i / SampleRate) * Mathf.Exp(-u * 14f) * 0.8f;
                data[i] = Mathf.Clamp(z * 4.5f * env + drone, -1f, 1f);
            }
            var clip = AudioClip.Create(name, n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>Crossfades the tail into the head so the loop has no seam.</summary>
        static float[] CrossfadeLoop(float[] data, int fade)
        {
            // The fade is capped at a quarter of the buffer. At one sample or fewer the buffer
            // comes back unchanged.
            fade = Mathf.Min(fade, data.Length / 4);
            if (fade <= 1) return data;
            for (int i = 0; i < fade; i++)
            {
                float t = i / (float)fade;
                int tail = data.Length - fade + i;
                // The head is blended from pure tail at i = 0 to the original head at i = fade,
                // and it is written in place into the caller's array.
                data[i] = Mathf.Lerp(data[tail], data[i], t);
            }
            // Dropping the last fade samples means the loop wraps from data[len - fade - 1] to a
            // head that starts as data[len - fade]. For example 1000 samples with fade 200 give
            // 800.
            var result = new float[data.Length - fade];
            Array.Copy(data, result, result.Length);
            return result;
        }
    }
}
