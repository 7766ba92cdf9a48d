// Stand-in for Hardcodet's WPF NotifyIcon (assembly TaskbarNotifyIcon), which no registry serves:
// the tray icon the dialer's MainWindow uses, built on H.NotifyIcon.Wpf's TaskbarIcon.
namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon { None, Info, Warning, Error }

    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            ShowNotification(title, message, (H.NotifyIcon.Core.NotificationIcon)symbol);
        }

        public void HideBalloonTip()
        {
            ClearNotifications();
        }
    }
}
