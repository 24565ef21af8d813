/*
 * Contract for a platform service that exposes the device identifier and model.
 */
namespace SolteTec
{
    public interface IDeviceInfo
    {
        string GetDeviceId();
        string GetModel();
    }
}
