/*
 * Draws the 16x16 tray icon: a dot coloured by the adapter status, with a smaller gold mark added
 * while notifications are unread.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace EasyAnalyzerGateway.ClientNotifications.Tray
{
    public enum ClientNotificationTrayServerStatus
    {
        Waiting,
        Online,
        Offline
    }

    public static class ClientNotificationTrayIconRenderer
    {
        /// <summary>A 16x16 icon: a dot coloured by the adapter status, with a mark while notifications are unread.</summary>
        public static Icon CreateTrayIcon(ClientNotificationTrayServerStatus status, bool hasUnread)
        {
            // Online is green and Offline is red; Waiting, or any other value, falls through to
            // orange.
            Color color = status == ClientNotificationTrayServerStatus.Online ? Color.LimeGreen
                : status == ClientNotificationTrayServerStatus.Offline ? Color.Red
                : Color.Orange;
            using (var bitmap = new Bitmap(16, 16))
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // A transparent background leaves only the dots visible in the tray.
                    g.Clear(Color.Transparent);
                    using (var brush = new SolidBrush(color))
                        g.FillEllipse(brush, 1, 3, 12, 12);
                    g.DrawEllipse(Pens.DimGray, 1, 3, 12, 12);
                    if (hasUnread)
                    {
                        g.FillEllipse(Brushes.Gold, 9, 0, 7, 7);
                        g.DrawEllipse(Pens.DarkOrange, 9, 0, 6, 6);
                    }
                }
                // GetHicon creates a new icon handle from the bitmap; the bitmap itself is
                // disposed when the using block ends.
                return Icon.FromHandle(bitmap.GetHicon());
            }
        }
    }
}
