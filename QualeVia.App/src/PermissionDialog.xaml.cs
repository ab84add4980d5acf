/*
 * Asks whether a site may use a device or browser permission. Allow and Block both close the
 * dialog; closing it any other way leaves Allowed false. Remember is offered only outside private
 * mode, where the shell keeps the answer.
 */
using System.Windows;
using QualeVia.Core.Models;

namespace QualeVia.App;

/// <summary>Themed site-permission prompt.</summary>
public partial class PermissionDialog : Window
{
    public PermissionDialog(string origin, SitePermissionKind kind, bool isPrivate)
    {
        InitializeComponent();
        OriginText.Text = origin;
        RequestText.Text = "此网站想要使用你的" + KindLabel(kind) + "。";
        // Private answers are never stored, so the remember choice is not offered there.
        RememberBox.Visibility = isPrivate ? Visibility.Collapsed : Visibility.Visible;
    }

    public bool Allowed { get; private set; }

    public bool Remember => RememberBox.Visibility == Visibility.Visible && RememberBox.IsChecked == true;

    internal static string KindLabel(SitePermissionKind kind) => kind switch
    {
        SitePermissionKind.Camera => "摄像头",
        SitePermissionKind.Microphone => "麦克风",
        SitePermissionKind.Location => "位置",
        SitePermissionKind.Notifications => "通知",
        SitePermissionKind.Clipboard => "剪贴板",
        _ => "权限"
    };

    private void OnAllow(object sender, RoutedEventArgs e)
    {
        Allowed = true;
        DialogResult = true;
    }

    private void OnBlock(object sender, RoutedEventArgs e)
    {
        Allowed = false;
        DialogResult = false;
    }
}
