using System;

namespace QuavaRex
{
    // The defaults that Live_Tuner_Load and form4_FormClosed write back when a setting in HKCU\SOFTWARE\LiveTuna can't be read.
    public static class DefaultConfigValues
    {
        /// <summary>
        /// Only settings missing or unreadable in the registry take these values.
        /// </summary>
        public const float WOT_TPS_Threshold = 70.0f;
        public const float WOT_Time_Threshold = 0.5f;
        public const int Graph_Update_Period = 40;
    }
}
