/*
 * Unit tests for the plug-in's parts, each without a loaded host: building a track's tick
 * timeline, the cursor that plays ticks as song time moves, the per-profile sound choices stored
 * in a config entry, the synthesized WAV data and the audio engine's volume rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using ManagedBass;
using Xunit;
using YARG.Core.Audio;
using YARG.Core.Chart;
using YARG.Gameplay.Player;
using YargNoteTick.Audio;
using YargNoteTick.Playback;

namespace YargNoteTick.Tests;

public class NoteTimelineTests
{
    /// <summary>
    /// Wraps the notes in one difficulty and a track player so the timeline is built the way it is
    /// for a live player.
    /// </summary>
    private static List<NoteTickEvent> Build<TNote>(params TNote[] notes) where TNote : ChartEvent
        => NoteTimeline.BuildFromPlayer(new TrackPlayer<TNote>(null, new InstrumentDifficulty<TNote>(notes.ToList())));

    /// <summary>
    /// The child joins the parent's chord, and the parent is returned so the chord is passed as one
    /// note.
    /// </summary>
    private static TNote Chord<TNote>(TNote parent, TNote child) where TNote : Note<TNote>
    {
        parent.AddChildNote(child);
        return parent;
    }

    [Fact]
    public void EachTrackType_GivesItsNotesToHit_WithItsAccents()
    {
        // The two-note guitar chord at 1 becomes one accented tick, and the Big Rock Ending note
        // at 3 gives no tick.
        Assert.Equal(new[] { new NoteTickEvent(1, true), new NoteTickEvent(2) },
            Build(Chord(new GuitarNote { Time = 1 }, new GuitarNote { Time = 1 }), new GuitarNote { Time = 2 }, new GuitarNote { Time = 3, IsBigRockEnding = true }));
        Assert.Equal(new[] { new NoteTickEvent(1, true), new NoteTickEvent(2) },
            Build(Chord(new ProKeysNote { Time = 1 }, new ProKeysNote { Time = 1 }), new ProKeysNote { Time = 2 }));
        // An accent on the chord's child is enough to accent the chord's tick.
        Assert.Equal(new[] { new NoteTickEvent(1, true), new NoteTickEvent(2, true), new NoteTickEvent(3) },
            Build(Chord(new DrumNote { Time = 1 }, new DrumNote { Time = 1, IsAccent = true }), new DrumNote { Time = 2, IsAccent = true }, new DrumNote { Time = 3 }));
        var phrase = new VocalNote { Time = 1, IsPhrase = true };
        phrase.AddChildNote(new VocalNote { Time = 1.5 });
        phrase.AddChildNote(new VocalNote { Time = 1.8, IsPercussion = true });
        // Phrases give no tick themselves: the first phrase's children tick at 1.5 and 1.8, with
        // the percussion note accented, the empty phrase at 3 adds nothing, and the percussion
        // note at 4 is accented.
        Assert.Equal(new[] { new NoteTickEvent(1.5), new NoteTickEvent(1.8, true), new NoteTickEvent(4, true) },
            Build(phrase, new VocalNote { Time = 3, IsPhrase = true }, new VocalNote { Time = 4, IsPercussion = true }));
        Assert.Equal(new[] { new NoteTickEvent(1), new NoteTickEvent(2) }, Build(new ChartEvent { Time = 2 }, new ChartEvent { Time = 1 }));
    }

    [Fact]
    public void SortAndDeduplicate_MergesFromTheLastKeptEvent_KeepsAccents_DropsNonFiniteTimes()
    {
        var events = new List<NoteTickEvent>
        {
            new(1.003), new(double.NaN), new(1.0015, true), new(1.0), new(double.PositiveInfinity),
        };

        // NaN and infinity are dropped, leaving 1.0, 1.0015 (accent) and 1.003. 1.0015 merges into
        // 1.0 and passes on its accent, and 1.003 is then measured from 1.0, not from 1.0015, so
        // its 0.003 gap keeps it.
        Assert.Equal(new[] { new NoteTickEvent(1.0, true), new NoteTickEvent(1.003) }, NoteTimeline.SortAndDeduplicate(events));
    }
}

public class NoteTickCursorTests
{
    /// <summary>
    /// The default window is unbounded, so every note reached is played.
    /// </summary>
    private static List<double> Advance(NoteTickCursor cursor, double songTime, double start = double.NegativeInfinity, double end = double.PositiveInfinity)
    {
        var ticks = new List<double>();
        cursor.Advance(songTime, start, end, tick => ticks.Add(tick.Time));
        return ticks;
    }

    private static NoteTickCursor Cursor(params double[] times) => new(times.Select(time => new NoteTickEvent(time)).ToList());

    [Fact]
    public void Seek_KeepsANoteWithinTolerance_AndASmallBackwardDriftReplaysNothing()
    {
        // After seeking to 1.0, the note at 0.997 counts as still ahead and 0.99 is skipped; going
        // back from 1.21 to 1.17 neither replays 1.2 nor plays it again on returning to 1.21.
        var cursor = Cursor(0.99, 0.997, 1.2);
        cursor.Seek(1.0);
        Assert.Equal(new[] { 0.997 }, Advance(cursor, 1.0));
        Assert.Equal(new[] { 1.2 }, Advance(cursor, 1.21));
        Assert.Empty(Advance(cursor, 1.17));
        Assert.Empty(Advance(cursor, 1.21));
    }

    [Fact]
    public void BackwardJump_Reseeks_AndABigForwardJumpPlaysNoBacklog()
    {
        var cursor = Cursor(1.0, 1.1, 1.5, 2.0, 2.1);
        cursor.Seek(0.95);
        Assert.Equal(new[] { 1.0, 1.1 }, Advance(cursor, 1.15));
        // Going back from 1.15 to 1.003 plays nothing but seeks again, so 1.0 and 1.1 play a
        // second time; the jump to 2.003 plays only 2.0 and skips 1.5.
        Assert.Empty(Advance(cursor, 1.003));
        Assert.Equal(new[] { 1.0, 1.1 }, Advance(cursor, 1.15));
        Assert.Equal(new[] { 2.0 }, Advance(cursor, 2.003));
    }

    [Fact]
    public void NotesOutsideTheWindow_AreConsumed()
    {
        var cursor = Cursor(1.0, 1.1, 1.2);
        cursor.Seek(0.95);
        // At 1.2 the notes at 1.0 and 1.2 are outside the 1.05 to 1.15 window and are consumed
        // unplayed, which is why the next advance is empty.
        Assert.Equal(new[] { 1.1 }, Advance(cursor, 1.2, 1.05, 1.15));
        Assert.Empty(Advance(cursor, 1.25));
    }
}

public class NoteTickModifierStateTests
{
    [Fact]
    public void ConfigString_IsParsed_SkippingWhatIsMalformed_AndARepeatedPickDoesNotRewriteIt()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("notetick").FullName, "state.cfg");
        var entry = new ConfigFile(path).Bind("State", "ProfileSounds", string.Empty, "test");
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid(), d = Guid.NewGuid();
        // Entries without a GUID, with an empty or unknown sound name, or without "=" fall back to
        // Off; the later " c = clap " entry wins over c=Beep after trimming and a case-insensitive
        // match.
        entry.Value = $"not-a-guid=Click,,{a}=Loud,{b}=Off,{c}=Beep, {c} = clap ,={d},{d}=,{d}";

        var state = new NoteTickModifierState(entry);
        Assert.Equal(new[] { NoteTickSound.Off, NoteTickSound.Off, NoteTickSound.Clap, NoteTickSound.Off },
            new[] { a, b, c, d }.Select(state.GetSoundForProfile));

        // With the file deleted, picking the values already held must not write it again.
        File.Delete(path);
        state.SetSoundForProfile(c, NoteTickSound.Clap);
        state.SetSoundForProfile(d, NoteTickSound.Off);
        Assert.False(File.Exists(path));
        state.SetSoundForProfile(d, NoteTickSound.Beep);
        // The rewrite holds only c and d in "D" format; the malformed, unknown and Off entries are
        // gone.
        Assert.Equal($"{c:D}=Clap,{d:D}=Beep", entry.Value);
        Directory.Delete(Path.GetDirectoryName(path), true);
    }
}

public class NoteTickSoundSynthesizerTests
{
    [Fact]
    public void Wav_HasItsHeaderFields_ItsLength_AndItsPeakAtTheTarget()
    {
        var wav = NoteTickSoundSynthesizer.GenerateWav(NoteTickSound.Click);

        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
        Assert.Equal("WAVEfmt ", System.Text.Encoding.ASCII.GetString(wav, 8, 8));
        // Mono 16-bit PCM at 48 kHz: the byte rate is 48,000 × 2 = 96,000 and a block is 2 bytes.
        Assert.Equal(new[] { 16, 1, 1, 48_000, 96_000, 2, 16 },
            new[] { BitConverter.ToInt32(wav, 16), BitConverter.ToInt16(wav, 20), BitConverter.ToInt16(wav, 22), BitConverter.ToInt32(wav, 24), BitConverter.ToInt32(wav, 28), BitConverter.ToInt16(wav, 32), BitConverter.ToInt16(wav, 34) });
        Assert.Equal("data", System.Text.Encoding.ASCII.GetString(wav, 36, 4));
        // 1344 samples at 48 kHz is 28 ms of sound.
        Assert.Equal(1344 * 2, BitConverter.ToInt32(wav, 40));
        Assert.Equal(44 + 1344 * 2, wav.Length);
        var peak = Enumerable.Range(0, 1344).Max(i => Math.Abs((int)BitConverter.ToInt16(wav, 44 + i * 2)));
        // The range leaves one step of rounding either side of the expected peak.
        Assert.InRange(peak, 31_455, 31_457);
    }

    [Fact]
    public void Output_IsRepeatable_AndTheAccentDiffers()
    {
        foreach (var sound in NoteTickModifierState.SelectableSounds)
        {
            Assert.Equal(NoteTickSoundSynthesizer.GenerateWav(sound), NoteTickSoundSynthesizer.GenerateWav(sound));
            Assert.NotEqual(NoteTickSoundSynthesizer.GenerateWav(sound), NoteTickSoundSynthesizer.GenerateWav(sound, true));
        }
    }
}

public class NoteTickAudioEngineTests
{
    [Fact]
    public void Volume_FollowsTheCurve_TimesAPositiveClickTrackMultiplier_AndNothingPlaysAtZeroOrAfterDispose()
    {
        var quiet = Math.Sqrt(2) - 1;
        // The four points fit 2^v − 1 clamped to 0..1: 2^0.5 − 1 is the quiet value, −1 gives 0
        // and 2 gives 1.
        Assert.Equal(new[] { 0, quiet, 1, 1 }, new[] { -1, 0.5, 1, 2 }.Select(NoteTickAudioEngine.ExponentialVolume), new Tolerance());

        Bass.Init();
        // The engine starts at volume 0.5, so an unscaled play has the quiet volume.
        var engine = new NoteTickAudioEngine(new ManualLogSource("test"), null, 0.5f);
        try
        {
            engine.PlayTick(NoteTickSound.Click);
            GlobalAudioHandler.SetVolumeMultiplier(SongStem.Click, 0.5);
            engine.PlayTick(NoteTickSound.Click);
            // A zero multiplier is not applied, so the third play is back at the quiet volume; the
            // plays at volume 0 and after Dispose are expected to add nothing.
            GlobalAudioHandler.SetVolumeMultiplier(SongStem.Click, 0);
            engine.PlayTick(NoteTickSound.Click);
            engine.Volume = 0;
            engine.PlayTick(NoteTickSound.Click);
            engine.Volume = 1;
            engine.Dispose();
            engine.PlayTick(NoteTickSound.Click);
        }
        finally
        {
            // The multiplier is global, so it is set back to 1 even when an assertion fails.
            GlobalAudioHandler.SetVolumeMultiplier(SongStem.Click, 1);
            Bass.Free();
        }

        Assert.Equal(new[] { quiet, quiet / 2, quiet }, Bass.Plays.Select(play => (double)play.Volume), new Tolerance());
    }

    private sealed class Tolerance : IEqualityComparer<double>
    {
        public bool Equals(double x, double y) => Math.Abs(x - y) < 1e-5;
        /// <summary>
        /// A constant hash puts every value in one bucket, so values that Equals treats as close
        /// are never split by their hash.
        /// </summary>
        public int GetHashCode(double value) => 0;
    }
}
