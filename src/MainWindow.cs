/*
 * Builds the main device-list window in code and keeps it alive as a hidden window that the tray
 * can show again. A timer, the refresh button and the Loaded event all call RefreshNow, which
 * pulls peers and sends a heartbeat through the client. Remote desktop and restart act on the
 * selected row. Any ClientRevokedException from these calls goes to HandleRevoked, which deletes
 * the token and locks the list until OpenSettings completes with a configured state.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace StoreStatus.Windows;

public sealed class MainWindow : Window
{
    private readonly AppSettings _settings;
    private readonly StoreStatusClient _client;
    private readonly ListView _list = new();
    private readonly TextBlock _summary = new() { Foreground = Brushes.DimGray };
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick };
    private readonly DispatcherTimer _timer = new();
    /// <summary>
    /// Set only by ExitApplication, so the Closing handler lets the window actually close.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// Cleared on revocation; while false, Selected returns null, so menu actions and double-click
    /// do nothing.
    /// </summary>
    private bool _authorized = true;

    public MainWindow(AppSettings settings, StoreStatusClient client)
    {
        _settings = settings; _client = client;
        Title = "Store Status"; Width = 760; Height = 580; MinWidth = 620; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new DockPanel { Margin = new Thickness(20) };
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titles = new StackPanel();
        titles.Children.Add(new TextBlock { Text = "店铺设备", FontSize = 25, FontWeight = FontWeights.Bold });
        titles.Children.Add(_summary);
        header.Children.Add(titles);
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        var refresh = new Button { Content = "刷新", Padding = new Thickness(14, 7, 14, 7) };
        refresh.Click += async (_, _) => await RefreshNow();
        var settingsButton = new Button { Content = "设置", Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(8, 0, 0, 0) };
        settingsButton.Click += (_, _) => OpenSettings();
        actions.Children.Add(refresh); actions.Children.Add(settingsButton);
        Grid.SetColumn(actions, 1); header.Children.Add(actions);
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);

        DockPanel.SetDock(_error, Dock.Bottom); _error.Margin = new Thickness(0, 10, 0, 0); root.Children.Add(_error);
        var grid = new GridView();
        grid.Columns.Add(new GridViewColumn { Header = "状态", DisplayMemberBinding = new System.Windows.Data.Binding(nameof(StorePeer.StatusText)), Width = 90 });
        grid.Columns.Add(new GridViewColumn { Header = "店铺", DisplayMemberBinding = new System.Windows.Data.Binding(nameof(StorePeer.Name)), Width = 250 });
        grid.Columns.Add(new GridViewColumn { Header = "地址", DisplayMemberBinding = new System.Windows.Data.Binding(nameof(StorePeer.AddressText)), Width = 280 });
        _list.View = grid; _list.Margin = new Thickness(0, 20, 0, 0);
        _list.MouseDoubleClick += async (_, _) => await OpenRdp();
        var menu = new ContextMenu();
        var connect = new MenuItem { Header = "远程桌面" }; connect.Click += async (_, _) => await OpenRdp();
        var restart = new MenuItem { Header = "重启设备" }; restart.Click += async (_, _) => await RestartSelected();
        menu.Items.Add(connect); menu.Items.Add(restart);
        // Enables each menu item from the current selection when the menu opens; the handlers
        // check the selection again anyway.
        menu.Opened += (_, _) => { var peer = Selected; connect.IsEnabled = !string.IsNullOrWhiteSpace(peer?.RdpAddress); restart.IsEnabled = peer?.CanRestart == true; };
        _list.ContextMenu = menu;
        root.Children.Add(_list);
        Content = root;

        // Unless an exit was requested, closing only hides the window, so the app stays in the
        // tray.
        Closing += (_, e) => { if (!_exitRequested) { e.Cancel = true; Hide(); } };
        // The interval is clamped to at least 5 seconds: a setting of 2 gives 5, and the default
        // 15 stays 15.
        _timer.Interval = TimeSpan.FromSeconds(Math.Max(5, settings.RefreshSeconds));
        _timer.Tick += async (_, _) => await RefreshNow();
        _timer.Start();
        // On an unconfigured first run, the settings dialog opens instead of a refresh.
        Loaded += async (_, _) => { if (!_settings.IsConfigured) OpenSettings(); else await RefreshNow(); };
    }

    public async Task RefreshNow()
    {
        if (!_settings.IsConfigured) return;
        try {
            // The list updates only after both calls succeed; a failed heartbeat leaves the
            // previous list in place and shows the error.
            var peers = await _client.FetchPeers(); await _client.Heartbeat();
            _authorized = true; _list.IsEnabled = true; _list.ItemsSource = peers;
            // For example, 3 connected peers out of 5 shows as 3 / 5 followed by the local time.
            _summary.Text = $"{peers.Count(p => p.Connected)} / {peers.Count} 在线 · {DateTime.Now:HH:mm:ss}";
            _error.Text = "";
        } catch (ClientRevokedException) { HandleRevoked(); } catch (Exception ex) { _error.Text = ex.Message; }
    }

    public void ShowFromTray() { Show(); WindowState = WindowState.Normal; Activate(); }
    public void ExitApplication() { _exitRequested = true; Application.Current.Shutdown(); }
    public void OpenSettings()
    {
        // The dialog is owned by this window only while it is visible; when opened from the tray
        // it has no owner.
        var window = new SettingsWindow(_settings, _client) { Owner = IsVisible ? this : null };
        if (window.ShowDialog() != true || !_settings.IsConfigured) return;
        // After a confirmed dialog with a configured state, this undoes the lock set by
        // HandleRevoked and restarts the timer; the refresh runs without being awaited.
        _authorized = true; _list.IsEnabled = true; _timer.Start(); _ = RefreshNow();
    }

    private StorePeer? Selected => _authorized ? _list.SelectedItem as StorePeer : null;
    private async Task OpenRdp()
    {
        var peer = Selected; if (string.IsNullOrWhiteSpace(peer?.RdpAddress)) return;
        try {
            // The heartbeat runs first, so a revoked device is caught before Remote Desktop is
            // launched.
            await _client.Heartbeat();
            Process.Start(new ProcessStartInfo("mstsc.exe", "/v:" + peer.RdpAddress) { UseShellExecute = true });
        } catch (ClientRevokedException) { HandleRevoked(); } catch (Exception ex) { _error.Text = ex.Message; }
    }

    private async Task RestartSelected()
    {
        var peer = Selected; if (peer?.CanRestart != true) return;
        if (MessageBox.Show("确认重启 " + peer.Name + "？", "Store Status", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Refreshes after the restart request so the row's new status appears.
        try { await _client.Restart(peer.Id); await RefreshNow(); } catch (ClientRevokedException) { HandleRevoked(); } catch (Exception ex) { _error.Text = ex.Message; }
    }

    private void HandleRevoked()
    {
        // Stops polling and removes the stored token, which keeps IsConfigured false until a token
        // is stored again.
        _authorized = false;
        _timer.Stop();
        CredentialStore.Instance.Delete();
        _list.SelectedItem = null;
        _list.ItemsSource = Array.Empty<StorePeer>();
        _list.IsEnabled = false;
        _summary.Text = "设备已被吊销";
        _error.Text = "设备已被吊销，请重新注册。";
    }
}
