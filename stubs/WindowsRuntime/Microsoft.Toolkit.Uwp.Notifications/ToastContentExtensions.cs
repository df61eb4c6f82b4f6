// Stand-in of the Windows-only part of the Microsoft.Toolkit.Uwp.Notifications package:
// ToastContent.GetXml(), which its net5.0 build lacks. The package's GetContent() builds the
// toast's XML; this loads it into a Windows.Data.Xml.Dom.XmlDocument.
using Windows.Data.Xml.Dom;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public static class ToastContentExtensions
    {
        public static XmlDocument GetXml(this ToastContent content)
        {
            var document = new XmlDocument();
            document.LoadXml(content.GetContent());
            return document;
        }
    }
}
