using Android.OS;
using SolteTec.Droid;

namespace SolteTec.Droid
{
  /// <summary>
  /// Ends the app by killing its own process, with no activity lifecycle callbacks.
  /// </summary>
  public class CloseMyApps_Android : ICloseMyApps
  {
    public void closeApps()
    {
      Process.KillProcess(Process.MyPid());
    }
  }
}
