using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using YARG.Gameplay;
using YARG.Gameplay.Player;
using YARG.Input;
using YARG.Playback;
using YargNoteTick.Audio;

namespace YargNoteTick.Playback;

/// <summary>
/// Drives Note Tick audio while a gameplay scene is active.
///
/// A dedicated thread wakes every millisecond, computes the song/chart time from the
/// song runner's relative input time, adjusted by the audio calibration offset and song speed,
/// and fires samples for note ticks whose timestamps have passed without rescanning the whole chart.
///
/// The thread runs for the duration of one song (<see cref="Attach(GameManager)"/>
/// to <see cref="Detach"/>).
/// </summary>
public sealed class NoteTickScheduler : IDisposable
{
    /// <summary>
    /// Small tolerance so interactions happening exactly on a window boundary aren't skipped.
    /// </summary>
    private const double PracticeWindowEpsilonSeconds = 0.002;

    private readonly ManualLogSource _logger;
    private readonly NoteTickAudioEngine _audioEngine;
    private readonly NoteTickModifierState _modifierState;
    private readonly Func<bool> _accentSpecialNotes;
    private readonly Func<float> _offsetMs;

    /// <summary>
    /// These fields are written by Attach/Detach and read by the scheduler thread, always under
    /// _stateLock.
    /// </summary>
    private GameManager _gameManager;
    private SongRunner _songRunner;
    private List<PlayerTrackSlot> _slots;
    private double _songEndLimit;

    private Thread _thread;
    /// <summary>
    /// Volatile so the loop sees Detach clearing it without taking the lock.
    /// </summary>
    private volatile bool _running;
    private bool _disposed;

    private readonly object _stateLock = new();

    // Cached reflection access to GameManager._songRunner (private field).
    private static readonly FieldInfo SongRunnerField =
        AccessTools.Field(typeof(GameManager), "_songRunner");

    public NoteTickScheduler(
        ManualLogSource logger,
        NoteTickAudioEngine audioEngine,
        NoteTickModifierState modifierState,
        Func<bool> accentSpecialNotes,
        Func<float> offsetMs)
    {
        _logger = logger;
        _audioEngine = audioEngine;
        _modifierState = modifierState;
        _accentSpecialNotes = accentSpecialNotes;
        _offsetMs = offsetMs;
    }

    public bool IsActive => _running;

    /// <summary>
    /// Attach to a newly loaded gameplay scene. Detaches any previous scene first
    /// so we never leak a scheduler thread between songs.
    /// Returns without starting anything if no player currently has Note Tick enabled.
    /// </summary>
    public void Attach(GameManager gameManager)
    {
        // Runs first so a second Attach never leaves two scheduler threads running.
        Detach();

        if (gameManager == null) return;

        // If the private field cannot be found, Note Tick stays off for this scene instead of
        // failing later.
        if (SongRunnerField == null)
        {
            _logger.LogError("Could not locate GameManager._songRunner field via reflection.");
            return;
        }

        var songRunner = SongRunnerField.GetValue(gameManager) as SongRunner;
        if (songRunner == null)
        {
            _logger.LogWarning("GameManager._songRunner was null when attaching Note Tick.");
            return;
        }

        var players = gameManager.Players;
        if (players == null || players.Count == 0) return;

        var slots = new List<PlayerTrackSlot>();
        int totalNotes = 0;

        for (int i = 0; i < players.Count; i++)
        {
            var basePlayer = players[i];
            var yargPlayer = basePlayer?.Player;
            var profile = yargPlayer?.Profile;

            if (basePlayer == null || yargPlayer == null || yargPlayer.SittingOut || profile == null)
            {
                continue;
            }

            var sound = _modifierState.GetSoundForProfile(profile.Id);
            if (sound == NoteTickSound.Off)
            {
                continue;
            }

            var events = NoteTimeline.BuildFromPlayer(basePlayer);
            if (events.Count == 0) continue;

            var cursor = new NoteTickCursor(events);

            // Seek to whatever point the song should currently be at, e.g. when attaching mid-song.
            cursor.Seek(songRunner.SongTime);

            slots.Add(new PlayerTrackSlot(cursor: cursor, sound: sound));
            totalNotes += events.Count;
        }

        if (slots.Count == 0)
        {
            // Nobody has Note Tick selected — stay silent and don't spawn a thread at all.
            return;
        }

        // Pad the end limit by a small amount so a tick that lands within rounding distance
        // of the chart end still plays.
        var songEndLimit = gameManager.SongLength + 0.05;

        // All state is published under the lock before the thread starts, so the first TickOnce
        // sees a complete set.
        lock (_stateLock)
        {
            _gameManager = gameManager;
            _songRunner = songRunner;
            _slots = slots;
            _songEndLimit = songEndLimit;
            // Must be true before Start, or SchedulerLoop would exit on its first check.
            _running = true;
        }

        if (!_audioEngine.IsLoaded)
        {
            _audioEngine.ReloadSamples();
        }

        // A background thread does not keep the process alive. AboveNormal priority reduces tick
        // lateness against the 1 ms sleep.
        _thread = new Thread(SchedulerLoop)
        {
            Name = "YargNoteTick-Scheduler",
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal,
        };
        _thread.Start();

        _logger.LogInfo($"Note Tick active for {slots.Count} player(s): {totalNotes} note ticks scheduled.");
    }

    /// <summary>
    /// Called after external song-time jumps (e.g. practice restart / scrubbing) so the
    /// cursors don't play backlogged notes all at once or replay old ones.
    /// Safe to call from any thread; takes effect on the next scheduler iteration.
    /// </summary>
    public void NotifySeek(double songTime)
    {
        lock (_stateLock)
        {
            if (_slots == null) return;

            for (int i = 0; i < _slots.Count; i++)
            {
                // The lock keeps this from interleaving with an Advance on the scheduler thread.
                _slots[i].Cursor.Seek(songTime);
            }
        }
    }

    private void SchedulerLoop()
    {
        // An exception in one iteration is logged and the loop keeps going, so one bad tick does
        // not end playback.
        while (_running && !_disposed)
        {
            try
            {
                TickOnce();
            }
            catch (Exception ex)
            {
                _logger.LogError($"Note Tick scheduler error: {ex}");
            }

            Thread.Sleep(1);
        }
    }

    private void TickOnce()
    {
        GameManager gameManager;
        SongRunner songRunner;
        List<PlayerTrackSlot> slots;
        double songEndLimit;
        bool accentEnabled;

        // The whole tick, including PlayTick, runs under the lock. This lets Detach and NotifySeek
        // wait for an in-flight Advance.
        lock (_stateLock)
        {
            gameManager = _gameManager;
            songRunner = _songRunner;
            slots = _slots;
            songEndLimit = _songEndLimit;

            if (gameManager == null || songRunner == null || slots == null || slots.Count == 0)
            {
                return;
            }

            // Ticks never fire while the game is paused, rewinding, scrubbing a replay,
            // or after a player has failed.
            if (!songRunner.Started
                || songRunner.Paused
                || gameManager.Rewinding
                || gameManager.IsSeekingReplay
                || gameManager.PlayerHasFailed)
            {
                return;
            }

            var songSpeed = songRunner.SongSpeed;

            // Calibrated offset is SongRunner.AudioCalibration + the user's extra fine-tune slider,
            // both scaled by song speed.
            var userOffsetSeconds = _offsetMs() / 1000.0;

            // Example: relative input time 10.000 s, calibration 0.020 s, user offset +10 ms
            // (0.010 s), speed 1.5 gives 10.000 + 0.030 × 1.5 = 10.045 s. A positive offset moves
            // time ahead, so ticks fire earlier.
            var adjustedSongTime = songRunner.GetRelativeInputTime(InputManager.CurrentInputTime)
                + (songRunner.AudioCalibration + userOffsetSeconds) * songSpeed;

            // Practice uses the selected section as its window; otherwise fall back
            // to the whole chart (plus tiny padding at the very end).
            var sectionStart = double.NegativeInfinity;
            var sectionEnd = songEndLimit;

            if (gameManager.IsPractice)
            {
                var practice = gameManager.PracticeManager;
                if (practice is { HasSelectedSection: true })
                {
                    // Example: a section from 30.0 s to 45.0 s gives a window of 29.998 s to
                    // 45.002 s.
                    sectionStart = practice.TimeStart - PracticeWindowEpsilonSeconds;
                    sectionEnd = practice.TimeEnd + PracticeWindowEpsilonSeconds;
                }
            }

            // Read once per tick, so every slot in this iteration uses the same setting.
            accentEnabled = _accentSpecialNotes();

            for (int i = 0; i < slots.Count; i++)
            {
                var slot = slots[i];
                // Copied to a local so the callback uses this slot's sound.
                var sound = slot.Sound;

                slot.Cursor.Advance(adjustedSongTime, sectionStart, sectionEnd, ev =>
                {
                    _audioEngine.PlayTick(sound, isAccent: accentEnabled && ev.IsAccent);
                });
            }
        }
    }

    public void Detach()
    {
        // Cleared before the join so the loop exits at its next condition check.
        _running = false;

        var thread = _thread;
        _thread = null;

        // Join is skipped when called from the scheduler thread itself, since a thread cannot wait
        // for itself. The wait is capped at 200 ms, and the state is cleared either way.
        if (thread != null && thread.IsAlive && Thread.CurrentThread != thread)
        {
            try
            {
                thread.Join(200);
            }
            catch
            {
                // Best-effort: thread will exit on its own if the flag is observed next tick.
            }
        }

        // A TickOnce that starts after this point sees null and returns without playing.
        lock (_stateLock)
        {
            _gameManager = null;
            _songRunner = null;
            _slots = null;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Also ends SchedulerLoop, which checks _disposed as well as _running.
        _disposed = true;
        Detach();
    }

    private sealed class PlayerTrackSlot
    {
        public NoteTickCursor Cursor { get; }
        public NoteTickSound Sound { get; }

        public PlayerTrackSlot(NoteTickCursor cursor, NoteTickSound sound)
        {
            Cursor = cursor;
            Sound = sound;
        }
    }
}
