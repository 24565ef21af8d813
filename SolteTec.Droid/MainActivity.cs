/*
 * Launcher activity that starts under the splash theme and switches to the main theme once
 * created. It logs any intent extras, such as those delivered when a notification is tapped, and
 * checks Google Play Services. It then initialises Xamarin.Forms and the CurrentActivity plugin
 * and loads the shared App. Android permission results are forwarded to the Permissions plugin so
 * its pending requests can complete.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.OS;
using Android.Support.V4.App;
using Android.Util;
using Android.Views;
using Android.Widget;
using SolteTec.Droid;
using Firebase.Iid;
using Plugin.CurrentActivity;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;

namespace SolteTec.Droid
{
  /// <summary>
  /// Declaring ScreenSize and Orientation changes as handled keeps rotation from recreating the
  /// activity and the Forms app inside it.
  /// </summary>
  [Activity(Label = "Mellebex G/W", MainLauncher = true, Icon = "@drawable/icon", Theme = "@style/MyTheme.Splash", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
  public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
  {
    string strMsg;
    const string TAG = "MainActivity";


    protected override void OnCreate(Bundle bundle)
    {

      // Rebind the corresponding tab or toolbar layout tags to 
      // be the appropriate replacements defined in the external library.
      TabLayoutResource = Resource.Layout.Tabbar;
      ToolbarResource = Resource.Layout.Toolbar;

      base.OnCreate(bundle);

      Window.AddFlags(WindowManagerFlags.Fullscreen);
      Window.ClearFlags(WindowManagerFlags.Fullscreen);

      // Setting the theme after base.OnCreate replaces the splash style named in the Activity
      // attribute for the rest of the activity's life.
      SetTheme(Resource.Style.MyTheme_Main);

      if (Intent.Extras != null)
      {
        foreach (var key in Intent.Extras.KeySet())
        {
          // Every extra is read with GetString, so extras stored as other types are logged as
          // null.
          var value = Intent.Extras.GetString(key);
          Log.Debug(TAG, "Key: {0} Value: {1}", key, value);
        }
      }
      IsPlayServicesAvailable();

      global::Xamarin.Forms.Forms.Init(this, bundle);
      CrossCurrentActivity.Current.Init(this, bundle);
      LoadApplication(new App());
    }

    public bool IsPlayServicesAvailable()
    {
      // A failure the user can resolve only stores the error text, and startup continues. Any
      // other failure finishes the activity. OnCreate ignores the returned flag.
      int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
      if (resultCode != ConnectionResult.Success)
      {
        if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
          strMsg = GoogleApiAvailability.Instance.GetErrorString(resultCode);
        else
        {
          strMsg = "This device is not supported";
          Log.Debug(TAG, "IsPlayServicesAvailable() : {0}", strMsg);
          Finish();
        }
        return false;
      }
      else
      {
        strMsg = "Google Play Services is available.";
        Log.Debug(TAG, "IsPlayServicesAvailable() : {0}", strMsg);
        return true;
      }
    }

    public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
    {
      // Forwarding lets the Permissions plugin complete the task returned by
      // RequestPermissionsAsync.
      PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
      base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
    }

  }
}
