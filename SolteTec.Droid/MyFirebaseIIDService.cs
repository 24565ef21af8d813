/*
 * Firebase instance-id service, marked obsolete, that runs when the registration token is
 * refreshed. It stores the trimmed token in App.fcm_token and in the persisted Xamarin.Forms
 * application properties under "TOKEN", where shared code can later read it.
 */
using System;

using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Widget;
using Android.Util;
using System.Diagnostics;

using Firebase.Iid;


namespace SolteTec.Droid
{
  [Service]
  [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
  [System.Obsolete]
  public class MyFirebaseIIDService : FirebaseInstanceIdService
  {
    const string TAG = "MyFirebaseIIDService";

    string strToken;

    [System.Obsolete]
    public override void OnTokenRefresh()
    {
      var refreshedToken = FirebaseInstanceId.Instance.Token;
      Log.Debug(TAG, "Refreshed token: " + refreshedToken);
      strToken = refreshedToken;
      Log.Debug(TAG, "strToken: " + strToken);
      SendRegistrationToServer(refreshedToken);
    }

    public void SendRegistrationToServer(string token)
    {
      // Trimming before storing keeps both copies identical. SavePropertiesAsync is not awaited,
      // so saving finishes in the background.
      App.fcm_token = token.Trim();

      Xamarin.Forms.Application.Current.Properties["TOKEN"] = token.Trim();
      Xamarin.Forms.Application.Current.SavePropertiesAsync();

    }
  }
}
