/*
 * Runs the mod against the stubbed game in a single process: the tests call the patched game
 * methods directly and check Core's static state and the JSON slot files under UserData. The
 * static constructor initializes the mod once for the whole class. Tests that remove the patches
 * turn them back on before they finish. Every test destroys the pots it creates and deletes the
 * slot files it writes in finally, so nothing it leaves live or on disk reaches the next test.
 */
using System;
using System.IO;
using System.Linq;
using AbsorbentSoil_Il2Cpp;
using HarmonyLib;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Newtonsoft.Json;
using Xunit;

// The mod's state is static, so every test lives in this one class and runs in turn.
public class ModTests
{
    private static readonly Core Mod = new Core();
    /// <summary>
    /// Creating it sets the stub's SaveManager.Instance to this object, so the SaveName that the
    /// new-game test sets is on the instance that Instance returns.
    /// </summary>
    private static readonly SaveManager Saves = new SaveManager();

    static ModTests() { Mod.OnInitializeMelon(); }

    /// <summary>
    /// For example, "SaveGame_4" gives UserData/AbsorbentSoil_Pots_SaveGame_4.json, and reading
    /// UserDataDirectory creates the folder if it is missing.
    /// </summary>
    private static string SlotFile(string slot) =>
        Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, $"AbsorbentSoil_Pots_{slot}.json");

    /// <summary>
    /// Each Pot gets a GameObject of its own and is registered as live, so callers destroy
    /// pot.gameObject, which takes the pot and its components with it.
    /// </summary>
    private static Pot PlantedPot(string soil, int uses, float yield, float quality)
    {
        var pot = new Pot { SoilID = soil, SoilLevel = 1f, RemainingSoilUses = uses };
        pot.PlantSeed("seed", 0f, yield, quality);
        return pot;
    }

    [Fact]
    public void Harvest_LongLifeSoilKeepsThePot_UsedUpOrOtherSoilIsReset()
    {
        var pot = PlantedPot("longlifesoil", 2, 1.4f, 0.7f);
        var usedUp = PlantedPot("extralonglifesoil", 0, 1f, 1f);
        var other = PlantedPot("soil", 3, 1f, 1f);
        try
        {
            pot.RpcLogic___ResetPot_2166136261();
            // The plant is destroyed but the field still holds it, so only Unity-style == reports
            // null here; Assert.Null would fail.
            Assert.True(pot.Plant == null);
            Assert.Equal("longlifesoil", pot.SoilID);
            // Long-life soil survives the harvest with one use spent, 2 → 1, and the plant's yield
            // and quality are recorded under the pot's GUID.
            Assert.Equal(1, pot.RemainingSoilUses);
            Assert.Equal(1.4f, Core.SavedPotData[pot.GUID].YieldLevel);
            Assert.Equal(0.7f, Core.SavedPotData[pot.GUID].QualityLevel);

            // With no uses left, or with soil that is not long-life, the game's reset is expected
            // to go ahead and nothing is recorded.
            usedUp.RpcLogic___ResetPot_2166136261();
            Assert.Equal("", usedUp.SoilID);
            Assert.False(Core.SavedPotData.ContainsKey(usedUp.GUID));

            other.RpcLogic___ResetPot_2166136261();
            Assert.Equal(0, other.RemainingSoilUses);
            Assert.False(Core.SavedPotData.ContainsKey(other.GUID));
        }
        finally { foreach (var p in new[] { pot, usedUp, other }) UnityEngine.Object.Destroy(p.gameObject); }
    }

    [Fact]
    public void Replant_GetsRecordedStatsBack_HalfGrownAfterInstantGrowth()
    {
        var pot = PlantedPot("longlifesoil", 2, 1.8f, 0.9f);
        pot.AppliedAdditives.Add(new Additive { AdditiveName = "SpeedGrow", InstantGrowth = 0.5f });
        try
        {
            pot.RpcLogic___ResetPot_2166136261();
            // The seed is planted at progress 0 with yield 1 and quality 0.5, but the recorded 1.8
            // and 0.9 are expected back instead; the 0.5 progress equals the InstantGrowth of the
            // additive applied before the harvest, and the record is expected to be used up.
            pot.PlantSeed("seed", 0f, 1f, 0.5f);

            Assert.Equal(1.8f, pot.Plant.YieldLevel);
            Assert.Equal(0.9f, pot.Plant.QualityLevel);
            Assert.Equal(0.5f, pot.Plant.NormalizedGrowthProgress);
            Assert.False(Core.SavedPotData.ContainsKey(pot.GUID));
        }
        finally { UnityEngine.Object.Destroy(pot.gameObject); }
    }

    [Fact]
    public void Save_CollectsPlantedPotsIntoTheFolderSlotFile()
    {
        var pot = PlantedPot("soil", 1, 1.3f, 0.6f);
        string file = SlotFile("SaveGame_4");
        try
        {
            // The slot is named by the last folder of the path, so the file is
            // AbsorbentSoil_Pots_SaveGame_4.json.
            Saves.Save(Path.Combine("Saves", "SaveGame_4"));
            var saved = JsonConvert.DeserializeObject<Core.PotDataCollection>(File.ReadAllText(file))
                .Pots.Single(p => p.GUID == pot.GUID.ToString());
            Assert.Equal(1.3f, saved.Data.YieldLevel);
            Assert.Equal(0.6f, saved.Data.QualityLevel);

            File.Delete(file);
            // A save without a path is expected to write the same slot file again, taking the slot
            // from the previous save.
            Saves.Save();
            Assert.True(File.Exists(file));
        }
        finally { UnityEngine.Object.Destroy(pot.gameObject); File.Delete(file); }
    }

    [Fact]
    public void LoadSlot_ReadsItsFile_SkipsBadGuids_BrokenFileGivesNoEntries()
    {
        var guid = Guid.NewGuid();
        File.WriteAllText(SlotFile("SaveGame_5"), JsonConvert.SerializeObject(new Core.PotDataCollection
        {
            Pots =
            {
                new Core.PotDataEntry { GUID = guid.ToString(), Data = new SavedPotData { YieldLevel = 2f } },
                new Core.PotDataEntry { GUID = "not-a-guid", Data = new SavedPotData() },
            }
        }));
        File.WriteAllText(SlotFile("SaveGame_6"), "{ broken");
        try
        {
            new LoadManager().StartGame(new SaveInfo { SaveSlotNumber = 5 }, false);
            // Single over the whole dictionary expects a load to replace any entries left by
            // earlier tests, and the "not-a-guid" entry to be skipped.
            Assert.Equal(2f, Assert.Single(Core.SavedPotData).Value.YieldLevel);
            Assert.Equal(guid, Core.SavedPotData.Keys.Single());

            new LoadManager().StartGame(new SaveInfo { SaveSlotNumber = 6 }, false);
            Assert.Empty(Core.SavedPotData);
            // After a file fails to load, quitting must leave it as it is rather than write the
            // empty state over it.
            Mod.OnApplicationQuit();
            Assert.Equal("{ broken", File.ReadAllText(SlotFile("SaveGame_6")));
        }
        finally { File.Delete(SlotFile("SaveGame_5")); File.Delete(SlotFile("SaveGame_6")); }
    }

    [Fact]
    public void MainScene_GivesRecordedStatsToPlantedPots_OtherScenesDoNothing()
    {
        var pot = PlantedPot("soil", 1, 1f, 0.5f);
        File.WriteAllText(SlotFile("SaveGame_7"), JsonConvert.SerializeObject(new Core.PotDataCollection
        {
            Pots = { new Core.PotDataEntry { GUID = pot.GUID.ToString(), Data = new SavedPotData { YieldLevel = 2.5f, QualityLevel = 0.95f } } }
        }));
        try
        {
            new LoadManager().StartGame(new SaveInfo { SaveSlotNumber = 7 }, false);
            // Only the scene named "Main" should apply recorded stats, so the Menu load leaves the
            // planted yield at 1.
            Mod.OnSceneWasLoaded(0, "Menu");
            Assert.Equal(1f, pot.Plant.YieldLevel);

            Mod.OnSceneWasLoaded(1, "Main");
            Assert.Equal(2.5f, pot.Plant.YieldLevel);
            Assert.Equal(0.95f, pot.Plant.QualityLevel);
        }
        finally { UnityEngine.Object.Destroy(pot.gameObject); File.Delete(SlotFile("SaveGame_7")); }
    }

    [Fact]
    public void NewGame_MainSceneTakesTheSlotFromSaveName()
    {
        Saves.SaveName = "SaveGame_3";
        try
        {
            // A null SaveInfo stands for a new game, so the slot is expected to come from
            // SaveManager.SaveName once the main scene loads.
            new LoadManager().StartGame(null, false);
            Mod.OnSceneWasLoaded(1, "Main");
            Assert.EndsWith("AbsorbentSoil_Pots_SaveGame_3.json", Core.CurrentDataFilePath);
        }
        finally { Saves.SaveName = ""; }
    }

    [Fact]
    public void Quit_WritesTheCurrentSlotFile()
    {
        new LoadManager().StartGame(new SaveInfo { SaveSlotNumber = 8 }, false);
        try
        {
            Mod.OnApplicationQuit();
            Assert.True(File.Exists(SlotFile("SaveGame_8")));
        }
        finally { File.Delete(SlotFile("SaveGame_8")); }
    }

    [Fact]
    public void SlotHelpers_MapAutosaveFoldersToTheirSlot()
    {
        string autosave = Path.Combine("Game", "UserData", "Autosaves", "SaveGame_2", "Metadata");
        // The autosave path maps to its base slot SaveGame_2 by skipping the trailing Metadata
        // folder; a file path loses its .json extension, giving SaveGame_9.
        Assert.Equal("SaveGame_2", Core.DeriveSlotIdentifierFromPath(autosave));
        Assert.Equal("SaveGame_2", Core.GetBaseSlotFromAutosaveIdentifier(autosave));
        Assert.Equal("SaveGame_9", Core.DeriveSlotIdentifierFromPath(Path.Combine("Saves", "SaveGame_9.json")));

        Core.UpdateSaveSlotContext_V2(Path.Combine("Saves", "SaveGame_9"), false);
        Assert.EndsWith("AbsorbentSoil_Pots_SaveGame_9.json", Core.CurrentDataFilePath);
    }

    [Fact]
    public void Deinitialize_RemovesEveryPatch()
    {
        string id = Core.HarmonyInstance.Id;
        // Five stub methods are kept from inlining: PlantSeed, the pot reset, both Save overloads
        // and StartGame. Each is expected to carry a patch owned by the mod's Harmony id.
        Assert.Equal(5, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(id)));

        var pot = PlantedPot("longlifesoil", 2, 1f, 1f);
        Mod.OnDeinitializeMelon();
        try
        {
            pot.RpcLogic___ResetPot_2166136261();
            // With the patches removed, long-life soil with uses left is cleared like any other
            // soil by the stub's plain reset.
            Assert.Equal("", pot.SoilID);
            Assert.False(Harmony.HasAnyPatches(id));
        }
        finally { Mod.OnInitializeMelon(); UnityEngine.Object.Destroy(pot.gameObject); }
    }
}
