namespace FlashLib
{
    /// <summary>
    /// A type of flash memory device.
    /// </summary>
    public enum FlashId
    {
        /// <summary>
        /// Unknown.
        /// </summary>
        UNKNOWN = 0,
        /// <summary>
        ///  EPCS1 serial boot device.
        /// </summary>
        ALTERA_EPCS1 = 1,
        /// <summary>
        /// AT25DF041A flash memory device.
        /// </summary>
        ATMEL_AT25DF041A = 2,
        /// <summary>
        /// M25PE10 flash memory device. Compatable with the M25P10
        /// </summary>
        ST_M25PE10 = 3,
        /// <summary>
        /// M25PE20 flash memory device. Compatible with the M25P20
        /// </summary>
        ST_M25PE20 = 4,
        /// <summary>
        /// ATMEL AT25FS010 flash memory device.
        /// </summary>
        ATMEL_AT25FS010 = 5,
        /// <summary>
        /// W25X10 flash memory device.
        /// </summary>
        WINBOND_W25X10 = 21,
        /// <summary>
        /// W25X40BVSI flash memory device.
        /// </summary>
        WINBOND_W25X40 = 6,
        /// <summary>
        /// F25L004A flash memory device.
        /// </summary>
        ESMT_F25L004A = 13,
        /// <summary>
        /// SST25VF010 flash memory device.
        /// </summary>
        SST_SST25VF010 = 18,
        /// <summary>
        /// SST25VF016 flash memory device.
        /// </summary>
        SST_SST25VF016 = 19,
        /// <summary>
        /// SST25VF040 flash memory device.
        /// </summary>
        SST_SST25VF040 = 20,
        /// <summary>
        /// SST25VF016 flash memory device.
        /// </summary>
        SST25VF016b = 101,
        /// <summary>
        /// W25X20 flash memory device.
        /// </summary>
        WINBOND_W25X20 = 22,

        /// <summary>
        /// M25P10 flash memory device.
        /// </summary>
        NUMONYX_M25P10 = 14,
        /// <summary>
        /// M25P16 flash memory device.
        /// </summary>
        NUMONYX_M25P16 = 15,
        /// <summary>
        /// M45P10E flash memory device.
        /// </summary>
        NUMONYX_M45P10E = 16,

        /// <summary>
        /// M25P40 flash memory device.
        /// </summary>
        MICRON_M25P40 = 25,

        /// <summary>
        /// A25L016 flash memory device.
        /// </summary>
        AMIC_A25L016 = 7,
        /// <summary>
        /// A25L40P flash memory device.
        /// </summary>
        AMIC_A25L40P = 23,
        /// <summary>
        /// A25L40PT flash memory device.
        /// </summary>
        AMIC_A25L40PT = 8,
        /// <summary>
        /// A25L40PUM flash memory device.
        /// </summary>
        AMIC_A25L40PUM = 9,
        /// <summary>
        /// A25L80P flash memory device.
        /// </summary>
        AMIC_A25L80P = 10,

        /// <summary>
        /// S25FL204K flash memory device.
        /// </summary>
        SPANSION_S25FL204K = 17,

        /// <summary>
        ///  25L1005C 
        /// </summary>
        MACRONIX_MX25L1005C = 24,


        /// <summary>
        /// AT25DF021 flash memory device.
        /// </summary>
        ATMEL_AT25DF021 = 11,

        /// <summary>
        /// AT25F512 flash memory device.
        /// </summary>
        ATMEL_AT25F512 = 12,

        /// <summary>
        /// Adesto AT25SF041 flash memory device.
        /// </summary>
        ADESTO_AT25SF041 = 102,
    }
}
