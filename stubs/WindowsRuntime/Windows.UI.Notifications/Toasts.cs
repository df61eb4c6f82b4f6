// Stand-in of Windows.UI.Notifications' toasts. The notification centre's stand-in is standard
// output: showing a toast writes one line "Toast [<tag>]: <text> | <text> ..." with the texts of
// its <text> elements.
using System;
using System.Linq;
using Windows.Data.Xml.Dom;

namespace Windows.UI.Notifications
{
    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
        }

        public XmlDocument Content { get; }

        public string Tag { get; set; } = "";
    }

    public sealed class ToastNotifier
    {
        internal ToastNotifier()
        {
        }

        public void Show(ToastNotification notification)
        {
            var texts = notification.Content.Document.GetElementsByTagName("text").Cast<global::System.Xml.XmlNode>().Select(t => t.InnerText);
            Console.WriteLine($"Toast [{notification.Tag}]: {string.Join(" | ", texts)}");
        }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier()
        {
            return new ToastNotifier();
        }
    }
}
