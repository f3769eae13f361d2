/*
 * Hooks the end of LoadManager.StartGame to point the slot context at the save being started and
 * load its pot data. A SaveInfo gives SaveGame_N from its slot number, so slot 3 gives SaveGame_3.
 * A null SaveInfo uses NewGame_Context, which OnSceneWasLoaded later tries to replace with the
 * SaveManager's save name.
 */
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.Persistence;
using System;

namespace AbsorbentSoil_Il2Cpp
{
    [HarmonyPatch(typeof(LoadManager))]
    public static class LoadManager_Patches
    {
        [HarmonyPostfix]
        [HarmonyPatch(nameof(LoadManager.StartGame), new Type[] { typeof(SaveInfo), typeof(bool) })]
        private static void Postfix_OnStartGame(SaveInfo info, bool allowLoadStacking, LoadManager __instance)
        {
            if (Core.DebugMode) MelonLogger.Msg("[AbsorbentSoil] LoadManager.StartGame Postfix triggered.");

            if (info != null)
            {
                string slotIdentifier = $"SaveGame_{info.SaveSlotNumber}"; // Use the specific slot number

                if (Core.DebugMode)
                {
                    MelonLogger.Msg("[AbsorbentSoil] Using derived slotIdentifier for context: '" + slotIdentifier + "'");
                }

                Core.UpdateSaveSlotContext_V2(slotIdentifier, true);
            }
            else
            {
                if (Core.DebugMode) MelonLogger.Msg("[AbsorbentSoil] LoadManager.StartGame Postfix: SaveInfo object was null. Using 'NewGame_Context'.");
                Core.UpdateSaveSlotContext_V2("NewGame_Context", true);
            }
        }
    }
}
