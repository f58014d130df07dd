/*
 * Draws one day of device use as a row of blocks per device on a shared 24-hour axis that starts
 * at dayStart. Set stores the data, sizes the control to the number of rows and asks for a redraw.
 * OnRender maps each millisecond time to an x position, draws each lane with its blocks, hour
 * labels every three hours and a "now" line, then finds the block under the pointer and shows its
 * app, times and length.
 */
using System.Windows;
using System.Windows.Media;
using Sentinel.Core;

namespace Sentinel.Ui;

/// <summary>A day's activity as one row of blocks per device on a shared clock axis, flagged uses marked, hover for detail.</summary>
public sealed class DayTimeline : Chart
{
	/// <summary>One use of a device by an app, clipped to the day.</summary>
	public sealed record Block(int Device, long Start, long End, string App, bool Flagged);

	private List<Block> _blocks = [];
	private int[] _devices = [];
	private long _from, _now;
	private const double Label = 92, RowH = 30, Gap = 10, Top = 4;

	public void Set(List<Block> blocks, int[] devices, long dayStart, long now)
	{
		_blocks = blocks;
		_devices = devices;
		_from = dayStart;
		_now = now;
		// Each row takes RowH plus Gap and the extra 22 leaves room for hour labels under the last
		// row, e.g. 3 devices give 4 + 3 × 40 + 22 = 146.
		Height = Top + devices.Length * (RowH + Gap) + 22;
		InvalidateVisual();
	}

	protected override void OnRender(DrawingContext dc)
	{
		HitArea(dc);
		var width = ActualWidth - Label;
		if (width <= 0) return;
		// Maps milliseconds since dayStart onto the plot, where 86,400,000 ms is one day, so noon
		// lands at Label + width / 2.
		double Scale(long t) => Label + (t - _from) / 86_400_000.0 * width;
		var axisY = Top + _devices.Length * (RowH + Gap);
		for (int r = 0; r < _devices.Length; r++)
		{
			var y = Top + r * (RowH + Gap);
			var label = Text(Device.Names[_devices[r]], 12, Kit.Dim);
			dc.DrawText(label, new Point(0, y + (RowH - label.Height) / 2));
			var lane = new Rect(Label, y, width, RowH);
			dc.DrawRoundedRectangle(Kit.Panel2, null, lane, 5, 5);
			// Clipping to the rounded lane keeps blocks inside the lane and its corners.
			dc.PushClip(new RectangleGeometry(lane, 5, 5));
			foreach (var b in _blocks.Where(b => b.Device == _devices[r]))
			{
				var x = Scale(b.Start);
				// A minimum of 2 px keeps very short uses visible.
				var w = Math.Max(2, Scale(b.End) - x);
				dc.DrawRectangle(Kit.DevBrush[b.Device], null, new Rect(x, y, w, RowH));
				// Flagged uses get a 3 px strip along the block's top edge.
				if (b.Flagged) dc.DrawRectangle(Kit.Fg, null, new Rect(x, y, w, 3));
			}
			dc.Pop();
		}
		for (int h = 0; h <= 24; h += 3)
		{
			var x = Label + width * h / 24;
			var t = Text($"{h:00}:00", 11, Kit.Faint);
			// Clamping keeps the 00:00 and 24:00 labels inside the plot instead of half off either
			// end.
			dc.DrawText(t, new Point(Math.Clamp(x - t.Width / 2, Label, Label + width - t.Width), axisY));
			if (h is > 0 and < 24) dc.DrawLine(new Pen(Kit.Line, 1), new Point(x, Top), new Point(x, axisY - Gap));
		}
		// The "now" line is drawn only when now falls strictly inside the shown day.
		if (_now > _from && _now < _from + 86_400_000)
		{
			var x = Scale(_now);
			dc.DrawLine(new Pen(Kit.Accent, 1.5), new Point(x, Top - 2), new Point(x, axisY - Gap + 2));
		}
		if (Hover is not { } m || m.X < Label || m.Y < Top || m.Y > axisY) return;
		// A pointer in the gap below a lane counts as that lane; a pointer exactly at axisY gives
		// row = device count, which the next line rejects.
		var row = (int)((m.Y - Top) / (RowH + Gap));
		if (row < 0 || row >= _devices.Length) return;
		var at = _from + (long)((m.X - Label) / width * 86_400_000);
		// Four pixels of tolerance expressed in milliseconds, e.g. an 800 px plot gives 432,000
		// ms, so thin blocks can still be hovered.
		var reach = 4 / width * 86_400_000;
		// Blocks that really contain the pointer win over near misses, and among those the longest
		// one wins.
		var hit = _blocks.Where(b => b.Device == _devices[row] && at >= b.Start - reach && at <= b.End + reach)
			.OrderByDescending(b => at >= b.Start && at <= b.End).ThenByDescending(b => b.End - b.Start).FirstOrDefault();
		if (hit is null) return;
		Tip(dc, m, hit.App, $"{Device.Names[hit.Device]}  ·  {Fmt.Local(hit.Start):HH:mm:ss} – {Fmt.Local(hit.End):HH:mm:ss}",
			Fmt.Span(hit.End - hit.Start) + (hit.Flagged ? "  ·  flagged" : ""));
	}
}
