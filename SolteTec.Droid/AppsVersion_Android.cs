/*
 * Registers an IAppsVersion implementation with the Xamarin.Forms DependencyService that reads the
 * installed package's version name through the Android PackageManager.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using SolteTec.Droid;

[assembly: Xamarin.Forms.Dependency(typeof(AppsVersion_Android))]
namespace SolteTec.Droid
{
  public class AppsVersion_Android : IAppsVersion
  {
    public string GetVersion()
    {
      Context ctx = Application.Context;
      PackageManager manager = ctx.PackageManager;
      PackageInfo info = manager.GetPackageInfo(ctx.PackageName, PackageInfoFlags.MetaData);
      return info.VersionName;
    }
  }
}
