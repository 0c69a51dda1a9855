// Replacement of the unserved Extended WPF Toolkit (Xceed.Wpf.Toolkit): the toolkit's XAML namespace, mapped to the
// PropertyGrid's namespace (the XAML reaches Zoombox through its clr-namespace).
using System.Windows.Markup;

[assembly: XmlnsPrefix("http://schemas.xceed.com/wpf/xaml/toolkit", "xctk")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.PropertyGrid")]
