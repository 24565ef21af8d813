/*
 * Lets shared code end the app by killing its own Android process id.
 */
using Android.OS;
using SolteTec.Droid;

[assembly: Xamarin.Forms.Dependency(typeof(CloseMyApps_Android))]
namespace SolteTec.Droid
{
  public class CloseMyApps_Android : ICloseMyApps
  {
    public void closeApps()
    {
      Process.KillProcess(Process.MyPid());
    }
  }
}
