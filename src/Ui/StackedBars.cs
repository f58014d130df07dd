/*
 * Draws a bar chart with one bar per slot, each bar stacked from segments whose brush and name
 * come from the same index. Set replaces the labels, tooltips, values, brushes and names together
 * and redraws. OnRender picks a round gridline step in multiples of Unit, scales bars to the
 * rounded-up top, thins the slot labels to fit, optionally draws a dashed reference line at Ref,
 * and shows a tooltip with the total and per-segment values for the hovered slot.
 */
using System.Windows;
using System.Windows.Media;
using Sentinel.Core;

namespace Sentinel.Ui;

/// <summary>Labelled vertical bars over time, optionally stacked by who or what, with a hover tooltip.</summary>
public sealed class StackedBars : Chart
{
	/// <summary>
	/// By default values are treated as millisecond spans.
	/// </summary>
	public Func<double, string> Format = v => Fmt.Span((long)v);
	/// <summary>
	/// Gridline steps are chosen as multiples of this, one hour in milliseconds by default.
	/// </summary>
	public double Unit = 3_600_000;
	/// <summary>
	/// A reference value above zero is drawn as a dashed line and counts toward the axis maximum.
	/// </summary>
	public double Ref;
	public string RefLabel = "";
	private string[] _labels = [];
	private string[] _tips = [];
	private double[][] _values = [];
	private Brush[] _brushes = [];
	private string[] _names = [];

	public StackedBars() => Height = 220;

	public void Set(string[] labels, string[] tips, double[][] values, Brush[] brushes, string[] names)
	{
		_labels = labels;
		_tips = tips;
		_values = values;
		_brushes = brushes;
		_names = names;
		InvalidateVisual();
	}

	protected override void OnRender(DrawingContext dc)
	{
		HitArea(dc);
		var width = ActualWidth;
		var height = ActualHeight;
		const double leftAxis = 46, bottomAxis = 22, topPad = 8;
		var plotW = width - leftAxis;
		var plotH = height - bottomAxis - topPad;
		if (plotW <= 0 || plotH <= 0 || _values.Length == 0) return;
		var max = Math.Max(_values.Max(v => v.Sum()), Ref);
		// Takes the first step whose four gridlines reach max, else 2000 units; e.g. max 10 h with
		// hourly Unit picks 3 h, because 3 × 4 = 12 ≥ 10.
		var step = new double[] { 0.25, 0.5, 1, 2, 3, 4, 6, 8, 12, 24, 50, 100, 250, 500, 1000 }.FirstOrDefault(s => s * Unit * 4 >= max, 2000) * Unit;
		// With all values zero the list would pick 0.25 units, so one whole Unit is used instead.
		if (max <= 0) step = Unit;
		// Rounds the top up to a whole step and never below one step, e.g. 10 h with a 3 h step
		// gives 12 h, and keeps the divisor nonzero.
		var top = Math.Max(step, Math.Ceiling(max / step) * step);
		var pen = new Pen(Kit.Line, 1);
		// The half-unit slack keeps the top gridline despite floating-point drift in v.
		for (double v = 0; v <= top + .5; v += step)
		{
			var y = topPad + plotH - v / top * plotH;
			dc.DrawLine(pen, new Point(leftAxis, y), new Point(width, y));
			// Whole hours are shown as "3h" when Unit is an hour; other values go through Format.
			var label = Text(v == 0 ? "0" : Unit == 3_600_000 && v % 3_600_000 == 0 ? $"{v / 3_600_000:0}h" : Format(v), 11, Kit.Faint);
			dc.DrawText(label, new Point(leftAxis - label.Width - 8, y - label.Height / 2));
		}
		var n = _values.Length;
		var slot = plotW / n;
		// Bars take 68% of their slot, between 2 and 46 px.
		var w = Math.Min(46, Math.Max(2, slot * 0.68));
		// Labels only every k-th bar so each label gets about 30 px, e.g. 60 bars over 600 px
		// gives every third.
		var every = (int)Math.Ceiling(n * 30 / plotW);
		// A pointer at the far right edge gives index n, which is rejected before the tooltip.
		var hit = Hover is { } h && h.X >= leftAxis ? (int)((h.X - leftAxis) / slot) : -1;
		for (int i = 0; i < n; i++)
		{
			var x = leftAxis + slot * i + (slot - w) / 2;
			var bottom = topPad + plotH;
			if (i == hit) dc.DrawRectangle(Kit.Alpha(Kit.Dim, 28), null, new Rect(leftAxis + slot * i, topPad, slot, plotH));
			for (int s = 0; s < _values[i].Length; s++)
			{
				var seg = _values[i][s] / top * plotH;
				if (seg <= 0) continue;
				// Segments taller than 3 px lose 0.6 px to leave a visible seam, and no segment
				// drawn is thinner than 0.5 px.
				dc.DrawRectangle(_brushes[s], null, new Rect(x, bottom - seg, w, Math.Max(.5, seg - (seg > 3 ? .6 : 0))));
				bottom -= seg;
			}
			if (i % Math.Max(1, every) == 0 && i < _labels.Length)
			{
				var t = Text(_labels[i], 11, Kit.Faint);
				dc.DrawText(t, new Point(leftAxis + slot * i + slot / 2 - t.Width / 2, topPad + plotH + 5));
			}
		}
		if (Ref > 0)
		{
			var y = topPad + plotH - Ref / top * plotH;
			dc.DrawLine(new Pen(Kit.Dim, 1) { DashStyle = new DashStyle([4, 4], 0) }, new Point(leftAxis, y), new Point(width, y));
			var l = Text(RefLabel, 11, Kit.Dim);
			dc.DrawText(l, new Point(width - l.Width - 4, y - l.Height - 2));
		}
		if (hit < 0 || hit >= n || Hover is not { } m) return;
		var lines = new List<string> { hit < _tips.Length ? _tips[hit] : "", "Total  " + Format(_values[hit].Sum()) };
		// A per-segment breakdown is added only when there is more than one series name, and only
		// for nonzero segments.
		if (_names.Length > 1)
			for (int s = 0; s < _values[hit].Length; s++)
				if (_values[hit][s] > 0) lines.Add(_names[s] + "  " + Format(_values[hit][s]));
		Tip(dc, m, lines.ToArray());
	}
}
