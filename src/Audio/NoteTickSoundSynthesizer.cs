using System;
using System.IO;

namespace YargNoteTick.Audio;

/// <summary>
/// Generates the built-in playable tick cues as small in-memory WAV files. These are designed as
/// playback-bar sounds using short attacks, body partials, and tight decays. Accented ticks use
/// a slightly longer, brighter and louder variant of the same sound.
/// </summary>
public static class NoteTickSoundSynthesizer
{
    /// <summary>
    /// Every length, fade and header field below assumes this rate; 1 ms is 48 samples.
    /// </summary>
    public const int SampleRate = 48_000;

    /// <summary>
    /// Returns a complete mono 16-bit WAV file in memory; the accent flag selects the longer,
    /// brighter parameter set.
    /// </summary>
    public static byte[] GenerateWav(NoteTickSound sound, bool isAccent = false)
    {
        return EncodePcm16Wav(GenerateSamples(sound, isAccent), SampleRate);
    }

    public static float[] GenerateSamples(NoteTickSound sound, bool isAccent = false)
    {
        // Any value without a case, including Off, falls back to the click sound, so callers must
        // handle Off before calling.
        return sound switch
        {
            NoteTickSound.Click => SynthesizeClick(isAccent),
            NoteTickSound.Beep => SynthesizeBeep(isAccent),
            NoteTickSound.Clap => SynthesizeClap(isAccent),
            NoteTickSound.Woodblock => SynthesizeWoodblock(isAccent),
            NoteTickSound.HiHat => SynthesizeHiHat(isAccent),
            NoteTickSound.Rimshot => SynthesizeRimshot(isAccent),
            _ => SynthesizeClick(isAccent)
        };
    }

    private static float[] SynthesizeClick(bool isAccent)
    {
        double duration = isAccent ? 0.034 : 0.028;
        double toneA = isAccent ? 2850.0 : 2150.0;
        double toneB = isAccent ? 4620.0 : 3580.0;
        double decayMs = isAccent ? 7.2 : 5.8;
        double drive = isAccent ? 4.4 : 4.0;
        double targetPeak = isAccent ? 0.995 : 0.96;

        // Length is truncated to whole samples, e.g. 0.028 s gives 1344 samples.
        int n = (int)(duration * SampleRate);
        var samples = new float[n];
        // A fixed seed makes the noise, and so the output, identical on every call; the accent
        // flag flips the lowest seed bit so the two variants get different noise.
        var random = new Random(0x434C_494B ^ (isAccent ? 1 : 0));
        // Linear fade-in over the first 10 samples (about 0.2 ms) starting from exactly 0, so the
        // hit opens without a step.
        const double attackFrames = 9.6;
        double lpState = 0.0;
        double prevLpState = 0.0;
        double prevHp = 0.0;

        for (int i = 0; i < n; i++)
        {
            double t = i / (double)SampleRate;
            double ms = t * 1000.0;
            double attack = i < attackFrames ? i / attackFrames : 1.0;

            // Compact metallic click: two inharmonic partials, the lower one with a short
            // downward pitch sweep, plus a brief filtered noise burst for the transient.
            double pitchSweep = 1.0 + 0.18 * Math.Exp(-ms / 0.75);
            // The lower partial starts 18% sharp (2150 Hz reads as about 2537 Hz) and settles
            // within a few milliseconds.
            double tones = 0.95 * Math.Sin(2.0 * Math.PI * toneA * pitchSweep * t) * Math.Exp(-Math.Pow(ms / decayMs, 1.35)) +
                           0.55 * Math.Sin(2.0 * Math.PI * toneB * t) * Math.Exp(-ms / (decayMs * 0.55));
            double white = random.NextDouble() * 2.0 - 1.0;
            // A one-pole low-pass followed by a one-pole high-pass band-limits the noise; the
            // previous-state values must be updated only after bp is computed.
            lpState += 0.55 * (white - lpState);
            double bp = 0.82 * (prevHp + lpState - prevLpState);
            prevLpState = lpState;
            prevHp = bp;
            double noise = 0.65 * bp * Math.Exp(-ms / 1.25);

            samples[i] = (float)(attack * (tones + noise));
        }

        ApplyLoudnessMaximizeEndFadeAndNormalize(samples, drive, targetPeak);
        return samples;
    }

    private static float[] SynthesizeBeep(bool isAccent)
    {
        // A sine beep that glides down from a higher pitch onto its base pitch.
        // Duration: 40 ms base vs 48 ms accented.
        double duration = isAccent ? 0.048 : 0.04;
        double baseHz = isAccent ? 2093.0 : 1567.98;
        double sweepHz = isAccent ? 440.0 : 340.0;
        double decayMs = isAccent ? 11.5 : 9.5;
        double drive = isAccent ? 3.8 : 3.4;
        double targetPeak = isAccent ? 0.995 : 0.96;

        int n = (int)(duration * SampleRate);
        var samples = new float[n];
        const double attackFrames = 10.56;
        double phase = 0.0;

        for (int i = 0; i < n; i++)
        {
            double t = i / (double)SampleRate;
            double ms = t * 1000.0;
            double attack = i < attackFrames ? i / attackFrames : 1.0;

            // Pitch starts at baseHz plus sweepHz (1567.98 + 340 = 1907.98 Hz) and falls toward
            // baseHz with a 0.95 ms time constant.
            double currentHz = baseHz + sweepHz * Math.Exp(-ms / 0.95);
            // Phase is accumulated per sample rather than computed from t, so the changing
            // frequency glides without phase jumps.
            phase += 2.0 * Math.PI * currentHz / SampleRate;

            double envelope = Math.Exp(-Math.Pow(ms / decayMs, 1.35));
            // Quickly decaying harmonic overtones so the main sweep sine stays the dominant read.
            double harmonics = Math.Sin(phase) + 0.26 * Math.Sin(phase * 2.0) * Math.Exp(-ms / 3.4) + 0.12 * Math.Sin(phase * 3.0) * Math.Exp(-ms / 2.2);
            samples[i] = (float)(attack * envelope * harmonics);
        }

        ApplyLoudnessMaximizeEndFadeAndNormalize(samples, drive, targetPeak);
        return samples;
    }

    private static float[] SynthesizeClap(bool isAccent)
    {
        // Hand-clap sound: band-pass filtered noise shaped by an initial snap and two
        // delayed slap envelopes.
        double duration = isAccent ? 0.062 : 0.052;
        double drive = isAccent ? 4.8 : 4.4;
        double targetPeak = isAccent ? 0.995 : 0.96;

        int n = (int)(duration * SampleRate);
        var samples = new float[n];
        var random = new Random(0x434C_4150 ^ (isAccent ? 1 : 0));

        double toneHz = isAccent ? 2100.0 : 1780.0;
        double q = 1.65;
        // Band-pass biquad centred on toneHz with Q 1.65; every coefficient is divided by a0 so
        // the difference equation below leaves it out.
        double omega = 2.0 * Math.PI * toneHz / SampleRate;
        double alpha = Math.Sin(omega) / (2.0 * q);
        double b0 = alpha, b1 = 0, b2 = -alpha, a0 = 1 + alpha, a1 = -2 * Math.Cos(omega), a2 = 1 - alpha;
        b0 /= a0; b1 /= a0; b2 /= a0; a1 /= a0; a2 /= a0;
        double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
        const double attackFrames = 9.6;

        for (int i = 0; i < n; i++)
        {
            double t = i / (double)SampleRate;
            double ms = t * 1000.0;
            double attack = i < attackFrames ? i / attackFrames : 1.0;

            // The noise level follows whichever is strongest: the initial snap, the first
            // slap at 1.8 ms, or the longer second slap at 3.8 ms.
            double snap = 1.0 * Math.Exp(-ms / 2.6);
            double firstSlap = ms >= 1.8 ? 0.78 * Math.Exp(-(ms - 1.8) / 2.4) : 0.0;
            double secondSlap = ms >= 3.8 ? 0.78 * Math.Exp(-Math.Pow((ms - 3.8) / (isAccent ? 12.0 : 10.0), 1.3)) : 0.0;
            double noiseEnvelope = Math.Max(snap, Math.Max(firstSlap, secondSlap));

            // Band-pass filtered noise, with a little raw noise mixed in at the very start.
            double noise = (random.NextDouble() * 2.0 - 1.0) * noiseEnvelope;
            // The output uses the previous inputs and outputs, so the history shift must follow
            // this line, not precede it.
            double filtered = b0 * noise + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
            x2 = x1; x1 = noise;
            y2 = y1; y1 = filtered;
            // Adds a decaying share of unfiltered noise for a sharper onset.
            double mixed = 0.88 * filtered + 0.35 * noise * Math.Exp(-ms / 2.2);

            samples[i] = (float)(attack * mixed);
        }

        ApplyLoudnessMaximizeEndFadeAndNormalize(samples, drive, targetPeak);
        return samples;
    }

    private static float[] SynthesizeWoodblock(bool isAccent)
    {
        double duration = isAccent ? 0.054 : 0.046;
        double fundamentalHz = isAccent ? 1567.98 : 1174.66;
        double decayMs = isAccent ? 13.0 : 10.8;
        double drive = isAccent ? 3.8 : 3.4;
        double targetPeak = isAccent ? 0.995 : 0.96;

        // Non-integer ratios keep the upper partials inharmonic; for 1174.66 Hz they sit near 3237
        // Hz and 4910 Hz.
        double partial2Hz = fundamentalHz * 2.756;
        double partial3Hz = fundamentalHz * 4.18;

        int n = (int)(duration * SampleRate);
        var samples = new float[n];
        var random = new Random(0x574F_4F44 ^ (isAccent ? 1 : 0));
        const double attackFrames = 12.0;

        // A very short filtered noise click is layered onto the damped wooden body.
        double noiseState = 0.0;
        double prevNoiseState = 0.0;
        double prevHp = 0.0;

        for (int i = 0; i < n; i++)
        {
            double t = i / (double)SampleRate;
            double ms = t * 1000.0;
            double attack = i < attackFrames ? i / attackFrames : 1.0;

            // The fundamental starts 9% sharp and bends down to its nominal pitch.
            double bendHz = fundamentalHz * (1.0 + 0.09 * Math.Exp(-ms / 0.85));
            double p1 = 2.0 * Math.PI * bendHz * t;
            double p2 = 2.0 * Math.PI * partial2Hz * t;
            double p3 = 2.0 * Math.PI * partial3Hz * t;

            double body = 1.0 * Math.Sin(p1) * Math.Exp(-Math.Pow(ms / decayMs, 1.35)) +
                          0.42 * Math.Sin(p2) * Math.Exp(-ms / (decayMs * 0.48)) +
                          0.2 * Math.Sin(p3) * Math.Exp(-ms / (decayMs * 0.26));

            double white = random.NextDouble() * 2.0 - 1.0;
            noiseState += 0.38 * (white - noiseState);
            double hp = 0.85 * (prevHp + noiseState - prevNoiseState);
            prevNoiseState = noiseState;
            prevHp = hp;
            double noise = hp * Math.Exp(-ms / 1.3);

            samples[i] = (float)(attack * (body + 0.4 * noise));
        }

        ApplyLoudnessMaximizeEndFadeAndNormalize(samples, drive, targetPeak);
        return samples;
    }

    private static float[] SynthesizeHiHat(bool isAccent)
    {
        double duration = isAccent ? 0.046 : 0.038;
        double decayMs = isAccent ? 10.0 : 7.8;
        double drive = isAccent ? 4.8 : 4.4;
        double targetPeak = isAccent ? 0.995 : 0.96;

        // The accent shifts every partial up 8%, e.g. 2840 Hz to 3067.2 Hz; the highest, 8791.2
        // Hz, stays well below the 24 kHz Nyquist limit.
        double baseScale = isAccent ? 1.08 : 1.0;
        double[] bases =
        {
            2840.0 * baseScale,
            3470.0 * baseScale,
            4190.0 * baseScale,
            5280.0 * baseScale,
            6510.0 * baseScale,
            8140.0 * baseScale
        };

        int n = (int)(duration * SampleRate);
        var samples = new float[n];
        var random = new Random(0x4849_4854 ^ (isAccent ? 1 : 0));
        const double attackFrames = 9.6;
        double prevMix = 0.0;
        double prevHp = 0.0;

        for (int i = 0; i < n; i++)
        {
            double t = i / (double)SampleRate;
            double ms = t * 1000.0;
            double attack = i < attackFrames ? i / attackFrames : 1.0;

            // Metallic hat made from an inharmonic cluster of square partials mixed with noise.
            // Each partial is clipped to its sign to give the hollow tail of a closed hat.
            double square = 0.0;
            for (int b = 0; b < bases.Length; b++)
                square += Math.Sign(Math.Sin(2.0 * Math.PI * bases[b] * t));
            // Each sign term is -1, 0 or 1, so dividing by the count keeps the cluster within [-1,
            // 1].
            square /= bases.Length;

            double noise = random.NextDouble() * 2.0 - 1.0;
            double mix = 0.55 * square + 0.45 * noise;
            // First-order high-pass on the mix; prevMix and prevHp must hold the previous sample's
            // values when this runs.
            double hp = 0.72 * (prevHp + mix - prevMix);
            prevMix = mix;
            prevHp = hp;

            double envelope = Math.Exp(-Math.Pow(ms / decayMs, 1.35));
            samples[i] = (float)(attack * envelope * hp);
        }

        ApplyLoudnessMaximizeEndFadeAndNormalize(samples, drive, targetPeak);
        return samples;
    }

    private static float[] SynthesizeRimshot(bool isAccent)
    {
        // Rimshot: two damped partials with a short noise burst, kept much tighter than the hi-hat.
        double duration = isAccent ? 0.052 : 0.044;
        double toneA = isAccent ? 1480.0 : 1120.0;
        double toneB = isAccent ? 2980.0 : 2340.0;
        double decayMs = isAccent ? 12.0 : 10.0;
        double drive = isAccent ? 4.4 : 4.0;
        double targetPeak = isAccent ? 0.995 : 0.96;

        int n = (int)(duration * SampleRate);
        var samples = new float[n];
        var random = new Random(0x5249_4D53 ^ (isAccent ? 1 : 0));
        const double attackFrames = 9.6;
        double noiseState = 0.0;

        for (int i = 0; i < n; i++)
        {
            double t = i / (double)SampleRate;
            double ms = t * 1000.0;
            double attack = i < attackFrames ? i / attackFrames : 1.0;

            double tones = 0.78 * Math.Sin(2.0 * Math.PI * toneA * t) * Math.Exp(-Math.Pow(ms / decayMs, 1.35)) +
                           0.52 * Math.Sin(2.0 * Math.PI * toneB * t) * Math.Exp(-ms / (decayMs * 0.58));
            double white = random.NextDouble() * 2.0 - 1.0;
            // Only low-pass smoothing here, so this noise keeps more low end than the click's
            // band-limited burst.
            noiseState += 0.52 * (white - noiseState);
            double noise = 0.65 * noiseState * Math.Exp(-ms / 1.65);

            samples[i] = (float)(attack * (tones + noise));
        }

        ApplyLoudnessMaximizeEndFadeAndNormalize(samples, drive, targetPeak);
        return samples;
    }

    /// <summary>
    /// Common loudness path used after each style's envelope/synthesis: removes DC offset,
    /// normalizes the peak and applies tanh drive, removes the saturation DC, fades the tail,
    /// and finally normalizes the result to the target peak.
    /// </summary>
    private static void ApplyLoudnessMaximizeEndFadeAndNormalize(float[] buffer, double drive, double targetPeak)
    {
        // Empty buffers are left untouched; the steps below assume at least one sample.
        if (buffer.Length == 0)
            return;

        // DC is removed first so the peak measured next reflects the waveform's swing rather than
        // an offset.
        RemoveDcOffset(buffer);

        // Normalize before saturation, clean up the saturation DC, normalize after saturation.
        float preDrivePeak = FindPeakAbs(buffer);
        // A near-silent buffer skips the drive stage instead of being scaled by a tiny peak; a
        // non-positive drive skips it too.
        if (preDrivePeak > 1e-6f && drive > 0.0)
        {
            // Scale the source to a unit peak before the tanh saturation. The final output peak
            // is brought to targetPeak by the normalization below.
            double preScale = 1.0 / preDrivePeak;
            // Dividing by tanh(drive) maps a unit input peak back to ±1; with drive 4.0 a sample
            // at 0.25 becomes tanh(1.0)/tanh(4.0) ≈ 0.762, raising quiet parts relative to the
            // peak.
            double driveScale = Math.Tanh(drive);
            for (int i = 0; i < buffer.Length; i++)
            {
                double value = buffer[i] * preScale;
                buffer[i] = (float)(Math.Tanh(drive * value) / driveScale);
            }
        }

        // Saturating an asymmetric waveform shifts its mean, so DC is removed again before the
        // fade.
        RemoveDcOffset(buffer);

        // Tail-only fade so the end of each hit does not pop from abruptly cutting the
        // waveform off at the boundary.
        int tailFadeLength = Math.Min(buffer.Length / 4, 96);
        int tailStart = buffer.Length - tailFadeLength;
        for (int i = 0; i < tailFadeLength; i++)
        {
            // The last sample is scaled to exactly 0; squaring makes the fade drop faster at its
            // start than a linear ramp.
            float fadeEnvelope = 1f - (i + 1) / (float)tailFadeLength;
            fadeEnvelope *= fadeEnvelope;
            buffer[tailStart + i] *= fadeEnvelope;
        }

        // Normalizing after the fade fixes the final peak at targetPeak; both targets (0.96 and
        // 0.995) stay below 1.0, so the encoder's clamp is not reached.
        float postDrivePeak = FindPeakAbs(buffer);
        if (postDrivePeak > 1e-6f)
        {
            float scale = (float)(targetPeak / postDrivePeak);
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] *= scale;
        }
    }

    private static void RemoveDcOffset(float[] buffer)
    {
        // Summed in double to limit rounding error over thousands of samples.
        double mean = 0.0;
        for (int i = 0; i < buffer.Length; i++)
            mean += buffer[i];

        float dc = (float)(mean / buffer.Length);
        for (int i = 0; i < buffer.Length; i++)
            buffer[i] -= dc;
    }

    private static float FindPeakAbs(float[] buffer)
    {
        // Returns 0 for an empty buffer, which callers treat as silence.
        float peak = 0.0f;
        for (int i = 0; i < buffer.Length; i++)
        {
            float value = Math.Abs(buffer[i]);
            if (value > peak)
                peak = value;
        }

        return peak;
    }

    /// <summary>
    /// Writes the 44-byte RIFF header followed by mono 16-bit PCM; BinaryWriter always writes
    /// integers little-endian, as WAV requires.
    /// </summary>
    public static byte[] EncodePcm16Wav(float[] samples, int sampleRate)
    {
        int dataSize = samples.Length * sizeof(short);
        // Mono 16-bit is 2 bytes per frame, so 48000 Hz gives 96000 bytes per second.
        int byteRate = sampleRate * sizeof(short);
        short blockAlign = sizeof(short);

        using var stream = new MemoryStream(44 + dataSize);
        using var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, true);

        // Tags are written as raw bytes; writing the string itself would add a length prefix and
        // corrupt the header.
        writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts everything after this field: the remaining 36 header bytes plus the
        // data.
        writer.Write(36 + dataSize);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        writer.Write(16);
        writer.Write((short)1);  // PCM
        writer.Write((short)1);  // mono
        writer.Write(sampleRate);
        writer.Write(byteRate);
        writer.Write(blockAlign);
        writer.Write((short)16);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        writer.Write(dataSize);

        foreach (var sample in samples)
        {
            // Samples are clamped to [-1, 1] and scaled by 32767, so -1 becomes -32767, never
            // -32768; Math.Round sends halves to the even neighbour.
            short value = (short)Math.Round(Math.Max(-1.0f, Math.Min(1.0f, sample)) * short.MaxValue);
            writer.Write(value);
        }

        // Flush before ToArray so every buffered byte is in the stream.
        writer.Flush();
        return stream.ToArray();
    }
}
