/*
 * A horizontal day picker: two arrow glyphs move a day offset either side of a centred label. Each
 * accepted step relabels the bar and raises Changed, so listeners can reread Day.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Sentinel.Ui;

/// <summary>
/// Steps day by day. Future days do not exist, so the forward arrow stops at
/// today rather than offering an empty day.
/// </summary>
public sealed class DayBar : StackPanel
{
    /// <summary>
    /// Days from today, which stays zero or below. For example, two clicks back give -2, and Day is
    /// then today minus two days.
    /// </summary>
    int _offset;
    public DateTime Day => Core.Fmt.Today.AddDays(_offset);
    public event Action? Changed;

    readonly TextBlock _label = Kit.T("", 13.5, bold: true);

    public DayBar()
    {
        Orientation = Orientation.Horizontal;
        Children.Add(Arrow("\uE76B", -1));
        _label.VerticalAlignment = VerticalAlignment.Center;
        _label.MinWidth = 150; _label.TextAlignment = TextAlignment.Center;
        Children.Add(_label);
        Children.Add(Arrow("\uE76C", 1));
        // Passing false fills the label without raising Changed, because no listener can be
        // attached yet.
        Refresh(false);
    }

    UIElement Arrow(string glyph, int step)
    {
        var t = new TextBlock
        {
            Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12,
            Foreground = Kit.Dim, VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(10, 8, 10, 8), Cursor = Cursors.Hand, Background = Brushes.Transparent
        };
        t.MouseLeftButtonUp += (_, _) =>
        {
            // At today (0), a forward step would give 1, so the click is dropped and nothing is
            // raised.
            if (_offset + step > 0) return;
            _offset += step; Refresh(true);
        };
        return t;
    }

    void Refresh(bool raise)
    {
        _label.Text = _offset == 0 ? "Today" : _offset == -1 ? "Yesterday" : Day.ToString("ddd d MMM yyyy");
        if (raise) Changed?.Invoke();
    }
}
