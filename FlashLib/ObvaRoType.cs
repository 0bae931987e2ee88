using System;

namespace FlashLib
{
    /// <summary>
    /// ObvaRo device types. These are bit fields which can be combined or masked against.
    /// </summary>
    [Flags]
    public enum ObvaRoType
    {
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Default
        /// </summary>
        Default = 1,
        /// <summary>
        /// ObvaRo2
        /// </summary>
        ObvaRo2 = 2,
        /// <summary>
        /// ObvaRo3
        /// </summary>
        ObvaRo3 = 4,
        /// <summary>
        /// ObvaRo4
        /// </summary>
        ObvaRo4 = 8,
        /// <summary>
        /// USB
        /// </summary>
        USB = 0x100,
        /// <summary>
        /// Ip
        /// </summary>
        IP = 0x200,
        /// <summary>
        /// ObvaRo4Output
        /// </summary>
        ObvaRo4Output = 0x400,
        /// <summary>
        ///  Remote
        /// </summary>
        Remote = 0x800,
        /// <summary>
        /// MK_II
        /// </summary>
        MK_II = 0x1000,
        /// <summary>
        /// MK_III
        /// </summary>
        MK_III = 0x2000,
        /// <summary>
        /// ObvaRo3_USB
        /// </summary>
        ObvaRo3_USB = ObvaRo3 | USB,
        /// <summary>
        /// ObvaRo3_Remote
        /// </summary>
        ObvaRo3_Remote = ObvaRo3 | Remote,
        /// <summary>
        /// ObvaRo3_II_USB
        /// </summary>
        ObvaRo3_II_USB = ObvaRo3_USB | MK_II,
        /// <summary>
        /// ObvaRo3_II_Remote
        /// </summary>
        ObvaRo3_II_Remote = ObvaRo3_Remote | MK_II,
        /// <summary>
        /// ObvaRo4_IP
        /// </summary>
        ObvaRo4_IP = ObvaRo4 | IP,
        /// <summary>
        /// ObvaRo4_USB
        /// </summary>
        ObvaRo4_USB = ObvaRo4 | USB,
        /// <summary>
        /// ObvaRo4_Remote
        /// </summary>
        ObvaRo4_Remote = ObvaRo4 | Remote,
        /// <summary>
        /// ObvaRo4_II_IP
        /// </summary>
        ObvaRo4_II_IP = ObvaRo4_IP | MK_II,
        /// <summary>
        /// ObvaRo4_II_USB
        /// </summary>
        ObvaRo4_II_USB = ObvaRo4_USB | MK_II,
        /// <summary>
        /// ObvaRo4_II_Remote
        /// </summary>
        ObvaRo4_II_Remote = ObvaRo4_Remote | MK_II,
        /// <summary>
        /// ObvaRo4_III_IP
        /// </summary>
        ObvaRo4_III_IP = ObvaRo4_IP | MK_III,
        /// <summary>
        /// ObvaRo4_III_USB
        /// </summary>
        ObvaRo4_III_USB = ObvaRo4_USB | MK_III,
        /// <summary>
        /// ObvaRo4_III_Remote
        /// </summary>
        ObvaRo4_III_Remote = ObvaRo4_Remote | MK_III,
    }
}
