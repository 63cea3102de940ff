/*
 * Holds one log sample that cannot change once built: its time, three readings plus ambient, the
 * signal and two emissivity values, and whether the instrument was connected when it was taken.
 */
using System;

namespace Sys5Comms
{
    /// <summary>
    /// One data log entry, with the readings in degrees.
    /// </summary>
    public class DataLogItem
    {
        public readonly DateTime LogTime;
        public readonly float Value;
        public readonly float D1Value;
        public readonly float D2Value;
        public readonly float Ambient;
        public readonly UInt16 Signal;
        public readonly UInt16 D1Emiss;
        public readonly UInt16 D2Emiss;
        public readonly bool Connected;

        /// <summary>
        /// Every field is readonly and set only here, so code that holds an entry can share it
        /// freely without it changing underneath.
        /// </summary>
        public DataLogItem(DateTime logTime, float value, float d1Value, float d2Value, float ambient,
            UInt16 signal, UInt16 d1Emiss, UInt16 d2Emiss, bool connected)
        {
            LogTime = logTime;
            Value = value;
            D1Value = d1Value;
            D2Value = d2Value;
            Ambient = ambient;
            Signal = signal;
            D1Emiss = d1Emiss;
            D2Emiss = d2Emiss;
            Connected = connected;
        }
    }
}
