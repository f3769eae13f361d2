/*
 * A serialisable record of one pot's plant yield, quality and additive flags, stored in each
 * slot's JSON file.
 */
using System;

namespace AbsorbentSoil_Il2Cpp
{
    [Serializable]
    public class SavedPotData
    {
        public float YieldLevel;
        public float QualityLevel;
        public bool HadSpeedGrow;
        public bool HadPGR;
        public float NormalizedGrowth;
    }
}
