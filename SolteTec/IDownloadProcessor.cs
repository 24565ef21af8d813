/*
 * Contract for a platform service that downloads a URL to a named file.
 */
namespace SolteTec
{
    public interface IDownloadProcessor
    {
        void DownloadFromUrl(string url, string filename);
    }
}
