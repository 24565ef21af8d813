/*
 * Gives shared code the device id and model from the DeviceInfo plugin's CrossDeviceInfo.Current
 * through the Xamarin.Forms DependencyService.
 */
using SolteTec.Droid;
using Plugin.DeviceInfo;
using Xamarin.Forms;

[assembly: Dependency(typeof(DeviceInfo_Android))]
namespace SolteTec.Droid
{
  internal class DeviceInfo_Android : IDeviceInfo
  {
    public string GetDeviceId()
    {
      return CrossDeviceInfo.Current.Id;
    }

    public string GetModel()
    {
      return CrossDeviceInfo.Current.Model;
    }
  }
}
