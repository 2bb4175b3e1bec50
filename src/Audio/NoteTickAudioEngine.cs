/*
 * Keeps one BASS sample per tick sound, plus an optional accent variant, and plays each tick on
 * its own BASS channel. ReloadSamples frees all held handles and rebuilds both maps. It tries
 * custom files from the sound folder first and falls back to synthesized WAV bytes. PlayTick picks
 * a handle under the shared lock, then sets volume, speaker routing and playback outside it. The
 * lock guards the two handle maps, the volume and the disposed flag. After Dispose frees the
 * handles, later reloads and plays do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using ManagedBass;
using YARG.Core.Audio;
using YARG.Settings;

namespace YargNoteTick.Audio
{
    /// <summary>
    /// Pre-loads short PCM samples into BASS and plays one-shot tick voices. Samples are
    /// freed/reloaded when YARG re-initializes its BASS audio thread (device reset).
    /// </summary>
    public sealed class NoteTickAudioEngine : IDisposable
    {
        /// <summary>
        /// Passed to SampleLoad as the channel limit per sample. With the override flag, a
        /// seventeenth overlapping tick takes over the longest-playing channel instead of failing.
        /// </summary>
        private const int MaxPolyphony = 16;

        private readonly ManualLogSource _logger;
        private readonly string _customSoundDir;
        private readonly object _lock = new object();
        /// <summary>
        /// Maps each sound to its BASS sample handle, and a sound is present only if its load
        /// returned a non-zero handle. IsLoaded and PlayTick treat an empty map as not loaded yet.
        /// </summary>
        private readonly Dictionary<NoteTickSound, int> _normalSamples = new Dictionary<NoteTickSound, int>();
        /// <summary>
        /// Filled separately from the normal map. A sound missing here falls back to its normal
        /// sample in PlayTick.
        /// </summary>
        private readonly Dictionary<NoteTickSound, int> _accentSamples = new Dictionary<NoteTickSound, int>();

        private float _volume = 1f;
        private bool _disposed;

        public NoteTickAudioEngine(ManualLogSource logger, string customSoundDir, float initialVolume)
        {
            _logger = logger;
            _customSoundDir = customSoundDir;
            _volume = Clamp01(initialVolume);
        }

        public float Volume
        {
            get { lock (_lock) return _volume; }
            set { lock (_lock) _volume = Clamp01(value); }
        }

        public bool IsLoaded
        {
            get { lock (_lock) return _normalSamples.Count > 0; }
        }

        public void ReloadSamples()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                // Old handles are freed first, so none from before a device reset stay in the
                // maps. If the device check below fails, both maps stay empty and the next
                // PlayTick tries the load again.
                FreeSamplesLocked();

                if (Bass.CurrentDevice < 0)
                {
                    _logger.LogDebug("BASS audio device not ready yet; deferring note tick sample load.");
                    return;
                }

                // Counts only normal samples, so a missing accent variant does not turn the
                // summary below into a warning.
                int loaded = 0;
                foreach (var sound in NoteTickModifierState.SelectableSounds)
                {
                    int normalHandle = LoadSampleLocked(sound, false);
                    int accentHandle = LoadSampleLocked(sound, true);

                    if (normalHandle != 0)
                    {
                        _normalSamples[sound] = normalHandle;
                        loaded++;
                    }
                    if (accentHandle != 0)
                    {
                        _accentSamples[sound] = accentHandle;
                    }
                }

                if (loaded == NoteTickModifierState.SelectableSounds.Length)
                {
                    _logger.LogInfo($"Loaded {loaded} Note Tick sound presets into BASS.");
                }
                else
                {
                    _logger.LogWarning($"Loaded {loaded}/{NoteTickModifierState.SelectableSounds.Length} Note Tick presets (BASS error: {Bass.LastError}).");
                }
            }
        }

        public void PlayTick(NoteTickSound sound, bool isAccent = false)
        {
            if (sound == NoteTickSound.Off)
            {
                return;
            }

            int sampleHandle = 0;
            float volume;

            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                volume = _volume;
                if (volume <= 0.0001f)
                {
                    return;
                }

                // C# locks are re-entrant for the same thread, so this reload can run while the
                // lock is held. It is retried on every tick for as long as no normal sample has
                // loaded.
                if (_normalSamples.Count == 0)
                {
                    ReloadSamples();
                }

                // An accent request uses the accent sample only when one loaded, and otherwise
                // plays the normal sample. A sound found in neither map leaves the handle at 0, so
                // nothing plays.
                if (isAccent && _accentSamples.TryGetValue(sound, out var accentHandle) && accentHandle != 0)
                {
                    sampleHandle = accentHandle;
                }
                else if (_normalSamples.TryGetValue(sound, out var normalHandle))
                {
                    sampleHandle = normalHandle;
                }
            }

            if (sampleHandle == 0)
            {
                return;
            }

            // Each call takes its own channel from the sample, so overlapping ticks sound together
            // rather than cutting each other off, up to the polyphony limit.
            int channel = Bass.SampleGetChannel(sampleHandle, false);
            if (channel == 0)
            {
                return;
            }

            // Uses the volume read under the lock, so a Volume change made meanwhile only affects
            // the next tick.
            double exponentialVol = ExponentialVolume(volume);
            try
            {
                // Scale by YARG's overall "Click Track Volume" setting so they stay in sync.
                double clickTrackMultiplier = GlobalAudioHandler.GetVolumeMultiplier(SongStem.Click);
                // A zero or negative multiplier, or a failed lookup, leaves the tick at its own
                // volume unscaled.
                if (clickTrackMultiplier > 0)
                {
                    exponentialVol *= clickTrackMultiplier;
                }
            }
            catch
            {
            }

            Bass.ChannelSetAttribute(channel, ChannelAttribute.Volume, (float)exponentialVol);

            ApplyOutputChannelRouting(channel);

            // The restart flag plays the channel from the start of the sample.
            Bass.ChannelPlay(channel, true);
        }

        /// <summary>
        /// Searches for a custom file, trying each name in order with each extension in order. For
        /// an accent Click tick that is click_accent, note_accent, click, then note_tick, each as
        /// .wav, .ogg, .opus and .mp3. The first file that loads wins, and a file BASS rejects is
        /// logged before the search moves on. A return of 0 means no sample, and callers skip it.
        /// </summary>
        private int LoadSampleLocked(NoteTickSound sound, bool isAccent)
        {
            if (!string.IsNullOrEmpty(_customSoundDir) && Directory.Exists(_customSoundDir))
            {
                var baseName = sound.ToString().ToLowerInvariant();
                var candidateBases = isAccent
                    ? new[] { baseName + "_accent", "note_accent", baseName, "note_tick" }
                    : new[] { baseName, "note_tick" };
                string[] extensions = { ".wav", ".ogg", ".opus", ".mp3" };

                foreach (var baseFileName in candidateBases)
                {
                    foreach (var ext in extensions)
                    {
                        string filePath = Path.Combine(_customSoundDir, baseFileName + ext);
                        if (File.Exists(filePath))
                        {
                            int customHandle = Bass.SampleLoad(filePath, 0, 0, MaxPolyphony, BassFlags.SampleOverrideLongestPlaying);
                            if (customHandle != 0)
                            {
                                _logger.LogInfo($"Using custom Note Tick sample for {sound} (accent={isAccent}): {filePath}");
                                return customHandle;
                            }
                            _logger.LogWarning($"Failed to load custom Note Tick file '{filePath}': {Bass.LastError}. Falling back to synthesized audio.");
                        }
                    }
                }
            }

            // Default: synthesize a clean PCM click/ping
            byte[] wav = NoteTickSoundSynthesizer.GenerateWav(sound, isAccent);
            // Loads from memory, from offset 0 over the whole generated WAV.
            int handle = Bass.SampleLoad(wav, 0, wav.Length, MaxPolyphony, BassFlags.SampleOverrideLongestPlaying);
            if (handle == 0)
            {
                _logger.LogError($"Failed to load synthesized Note Tick sample {sound} (accent={isAccent}): {Bass.LastError}");
            }

            return handle;
        }

        private static void ApplyOutputChannelRouting(int channel)
        {
            try
            {
                var settings = SettingsManager.Settings;
                if (settings == null)
                {
                    return;
                }

                // When the metronome output setting is absent or below zero, the default output
                // channel is used instead. The value -1 means neither setting gave a channel.
                var output = settings.OutputChannelMetronome?.Value ?? -1;
                if (output < 0)
                {
                    output = settings.OutputChannelDefault?.Value ?? -1;
                }

                // Values outside 1 to 30, including the -1 sentinel, leave the channel's speaker
                // flags as BASS created them.
                if (output >= 1 && output <= 30)
                {
                    // Output channels are paired onto BASS speaker pairs in bits 24 and up: 1 and
                    // 2 map to pair 1, 3 and 4 to pair 2, and 29 and 30 to pair 15. Any speaker
                    // flag in the mask lets BASS replace the whole speaker field.
                    var outputFlags = (BassFlags)(((output + 1) / 2) << 24);
                    Bass.ChannelFlags(channel, outputFlags, BassFlags.SpeakerFront);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps the linear 0 to 1 slider to 2^v - 1. That gives 0 at 0 and 1 at 1 but rises slowly
        /// at first: 0.5 gives about 0.414 and 0.25 about 0.189. Input outside 0 to 1 is clamped
        /// first.
        /// </summary>
        public static double ExponentialVolume(double volume)
        {
            double clamped = Math.Max(0.0, Math.Min(1.0, volume));
            return Math.Pow(2.0, clamped) - 1.0;
        }

        private static float Clamp01(float value)
        {
            if (value < 0f)
            {
                return 0f;
            }
            if (value > 1f)
            {
                return 1f;
            }
            return value;
        }

        /// <summary>
        /// The caller must hold the lock. Zero handles are skipped, and both maps are cleared so
        /// IsLoaded reads false afterwards.
        /// </summary>
        private void FreeSamplesLocked()
        {
            foreach (var handle in _normalSamples.Values)
            {
                if (handle != 0)
                {
                    Bass.SampleFree(handle);
                }
            }
            _normalSamples.Clear();

            foreach (var handle in _accentSamples.Values)
            {
                if (handle != 0)
                {
                    Bass.SampleFree(handle);
                }
            }
            _accentSamples.Clear();
        }

        /// <summary>
        /// A second call returns at once, so handles are freed only once.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                FreeSamplesLocked();
            }
        }
    }
}
