using System.Net;

namespace FlashLib
{
    /// <summary>
    /// A factory that creates FirmwareServices.
    /// </summary>
    public interface IFirmwareServiceFactory
    {
        /// <summary>
        /// Create a FirmwareService.
        /// </summary>
        /// <param name="target">The target device.</param>
        /// <param name="timeoutMs">Timeout in milliseconds.</param>
        /// <returns>The created service.</returns>
        FirmwareService CreateFirmwareService(IPAddress target, int timeoutMs);
    }
}
