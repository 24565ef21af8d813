/*
 * Contract for a platform service that sets or clears the app-icon badge.
 */
namespace SolteTec
{
    public interface IBadgeCount
    {
        void ClearBadge();
        void SetBadge(int badgeNumber, string title = null);
    }
}
