/*
 * Starts a file download through the Android system DownloadManager for shared code. It requests
 * storage permission and copies the WebView cookies for the URL into the request. The file is
 * saved under the public Downloads directory, and a toast reports whether the request was queued.
 */
using System;

using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Support.V4.App;
using Android.Widget;

using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

using SolteTec.Droid;
using Android.Webkit;

[assembly: Xamarin.Forms.Dependency(typeof(DownloadProcessor_Android))]
namespace SolteTec.Droid
{
  public class DownloadProcessor_Android : IDownloadProcessor
  {
    public void DownloadFromUrl(string url, string filename)
    {
      //권한 확인
      CrossPermissions.Current.RequestPermissionsAsync(Permission.Storage);

      System.Diagnostics.Debug.WriteLine("DownloadFromUrl:{0},{1}", url, filename);

      //Cookie값을 가져옴
      var cookieManager = Android.Webkit.CookieManager.Instance;
      // Cookies come from the WebView's shared cookie store, so a download started from a
      // logged-in page carries that page's session.
      var cookie = cookieManager.GetCookie(url);


      //Having file access permissions, get an instance of the DownloadManager
      var request = new DownloadManager.Request(Android.Net.Uri.Parse(url));

      request.AddRequestHeader("Cookie", cookie);

      //Set a descriptive message
      request.SetDescription("Downloading file");

      //Allow other apps to recognize the downloaded file
      request.AllowScanningByMediaScanner();
      // The system notification stays visible while the download runs and after it completes.
      request.SetNotificationVisibility(DownloadVisibility.VisibleNotifyCompleted);

      //Save the downloaded file as "filename"
      request.SetDestinationInExternalPublicDir(Android.OS.Environment.DirectoryDownloads, filename);

      //Start the download
      DownloadManager manager = (DownloadManager)Application.Context.GetSystemService("download");
      // Enqueue returns once the request is queued and the download itself runs in the system
      // service, so only queueing failures reach these catch blocks.
      try
      {
        manager.Enqueue(request);
        Toast.MakeText(Application.Context, "다운로드가 시작되었습니다.\n\n상단 알림을 확인해 주십시오.", ToastLength.Long).Show();
      }
      catch (Java.Lang.IllegalStateException)
      {
        Toast.MakeText(Application.Context, "다운로드중 에러가 발생했습니다.\n\n다시 시도해 주십시오.", ToastLength.Long).Show();
      }
      catch (Java.Lang.RuntimeException)
      {
        Toast.MakeText(Application.Context, "다운로드중 에러가 발생했습니다.\n\n다시 시도해 주십시오.", ToastLength.Long).Show();
      }

    }
  }
}
