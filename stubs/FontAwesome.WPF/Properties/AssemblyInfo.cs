// Stand-in for FontAwesome.WPF: the XAML namespace of its controls.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]
[assembly: XmlnsPrefix("http://schemas.fontawesome.io/icons/", "fa")]
