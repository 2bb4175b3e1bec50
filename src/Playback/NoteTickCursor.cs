using System;
using System.Collections.Generic;

namespace YargNoteTick.Playback;

/// <summary>
/// Streams note ticks for one player's track as song time advances, without rescanning
/// the full chart every iteration.
///
/// The cursor holds a forward-only pointer into the pre-sorted event list. A tick is
/// emitted when its Time has been reached but not yet triggered, so seeks, rewinds, and
/// jumps into the middle of a chart are handled (see <see cref="Seek"/>).
/// </summary>
public sealed class NoteTickCursor
{
    /// <summary>
    /// Small epsilon so a note at (almost) exactly the seek time is still emitted.
    /// Re-emission is avoided by advancing the pointer monotonically.
    /// </summary>
    private const double SeekToleranceSeconds = 0.005;

    /// <summary>
    /// How far backwards (seconds) song time can jump before we treat it as a full seek
    /// (e.g. practice "rewind" / replay scrubbing) and not just tiny floating-point noise.
    /// </summary>
    private const double BackwardJumpThresholdSeconds = 0.05;

    /// <summary>
    /// A forward jump larger than this is treated as a replay seek or restart, so we
    /// rebuild the cursor instead of firing potentially hundreds of ticks at once on one frame.
    /// </summary>
    private const double ForwardSkipThresholdSeconds = 0.25;

    private readonly IReadOnlyList<NoteTickEvent> _events;

    /// <summary>
    /// Only Seek moves this backwards. Advance only increments it, so no event is emitted twice
    /// without a seek.
    /// </summary>
    private int _nextIndex;
    private bool _hasLastTime;
    private double _lastTime = double.NegativeInfinity;

    public NoteTickCursor(IReadOnlyList<NoteTickEvent> events)
    {
        _events = events ?? throw new ArgumentNullException(nameof(events));
    }

    public int NextIndex => _nextIndex;
    public int Count => _events.Count;

    /// <summary>
    /// Positions the cursor at the first event at or after <paramref name="songTime"/>.
    /// Used on attach and whenever the song time jumps backwards or skips forward far
    /// enough that walking event-by-event would replay a huge backlog in one frame.
    /// </summary>
    public void Seek(double songTime)
    {
        // Example: Seek(12.0) points at the first event at or after 11.995, so a note at 11.997
        // can still be emitted.
        _nextIndex = LowerBound(songTime - SeekToleranceSeconds);
        _lastTime = songTime;
        _hasLastTime = true;
    }

    /// <summary>
    /// Emits every note whose Time is reached by <paramref name="songTime"/> and lies within
    /// the active gameplay window. This is the hot path driven by the scheduler thread.
    /// </summary>
    /// <param name="songTime">Current authoritative song time (see NoteTickScheduler).</param>
    /// <param name="windowStartLimit">
    /// Practice section start (or <see cref="double.NegativeInfinity"/> when not bounded).
    /// Notes earlier than this are skipped.
    /// </param>
    /// <param name="windowEndLimit">
    /// Practice section end / chart end guard. Notes later than this are skipped.
    /// </param>
    /// <param name="onTick">Invoked with each event that should be audibly triggered.</param>
    public void Advance(double songTime, double windowStartLimit, double windowEndLimit, Action<NoteTickEvent> onTick)
    {
        if (_events.Count == 0) return;

        if (!_hasLastTime)
        {
            Seek(songTime);
        }
        else
        {
            // Backwards jump (rewinding, practice restart) -> rebuild the pointer.
            if (songTime < _lastTime - BackwardJumpThresholdSeconds)
            {
                // Nothing is emitted on the tick that rewinds. A drop of 0.03 s is treated as
                // noise: the pointer stays and no earlier note replays.
                Seek(songTime);
                return;
            }

            // Big forward jump (scrubbing a replay, skipping intro in practice) -> rebuild
            // instead of emitting hundreds of notes at once.
            if (songTime - _lastTime > ForwardSkipThresholdSeconds)
            {
                // No return here, so notes within SeekToleranceSeconds of the new time still play.
                // Example: a jump from 10.0 to 10.3 emits notes from 10.295 onward.
                Seek(songTime);
            }
        }

        _lastTime = songTime;

        while (_nextIndex < _events.Count)
        {
            NoteTickEvent ev = _events[_nextIndex];

            // Stop as soon as the next event is in the future.
            if (ev.Time > songTime) break;

            // Advanced before the window check, so notes outside the window are consumed rather
            // than retried on every tick.
            _nextIndex++;

            // Only emit events that are inside the gameplay window (practice section or whole song).
            if (ev.Time < windowStartLimit || ev.Time > windowEndLimit) continue;

            onTick(ev);
        }
    }

    /// <summary>
    /// First index with Time >= targetTime (classic lower-bound binary search).
    /// </summary>
    private int LowerBound(double targetTime)
    {
        int lo = 0;
        int hi = _events.Count;

        while (lo < hi)
        {
            // Written this way so lo + hi cannot overflow.
            int mid = lo + ((hi - lo) / 2);
            if (_events[mid].Time < targetTime)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        // Returns Count when every event is earlier, which leaves the cursor exhausted.
        return lo;
    }
}
