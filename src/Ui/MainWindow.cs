/*
 * The main window lists the pages by Title and shows one at a time; while the licence does not let Sentinel run, only
 * the Licence page. The badge is a small topmost window in a corner of the screen showing which devices are in use.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sentinel.Core;

namespace Sentinel.Ui;

public sealed class MainWindow : Window
{
    readonly PageBase[] _pages =
    [
        new NowPage(), new LogPage(), new AppsPage(), new ChartsPage(), new FlaggedPage(), new ControlsPage(), new SettingsPage(), new LicencePage(),
    ];
    readonly StackPanel _nav = new() { Margin = new Thickness(12, 18, 12, 18) };
    readonly TextBlock _heading = Kit.T("", 22, bold: true);
    readonly ContentControl _body = new();
    PageBase? _page;
    LiveData? _last;

    public MainWindow()
    {
        Title = "Sentinel";
        Width = 1120;
        Height = 780;
        MinWidth = 860;
        MinHeight = 520;
        Background = Kit.Panel2;

        _heading.Margin = new Thickness(0, 0, 0, 14);
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(22, 18, 22, 22),
            Content = Kit.Stack(0, _heading, _body),
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(scroll, 1);
        grid.Children.Add(_nav);
        grid.Children.Add(scroll);
        Content = grid;

        Kit.Navigate = Open;
        Licensing.Changed += Gate;
        // Closing the window leaves Sentinel in the notification area.
        Closing += (_, e) =>
        {
            e.Cancel = true;
            Hide();
        };
        Gate();
    }

    /// <summary>The pages the licence allows: all of them, or only the Licence page.</summary>
    IEnumerable<PageBase> Allowed => _pages.Where(p => Licensing.Status.CanRun || p is LicencePage);

    void Gate()
    {
        _nav.Children.Clear();
        var name = Kit.T("Sentinel", 18, bold: true);
        name.Margin = new Thickness(10, 0, 0, 16);
        _nav.Children.Add(name);
        foreach (var page in Allowed)
        {
            var item = new Border
            {
                Tag = page, Padding = new Thickness(10, 7, 10, 7), CornerRadius = new CornerRadius(6),
                Background = Brushes.Transparent, Cursor = Cursors.Hand, Child = Kit.T(page.Title, 13.5),
            };
            item.MouseLeftButtonUp += (_, _) => Open(page.Title);
            _nav.Children.Add(item);
        }
        Open(_page is not null && Allowed.Contains(_page) ? _page.Title : Allowed.First().Title);
    }

    /// <summary>Shows the page with that Title, if the licence allows it.</summary>
    void Open(string title)
    {
        var page = Allowed.FirstOrDefault(p => p.Title == title);
        if (page is null) return;
        _page = page;
        _heading.Text = page.Title;
        _body.Content = page;
        foreach (var item in _nav.Children.OfType<Border>())
            item.Background = item.Tag == page ? Kit.Panel : Brushes.Transparent;
        page.Shown();
        if (_last is not null) page.Update(_last);
    }

    public void Update(LiveData d)
    {
        _last = d;
        _page?.Update(d);
    }
}

/// <summary>A small window in a corner of the screen, above everything, while a device is in use.</summary>
public sealed class Badge : Window
{
    readonly StackPanel _devices = new() { Orientation = Orientation.Horizontal };
    string _shown = "";

    public Badge()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Content = new Border
        {
            Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 6, 4, 6), Child = _devices,
        };
    }

    public void Update(WatchStatus status, Settings cfg, bool allowed)
    {
        var devices = Enumerable.Range(0, Device.Count).Where(status.InUse).ToList();
        if (!cfg.IndicatorOn || !allowed || devices.Count == 0)
        {
            _shown = "";
            Hide();
            return;
        }

        var key = string.Join(",", devices) + ":" + cfg.IndicatorCorner;
        if (key == _shown) return;
        _shown = key;
        _devices.Children.Clear();
        foreach (var device in devices)
        {
            var glyph = Kit.Glyph(Kit.DevGlyph[device], 16, Kit.DevBrush[device]);
            glyph.Margin = new Thickness(0, 0, 6, 0);
            glyph.ToolTip = Device.Names[device] + " in use";
            _devices.Children.Add(glyph);
        }
        Show();
        UpdateLayout();
        // Corners 0 to 3: top left, top right, bottom right, bottom left.
        var area = SystemParameters.WorkArea;
        Left = cfg.IndicatorCorner is 0 or 3 ? area.Left + 12 : area.Right - ActualWidth - 12;
        Top = cfg.IndicatorCorner is 0 or 1 ? area.Top + 12 : area.Bottom - ActualHeight - 12;
    }
}
