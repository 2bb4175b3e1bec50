// Stand-in for the game's audio manager and its per-stem volumes (YARG.Audio.BASS,
// YARG.Core.Audio): a plain stand-in that starts and restarts the audio device. See README.md.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ManagedBass;

namespace YARG.Audio.BASS
{
    public sealed class BassAudioManager
    {
        /// <summary>
        /// Starts the output device, then loads the metronome.
        /// </summary>
        public void Initialize()
        {
            Bass.Init();
            LoadMetronome();
        }

        /// <summary>
        /// A device restart: frees the device with all its samples, starts it again and loads the
        /// metronome again.
        /// </summary>
        public void RestartDevice()
        {
            Bass.Free();
            Initialize();
        }

        public void Dispose() => Bass.Free();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadMetronome()
        {
            // The game loads its click-track samples here; the stand-in has none.
        }
    }
}

namespace YARG.Core.Audio
{
    public enum SongStem
    {
        Song,
        Guitar,
        Drums,
        Vocals,
        Click,
    }

    public static class GlobalAudioHandler
    {
        private static readonly Dictionary<SongStem, double> VolumeMultipliers = new();

        public static double GetVolumeMultiplier(SongStem stem)
        {
            lock (VolumeMultipliers)
            {
                return VolumeMultipliers.TryGetValue(stem, out var volume) ? volume : 1.0;
            }
        }

        public static void SetVolumeMultiplier(SongStem stem, double volume)
        {
            lock (VolumeMultipliers)
            {
                VolumeMultipliers[stem] = volume;
            }
        }
    }
}
