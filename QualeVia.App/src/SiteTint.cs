/*
 * Maps a list position to one of eight fixed accent colours, wrapping by remainder so position 9
 * reuses the colour of position 1. BrushFor returns shared brushes built once, while SoftFor
 * builds a new faint brush on every call.
 */
using System;
using System.Windows.Media;

namespace QualeVia.App;

/// <summary>
/// 调色盘：按列表位置着色强调。
/// </summary>
public static class SiteTint
{
    private static readonly Color[] Colors =
    {
        Color.FromRgb(0x2E, 0x6B, 0x5C),
        Color.FromRgb(0x3D, 0x63, 0x8C),
        Color.FromRgb(0x8C, 0x5A, 0x3D),
        Color.FromRgb(0x6B, 0x4F, 0x7A),
        Color.FromRgb(0x7A, 0x6A, 0x35),
        Color.FromRgb(0x3F, 0x6F, 0x72),
        Color.FromRgb(0x7A, 0x45, 0x4B),
        Color.FromRgb(0x4F, 0x5C, 0x33)
    };

    private static readonly SolidColorBrush[] Brushes = Build();

    private static SolidColorBrush[] Build()
    {
        var list = new SolidColorBrush[Colors.Length];
        for (var i = 0; i < Colors.Length; i++)
        {
            var brush = new SolidColorBrush(Colors[i]);
            // Freezing makes each shared brush read-only and usable from any thread.
            brush.Freeze();
            list[i] = brush;
        }

        return list;
    }

    public static Brush BrushFor(int index)
    {
        // Negative positions reuse the positive slot: index -3 gives 3 % 8 = 3.
        return Brushes[Math.Abs(index) % Brushes.Length];
    }

    public static Brush SoftFor(int index)
    {
        var color = Colors[Math.Abs(index) % Colors.Length];
        // An alpha of 0x24 out of 0xFF keeps the hue but leaves it mostly transparent.
        var brush = new SolidColorBrush(Color.FromArgb(0x24, color.R, color.G, color.B));
        brush.Freeze();
        return brush;
    }
}
