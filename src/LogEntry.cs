/*
 * Holds one engine sample as plain public fields, with valid marking whether the sample is usable;
 * Copy makes an independent duplicate.
 */
using System;

namespace QuavaRex
{
    // One logged sample, as log_thread_sub decodes it from the ECU and openLogFileDialog_FileOk reads it from a CSV log.
    public class LogEntry
    {
        public float et;
        public float load;
        public float rpm;
        public float boost;
        public float afr;
        public float mivec_intake;
        public float mivec_exhaust;
        public float ipw;
        public float speed;
        public int timing;
        public uint knocksum;
        public float tps;
        public float active_wgdc;
        public int ect;
        public int mat;
        public int maf_iat;
        public float stft;
        public float ltft_inuse;
        public float maf_volts;
        public float map_calcs;
        public float maf_calcs;
        public uint knock_base;
        public uint knock_filter_adc;
        public float custom_log_1;
        public float custom_log_2;
        public float custom_log_3;
        public bool valid;

        /// <summary>
        /// Every field is a value type, so the memberwise clone shares no state with the original.
        /// </summary>
        public LogEntry Copy()
        {
            return (LogEntry)MemberwiseClone();
        }
    }
}
