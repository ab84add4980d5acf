/*
 * Saves what the smoke run shows as PNG files. An open popup is rendered from its child visual,
 * since a popup lives in its own native window. A whole window is copied from the screen's pixels
 * with GDI, because rendering the WPF visual tree leaves WebView2's hosted native area blank; the
 * window must therefore be visible and on top when it is captured.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QualeVia.App;

/// <summary>截图：弹出层按可视树渲染，整窗按屏幕像素拷贝。</summary>
public static class ScreenCapture
{
    private const int SourceCopy = 0x00CC0020;      // SRCCOPY
    private const int CaptureBlt = 0x40000000;      // CAPTUREBLT: include layered windows

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint hdc);
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(nint hwnd, out NativeRect rect);
    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleBitmap(nint hdc, int width, int height);
    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint gdiObject);
    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BitBlt(nint destination, int x, int y, int width, int height, nint source, int sourceX, int sourceY, int operation);
    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(nint gdiObject);
    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteDC(nint hdc);

    /// <summary>
    /// Renders the open popup's child at its own DPI and writes it to <paramref name="path"/>;
    /// false when the popup is closed, has no laid-out child, or the write fails.
    /// </summary>
    public static bool TryCapturePopup(Popup popup, string path)
    {
        try
        {
            if (popup is not { IsOpen: true, Child: FrameworkElement child }) return false;
            child.UpdateLayout();
            if (child.ActualWidth < 1 || child.ActualHeight < 1) return false;
            var dpi = VisualTreeHelper.GetDpi(child);
            var bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(child.ActualWidth * dpi.DpiScaleX),
                (int)Math.Ceiling(child.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX,
                dpi.PixelsPerInchY,
                PixelFormats.Pbgra32);
            bitmap.Render(child);
            SavePng(bitmap, path);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Copies the window's screen rectangle, frame included, to <paramref name="path"/>; false
    /// when the window has no native handle yet, is minimized, or GDI or the write fails.
    /// </summary>
    public static bool TryCaptureWindow(Window window, string path)
    {
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero || window.WindowState == WindowState.Minimized) return false;
            if (!GetWindowRect(hwnd, out var rect)) return false;
            var width = rect.Right - rect.Left;
            var height = rect.Bottom - rect.Top;
            if (width <= 0 || height <= 0) return false;

            var screen = GetDC(IntPtr.Zero);
            if (screen == IntPtr.Zero) return false;
            var memory = IntPtr.Zero;
            var bitmap = IntPtr.Zero;
            try
            {
                memory = CreateCompatibleDC(screen);
                bitmap = CreateCompatibleBitmap(screen, width, height);
                if (memory == IntPtr.Zero || bitmap == IntPtr.Zero) return false;
                var previous = SelectObject(memory, bitmap);
                var copied = BitBlt(memory, 0, 0, width, height, screen, rect.Left, rect.Top, SourceCopy | CaptureBlt);
                // The bitmap must be out of the memory DC before WPF reads it.
                SelectObject(memory, previous);
                if (!copied) return false;
                var source = Imaging.CreateBitmapSourceFromHBitmap(
                    bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                SavePng(source, path);
                return true;
            }
            finally
            {
                if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
                if (memory != IntPtr.Zero) DeleteDC(memory);
                ReleaseDC(IntPtr.Zero, screen);
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Writes <paramref name="image"/> as a PNG, creating the folder and replacing any file.</summary>
    internal static void SavePng(BitmapSource image, string path)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var file = File.Create(path);
        encoder.Save(file);
    }
}
