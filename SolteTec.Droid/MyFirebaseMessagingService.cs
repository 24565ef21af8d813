/*
 * Receives Firebase messages and turns their data payload into a local notification and a launcher
 * badge. Each message is read for "title", "body" and "badgeCnt" entries. The count is parsed as
 * an integer and used both as the notification number and the ShortcutBadger count. On Android 8
 * and later, the notification channel is created before every notification. Recreating an existing
 * channel leaves it in place, so later calls do not add channels.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Util;
using Android.Widget;
using Firebase.Messaging;
using System;

namespace SolteTec.Droid
{
  [Service]
  [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
  public class MyFirebaseMessagingService : FirebaseMessagingService
  {
    const string TAG = "MyFirebaseMsgService";
    const string CHANNEL_ID = "SolteTec_CHANNEL";
    const string channel_name = "SolteTec_CHANNEL";
    const string channel_description = "SolteTec_CHANNEL";

    public override void OnMessageReceived(RemoteMessage message)
    {
      base.OnMessageReceived(message);
      CreateNotificationChannel();
      Log.Debug(TAG, "From: " + message.From);
      Log.Debug(TAG, "Data: " + message.Data["badgeCnt"]);

      int badgeCnt = 0;
      string title = message.Data["title"];
      string messageBody = message.Data["body"];
      // Non-numeric text such as "abc" makes Convert.ToInt32 throw a FormatException.
      badgeCnt = Convert.ToInt32(message.Data["badgeCnt"]);
      Log.Debug(TAG, "Notification badgeCnt: " + badgeCnt);
      Log.Debug(TAG, "Notification Message Body: " + title);
      Log.Debug(TAG, "Notification Message Body: " + messageBody);

      SendNotification(title, messageBody, badgeCnt);

    }

    void SendNotification(string title, string messageBody, int badgeCnt)
    {
      var intent = new Intent(this, typeof(MainActivity));
      intent.AddFlags(ActivityFlags.ClearTop);
      intent.AddFlags(ActivityFlags.NewTask);
      intent.AddFlags(ActivityFlags.SingleTop);
      // ClearTop with SingleTop brings an already running MainActivity forward instead of stacking
      // a new copy. UpdateCurrent with request code 0 means each notification reuses and updates
      // the same pending intent.
      var pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.UpdateCurrent);

      Android.Net.Uri defaultSoundUri = RingtoneManager.GetDefaultUri(RingtoneType.Notification);

      var notificationBuilder = new NotificationCompat.Builder(this, CHANNEL_ID)
        .SetSmallIcon(Resource.Drawable.notification)
        .SetContentTitle(title)
        .SetSound(defaultSoundUri)
        .SetContentText(messageBody)
        .SetAutoCancel(true)
        .SetNumber(badgeCnt)
        .SetContentIntent(pendingIntent);

      var notificationManager = NotificationManager.FromContext(this);

      // The notification id is fixed at 0, so each message replaces the previous notification
      // instead of adding another.
      notificationManager.Notify(0, notificationBuilder.Build());

      ME.Leolin.Shortcutbadger.ShortcutBadger.ApplyCount(Android.App.Application.Context, badgeCnt);

    }

    void CreateNotificationChannel()
    {
      if (Build.VERSION.SdkInt < BuildVersionCodes.O)
      {
        // Notification channels are new in API 26 (and not a part of the
        // support library). There is no need to create a notification
        // channel on older versions of Android.
        return;
      }

      var channel = new NotificationChannel(CHANNEL_ID, channel_name, NotificationImportance.Default)
      {
        Description = channel_description
      };

      var notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
      notificationManager.CreateNotificationChannel(channel);
    }
  }
}
