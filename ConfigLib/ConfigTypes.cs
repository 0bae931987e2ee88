/*
 * Plain settings holders shared by all three formats. DacMapping holds three byte power levels,
 * and LedMode holds a disabled flag and an idle mode. EigerConfig combines them with a version and
 * a modulation frequency offset, and IrConfig is an empty base that every reader and writer here
 * casts to EigerConfig.
 */
using System;

namespace ConfigLib
{
    /// <summary>
    /// In the binary image the three levels occupy bytes 1-3 of one 32-bit word, and the low byte
    /// is unused.
    /// </summary>
    public class DacMapping
    {
        byte _low;
        byte _medium;
        byte _high;

        public byte Low
        {
            get { return _low; }
            set { _low = value; }
        }

        public byte Medium
        {
            get { return _medium; }
            set { _medium = value; }
        }

        public byte High
        {
            get { return _high; }
            set { _high = value; }
        }
    }

    public class LedMode
    {
        bool _disabled;
        LedIdleMode _idleMode;

        public bool Disabled
        {
            get { return _disabled; }
            set { _disabled = value; }
        }

        public LedIdleMode IdleMode
        {
            get { return _idleMode; }
            set { _idleMode = value; }
        }
    }

    public abstract class IrConfig
    {
    }

    public class EigerConfig : IrConfig
    {
        int version;
        int _modFrequencyOffset;
        DacMapping _map;
        LedMode _ledMode;

        public int Version
        {
            get { return version; }
            set { version = value; }
        }

        public int ModFrequencyOffset
        {
            get { return _modFrequencyOffset; }
            set { _modFrequencyOffset = value; }
        }

        public DacMapping DacMapping
        {
            get { return _map; }
            set { _map = value; }
        }

        public LedMode LedMode
        {
            get { return _ledMode; }
            set { _ledMode = value; }
        }
    }
}
