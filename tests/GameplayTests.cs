/*
 * Starts songs through the test host and checks which ticks the stub device records. There is one
 * tick per note or chord to hit. Timing settings shift the ticks, and a practice section bounds
 * them. None play while the game is paused or after the game manager is destroyed, and the cursor
 * reseeks when song time is set. Assertions count the plays that each RunTo call returns.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using YARG.Core.Chart;
using YargNoteTick.Audio;

namespace YargNoteTick.Tests;

/// <summary>
/// Ticks in gameplay, with the input clock moved in real time.
/// </summary>
public class GameplayTests
{
    /// <summary>
    /// Builds a guitar difficulty with one plain note at each given time, in the given order.
    /// </summary>
    private static InstrumentDifficulty<GuitarNote> Guitar(params double[] times)
        => new(times.Select(time => new GuitarNote { Time = time }).ToList());

    [Fact]
    public void Ticks_EveryNoteToHit_ChordsOnce_UntilNoPlayerHasASound()
    {
        using var host = new TestHost(config: TestHost.Selecting("Click"));
        // Notes 1 and 2 become one chord at 0.2, and the note at 0.3 is marked as a big rock
        // ending.
        var track = Guitar(0.1, 0.2, 0.2, 0.3, 0.5);
        track.Notes[1].AddChildNote(track.Notes[2]);
        track.Notes[3].IsBigRockEnding = true;
        host.StartSong(1, game => game.AddTrack(track));

        var plays = host.RunTo(0.4);
        // By 0.4 only the note at 0.1 and the chord at 0.2 tick. The big rock ending note is
        // passed over, and the chord's two notes give one tick.
        Assert.Equal(2, plays.Count);
        Assert.All(plays, play => Assert.Equal(NoteTickSoundSynthesizer.GenerateWav(NoteTickSound.Click).Length, play.Bytes));

        host.OpenMenu().CreateModifierMenu();
        host.Toggle("(Click)").Click();
        // With the only pick cleared, the players are rebuilt and none has a sound, so the note at
        // 0.5 stays silent.
        host.Game.CreatePlayers();
        Assert.Empty(host.RunTo(0.6));
    }

    [Fact]
    public void AccentedSample_OnChords_WhenAccentsAreOn()
    {
        using var host = new TestHost(config: TestHost.Selecting("Clap", "AccentChordsAndAccents = true"));
        // Two notes at 0.1 form a chord, and a single note follows at 0.2.
        var track = Guitar(0.1, 0.1, 0.2);
        track.Notes[0].AddChildNote(track.Notes[1]);
        host.StartSong(1, game => game.AddTrack(track));

        // The accent sample has its own WAV length, so byte counts tell the chord's accented tick
        // from the plain one.
        Assert.Equal(new[] { true, false }, host.RunTo(0.3).Select(play => play.Bytes == NoteTickSoundSynthesizer.GenerateWav(NoteTickSound.Clap, true).Length));
    }

    [Fact]
    public void TimingOffset_Calibration_AndSongSpeed_ShiftTheTicks()
    {
        using var host = new TestHost(config: TestHost.Selecting("Click", "TimingOffsetMs = 40"));
        host.StartSong(1, game => game.AddTrack(Guitar(0.5)), runner =>
        {
            runner.AudioCalibration = 0.02;
            runner.SongSpeed = 1.5;
        });

        // (0.02 + 0.04) × 1.5 = 0.09 s early.
        Assert.Empty(host.RunTo(0.40));
        // The note at 0.5 ticks at 0.41, which falls between the two run targets.
        Assert.Single(host.RunTo(0.42));
    }

    [Fact]
    public void PracticeSection_BoundsTheTicks()
    {
        using var host = new TestHost(config: TestHost.Selecting("Click"));
        host.StartSong(1, game =>
        {
            game.AddTrack(Guitar(0.1, 0.25, 0.4));
            game.IsPractice = true;
            game.PracticeManager.HasSelectedSection = true;
            game.PracticeManager.TimeStart = 0.2;
            game.PracticeManager.TimeEnd = 0.3;
        });

        // Of the notes at 0.1, 0.25 and 0.4, only 0.25 lies within the 0.2 to 0.3 section.
        Assert.Single(host.RunTo(0.5));
    }

    [Fact]
    public void NoTicks_WhilePaused_AndResumeGoesOnWithoutABacklog()
    {
        using var host = new TestHost(config: TestHost.Selecting("Click"));
        host.StartSong(1, game => game.AddTrack(Guitar(0.1, 0.3, 0.5)));
        Assert.Single(host.RunTo(0.2));

        host.Game.Pause();
        // While paused, the note at 0.3 doesn't tick.
        Assert.Empty(host.RunTo(0.6));
        host.Game.ResumeCore();
        // After resuming, only the note at 0.3 ticks. Nothing held over from the pause plays with
        // it.
        Assert.Single(host.RunTo(0.4));
    }

    [Fact]
    public void SetSongTime_ReseeksTheCursor()
    {
        using var host = new TestHost(config: TestHost.Selecting("Click"));
        host.StartSong(1, game => game.AddTrack(Guitar(0.3, 0.34)));
        // Both notes, at 0.3 and 0.34, tick by 0.36.
        Assert.Equal(2, host.RunTo(0.36).Count);

        // A jump back of 0.04 s is within the cursor's drift allowance; only the reseek replays 0.34.
        host.Game.SetSongTime(0.32);
        // The note at 0.3 lies before the new time of 0.32, so it isn't replayed.
        Assert.Single(host.RunTo(0.36));
    }

    [Fact]
    public void GameManagerDestroy_StopsTheTicks()
    {
        using var host = new TestHost(config: TestHost.Selecting("Click"));
        host.StartSong(1, game => game.AddTrack(Guitar(0.1, 0.3)));
        Assert.Single(host.RunTo(0.2));

        // The stub engine's Destroy sends OnDestroy to every component of the object, and after
        // that the note at 0.3 doesn't tick.
        Object.Destroy(host.Game.gameObject);
        Assert.Empty(host.RunTo(0.4));
    }
}
