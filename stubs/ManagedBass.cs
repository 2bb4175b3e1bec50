// Stand-in for the audio library (ManagedBass): a working replacement for its sample and channel
// calls. Samples are really decoded (WAV through NAudio.Core, Ogg Vorbis through NVorbis, Ogg Opus
// through NVorbis's Ogg reader and Concentus, MP3 through NLayer); the output device is a
// stand-in that keeps a list of what it played instead of sounding it. Written from what src/
// calls; see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Concentus;
using NAudio.Wave;
using NLayer;
using NVorbis;
using NVorbis.Contracts;
using NVorbis.Ogg;

namespace ManagedBass
{
    [Flags]
    public enum BassFlags
    {
        Default = 0,
        SampleOverrideLongestPlaying = 0x10000,
        /// <summary>
        /// Speaker pair 1. Bits 24 and up hold the speaker pair a channel plays on.
        /// </summary>
        SpeakerFront = 0x1000000,
        SpeakerRear = 0x2000000,
        SpeakerCenterLFE = 0x3000000,
        SpeakerRearCenter = 0x4000000,
    }

    public enum ChannelAttribute
    {
        Volume = 2,
    }

    public enum Errors
    {
        OK = 0,
        FileOpen = 2,
        Handle = 5,
        Init = 8,
        NoChannel = 18,
        FileFormat = 41,
    }

    /// <summary>
    /// One <see cref="Bass.ChannelPlay"/> as the device heard it: when, which sample (a file's path,
    /// or "memory", and its size in bytes), at what volume and with which flags.
    /// </summary>
    public sealed record PlayedSound(DateTime Time, int Sample, string Source, int Bytes, float Volume, BassFlags Flags);

    public static class Bass
    {
        private const BassFlags SpeakerBits = unchecked((BassFlags)0xFF000000);

        private static readonly object Lock = new();
        private static readonly Dictionary<int, Sample> Samples = new();
        private static readonly Dictionary<int, Channel> Channels = new();
        private static readonly List<PlayedSound> Played = new();
        private static int _nextHandle;
        private static int _currentDevice = -1;
        private static Errors _lastError;

        /// <summary>
        /// The started output device, or -1 until the host starts one.
        /// </summary>
        public static int CurrentDevice
        {
            get { lock (Lock) return _currentDevice; }
        }

        public static Errors LastError
        {
            get { lock (Lock) return _lastError; }
        }

        /// <summary>
        /// What the device played since it was started, oldest first.
        /// </summary>
        public static IReadOnlyList<PlayedSound> Plays
        {
            get { lock (Lock) return Played.ToArray(); }
        }

        /// <summary>
        /// Starts the default output device, with an empty list of plays.
        /// </summary>
        public static bool Init()
        {
            lock (Lock)
            {
                _currentDevice = 1;
                Played.Clear();
                return Succeed();
            }
        }

        /// <summary>
        /// Stops the device and frees every sample and channel.
        /// </summary>
        public static bool Free()
        {
            lock (Lock)
            {
                if (_currentDevice < 0)
                {
                    return Fail(Errors.Init);
                }
                _currentDevice = -1;
                Samples.Clear();
                Channels.Clear();
                return Succeed();
            }
        }

        public static int SampleLoad(string file, long offset, int length, int max, BassFlags flags)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lock (Lock)
                {
                    Fail(Errors.FileOpen);
                    return 0;
                }
            }
            return Load(data, offset, length, max, flags, file);
        }

        public static int SampleLoad(byte[] memory, long offset, int length, int max, BassFlags flags)
            => Load(memory, offset, length, max, flags, "memory");

        public static bool SampleFree(int handle)
        {
            lock (Lock)
            {
                if (!Samples.Remove(handle))
                {
                    return Fail(Errors.Handle);
                }
                foreach (var channel in Channels.Values.Where(c => c.Sample.Handle == handle).ToList())
                {
                    Channels.Remove(channel.Handle);
                }
                return Succeed();
            }
        }

        /// <summary>
        /// A channel of the sample: a stopped one (unless <paramref name="onlyNew"/>), else a new
        /// one up to the sample's maximum, else the longest-playing one when the sample has
        /// <see cref="BassFlags.SampleOverrideLongestPlaying"/>, else 0.
        /// </summary>
        public static int SampleGetChannel(int sample, bool onlyNew)
        {
            lock (Lock)
            {
                if (!Samples.TryGetValue(sample, out var source))
                {
                    Fail(Errors.Handle);
                    return 0;
                }

                var now = DateTime.UtcNow;
                var channels = Channels.Values.Where(c => c.Sample == source).ToList();
                var channel = onlyNew ? null : channels.FirstOrDefault(c => !c.IsPlaying(now));
                if (channel == null && channels.Count < source.Max)
                {
                    channel = new Channel(++_nextHandle, source);
                    Channels.Add(channel.Handle, channel);
                }
                if (channel == null && source.Flags.HasFlag(BassFlags.SampleOverrideLongestPlaying))
                {
                    channel = channels.OrderBy(c => c.StartedAt).First();
                }
                if (channel == null)
                {
                    Fail(Errors.NoChannel);
                    return 0;
                }

                Succeed();
                return channel.Handle;
            }
        }

        public static bool ChannelSetAttribute(int handle, ChannelAttribute attribute, float value)
        {
            lock (Lock)
            {
                if (!Channels.TryGetValue(handle, out var channel))
                {
                    return Fail(Errors.Handle);
                }
                channel.Volume = value;
                return Succeed();
            }
        }

        /// <summary>
        /// Sets the flags in <paramref name="mask"/> to their values in <paramref name="flags"/>.
        /// A mask with any speaker bit replaces the whole speaker field. Returns the new flags, or
        /// -1 for a bad handle.
        /// </summary>
        public static BassFlags ChannelFlags(int handle, BassFlags flags, BassFlags mask)
        {
            lock (Lock)
            {
                if (!Channels.TryGetValue(handle, out var channel))
                {
                    Fail(Errors.Handle);
                    return (BassFlags)(-1);
                }
                if ((mask & SpeakerBits) != 0)
                {
                    mask |= SpeakerBits;
                }
                channel.Flags = (channel.Flags & ~mask) | (flags & mask);
                Succeed();
                return channel.Flags;
            }
        }

        public static bool ChannelPlay(int handle, bool restart = false)
        {
            lock (Lock)
            {
                if (!Channels.TryGetValue(handle, out var channel))
                {
                    return Fail(Errors.Handle);
                }
                var now = DateTime.UtcNow;
                if (restart || !channel.IsPlaying(now))
                {
                    channel.StartedAt = now;
                }
                var sample = channel.Sample;
                Played.Add(new PlayedSound(now, sample.Handle, sample.Source, sample.Bytes, channel.Volume, channel.Flags));
                return Succeed();
            }
        }

        private static int Load(byte[] data, long offset, int length, int max, BassFlags flags, string source)
        {
            lock (Lock)
            {
                if (_currentDevice < 0)
                {
                    Fail(Errors.Init);
                    return 0;
                }
            }

            // A length of 0 means the rest of the data.
            var count = length > 0 ? length : data.Length - (int)offset;
            double seconds;
            try
            {
                seconds = DecodeSeconds(new MemoryStream(data, (int)offset, count, false));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                seconds = 0;
            }

            lock (Lock)
            {
                if (seconds <= 0)
                {
                    Fail(Errors.FileFormat);
                    return 0;
                }
                var sample = new Sample(++_nextHandle, source, count, Math.Max(1, max), flags, seconds);
                Samples.Add(sample.Handle, sample);
                Succeed();
                return sample.Handle;
            }
        }

        /// <summary>
        /// Decodes the whole stream, told apart by its first bytes, and returns its length in
        /// seconds; 0 when nothing decodes.
        /// </summary>
        private static double DecodeSeconds(Stream stream)
        {
            var head = new byte[4];
            stream.ReadExactly(head);
            stream.Position = 0;
            var magic = System.Text.Encoding.ASCII.GetString(head);

            if (magic == "RIFF")
            {
                using var wav = new WaveFileReader(stream);
                var provider = wav.ToSampleProvider();
                return DecodeSeconds(buffer => provider.Read(buffer), wav.WaveFormat.SampleRate, wav.WaveFormat.Channels);
            }
            if (magic == "OggS")
            {
                using var ogg = new ContainerReader(stream, false);
                NVorbis.Contracts.IPacketProvider packets = null;
                ogg.NewStreamCallback = provider => (packets ??= provider) == provider;
                if (ogg.TryInit() && ReadBytes(packets.GetNextPacket()) is var opusHead
                    && System.Text.Encoding.ASCII.GetString(opusHead, 0, Math.Min(8, opusHead.Length)) == "OpusHead")
                {
                    // Byte 9 of OpusHead is the channel count; the next packet is OpusTags, then audio.
                    int channels = opusHead[9];
                    packets.GetNextPacket();
                    var decoder = OpusCodecFactory.CreateDecoder(48_000, channels);
                    var pcm = new float[5760 * channels];
                    return DecodeSeconds(_ => packets.GetNextPacket() is { } packet
                        ? decoder.Decode(ReadBytes(packet), pcm, 5760, false) * channels : 0, 48_000, channels);
                }
                stream.Position = 0;
                using var vorbis = new VorbisReader(stream, false);
                return DecodeSeconds(buffer => vorbis.ReadSamples(buffer, 0, buffer.Length), vorbis.SampleRate, vorbis.Channels);
            }
            if (magic.StartsWith("ID3") || (head[0] == 0xFF && (head[1] & 0xE0) == 0xE0))
            {
                using var mp3 = new MpegFile(stream);
                return DecodeSeconds(buffer => mp3.ReadSamples(buffer, 0, buffer.Length), mp3.SampleRate, mp3.Channels);
            }
            return 0;
        }

        /// <summary>
        /// Reads every sample a decoder gives and returns their length in seconds.
        /// </summary>
        private static double DecodeSeconds(Func<float[], int> read, int sampleRate, int channels)
        {
            var buffer = new float[4096];
            long samples = 0;
            int count;
            while ((count = read(buffer)) > 0)
            {
                samples += count;
            }
            return samples / (double)(sampleRate * channels);
        }

        /// <summary>
        /// The bytes of one Ogg packet.
        /// </summary>
        private static byte[] ReadBytes(IPacket packet)
        {
            var bytes = new byte[packet.BitsRemaining / 8];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)packet.ReadBits(8);
            }
            packet.Done();
            return bytes;
        }

        private static bool Succeed()
        {
            _lastError = Errors.OK;
            return true;
        }

        private static bool Fail(Errors error)
        {
            _lastError = error;
            return false;
        }

        private sealed record Sample(int Handle, string Source, int Bytes, int Max, BassFlags Flags, double Seconds);

        private sealed class Channel
        {
            public Channel(int handle, Sample sample)
            {
                Handle = handle;
                Sample = sample;
                Flags = sample.Flags;
            }

            public int Handle { get; }
            public Sample Sample { get; }
            public float Volume { get; set; } = 1f;
            public BassFlags Flags { get; set; }
            public DateTime StartedAt { get; set; } = DateTime.MinValue;

            public bool IsPlaying(DateTime now) => (now - StartedAt).TotalSeconds < Sample.Seconds;
        }
    }
}
