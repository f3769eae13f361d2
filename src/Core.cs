/*
 * Keeps per-pot plant stats in a static dictionary keyed by GUID and stores it as one JSON file
 * per save slot in the MelonLoader user-data directory. Identifiers from the game (slot names,
 * folder paths, autosave paths) are turned into a slot id, and that id picks the file. A change of
 * slot during a load operation reloads the dictionary from the new file. When the Main scene
 * loads, a coroutine waits some frames and then copies the stored yield and quality onto plants in
 * the scene. The Save hooks call CollectAllPotStats before the game saves and SaveAllPotDataToDisk
 * after it. A file whose load threw is not overwritten until it loads without error.
 */
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppFishNet.Object;
using Il2CppFishNet.Managing;

namespace AbsorbentSoil_Il2Cpp
{
    public class Core : MelonMod
    {
        public static bool DebugMode = false;
        /// <summary>
        /// Holds data for the current slot only. LoadAllSavedPotDataFromDisk clears and refills it,
        /// SavePlantStats adds or overwrites entries, and SaveAllPotDataToDisk writes all of it to
        /// the current slot's file.
        /// </summary>
        public static Dictionary<Guid, SavedPotData> SavedPotData = new Dictionary<Guid, SavedPotData>();
        public static Harmony HarmonyInstance;

        /// <summary>
        /// Names the data file through CurrentDataFilePath. The initial value is one of the
        /// placeholders that OnSceneWasLoaded tries to replace with the SaveManager's save name.
        /// </summary>
        public static string _currentSaveSlotIdentifier = "default_slot_id";
        /// <summary>
        /// Set true only after a non-empty file parses. While it is false, a load request for the
        /// unchanged slot reads the file again instead of being skipped.
        /// </summary>
        public static bool _dataLoadedForCurrentSlot = false;
        /// <summary>
        /// The file whose last load threw. It is not written over until a load of it succeeds.
        /// </summary>
        private static string _unreadableDataFilePath = null;

        /// <summary>
        /// The file name is the prefix, then the sanitised slot id, then the suffix; for example,
        /// slot SaveGame_2 gives AbsorbentSoil_Pots_SaveGame_2.json.
        /// </summary>
        private const string DATA_FILE_PREFIX = "AbsorbentSoil_Pots_";
        private const string DATA_FILE_SUFFIX = ".json";

        /// <summary>
        /// The GUID is kept as a string and parsed back with Guid.TryParse, so a malformed entry is
        /// logged and skipped and the rest of the file still loads.
        /// </summary>
        [Serializable]
        public class PotDataEntry
        {
            public string GUID;
            public SavedPotData Data;
        }

        /// <summary>
        /// The list starts non-null. On load, a file whose Pots deserialises to null is treated as
        /// empty.
        /// </summary>
        [Serializable]
        public class PotDataCollection
        {
            public List<PotDataEntry> Pots = new List<PotDataEntry>();
        }

        /*──────────────────── SLOT HELPERS ────────────────────*/
        /// <summary>
        /// If <paramref name="identifier"/> is an auto-save directory
        /// (…/UserData/Autosaves/SaveGame_x/Metadata/…), return "SaveGame_x";
        /// otherwise return the original string unchanged.
        /// </summary>
        public static string GetBaseSlotFromAutosaveIdentifier(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier)) return identifier;

            try
            {
                var dir = new DirectoryInfo(identifier);
                // Only the immediate parent is checked, case-insensitively. For
                // …/Autosaves/SaveGame_5/Metadata the result is SaveGame_5, while
                // …/Autosaves/SaveGame_5 itself has parent Autosaves and is returned whole. A path
                // that DirectoryInfo rejects falls to the catch and is also returned whole.
                if (dir.Parent != null &&
                    dir.Parent.Name.StartsWith("SaveGame_", StringComparison.OrdinalIgnoreCase))
                {
                    string resolved = dir.Parent.Name;     // base slot “SaveGame_5”
                    if (DebugMode)
                        MelonLogger.Msg($"[AbsorbentSoil] GetBaseSlotFromAutosaveIdentifier: " +
                                        $"Extracted base '{resolved}' from autosave path '{identifier}'");
                    return resolved;
                }
            }
            catch { /* ignore – will just return the original string */ }

            return identifier;
        }

        /// <summary>
        /// Full path to the JSON file that belongs to the *current* save-slot.
        /// </summary>
        public static string CurrentDataFilePath
        {
            get
            {
                // sanitise the slot identifier once more (slots start off clean,
                // but we protect against odd characters from future builds)
                string safeSlot = _currentSaveSlotIdentifier;
                foreach (char c in Path.GetInvalidFileNameChars())
                    safeSlot = safeSlot.Replace(c, '_');

                // A slot id made only of spaces stays blank after the replacements, so a fixed
                // name keeps the slot part of the file name from being blank.
                if (string.IsNullOrWhiteSpace(safeSlot))
                    safeSlot = "default_slot_id_sanitized";

                return Path.Combine(MelonEnvironment.UserDataDirectory,
                                    DATA_FILE_PREFIX + safeSlot + DATA_FILE_SUFFIX);
            }
        }

        /// <summary>
        /// Main entry that normalises whatever the game gives us into our
        /// <c>SaveGame_X</c> slot identifier and loads/saves the JSON accordingly.
        /// </summary>
        public static void UpdateSaveSlotContext(string gameProvidedIdentifier, bool isLoadOperation)
        {
            if (DebugMode)
                MelonLogger.Msg($"[AbsorbentSoil] UpdateSaveSlotContext: Input='{gameProvidedIdentifier ?? "null"}', IsLoadOp={isLoadOperation}. CurrentCtx='{_currentSaveSlotIdentifier}'");

            //------------------------------------------------------------------
            // 1) Convert game input → clean slot-id  (SaveGame_x)
            //------------------------------------------------------------------
            string slotIdCandidate;

            // Four input shapes: blank input gets a placeholder, a bare SaveGame_N name is kept,
            // anything with a separator goes through DeriveSlotIdentifierFromPath, and any other
            // name is kept as given.
            if (string.IsNullOrWhiteSpace(gameProvidedIdentifier))
            {
                slotIdCandidate = "default_slot_id_on_empty_input";
            }
            else if (gameProvidedIdentifier.StartsWith("SaveGame_") &&
                    !gameProvidedIdentifier.Contains(Path.DirectorySeparatorChar.ToString()))
            {
                // already clean
                slotIdCandidate = gameProvidedIdentifier;
            }
            else if (gameProvidedIdentifier.Contains(Path.DirectorySeparatorChar.ToString()) ||
                    gameProvidedIdentifier.Contains(Path.AltDirectorySeparatorChar.ToString()))
            {
                // autosave paths are treated as the base slot
                slotIdCandidate = DeriveSlotIdentifierFromPath(gameProvidedIdentifier);
            }
            else
            {
                slotIdCandidate = gameProvidedIdentifier;
            }

            string newSlotId = SanitizeIdentifier(slotIdCandidate);

            //------------------------------------------------------------------
            // 2) Handle context change / load data
            //------------------------------------------------------------------
            if (_currentSaveSlotIdentifier != newSlotId)
            {
                MelonLogger.Msg($"[AbsorbentSoil] Slot context changing: '{_currentSaveSlotIdentifier}' -> '{newSlotId}'. IsLoadOp: {isLoadOperation}");
                // The field is switched before loading because LoadAllSavedPotDataFromDisk reads
                // from CurrentDataFilePath, which is built from this field.
                _currentSaveSlotIdentifier = newSlotId;

                // A change at save time only redirects the target file. The dictionary in memory
                // is kept and is later written to the new slot's file.
                if (isLoadOperation)
                    LoadAllSavedPotDataFromDisk();
                else
                {
                    if (DebugMode) MelonLogger.Msg("[AbsorbentSoil] Context changed for a SAVE operation. Data load skipped. Will save to '" + newSlotId + "'.");
                }
            }
            else
            {
                // Context did not change
                if (isLoadOperation && !_dataLoadedForCurrentSlot)
                {
                    // An unchanged slot is still read when no load has succeeded for it, for
                    // example when the first load matches the initial id, or after an empty,
                    // missing or failed load.
                    MelonLogger.Msg("[AbsorbentSoil] Context '" + _currentSaveSlotIdentifier + "' is current, but data not yet loaded for session. Loading now.");
                    LoadAllSavedPotDataFromDisk();
                }
                else if (DebugMode)
                {
                    MelonLogger.Msg("[AbsorbentSoil] Slot context already '" + _currentSaveSlotIdentifier + "'. Update call skipped significant action.");
                }
            }
        }

        /// <summary>
        /// Follows the same flow as UpdateSaveSlotContext, but every non-blank input goes through
        /// DeriveSlotIdentifierFromPath, and a slot change clears _dataLoadedForCurrentSlot. The
        /// StartGame and Save(string) hooks call this version.
        /// </summary>
        public static void UpdateSaveSlotContext_V2(string gameProvidedIdentifier, bool isLoadOperationContext)
        {
            if (DebugMode) MelonLogger.Msg($"[AbsorbentSoil] UpdateSaveSlotContext_V2 attempting with ID: '{gameProvidedIdentifier ?? "null"}', isLoadContext: {isLoadOperationContext}");

            string slotIdCandidate;
            if (string.IsNullOrWhiteSpace(gameProvidedIdentifier))
            {
                slotIdCandidate = "default_on_empty_input";
            }
            else if (gameProvidedIdentifier.Contains(Path.DirectorySeparatorChar.ToString()) ||
                     gameProvidedIdentifier.Contains(Path.AltDirectorySeparatorChar.ToString()))
            {
                slotIdCandidate = DeriveSlotIdentifierFromPath(gameProvidedIdentifier);
            }
            else
            {
                slotIdCandidate = DeriveSlotIdentifierFromPath(gameProvidedIdentifier);
            }

            // For example, "SaveGame_2" from StartGame has no separator, and
            // DeriveSlotIdentifierFromPath returns it unchanged.
            string newSlotIdentifier = SanitizeIdentifier(slotIdCandidate);

            if (_currentSaveSlotIdentifier != newSlotIdentifier)
            {
                MelonLogger.Msg($"[AbsorbentSoil] Save slot context will change from '{_currentSaveSlotIdentifier}' to '{newSlotIdentifier}'.");
                _currentSaveSlotIdentifier = newSlotIdentifier;
                // Cleared before any load, so a change at save time leaves the new slot marked as
                // not loaded, and a later load request for it still reads the file.
                _dataLoadedForCurrentSlot = false;

                if (isLoadOperationContext)
                {
                    LoadAllSavedPotDataFromDisk();
                }
                else
                {
                    if (DebugMode) MelonLogger.Msg("[AbsorbentSoil] Context set to '" + _currentSaveSlotIdentifier + "' for a SAVE operation. Data load deferred.");
                }
            }
            else
            {
                if (isLoadOperationContext && !_dataLoadedForCurrentSlot)
                {
                    MelonLogger.Msg("[AbsorbentSoil] Context '" + _currentSaveSlotIdentifier + "' is current, but data not yet loaded this session for a load operation. Loading now.");
                    LoadAllSavedPotDataFromDisk();
                }
                else if (DebugMode)
                {
                    MelonLogger.Msg("[AbsorbentSoil] Save slot context already '" + _currentSaveSlotIdentifier + "' and/or not a load operation requiring immediate data reload.");
                }
            }
        }

        /// <summary>
        /// Reduces a path to a slot id in this order: a parent autosave folder, the name of an
        /// existing directory, the name of an existing file without its extension, then the last
        /// path segment with the game's save extension removed.
        /// </summary>
        public static string DeriveSlotIdentifierFromPath(string gameSavePath)
        {
            if (string.IsNullOrEmpty(gameSavePath)) return "unknown_path_id";
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(gameSavePath);

                // Check if the path involves "Autosaves" and if its parent is a "SaveGame_X"
                if (gameSavePath.Contains(Path.Combine("UserData", "Autosaves")) &&
                    dirInfo.Parent != null &&
                    dirInfo.Parent.Name.StartsWith("SaveGame_", StringComparison.OrdinalIgnoreCase))
                {
                    if (DebugMode) MelonLogger.Msg("[AbsorbentSoil] DeriveSlotIdentifierFromPath: Detected autosave path. Parent slot: '" + dirInfo.Parent.Name + "'");
                    return SanitizeIdentifier(dirInfo.Parent.Name); // Use the base "SaveGame_X" name
                }

                if (Directory.Exists(gameSavePath))
                {
                    return SanitizeIdentifier(dirInfo.Name);
                }
                else if (File.Exists(gameSavePath))
                {
                    return SanitizeIdentifier(Path.GetFileNameWithoutExtension(gameSavePath));
                }

                // For a path that does not exist, such as a/b/SaveGame_7 plus the save extension,
                // the last non-empty segment is taken and the extension is stripped, giving
                // SaveGame_7. Empty segments are dropped, so a trailing separator does not matter.
                string[] pathParts = gameSavePath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                string lastPart = pathParts.Length > 0 ? pathParts[pathParts.Length - 1] : gameSavePath;
                string saveExtension = SaveManager.SAVE_FILE_EXTENSION; // This is from Il2CppScheduleOne.Persistence
                if (lastPart.EndsWith(saveExtension, StringComparison.OrdinalIgnoreCase))
                {
                    lastPart = Path.GetFileNameWithoutExtension(lastPart);
                }
                return SanitizeIdentifier(lastPart);
            }
            catch (Exception e)
            {
                if (DebugMode) MelonLogger.Error($"[AbsorbentSoil] Error deriving slot ID from '{gameSavePath}': {e.Message}.");
                return SanitizeIdentifier(Path.GetFileName(gameSavePath));
            }
        }

        /// <summary>
        /// Replaces each character that is invalid in file names with '_' and uses placeholders for
        /// blank input or blank output, so the result is never null or blank.
        /// </summary>
        private static string SanitizeIdentifier(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier)) return "sanitized_empty_default";
            string sanitized = identifier;
            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (char invalidChar in invalidChars)
            {
                sanitized = sanitized.Replace(invalidChar, '_');
            }
            if (string.IsNullOrWhiteSpace(sanitized)) sanitized = "sanitized_to_empty_fallback";
            return sanitized;
        }

        public override void OnInitializeMelon()
        {
            MelonLogger.Msg("[Absorbent Soil] Initialized.");
            // PatchAll applies every [HarmonyPatch] class in this assembly under this id,
            // including the LoadManager and Pot hooks.
            HarmonyInstance = new Harmony("com.solrerex.AbsorbentSoil_Il2Cpp");
            HarmonyInstance.PatchAll();
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            if (sceneName == "Main" && buildIndex == 1)
            {
                // These are placeholder ids: the initial value, plus names used when no real slot
                // was known, such as NewGame_Context from the StartGame hook when SaveInfo is
                // null. Only then is SaveManager.SaveName consulted, and the ids DevSave or empty
                // leave the placeholder as it is.
                if (_currentSaveSlotIdentifier == "default_slot_id" ||
                    _currentSaveSlotIdentifier == "NewGame_Context" ||
                    _currentSaveSlotIdentifier == "NewGameOrNoInfo" ||
                    _currentSaveSlotIdentifier == "StartGame_UnknownSlot" ||
                    _currentSaveSlotIdentifier == "new_game_pending_first_save")
                {
                    var saveManager = Singleton<SaveManager>.Instance;
                    if (saveManager != null && !string.IsNullOrEmpty(saveManager.SaveName) && saveManager.SaveName != "DevSave")
                    {
                        if (DebugMode) MelonLogger.Msg("[AbsorbentSoil] OnSceneWasLoaded: Attempting to refine context using SaveManager.Instance.SaveName: '" + saveManager.SaveName + "'");
                        // This might still need derivation if it doesn't look like "SaveGame_X"
                        UpdateSaveSlotContext(saveManager.SaveName, true); // Treat as a load context change
                    }
                    else if (DebugMode)
                    {
                        MelonLogger.Msg($"[AbsorbentSoil] OnSceneWasLoaded: Sticking with current/default context: '{_currentSaveSlotIdentifier}' as SaveManager.Instance.SaveName is '{saveManager?.SaveName}'");
                    }
                }

                // Reset before the coroutine starts, so the stat pass runs for this load even if
                // an earlier scene's pass set the flag.
                _initialPotStatsAppliedForCurrentScene = false; // Reset flag for new scene
                MelonCoroutines.Start(ApplyStatsAfterSlightDelay());
            }
            else
            {
                if (DebugMode) MelonLogger.Msg("[AbsorbentSoil] Scene '" + sceneName + "' not 'Main'. No pot stat application scheduled.");
            }
        }

        /// <summary>
        /// Twenty null yields make ApplyModdedStatsToScenePots run about twenty frames after the
        /// scene load instead of in the same frame.
        /// </summary>
        private System.Collections.IEnumerator ApplyStatsAfterSlightDelay()
        {
            for (int i = 0; i < 20; i++)
                yield return null;

            if (!_initialPotStatsAppliedForCurrentScene)
            {
                if (DebugMode) MelonLogger.Msg("[AbsorbentSoil] Coroutine delay complete. Attempting to apply modded pot stats.");
                ApplyModdedStatsToScenePots();
                _initialPotStatsAppliedForCurrentScene = true; // Mark as done for this scene load
            }
            else if (DebugMode)
            {
                MelonLogger.Msg("[AbsorbentSoil] Coroutine delay complete, but stats already applied or flag set. Skipping.");
            }
        }

        private bool _initialPotStatsAppliedForCurrentScene = false;

        public override void OnDeinitializeMelon() { HarmonyInstance?.UnpatchSelf(); }
        public override void OnApplicationQuit() { SaveAllPotDataToDisk(); }

        public static void SaveAllPotDataToDisk()
        {
            string currentFilePath = CurrentDataFilePath;
            // If the SaveGame_2 file threw during load, the dictionary was cleared, and writing
            // now would replace that file's entries with an empty list. The guard lasts until a
            // load of that path runs without throwing; other slots' files are written as normal.
            if (currentFilePath == _unreadableDataFilePath)
            {
                MelonLogger.Error($"[AbsorbentSoil] Not saving pot data: \"{currentFilePath}\" could not be read, and writing would erase its entries.");
                return;
            }
            try
            {
                PotDataCollection dataToSave = new PotDataCollection();
                foreach (var pair in SavedPotData) { dataToSave.Pots.Add(new PotDataEntry { GUID = pair.Key.ToString(), Data = pair.Value }); }
                string jsonToSave = JsonConvert.SerializeObject(dataToSave, Formatting.Indented);
                File.WriteAllText(currentFilePath, jsonToSave);
                if (DebugMode) MelonLogger.Msg($"[AbsorbentSoil] Saved {dataToSave.Pots.Count} pots to \"{currentFilePath}\" for slot '{_currentSaveSlotIdentifier}'.");
            }
            catch (Exception e) { MelonLogger.Error($"[AbsorbentSoil] Error saving pot data to \"{currentFilePath}\" for slot '{_currentSaveSlotIdentifier}': {e.Message}"); }
        }

        /// <summary>
        /// Replaces the dictionary with the current slot's file. A missing file, a blank file or
        /// null content gives an empty dictionary. An exception also empties it and marks the path
        /// unreadable. Only a successful parse sets _dataLoadedForCurrentSlot.
        /// </summary>
        private static void LoadAllSavedPotDataFromDisk()
        {
            string currentFilePath = CurrentDataFilePath;
            MelonLogger.Msg("[AbsorbentSoil] Attempting to load pot data from disk for slot '" + _currentSaveSlotIdentifier + "': " + currentFilePath);
            // Cleared first, so a path that failed before becomes writable again once this attempt
            // completes without throwing.
            _unreadableDataFilePath = null;
            try
            {
                if (!File.Exists(currentFilePath))
                {
                    MelonLogger.Msg("[AbsorbentSoil] Save file not found: \"" + currentFilePath + "\". Starting with empty pot data for this slot.");
                    SavedPotData.Clear(); // Ensure it's clear if file doesn't exist
                    return;
                }

                string jsonFromLoad = File.ReadAllText(currentFilePath);
                if (string.IsNullOrWhiteSpace(jsonFromLoad))
                {
                    SavedPotData.Clear();
                    return;
                }

                PotDataCollection deserializedData = JsonConvert.DeserializeObject<PotDataCollection>(jsonFromLoad);

                if (deserializedData == null || deserializedData.Pots == null)
                {
                    SavedPotData.Clear();
                    return;
                }

                // Previous entries are dropped only after parsing succeeded. A GUID listed twice
                // in the file ends up with the later entry, because the indexer overwrites.
                SavedPotData.Clear(); // Clear before loading from a specific file
                foreach (var entry in deserializedData.Pots)
                {
                    if (Guid.TryParse(entry.GUID, out Guid guid)) SavedPotData[guid] = entry.Data;
                    else MelonLogger.Error($"[AbsorbentSoil] Invalid GUID in save file: \"{entry.GUID}\" for slot '{_currentSaveSlotIdentifier}'");
                }
                MelonLogger.Msg($"[AbsorbentSoil] Successfully loaded {SavedPotData.Count} pots from \"{currentFilePath}\" for slot '{_currentSaveSlotIdentifier}'.");
                _dataLoadedForCurrentSlot = true; // Mark data as loaded for this slot
            }
            catch (Exception e)
            {
                MelonLogger.Error($"[AbsorbentSoil] CRITICAL ERROR loading pot data for slot '{_currentSaveSlotIdentifier}' from '{currentFilePath}': {e.Message}");
                SavedPotData.Clear();
                _dataLoadedForCurrentSlot = false; // Mark as load failed
                _unreadableDataFilePath = currentFilePath;
            }
        }

        /// <summary>
        /// Copies stored yield and quality onto each scene pot that has a plant and a matching
        /// entry. Entries stay in the dictionary, unlike in the PlantSeed hook, which removes an
        /// entry after reapplying it.
        /// </summary>
        public static void ApplyModdedStatsToScenePots()
        {
            if (SavedPotData == null || SavedPotData.Count == 0)
            {
                if (DebugMode) MelonLogger.Msg("[AbsorbentSoil] ApplyModdedStatsToScenePots: No modded pot data found in memory for slot '" + _currentSaveSlotIdentifier + "'.");
                return;
            }
            MelonLogger.Msg($"[AbsorbentSoil] ApplyModdedStatsToScenePots for slot '{_currentSaveSlotIdentifier}': Checking scene pots against {SavedPotData.Count} entries.");
            foreach (Pot pot in UnityEngine.Object.FindObjectsOfType<Pot>())
            {
                // The game's GUID becomes a System.Guid through its byte array, the same
                // conversion SavePlantStats uses, so the keys match.
                if (pot.Plant != null && SavedPotData.TryGetValue(new Guid(pot.GUID.ToByteArray()), out var data))
                {
                    pot.Plant.YieldLevel = data.YieldLevel;
                    pot.Plant.QualityLevel = data.QualityLevel;
                }
            }
        }

        /// <summary>
        /// Refreshes the entry of every scene pot that has a plant. Pots without plants, and
        /// entries for pots not in the scene, are left as they are.
        /// </summary>
        public static void CollectAllPotStats()
        {
            if (DebugMode) MelonLogger.Msg("[AbsorbentSoil] CollectAllPotStats for slot '" + _currentSaveSlotIdentifier + "': Updating/Adding stats for pots with plants...");
            Il2CppArrayBase<Pot> allPots = UnityEngine.Object.FindObjectsOfType<Pot>();
            foreach (Pot pot in allPots)
                if (pot.Plant != null) PotPatch.SavePlantStats(pot);
            if (DebugMode) MelonLogger.Msg($"[AbsorbentSoil] CollectAllPotStats for slot '{_currentSaveSlotIdentifier}': Finished. Updated/Added stats for pots. Total in memory for this slot: {SavedPotData.Count}.");
        }

    }
} // End AbsorbentSoil_Il2Cpp namespace
