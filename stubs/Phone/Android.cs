// Stand-in for Mono.Android, the support library, Play services, Firebase, ShortcutBadger and the
// Xamarin plug-ins: only the members that the app calls, each doing the phone's part (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using PhoneStub;

namespace Android.App
{
  [AttributeUsage(AttributeTargets.Class)]
  public class ActivityAttribute : Attribute
  {
    public string Label, Icon, Theme;
    public bool MainLauncher;
    public Content.PM.ConfigChanges ConfigurationChanges;
  }
  [AttributeUsage(AttributeTargets.Class)] public class ServiceAttribute : Attribute { }
  [AttributeUsage(AttributeTargets.Class)]
  public class IntentFilterAttribute : Attribute
  {
    public string[] Actions;
    public IntentFilterAttribute(string[] actions) { Actions = actions; }
  }

  public class Application : Content.Context
  {
    public static Content.Context Context { get; } = new Application();
  }

  public class Activity : Content.Context
  {
    public Views.Window Window { get; } = new Views.Window();
    public Content.Intent Intent { get; internal set; } = new Content.Intent();
    /// <summary>
    /// Unlike Android, the theme is not applied here; the stub only checks that the resource
    /// exists, which throws if it does not, and logs it.
    /// </summary>
    public void SetTheme(int resId) => Phone.Log("ActivityThread", "theme " + Phone.Res(resId));
    /// <summary>
    /// Finishing ends the whole phone run, whereas Android finishes only this activity.
    /// </summary>
    public void Finish() => Phone.Finish();
    protected virtual void OnCreate(OS.Bundle savedInstanceState) { }
    public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Content.PM.Permission[] grantResults) { }
    internal void PerformCreate() => OnCreate(null);
  }

  public class Service : Content.Context { }

  public class Notification
  {
    internal string Channel, Title, Text, Sound;
    internal int Number;
    internal PendingIntent Intent;
  }
  public enum NotificationImportance { Default = 3 }
  public class NotificationChannel
  {
    public string Description { get; set; }
    internal string Id, Name;
    public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; }
  }
  public class NotificationManager
  {
    internal static Dictionary<string, NotificationChannel> Channels = new Dictionary<string, NotificationChannel>();
    public static NotificationManager FromContext(Content.Context context) => new NotificationManager();
    public void CreateNotificationChannel(NotificationChannel channel) => Channels[channel.Id] = channel;
    public void Notify(int id, Notification n)
    {
      // A notification built without a content intent throws a NullReferenceException on the print
      // below, while Android posts it without one.
      if (!Channels.ContainsKey(n.Channel))
        Phone.Log("NotificationService", "No Channel found for channel " + n.Channel);
      else
        Phone.Print($"notification {id} [{Channels[n.Channel].Name}] {n.Title}: {n.Text} (number {n.Number}, sound {n.Sound}, opens {n.Intent.Target.Component.Name})");
    }
  }
  [Flags] public enum PendingIntentFlags { UpdateCurrent = 0x8000000 }
  public class PendingIntent
  {
    internal Content.Intent Target;
    /// <summary>
    /// The request code and flags are ignored, so no earlier pending intent is matched or updated
    /// as Android does; each call just wraps the intent given.
    /// </summary>
    public static PendingIntent GetActivity(Content.Context context, int requestCode, Content.Intent intent, PendingIntentFlags flags) => new PendingIntent { Target = intent };
  }

  public enum DownloadVisibility { VisibleNotifyCompleted = 1 }
  public class DownloadManager
  {
    public class Request
    {
      internal Net.Uri Uri;
      internal string Folder, FileName;
      internal Dictionary<string, string> Headers = new Dictionary<string, string>();
      public Request(Net.Uri uri) { Uri = uri; }
      public Request AddRequestHeader(string header, string value) { if (value != null) Headers[header] = value; return this; }
      /// <summary>
      /// The description is dropped here, and media scanning does nothing.
      /// </summary>
      public Request SetDescription(string description) => this;
      public void AllowScanningByMediaScanner() { }
      /// <summary>
      /// Visibility is ignored; the outcome is always printed as a notification.
      /// </summary>
      public Request SetNotificationVisibility(DownloadVisibility visibility) => this;
      /// <summary>
      /// The file is saved under the phone's data folder, not under Android's external public
      /// directory.
      /// </summary>
      public Request SetDestinationInExternalPublicDir(string dirType, string subPath) { Folder = dirType; FileName = subPath; return this; }
    }

    /// <summary>
    /// Unlike Android, the download starts at once on the looper, and every request gets id 1.
    /// </summary>
    public long Enqueue(Request request)
    {
      Download(request);
      return 1;
    }

    // Runs on the looper as an async void method, so the phone counts it as work under way.
    async void Download(Request request)
    {
      using var client = new HttpClient(new HttpClientHandler { UseCookies = false });
      var message = new HttpRequestMessage(HttpMethod.Get, request.Uri.ToString());
      foreach (var h in request.Headers) message.Headers.TryAddWithoutValidation(h.Key, h.Value);
      using var response = await client.SendAsync(message);
      var dir = Path.Combine(Phone.DataDir, request.Folder);
      Directory.CreateDirectory(dir);
      // An HTML body counts as a failed download here, whereas Android's download manager saves
      // any successful response body.
      if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType == "text/html")
      {
        Phone.Print($"notification [Downloads] {request.FileName}: download unsuccessful ({(int)response.StatusCode})");
        return;
      }
      File.WriteAllBytes(Path.Combine(dir, request.FileName), await response.Content.ReadAsByteArrayAsync());
      Phone.Print($"notification [Downloads] {request.FileName}: download complete ({request.Folder}/{request.FileName})");
    }
  }
}

namespace Android.Content
{
  public class Context
  {
    public const string NotificationService = "notification";
    public string PackageName => Phone.Package;
    public PM.PackageManager PackageManager { get; } = new PM.PackageManager();
    /// <summary>
    /// Any other service name gives null in this stub, unlike Android. Each call gives a new
    /// manager.
    /// </summary>
    public object GetSystemService(string name) =>
      name == NotificationService ? App.NotificationManager.FromContext(this) : name == "download" ? new App.DownloadManager() : (object)null;
  }
  [Flags] public enum ActivityFlags { ClearTop = 0x4000000, NewTask = 0x10000000, SingleTop = 0x20000000 }
  public class Intent
  {
    internal Type Component;
    internal ActivityFlags Flags;
    public OS.Bundle Extras { get; internal set; }
    public Intent() { }
    public Intent(Context context, Type type) { Component = type; }
    public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
  }
}

namespace Android.Content.PM
{
  [Flags] public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }
  public enum PackageInfoFlags { MetaData = 0x80 }
  public enum Permission { Granted = 0, Denied = -1 }
  public class PackageInfo { public string VersionName { get; internal set; } }
  public class PackageManager
  {
    /// <summary>
    /// An unknown package throws a plain Exception naming NameNotFoundException in its message, not
    /// Android's PackageManager.NameNotFoundException type.
    /// </summary>
    public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) =>
      packageName == Phone.Package ? new PackageInfo { VersionName = Phone.VersionName } : throw new Exception("NameNotFoundException: " + packageName);
  }
}

namespace Android.OS
{
  public class Bundle
  {
    internal Dictionary<string, string> Values = new Dictionary<string, string>();
    public ICollection<string> KeySet() => Values.Keys;
    public string GetString(string key) => Values.TryGetValue(key, out var v) ? v : null;
  }
  public enum BuildVersionCodes { O = 26, Q = 29 }
  public static class Build
  {
    /// <summary>
    /// The SDK level is fixed at Q (29), so every version check sees Android 10.
    /// </summary>
    public static class VERSION { public static BuildVersionCodes SdkInt => BuildVersionCodes.Q; }
  }
  public static class Environment { public const string DirectoryDownloads = "Download"; }
  public static class Process
  {
    public static int MyPid() => System.Environment.ProcessId;
    public static void KillProcess(int pid) => Phone.End("process " + pid + " killed");
  }
}

namespace Android.Util
{
  public static class Log
  {
    public static void Debug(string tag, string format, params object[] args) => Phone.Log(tag, args.Length == 0 ? format : string.Format(format, args));
  }
}

namespace Android.Views
{
  [Flags] public enum WindowManagerFlags { Fullscreen = 0x400 }
  public class Window
  {
    internal WindowManagerFlags Flags;
    public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
    public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
  }
}

namespace Android.Widget
{
  public enum ToastLength { Short, Long }
  public class Toast
  {
    string text;
    public static Toast MakeText(Content.Context context, string text, ToastLength duration) => new Toast { text = text };
    /// <summary>
    /// The toast prints at once, and its length is ignored.
    /// </summary>
    public void Show() => Phone.Print("toast: " + text.Replace("\n", " "));
  }
}

namespace Android.Media
{
  public enum RingtoneType { Notification = 2 }
  public static class RingtoneManager
  {
    public static Net.Uri GetDefaultUri(RingtoneType type) => Net.Uri.Parse("content://settings/system/notification_sound");
  }
}

namespace Android.Net
{
  public class Uri
  {
    string value;
    public static Uri Parse(string uriString) => new Uri { value = uriString };
    public override string ToString() => value;
  }
}

namespace Android.Webkit
{
  public class CookieManager
  {
    public static CookieManager Instance { get; } = new CookieManager();
    public string GetCookie(string url)
    {
      var header = Phone.Cookies.GetCookieHeader(new System.Uri(url));
      return header == "" ? null : header;
    }
  }
}

namespace Android.Support.V4.App
{
  public static class NotificationCompat
  {
    public class Builder
    {
      readonly Android.App.Notification n = new Android.App.Notification();
      public Builder(Content.Context context, string channelId) { n.Channel = channelId; }
      public Builder SetSmallIcon(int icon) { Phone.Res(icon); return this; }
      public Builder SetContentTitle(string title) { n.Title = title; return this; }
      public Builder SetSound(Net.Uri sound) { n.Sound = sound.ToString(); return this; }
      public Builder SetContentText(string text) { n.Text = text; return this; }
      public Builder SetAutoCancel(bool autoCancel) => this;
      public Builder SetNumber(int number) { n.Number = number; return this; }
      public Builder SetContentIntent(Android.App.PendingIntent intent) { n.Intent = intent; return this; }
      public Android.App.Notification Build() => n;
    }
  }
}

namespace Android.Runtime
{
  [AttributeUsage(AttributeTargets.Assembly)]
  public class ResourceDesignerAttribute : Attribute
  {
    public string FullName;
    public bool IsApplication { get; set; }
    public ResourceDesignerAttribute(string fullName) { FullName = fullName; }
  }
}

namespace Android.Gms.Common
{
  public static class ConnectionResult { public const int Success = 0; }
  public class GoogleApiAvailability
  {
    public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();
    /// <summary>
    /// Play services always report success here, and no error code counts as resolvable by the
    /// user.
    /// </summary>
    public int IsGooglePlayServicesAvailable(Content.Context context) => ConnectionResult.Success;
    public bool IsUserResolvableError(int errorCode) => false;
    public string GetErrorString(int errorCode) => "error " + errorCode;
  }
}

namespace Java.Lang
{
  public class RuntimeException : Exception { }
  public class IllegalStateException : RuntimeException { }
}

namespace Firebase.Iid
{
  public class FirebaseInstanceId
  {
    public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();
    public string Token { get; internal set; }
  }
  [Obsolete] public class FirebaseInstanceIdService : Android.App.Service
  {
    [Obsolete] public virtual void OnTokenRefresh() { }
  }
}

namespace Firebase.Messaging
{
  public class RemoteMessage
  {
    public string From { get; internal set; }
    public IDictionary<string, string> Data { get; internal set; }
  }
  public class FirebaseMessagingService : Android.App.Service
  {
    public virtual void OnMessageReceived(RemoteMessage message) { }
  }
}

namespace ME.Leolin.Shortcutbadger
{
  public static class ShortcutBadger
  {
    public static bool ApplyCount(Android.Content.Context context, int badgeCount)
    {
      // Every count is accepted and true is returned, whereas the library returns false on
      // launchers that it cannot badge.
      Phone.Print(badgeCount > 0 ? "badge: " + badgeCount : "badge: none");
      return true;
    }
  }
}

namespace Plugin.DeviceInfo
{
  public class CrossDeviceInfo
  {
    public static CrossDeviceInfo Current { get; } = new CrossDeviceInfo();
    /// <summary>
    /// The model is a fixed name. The id is a random 16-character value made on first read and kept
    /// in the phone's data folder.
    /// </summary>
    public string Model => "StandIn Phone";
    public string Id
    {
      get
      {
        var file = Path.Combine(Phone.DataDir, "device-id");
        if (!File.Exists(file)) File.WriteAllText(file, Guid.NewGuid().ToString("N").Substring(0, 16));
        return File.ReadAllText(file);
      }
    }
  }
}

namespace Plugin.Permissions.Abstractions
{
  public enum Permission { Storage }
  public enum PermissionStatus { Denied, Granted }
}

namespace Plugin.Permissions
{
  using Plugin.Permissions.Abstractions;

  public class CrossPermissions
  {
    public static PermissionsImplementation Current => PermissionsImplementation.Current;
  }
  public class PermissionsImplementation
  {
    public static PermissionsImplementation Current { get; } = new PermissionsImplementation();
    TaskCompletionSource<Dictionary<Permission, PermissionStatus>> request;

    // The phone's user grants what the manifest declares, through the activity's callback.
    public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
    {
      // Whatever permissions are passed, only WRITE_EXTERNAL_STORAGE is checked, and the
      // activity's callback runs before the task is returned rather than after a dialog as on
      // Android.
      request = new TaskCompletionSource<Dictionary<Permission, PermissionStatus>>();
      var names = new[] { "android.permission.WRITE_EXTERNAL_STORAGE" };
      var granted = names.All(Phone.Permissions.Contains);
      Phone.Print("permission " + string.Join(",", permissions) + ": " + (granted ? "allowed" : "denied"));
      Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.OnRequestPermissionsResult(1, names,
        new[] { granted ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied });
      return request.Task;
    }

    public void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) =>
      request?.TrySetResult(new Dictionary<Permission, PermissionStatus> { [Permission.Storage] = grantResults[0] == Android.Content.PM.Permission.Granted ? PermissionStatus.Granted : PermissionStatus.Denied });
  }
}

namespace Plugin.CurrentActivity
{
  public class CrossCurrentActivity
  {
    public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();
    public Android.App.Activity Activity { get; private set; }
    public void Init(Android.App.Activity activity, Android.OS.Bundle bundle) => Activity = activity;
  }
}

namespace Xamarin.Essentials
{
  public enum BrowserLaunchMode { SystemPreferred, External }
  public static class Browser
  {
    public static Task OpenAsync(string uri, BrowserLaunchMode launchMode)
    {
      // The launch mode is ignored; the phone only prints which app opens the URI.
      PhoneStub.Phone.Open(new Uri(uri));
      return Task.CompletedTask;
    }
  }
}
