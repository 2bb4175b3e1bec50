/*
 * Adds Note Tick choices to YARG's difficulty-select screen through Harmony postfixes that reach
 * the menu's private fields by reflection. When the Modifiers submenu is built, one toggle per
 * selectable sound goes in before the menu's last row. Turning a toggle on stores that sound for
 * the current profile, turns the other toggles off and plays a preview tick. When the main menu is
 * built, the chosen sound's name is added to the Modifiers summary card. Both postfixes find the
 * player through the menu's player index and do nothing when the modifier state, profile or UI
 * fields are missing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using YARG;
using YARG.Core.Game;
using YARG.Localization;
using YARG.Menu.DifficultySelect;
using YARG.Menu.Navigation;
using YARG.Player;

namespace YargNoteTick.Patches
{
    [HarmonyPatch(typeof(YARG.Menu.DifficultySelect.DifficultySelectMenu))]
    internal static class ModifierMenuPatches
    {
        /// <summary>
        /// Each field handle is looked up once. AccessTools.Field gives null when the member does
        /// not exist, which is why every use is null-checked.
        /// </summary>
        private static readonly FieldInfo ContainerField =
            AccessTools.Field(typeof(DifficultySelectMenu), "_container");

        private static readonly FieldInfo NavGroupField =
            AccessTools.Field(typeof(DifficultySelectMenu), "_navGroup");

        private static readonly FieldInfo ModifierItemPrefabField =
            AccessTools.Field(typeof(DifficultySelectMenu), "_modifierItemPrefab");

        private static readonly FieldInfo PlayerIndexField =
            AccessTools.Field(typeof(DifficultySelectMenu), "_playerIndex");

        private static readonly FieldInfo NavGroupItemsField =
            AccessTools.Field(typeof(NavigationGroup), "_navigatables");

        private static readonly FieldInfo DifficultyItemHeaderField =
            AccessTools.Field(typeof(DifficultyItem), "_header");

        private static readonly FieldInfo DifficultyItemBodyField =
            AccessTools.Field(typeof(DifficultyItem), "_body");

        /// <summary>
        /// Returns null when the index field is missing or the stored index falls outside the
        /// player list, so callers can stop without throwing.
        /// </summary>
        private static YargPlayer GetCurrentPlayer(DifficultySelectMenu menu)
        {
            if (PlayerIndexField == null)
            {
                return null;
            }

            int playerIndex = (int)PlayerIndexField.GetValue(menu);
            var players = PlayerContainer.Players;
            if (players == null || playerIndex < 0 || playerIndex >= players.Count)
            {
                return null;
            }

            return players[playerIndex];
        }

        [HarmonyPatch("CreateModifierMenu")]
        [HarmonyPostfix]
        private static void CreateModifierMenu_Postfix(DifficultySelectMenu __instance)
        {
            try
            {
                var state = Plugin.ModifierState;
                if (state == null)
                {
                    return;
                }

                var player = GetCurrentPlayer(__instance);
                var profile = player?.Profile;
                if (profile == null)
                {
                    return;
                }

                var container = ContainerField?.GetValue(__instance) as Transform;
                var navGroup = NavGroupField?.GetValue(__instance) as NavigationGroup;
                var prefab = ModifierItemPrefabField?.GetValue(__instance) as ModifierItem;

                if (container == null || navGroup == null || prefab == null)
                {
                    Plugin.Log?.LogWarning("Could not access DifficultySelectMenu UI fields to inject Note Tick modifiers.");
                    return;
                }

                // New rows go just before the last existing child. With 5 children, the first
                // toggle takes index 4 and the next index 5, so the child that was last stays
                // last. With no children the start is 0.
                int insertBase = Math.Max(0, container.childCount - 1);

                // The last navigatable is removed here and added back after the toggles.
                // Navigation then reaches it after them, matching its place as the last row.
                var navigatables = NavGroupItemsField?.GetValue(navGroup) as List<NavigatableBehaviour>;
                NavigatableBehaviour backItem = null;
                if (navigatables != null && navigatables.Count > 0)
                {
                    backItem = navigatables[navigatables.Count - 1];
                }

                if (backItem != null)
                {
                    navGroup.RemoveNavigatable(backItem);
                }

                var profileId = profile.Id;
                var currentPref = state.GetSoundForProfile(profileId);

                // Filled as items are created. Callbacks read it only when a toggle is flipped,
                // and by then every item is in it.
                var createdItems = new Dictionary<NoteTickSound, ModifierItem>();

                foreach (var sound in NoteTickModifierState.SelectableSounds)
                {
                    var capturedSound = sound;
                    var modifierItem = UnityEngine.Object.Instantiate(prefab, container);

                    // Each item starts switched on only if its sound is the stored preference.
                    modifierItem.Initialize(
                        NoteTickModifierState.GetDisplayName(capturedSound),
                        currentPref == capturedSound,
                        (bool active) =>
                        {
                            if (active)
                            {
                                state.SetSoundForProfile(profileId, capturedSound);

                                // Enforce mutual exclusivity in UI
                                foreach (var kvp in createdItems)
                                {
                                    if (kvp.Key != capturedSound && kvp.Value != null)
                                    {
                                        kvp.Value.Active = false;
                                    }
                                }

                                // One-shot preview tick
                                try
                                {
                                    Plugin.AudioEngine?.PlayTick(capturedSound);
                                }
                                catch
                                {
                                }
                            }
                            else
                            {
                                // Clears the stored choice only while it is still this item's
                                // sound. If switching a sibling off calls back with false, the
                                // stored value is already the new sound, so the new choice is
                                // kept.
                                if (state.GetSoundForProfile(profileId) == capturedSound)
                                {
                                    state.SetSoundForProfile(profileId, NoteTickSound.Off);
                                }
                            }
                        });

                    modifierItem.transform.SetSiblingIndex(insertBase++);
                    navGroup.AddNavigatable(modifierItem);
                    createdItems[capturedSound] = modifierItem;
                }

                if (backItem != null)
                {
                    navGroup.AddNavigatable(backItem);
                }

                // After the list has changed, the selection is reset to the first entry.
                navGroup.SelectFirst();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"Failed to inject Note Tick modifiers into Modifiers menu: {ex}");
            }
        }

        [HarmonyPatch("CreateMainMenu")]
        [HarmonyPostfix]
        private static void CreateMainMenu_Postfix(DifficultySelectMenu __instance)
        {
            try
            {
                var state = Plugin.ModifierState;
                if (state == null)
                {
                    return;
                }

                var player = GetCurrentPlayer(__instance);
                var profile = player?.Profile;
                if (profile == null)
                {
                    return;
                }

                // With Off stored, the summary card is left as the menu built it.
                var currentPref = state.GetSoundForProfile(profile.Id);
                if (currentPref == NoteTickSound.Off)
                {
                    return;
                }

                var container = ContainerField?.GetValue(__instance) as Transform;
                if (container == null || DifficultyItemHeaderField == null || DifficultyItemBodyField == null)
                {
                    return;
                }

                // Headers are matched against the localized Modifiers key, and bodies against the
                // localized name of Modifier.None. A card showing only that placeholder is then
                // replaced rather than appended to.
                var modifiersHeaderText = Localize.Key("Menu.DifficultySelect", "Modifiers");
                var noneModifierText = Localize.ToLocalizedName(Modifier.None);
                var noteTickDisplay = NoteTickModifierState.GetDisplayName(currentPref);

                for (int i = 0; i < container.childCount; i++)
                {
                    var item = container.GetChild(i).GetComponent<DifficultyItem>();
                    if (item == null)
                    {
                        continue;
                    }

                    var header = DifficultyItemHeaderField.GetValue(item) as TextMeshProUGUI;
                    var body = DifficultyItemBodyField.GetValue(item) as TextMeshProUGUI;

                    if (header == null || body == null)
                    {
                        continue;
                    }

                    // Only the first card whose header equals the Modifiers title is changed. A
                    // body of None or blank becomes the tick name. Any other body gets a newline
                    // and the tick name, unless the name is already in it.
                    if (string.Equals(header.text, modifiersHeaderText, StringComparison.Ordinal))
                    {
                        string current = body.text?.Trim() ?? string.Empty;
                        if (string.IsNullOrEmpty(current) || string.Equals(current, noneModifierText, StringComparison.Ordinal))
                        {
                            body.text = noteTickDisplay;
                        }
                        else if (!current.Contains(noteTickDisplay, StringComparison.Ordinal))
                        {
                            body.text = current + "\n" + noteTickDisplay;
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"Failed to update Modifiers summary card for Note Tick: {ex}");
            }
        }
    }
}
