/*
 * Shows an application icon in the Windows notification area whose menu and double-click call the
 * main window's show, refresh and settings actions, or the given exit callback. The icon appears
 * on construction and goes away on disposal.
 */
using System;
using System.Windows.Forms;
using Drawing = System.Drawing;

namespace StoreStatus.Windows;

public sealed class TrayService : IDisposable
{
    private readonly NotifyIcon _icon;

    public TrayService(MainWindow window, Action exit)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("显示设备", null, (_, _) => window.ShowFromTray());
        // The refresh handler is async, so the menu returns before the refresh completes.
        menu.Items.Add("立即刷新", null, async (_, _) => await window.RefreshNow());
        menu.Items.Add("设置", null, (_, _) => window.OpenSettings());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出", null, (_, _) => exit());

        _icon = new NotifyIcon
        {
            Icon = Drawing.SystemIcons.Application,
            Text = "Store Status",
            Visible = true,
            ContextMenuStrip = menu,
        };
        _icon.DoubleClick += (_, _) => window.ShowFromTray();
    }

    public void Dispose()
    {
        // Hiding first takes the icon out of the notification area before it is released.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
