// Stand-in for the NinjaTrader 8 host API: the chart types that src/ calls, each a linear map of
// its panel. Not NinjaTrader itself.

#region Using declarations
using System;
using System.Windows;
#endregion

namespace NinjaTrader.Gui.Chart
{
	public class ChartPanel
	{
		public int X { get; set; }
		public int Y { get; set; }
		public int W { get; set; }
		public int H { get; set; }
	}

	/// <summary>
	/// The chart: a WPF element whose panel shows the bars of ChartBars side by side.
	/// </summary>
	public class ChartControl : UIElement
	{
		/// <summary>
		/// The centre of the bar's slot: bars FromIndex to ToIndex share the panel's width.
		/// </summary>
		public float GetXByBarIndex(ChartBars chartBars, int barIndex)
		{
			return chartBars.Panel.X + (barIndex - chartBars.FromIndex + 0.5f) * chartBars.BarWidth;
		}
	}

	public class ChartBars
	{
		internal readonly ChartPanel Panel;

		public ChartBars(ChartPanel panel, int fromIndex, int toIndex)
		{
			Panel = panel;
			FromIndex = fromIndex;
			ToIndex = toIndex;
		}

		public int FromIndex { get; private set; }
		public int ToIndex { get; private set; }

		internal float BarWidth
		{
			get { return Panel.W / (float)Math.Max(1, ToIndex - FromIndex + 1); }
		}

		/// <summary>
		/// The bar under x, or -1 outside the bars shown.
		/// </summary>
		public int GetBarIdxByX(ChartControl chartControl, int x)
		{
			int index = FromIndex + (int)Math.Floor((x - Panel.X) / BarWidth);
			return index < FromIndex || index > ToIndex ? -1 : index;
		}
	}

	/// <summary>
	/// The price axis: maxValue at the panel's top, minValue at its bottom.
	/// </summary>
	public class ChartScale
	{
		private readonly ChartPanel panel;
		private readonly double minValue;
		private readonly double maxValue;

		public ChartScale(ChartPanel panel, double minValue, double maxValue)
		{
			this.panel = panel;
			this.minValue = minValue;
			this.maxValue = maxValue;
		}

		public float GetYByValue(double value)
		{
			return (float)(panel.Y + (maxValue - value) / (maxValue - minValue) * panel.H);
		}
	}
}
