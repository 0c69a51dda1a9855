// Replacement of the unserved Extended WPF Toolkit (Xceed.Wpf.Toolkit): the toolkit's XAML namespace, mapped to the
// namespaces of the two controls this replacement has (Zoombox, PropertyGrid).
using System.Windows.Markup;

[assembly: XmlnsPrefix("http://schemas.xceed.com/wpf/xaml/toolkit", "xctk")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.PropertyGrid")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.Zoombox")]
