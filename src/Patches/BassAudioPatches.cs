using HarmonyLib;
using YARG;

namespace YargNoteTick.Patches
{
    [HarmonyPatch(typeof(YARG.Audio.BASS.BassAudioManager))]
    internal static class BassAudioPatches
    {
        // YARG's BassAudioManager loads click-track samples inside LoadMetronome, which happens
        // after BASS initialization (and whenever the audio thread restarts). We hook that same
        // lifecycle point to (re)load our note tick samples once a valid BASS device exists.
        [HarmonyPatch("LoadMetronome")]
        [HarmonyPostfix]
        private static void LoadMetronome_Postfix()
        {
            // Exceptions are caught and logged here so a failed tick sample load never propagates
            // out of YARG's own metronome loading.
            try
            {
                Plugin.AudioEngine?.ReloadSamples();
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError($"Error reloading Note Tick BASS samples: {ex}");
            }
        }
    }
}
