/*
 * Contract for a platform service that reports the app's version string.
 */
namespace SolteTec
{
    public interface IAppsVersion
    {
        string GetVersion();
    }
}
