using System.Windows;
using System.Windows.Controls;

namespace Sentinel.Ui;

/// <summary>
/// A table built on a Grid. The first row holds the column headings over a thin
/// rule, and each data row below it is sized to its content. A table with no rows
/// shows a single line saying so.
///
/// Columns are star widths, so a table fills its page whatever size it is.
/// </summary>
public sealed class GridList : Grid
{
    readonly (string Header, double Width, bool Right)[] _cols;

    /// <summary>Width is a star weight. The columns share the table's width in proportion to it.</summary>
    public GridList(params (string Header, double Width, bool Right)[] cols)
    {
        _cols = cols;
        foreach (var c in cols) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Width, GridUnitType.Star) });
        SetRows([]);
    }

    /// <summary>Every row is Auto, so a grid with nothing in it is still its header.</summary>
    public void SetRows(IReadOnlyList<object[]> rows, string empty = "Nothing to show yet.")
    {
        Children.Clear();
        RowDefinitions.Clear();
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < _cols.Length; i++) Add(Kit.T(_cols[i].Header, 11.5, Kit.Dim, bold: true), 0, i, top: 0, bottom: 8);
        var line = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetColumnSpan(line, _cols.Length);
        Children.Add(line);

        if (rows.Count == 0)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var t = Kit.T(empty, 12.5, Kit.Faint, italic: true);
            t.Margin = new Thickness(0, 10, 0, 4);
            Grid.SetRow(t, 1); Grid.SetColumnSpan(t, _cols.Length);
            Children.Add(t);
            return;
        }
        for (var r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var c = 0; c < _cols.Length && c < rows[r].Length; c++)
            {
                FrameworkElement cell = rows[r][c] as FrameworkElement
                    ?? Kit.T(rows[r][c]?.ToString() ?? "", 12.5, c == 0 ? Kit.Fg : Kit.Dim);
                Add(cell, r + 1, c, top: 6, bottom: 2);
            }
        }
    }

    void Add(FrameworkElement cell, int row, int col, double top, double bottom)
    {
        cell.Margin = new Thickness(col == 0 ? 0 : 8, top, 0, bottom);
        cell.HorizontalAlignment = _cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        cell.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(cell, row); Grid.SetColumn(cell, col);
        Children.Add(cell);
    }
}
