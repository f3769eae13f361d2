// Does the host's part: MelonLoader loads the mod, and the game opens a slot, loads the main scene,
// plants, harvests, saves and quits.
using System;
using System.IO;
using AbsorbentSoil_Il2Cpp;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;

var mod = new Core();
mod.OnInitializeMelon();

var saveManager = new SaveManager();
new LoadManager().StartGame(new SaveInfo { SaveSlotNumber = 1 }, false);

var pot = new Pot { SoilID = "longlifesoil", SoilLevel = 1f, RemainingSoilUses = 2 };
mod.OnSceneWasLoaded(1, "Main");

pot.PlantSeed("ogkushseed", 0f, 1.5f, 0.8f);
Console.WriteLine($"Planted: yield {pot.Plant.YieldLevel}, quality {pot.Plant.QualityLevel}");

pot.RpcLogic___ResetPot_2166136261();
Console.WriteLine($"After harvest: soil '{pot.SoilID}', uses left {pot.RemainingSoilUses}, plant gone {pot.Plant == null}");

saveManager.Save(Path.Combine(AppContext.BaseDirectory, "Saves", "SaveGame_1"));

pot.PlantSeed("ogkushseed", 0f, 1f, 0.5f);
Console.WriteLine($"After replant: yield {pot.Plant.YieldLevel}, quality {pot.Plant.QualityLevel}, growth {pot.Plant.NormalizedGrowthProgress}");

mod.OnApplicationQuit();
Console.WriteLine($"Pot data file: {Core.CurrentDataFilePath}");
mod.OnDeinitializeMelon();
