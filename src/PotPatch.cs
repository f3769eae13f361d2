using System;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using UnityEngine;

namespace AbsorbentSoil_Il2Cpp
{
    [HarmonyPatch(typeof(Pot))]
    public static class PotPatch
    {
        // Prefix to handle logic before RpcLogic___ResetPot_2166136261 is executed.
        [HarmonyPrefix]
        [HarmonyPatch("RpcLogic___ResetPot_2166136261")]
        public static bool ResetPot_Prefix(Pot __instance)
        {
            // Ensure instance and its essential properties are not null
            if (__instance == null || __instance.SoilID == null)
            {
                // If the instance or its SoilID is null, allow the original reset to run.
                return true;
            }

            // This is a substring match, not case-sensitive, so "extralonglifesoil" also matches
            // the first test.
            bool isLongLife = __instance.SoilID.ToLower().Contains("longlifesoil");
            bool isExtraLongLife = __instance.SoilID.ToLower().Contains("extralonglifesoil");

            // Check if the soil is either long life or extra long life
            if (isLongLife || isExtraLongLife)
            {
                // Pot has a plant worth saving stats for
                if (__instance.Plant != null)
                {
                    // Stats are saved before the plant is destroyed, whether or not the reset is
                    // skipped. This lets a final harvest still record them.
                    SavePlantStats(__instance);


                    // Check if the pot has remaining uses in its current soil
                    if (__instance.RemainingSoilUses > 0)   //Pot has more uses
                    {
                        UnityEngine.Object.Destroy(__instance.Plant.gameObject);    // destroy plant
                        return false;   //skips calling the original RpcLogic___ResetPot_2166136261, soil is still soft/damp
                    }
                }
            }
            return true; // Allow the original reset logic to run for other cases
        }

        // Postfix to handle logic after RpcLogic___ResetPot_2166136261 has been executed.
        [HarmonyPostfix]
        [HarmonyPatch("RpcLogic___ResetPot_2166136261")]
        public static void ResetPot_Postfix(Pot __instance)
        {
            if (__instance == null || __instance.SoilID == null) return;

            bool isLongLife = __instance.SoilID.ToLower().Contains("longlifesoil");
            bool isExtraLongLife = __instance.SoilID.ToLower().Contains("extralonglifesoil");

            // The use count is lowered on the server only, to avoid counting it twice on clients.
            // It never goes below zero.
            if ((isLongLife || isExtraLongLife) && __instance.RemainingSoilUses > 0 && __instance.IsServer)
            {
                __instance.RemainingSoilUses--;
            }

            Guid guid = new Guid(__instance.GUID.ToByteArray()); // Get GUID once

            // If after the original reset, the soil level is 0 and the SoilID is empty,
            // the pot has truly reset to a default, unsoiled state (or its soil ran out).
            if (__instance.SoilLevel <= 0 && string.IsNullOrEmpty(__instance.SoilID))
            {
                Core.SavedPotData.Remove(guid);
                if (Core.DebugMode)
                {
                    MelonLogger.Msg($"[Absorbent Soil] Full pot reset detected - clearing saved data for pot {guid}. " +
                                   $"Tracking {Core.SavedPotData.Count} pots left.");
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("PlantSeed", new Type[] { typeof(string), typeof(float), typeof(float), typeof(float) })]
        public static void PlantSeed_Postfix(Pot __instance)
        {
            if (__instance == null || __instance.Plant == null) return;

            // The pot's GUID is copied into a managed Guid, which is the dictionary key.
            Guid guid = new Guid(__instance.GUID.ToByteArray());
            if (Core.SavedPotData.TryGetValue(guid, out SavedPotData data))
            {
                __instance.Plant.YieldLevel = data.YieldLevel;
                __instance.Plant.QualityLevel = data.QualityLevel;

                if (data.HadSpeedGrow)
                {
                    // If the last crop had an instant-growth additive, the new plant starts at
                    // half growth. Otherwise it starts at zero.
                    __instance.Plant.SetNormalizedGrowthProgress(0.5f); // Start mid-growth
                }
                else
                {
                    __instance.Plant.SetNormalizedGrowthProgress(0f);
                }

                MelonLogger.Msg($"[Absorbent Soil] Reapplied stats for pot {guid}: Yield {data.YieldLevel:F2}, Quality {data.QualityLevel:F2}, SpeedGrow: {data.HadSpeedGrow}.");

                // This ensures stats are only reapplied once.
                Core.SavedPotData.Remove(guid);
            }

            if (Core.DebugMode)
            {
                MelonLogger.Msg($"[Absorbent Soil] Planting in pot {guid}. Remaining uses: {__instance.RemainingSoilUses}. Currently tracking {Core.SavedPotData.Count} pot(s).");
            }
        }



        /// <summary>
        /// Stores the plant's current yield and quality. The additive flags come from the pot's
        /// applied additives: instant growth above 0 counts as speed-grow, and a yield change above
        /// 0 counts as PGR.
        /// </summary>
        public static void SavePlantStats(Pot pot)
        {
            if (pot == null || pot.Plant == null)
            {
                if (Core.DebugMode) MelonLogger.Msg("[Absorbent Soil] SavePlantStats: Aborted, pot or pot.Plant is null. Pot GUID if available: " + (pot != null ? new Guid(pot.GUID.ToByteArray()).ToString() : "N/A"));
                return;
            }

            Guid guid = new Guid(pot.GUID.ToByteArray());
            bool hadSpeedGrow = false;
            bool hadFert = false;
            bool hadPGR = false;
            string fertName = "None";
            string pgrName = "None";
            string speedGrowName = "None";

            if (pot.AppliedAdditives != null)
            {
                if (Core.DebugMode)
                {
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine($"[Absorbent Soil] SavePlantStats for Pot {guid}: Analyzing AppliedAdditives (Count: {pot.AppliedAdditives.Count})");
                    for(int i = 0; i < pot.AppliedAdditives.Count; i++)
                    {
                        var additiveItem = pot.AppliedAdditives[i];
                        if (additiveItem != null)
                        {
                            sb.AppendLine($"  - Index {i}: AdditiveName='{additiveItem.AdditiveName}', InstantGrowth={additiveItem.InstantGrowth:F2}, YieldChange={additiveItem.YieldChange:F2}, QualityChange={additiveItem.QualityChange:F2}");
                            // The debug branch also records additive names for the log. Both
                            // branches set the same flags.
                            if (additiveItem.InstantGrowth > 0f) { hadSpeedGrow = true; speedGrowName = additiveItem.AdditiveName; }
                            if (additiveItem.YieldChange > 0f) { hadPGR = true; pgrName = additiveItem.AdditiveName; }
                            if (additiveItem.AdditiveName.ToLower().Contains("fertilizer")) { hadFert = true; fertName = additiveItem.AdditiveName; }
                        }
                        else { sb.AppendLine($"  - Index {i}: Null additive entry."); }
                    }
                    MelonLogger.Msg(sb.ToString());
                }
                else // If not in DebugMode, still determine states for use
                {
                    foreach (var additiveItem in pot.AppliedAdditives)
                    {
                        if (additiveItem != null)
                        {
                            if (additiveItem.InstantGrowth > 0f) hadSpeedGrow = true;
                            if (additiveItem.YieldChange > 0f) hadPGR = true;
                            if (additiveItem.AdditiveName.ToLower().Contains("fertilizer")) hadFert = true;
                        }
                    }
                }
            }
            else
            {
                if (Core.DebugMode) MelonLogger.Msg($"[Absorbent Soil] SavePlantStats for Pot {guid}: AppliedAdditives list is null.");
            }

            // NormalizedGrowth is not set here, so it is saved as 0. The fertilizer flag is only
            // logged, never stored.
            SavedPotData potData = new SavedPotData
            {
                YieldLevel = pot.Plant.YieldLevel,
                QualityLevel = pot.Plant.QualityLevel,
                HadSpeedGrow = hadSpeedGrow,
                HadPGR = hadPGR
            };

            // Each harvest overwrites this pot's earlier entry.
            Core.SavedPotData[guid] = potData;

            if (Core.DebugMode)
            {
                MelonLogger.Msg($"[Absorbent Soil] SAVED stats for pot {guid}: Yield {potData.YieldLevel:F2}, Quality {potData.QualityLevel:F2}. " +
                               $"Additives Detected: Fertilizer='{fertName}' (Present: {hadFert}), " +
                               $"PGR='{pgrName}' (Present: {hadPGR}), " +
                               $"SpeedGrow='{speedGrowName}' (Present: {hadSpeedGrow}). " +
                               $"Tracking {Core.SavedPotData.Count} pot(s).");
            }
        }

        // This patch class handles saving data when the game's SaveManager.Save is called.
        [HarmonyPatch]
        public static class SaveManager_SavePatch
        {
            private static string _lastKnownSaveFolderPath = null;

            // Patch for SaveManager.Save(string saveFolderPath)
            [HarmonyPrefix]
            [HarmonyPatch(typeof(SaveManager), "Save", new Type[] { typeof(string) })]
            private static void BeforeSaveWithPath(string saveFolderPath)
            {
                if (Core.DebugMode) MelonLogger.Msg("[AbsorbentSoil] SaveManager.Save(string path) PREfix detected for path '" + saveFolderPath + "'. Updating context for SAVING.");
                // The slot is set before collecting and writing, so data goes to the file for the
                // folder being saved. This is a save context, so nothing is read from disk.
                Core.UpdateSaveSlotContext_V2(saveFolderPath, /*isLoadOperationContext=*/ false);

                if (Core.DebugMode) MelonLogger.Msg("[AbsorbentSoil] Context for SAVE is '" + Core._currentSaveSlotIdentifier + "'. Collecting pot stats for file: " + Core.CurrentDataFilePath);
                Core.CollectAllPotStats();
            }

            [HarmonyPostfix]                                                                // Called after SaveManager.Save(string) completes
            [HarmonyPatch(typeof(SaveManager), "Save", new Type[] { typeof(string) })]
            private static void AfterSaveWithPath(string saveFolderPath)
            {
                // Writing in the postfix means the file is only written after the game's own save
                // has run.
                Core.SaveAllPotDataToDisk();
                if (Core.DebugMode) MelonLogger.Msg($"[AbsorbentSoil] SaveManager.Save(string path) POSTfix: Flushed pot-data JSON for path '{saveFolderPath}' to {Core.CurrentDataFilePath}.");
            }

            // Patch for SaveManager.Save() - No-arguments overload
            // This might be called by objectives or other save triggers.
            // If this is called, we MUST use the existing _currentSaveSlotIdentifier because it doesn't get a new context.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(SaveManager), "Save", new Type[] { /* No parameters */ })]
            private static void BeforeSaveNoArgs()
            {
                if (Core.DebugMode) MelonLogger.Msg("[AbsorbentSoil] SaveManager.Save() (no-args) PREfix. Using current context '" + Core._currentSaveSlotIdentifier + "'. Collecting pot stats for file: " + Core.CurrentDataFilePath);
                // DO NOT call UpdateSaveSlotContext here, as we don't have a new path.
                // We are using whatever slot context was last correctly set (e.g., "SaveGame_2" or "DevSave").
                Core.CollectAllPotStats();
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(SaveManager), "Save", new Type[] { /* No parameters */ })]
            private static void AfterSaveNoArgs()
            {
                Core.SaveAllPotDataToDisk();
                if (Core.DebugMode) MelonLogger.Msg("[AbsorbentSoil] SaveManager.Save() (no-args) POSTfix: Flushed pot-data JSON to " + Core.CurrentDataFilePath + ".");
            }
        }
    }
}
