// Stand-in of Windows.UI.Xaml.Markup.IXamlMetadataProvider. Its members are called only by
// Windows' XAML parser, which the stand-in does not have, so it declares none.
namespace Windows.UI.Xaml.Markup
{
    public interface IXamlMetadataProvider
    {
    }
}
