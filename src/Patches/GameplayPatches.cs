using System;
using HarmonyLib;
using YARG.Gameplay;

namespace YargNoteTick.Patches;

/// <summary>
/// Hooks the YARG gameplay lifecycle so the Note Tick scheduler can start/stop with the song.
///
/// Start: after GameManager.CreatePlayers has built every player.
///
/// Seek: after GameManager.SetSongTime and GameManager.ResumeCore the new song time is forwarded
/// to the active cursors so tick playback stays aligned after jumps.
///
/// Stop: before GameManager.OnDestroy the scheduler is detached. The scheduler also re-checks
/// songRunner.Paused every tick, so audio stops while paused.
/// </summary>
[HarmonyPatch(typeof(GameManager))]
internal static class GameplayPatches
{
    /// <summary>
    /// A postfix, so Players is filled in when Attach reads it.
    /// </summary>
    [HarmonyPatch("CreatePlayers")]
    [HarmonyPostfix]
    private static void CreatePlayers_Postfix(GameManager __instance)
    {
        // Errors are logged and swallowed so they never reach the game's CreatePlayers.
        try
        {
            var scheduler = Plugin.Scheduler;
            var modifierState = Plugin.ModifierState;
            if (scheduler == null || modifierState == null)
            {
                return;
            }

            // Zero-cost gate: if nobody has selected a Note Tick sound, never create the
            // scheduler thread or touch gameplay notes at all.
            if (!modifierState.IsEnabledForAnyPlayer(__instance.YargPlayers))
            {
                // Still detaches, so a scheduler left over from an earlier scene stops even when
                // nobody selected a sound.
                scheduler.Detach();
                return;
            }

            scheduler.Attach(__instance);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogError($"Error attaching Note Tick in CreatePlayers_Postfix: {ex}");
        }
    }

    [HarmonyPatch("SetSongTime")]
    [HarmonyPostfix]
    private static void SetSongTime_Postfix(GameManager __instance)
    {
        try
        {
            // Read after the game has applied the jump, so the cursors seek to the new position.
            Plugin.Scheduler?.NotifySeek(__instance.SongTime);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogError($"Error handling SetSongTime in Note Tick: {ex}");
        }
    }

    [HarmonyPatch("ResumeCore")]
    [HarmonyPostfix]
    private static void ResumeCore_Postfix(GameManager __instance)
    {
        try
        {
            // Resyncs the cursors to the resumed time rather than relying on the cursor's jump
            // detection.
            Plugin.Scheduler?.NotifySeek(__instance.SongTime);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogError($"Error handling ResumeCore in Note Tick: {ex}");
        }
    }

    /// <summary>
    /// A prefix, so the scheduler lets go of the GameManager before its teardown runs.
    /// </summary>
    [HarmonyPatch("OnDestroy")]
    [HarmonyPrefix]
    private static void OnDestroy_Prefix()
    {
        try
        {
            Plugin.Scheduler?.Detach();
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogError($"Error detaching Note Tick on GameManager destroy: {ex}");
        }
    }
}
