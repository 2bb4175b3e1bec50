// Stand-in for the game's gameplay scene (YARG.Gameplay, YARG.Gameplay.Player, YARG.Playback,
// YARG.Input): a plain stand-in. The host hands the game manager a song runner, the song's length
// and one note track a player; the song clock follows the input clock that the host's frame loop
// sets. See README.md.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using YARG.Core.Chart;
using YARG.Gameplay.Player;
using YARG.Input;
using YARG.Player;
using YARG.Playback;

namespace YARG.Input
{
    public static class InputManager
    {
        private static double _currentInputTime;

        /// <summary>
        /// The input clock in seconds, set by the host's frame loop.
        /// </summary>
        public static double CurrentInputTime
        {
            get => Volatile.Read(ref _currentInputTime);
            set => Volatile.Write(ref _currentInputTime, value);
        }
    }
}

namespace YARG.Playback
{
    /// <summary>
    /// The song clock: input time since the song started, times the song speed.
    /// </summary>
    public sealed class SongRunner
    {
        private double _inputTimeAtZero;
        private double _pausedSongTime;

        public double SongSpeed { get; set; } = 1.0;

        /// <summary>
        /// The player's audio calibration, in seconds.
        /// </summary>
        public double AudioCalibration { get; set; }

        public bool Started { get; private set; }
        public bool Paused { get; private set; }

        public double SongTime => Paused ? _pausedSongTime : GetRelativeInputTime(InputManager.CurrentInputTime);

        public double GetRelativeInputTime(double inputTime) => (inputTime - _inputTimeAtZero) * SongSpeed;

        public void Start(double songTime)
        {
            SetSongTime(songTime);
            Started = true;
        }

        public void SetSongTime(double songTime)
        {
            _inputTimeAtZero = InputManager.CurrentInputTime - songTime / SongSpeed;
            _pausedSongTime = songTime;
        }

        public void Pause()
        {
            _pausedSongTime = SongTime;
            Paused = true;
        }

        public void Resume()
        {
            Paused = false;
            SetSongTime(_pausedSongTime);
        }
    }
}

namespace YARG.Gameplay.Player
{
    public abstract class BasePlayer : MonoBehaviour
    {
        public YargPlayer Player { get; protected set; }
    }

    /// <summary>
    /// The player of one track type.
    /// </summary>
    public sealed class TrackPlayer<TNote> : BasePlayer where TNote : ChartEvent
    {
        public TrackPlayer(YargPlayer player, InstrumentDifficulty<TNote> track)
        {
            Player = player;
            OriginalNoteTrack = track;
            NoteTrack = track;
        }

        public InstrumentDifficulty<TNote> OriginalNoteTrack { get; }
        public InstrumentDifficulty<TNote> NoteTrack { get; }
    }
}

namespace YARG.Gameplay
{
    public sealed class PracticeManager
    {
        public bool HasSelectedSection { get; set; }
        public double TimeStart { get; set; }
        public double TimeEnd { get; set; }
    }

    public sealed class GameManager : MonoBehaviour
    {
        private readonly List<Func<YargPlayer, BasePlayer>> _trackPlayers = new();
        private readonly List<BasePlayer> _players = new();
        private SongRunner _songRunner;

        public IReadOnlyList<YargPlayer> YargPlayers => PlayerContainer.Players;
        public IReadOnlyList<BasePlayer> Players => _players;
        public double SongTime => _songRunner.SongTime;
        public double SongLength { get; private set; }

        public bool Rewinding { get; set; }
        public bool IsSeekingReplay { get; set; }
        public bool PlayerHasFailed { get; set; }
        public bool IsPractice { get; set; }
        public PracticeManager PracticeManager { get; } = new();

        /// <summary>
        /// Hands in the song: its runner and length, then <see cref="AddTrack{TNote}"/> once a player.
        /// </summary>
        public void LoadSong(SongRunner songRunner, double songLength)
        {
            _songRunner = songRunner;
            SongLength = songLength;
            _trackPlayers.Clear();
        }

        public void AddTrack<TNote>(InstrumentDifficulty<TNote> track) where TNote : ChartEvent
            => _trackPlayers.Add(player => new TrackPlayer<TNote>(player, track));

        /// <summary>
        /// Creates a player for each of the game's players, in order, from the tracks handed in.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreatePlayers()
        {
            _players.Clear();
            for (int i = 0; i < YargPlayers.Count && i < _trackPlayers.Count; i++)
            {
                _players.Add(_trackPlayers[i](YargPlayers[i]));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSongTime(double time) => _songRunner.SetSongTime(time);

        public void Pause() => _songRunner.Pause();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResumeCore() => _songRunner.Resume();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy() => _players.Clear();
    }
}
