/*
 * Declares the firmware formats, the key-binding choices and the backend contract for checking a
 * request and running it on a serial port.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TallaNor.Services
{
    public enum FirmwareFormat { Dlf, Prf }
    public enum FirmwareBinding { None, DefaultKey, CustomerKey }

    public interface IFirmwareBackend
    {
        void EnsureSupported(FirmwareOperationRequest request);
        Task<int> RunAsync(FirmwareOperationRequest request, string port, int baud, bool monitor, CancellationToken cancellation);
    }
}
