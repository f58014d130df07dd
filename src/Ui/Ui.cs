/*
 * Picker is a Border that shows the current option's text and colour dot. On each click it
 * rebuilds a popup list from the current options; choosing a row closes the popup, updates the
 * selection and raises Picked with the index. PageBase is the base for pages: they receive live
 * data through Update and a call to Shown when they become visible. Its Load runs background work
 * and uses a counter so only the newest call's result is shown.
 */
using Sentinel.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using WpfCursors = System.Windows.Input.Cursors;

namespace Sentinel.Ui;

/// <summary>
/// A dropdown styled like the rest of the UI: a flat item and a popup card, not System.Windows.Controls.ComboBox.
/// </summary>
public sealed class Picker : Border
{
    /// <summary>
    /// Raised only by a click on a popup row, never by SetOptions or Select, and carries the chosen
    /// index.
    /// </summary>
    public event Action<int> Picked;

    readonly TextBlock _text = Kit.T("", 12.5);
    readonly Ellipse _dot = Kit.Dot(Brushes.Transparent, 8);
    readonly Popup _popup = new() { StaysOpen = false, AllowsTransparency = true,
        Placement = PlacementMode.Bottom, VerticalOffset = 4 };

    (string Text, Brush Swatch)[] _options = Array.Empty<(string, Brush)>();

    /// <summary>
    /// -1 means nothing is selected; Select also stores -1 for any index outside the current
    /// options.
    /// </summary>
    public int Selected { get; private set; } = -1;

    public Picker(double width = 150)
    {
        Width = width;
        Background = Kit.Panel2;
        CornerRadius = new(6);
        Padding = new(10, 5, 8, 5);
        Cursor = WpfCursors.Hand;

        // Segoe MDL2 Assets' 0xE70D is Chevron Down.
        var chevron = new TextBlock
        {
            Text = "\uE70D", FontFamily = new("Segoe MDL2 Assets"), FontSize = 9,
            Foreground = Kit.Dim, VerticalAlignment = VerticalAlignment.Center,
        };

        var content = new DockPanel();
        DockPanel.SetDock(chevron, Dock.Right);
        content.Children.Add(chevron);
        _dot.Margin = new(0, 0, 7, 0);
        DockPanel.SetDock(_dot, Dock.Left);
        content.Children.Add(_dot);
        content.Children.Add(_text);

        Child = content;
        _popup.PlacementTarget = this;

        // Marking the click handled keeps parent elements from also reacting to it.
        MouseLeftButtonUp += (_, e) => { e.Handled = true; Open(); };
    }

    public void SetOptions(IEnumerable<(string Text, Brush Swatch)> options, int selected)
    {
        _options = options.ToArray();
        Select(selected);
    }

    public void Select(int index)
    {
        // Negative or out-of-range indexes, including any index while there are no options, become
        // -1, which shows the placeholder text and hides the dot.
        Selected = index is >= 0 && index < _options.Length ? index : -1;
        _text.Text = Selected < 0 ? "Choose…" : _options[Selected].Text;
        _dot.Fill = Selected < 0 ? null : _options[Selected].Swatch;
        _dot.Visibility = Selected >= 0 && _options[Selected].Swatch is not null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    void Open()
    {
        var stack = new StackPanel();

        for (var i = 0; i < _options.Length; i++)
        {
            // Copies the loop variable so each row's click handler keeps its own index instead of
            // the final value of i.
            var index = i;

            var label = Kit.T(_options[i].Text, 12.5);

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var swatch = _options[i].Swatch;
            if (swatch is not null)
            {
                var dot = Kit.Dot(swatch, 8);
                dot.Margin = new(0, 0, 7, 0);
                row.Children.Add(dot);
            }
            row.Children.Add(label);

            var item = new Border
            {
                Padding = new(10, 6, 14, 6), CornerRadius = new(5),
                Background = Brushes.Transparent, Cursor = WpfCursors.Hand, Child = row,
            };
            item.MouseEnter += (_, _) => item.Background = Kit.Panel2;
            item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
            item.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                _popup.IsOpen = false;
                Select(index);
                Picked?.Invoke(index);
            };
            stack.Children.Add(item);
        }

        // MinWidth follows the picker's current rendered width so the card is at least as wide as
        // the picker; past 320 pixels the list scrolls.
        _popup.Child = new Border
        {
            Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new(1),
            CornerRadius = new(8), Padding = new(4), MinWidth = ActualWidth, MaxHeight = 320,
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack },
        };
        _popup.IsOpen = true;
    }
}

/// <summary>A page of the window.</summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }

    /// <summary>Receives the latest live data.</summary>
    public virtual void Update(LiveData d) { }

    /// <summary>Runs whenever this page becomes the visible one.</summary>
    public virtual void Shown() { }

    /// <summary>
    /// Runs work off the UI thread and shows its result, unless a later call has started since.
    /// Failures are logged.
    /// </summary>
    protected async void Load<T>(Func<T> work, Action<T> show)
    {
        // Each call takes a new ticket before the work starts and compares it after the await.
        // Exceptions from either work or show are logged, and because the method is async void,
        // callers cannot await or catch them.
        var mine = ++_loading;
        try
        {
            var data = await Task.Run(work);
            // Otherwise a slower answer overwrites a faster one, and navigating quickly
            // sometimes shows the page you left.
            if (mine == _loading) { show(data); }
        }
        catch (Exception e) { Log.Write($"{GetType().Name}: {e}"); }
    }

    /// <summary>
    /// Ticket of the most recent Load call; it only ever increases.
    /// </summary>
    int _loading;
}
