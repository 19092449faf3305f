// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): PackIconKind, only the icon names
// that the program uses.
namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        AlertCircleOutline,
        ArrowLeftThinCircleOutline,
        ArrowRightThinCircleOutline,
        BoxOutline,
        Check,
        Close,
        ContentCopy,
        WindowMaximize,
        WindowRestore
    }
}
