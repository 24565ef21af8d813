/*
 * Implements IBadgeCount for the Xamarin.Forms DependencyService by passing counts straight to
 * ShortcutBadger with the application context, so clearing simply applies a count of zero.
 */
using Android.App;
using SolteTec.Droid;
using ME.Leolin.Shortcutbadger;

[assembly: Xamarin.Forms.Dependency(typeof(BadgeCount_Android))]
namespace SolteTec.Droid
{
  public class BadgeCount_Android : IBadgeCount
  {
    const string TAG = "BadgeCount_Android";
    const int BadgeNotificationId = int.MinValue;

    public void SetBadge(int badgeNumber, string title = null)
    {
      ShortcutBadger.ApplyCount(Application.Context, badgeNumber);
    }

    public void ClearBadge()
    {
      ShortcutBadger.ApplyCount(Application.Context, 0);
    }
  }
}
