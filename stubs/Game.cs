// Stand-in for the game's types that the mod reads and patches: a pot that grows a plant in soil,
// and the save and load managers. The game's own save files and scene loading are not rebuilt.
// The methods the mod patches are kept out of inlining so that Harmony can patch them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Growing;
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected Singleton() { Instance = (T)this; }
    }
}

namespace Il2CppScheduleOne.Growing
{
    public class Plant : MonoBehaviour
    {
        public float YieldLevel;
        public float QualityLevel;

        public float NormalizedGrowthProgress { get; private set; }

        public void SetNormalizedGrowthProgress(float progress) { NormalizedGrowthProgress = progress; }
    }

    public class Additive
    {
        public string AdditiveName;
        public float InstantGrowth;
        public float YieldChange;
        public float QualityChange;
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    public class Pot : NetworkBehaviour
    {
        public Guid GUID = Guid.NewGuid();
        public string SoilID = string.Empty;
        public float SoilLevel;
        public int RemainingSoilUses;
        public Plant Plant;
        public List<Additive> AppliedAdditives = new List<Additive>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlantSeed(string seedID, float normalizedSeedProgress, float yieldLevel, float qualityLevel)
        {
            Plant = new Plant { YieldLevel = yieldLevel, QualityLevel = qualityLevel };
            Plant.SetNormalizedGrowthProgress(normalizedSeedProgress);
        }

        /// <summary>The game's reset after a harvest: the plant goes, and so do the soil, its uses and the additives.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___ResetPot_2166136261()
        {
            if (Plant != null) Destroy(Plant.gameObject);
            SoilID = string.Empty;
            SoilLevel = 0f;
            RemainingSoilUses = 0;
            AppliedAdditives.Clear();
        }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public class SaveInfo
    {
        public int SaveSlotNumber;
    }

    public class SaveManager : Singleton<SaveManager>
    {
        public const string SAVE_FILE_EXTENSION = ".json";

        public string SaveName = string.Empty;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save(string saveFolderPath) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save() { }
    }

    public class LoadManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartGame(SaveInfo info, bool allowLoadStacking) { }
    }
}
