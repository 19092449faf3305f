// Stand-in for FontAwesome.WPF: ImageAwesome, an image element for an icon. The program places it
// and sets nothing on it, so it is a plain WPF Image.
using System.Windows.Controls;

namespace FontAwesome.WPF
{
    public class ImageAwesome : Image
    {
    }
}
