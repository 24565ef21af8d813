/*
 * Contract for a platform service that closes the running app.
 */
namespace SolteTec
{
    public interface ICloseMyApps
    {
        void closeApps();
    }
}
