using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuaroLio.App.Services;

/// <summary>
/// The program's icon: the system's stock application icon, as no art ships with the program.
/// </summary>
public static class AppIcon
{
    public static System.Drawing.Icon TrayIcon => System.Drawing.SystemIcons.Application;

    /// <summary>The same icon for WPF windows, made once.</summary>
    public static ImageSource WindowIcon { get; } = CreateWindowIcon();

    private static ImageSource CreateWindowIcon()
    {
        var source = Imaging.CreateBitmapSourceFromHIcon(TrayIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        source.Freeze();
        return source;
    }
}
