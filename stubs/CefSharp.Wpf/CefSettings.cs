// Stand-in for CefSharp.Wpf: the engine settings that the WPF control's start passes to
// Cef.Initialize.
namespace CefSharp.Wpf
{
    public class CefSettings : CefSettingsBase
    {
    }
}
