// Stand-in for the NinjaTrader 8 host API: only the NinjaScript types and members that src/ calls,
// plus the host's part of driving an indicator (states, bars, updates). Not NinjaTrader itself.

#region Using declarations
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
#endregion

namespace NinjaTrader.NinjaScript
{
	[AttributeUsage(AttributeTargets.Property)]
	public class NinjaScriptPropertyAttribute : Attribute
	{
	}

	public enum State
	{
		SetDefaults,
		Configure,
		DataLoaded,
		Historical,
		Realtime,
		Terminated
	}

	public enum Calculate
	{
		OnEachTick
	}

	public enum Priority
	{
		Medium
	}

	/// <summary>
	/// Values of one series, read by bars ago: [0] is the series' own current bar.
	/// </summary>
	public class Series<T>
	{
		internal readonly List<T> Values = new List<T>();

		public T this[int barsAgo]
		{
			get { return Values[Values.Count - 1 - barsAgo]; }
		}
	}
}

namespace NinjaTrader.NinjaScript.Indicators
{
	public class Indicator
	{
		private readonly List<Bars> series = new List<Bars> { new Bars() };

		public string Name { get; set; }
		public string Description { get; set; }
		public Calculate Calculate { get; set; }
		public bool IsOverlay { get; set; }
		public bool DrawOnPricePanel { get; set; }
		public bool DisplayInDataBox { get; set; }
		public bool PaintPriceMarkers { get; set; }
		public bool IsSuspendedWhileInactive { get; set; }

		public State State { get; private set; }
		public int BarsInProgress { get; private set; }
		public bool IsFirstTickOfBar { get; private set; }
		public Instrument Instrument { get; set; }

		public double TickSize
		{
			get { return Instrument.MasterInstrument.TickSize; }
		}

		public Bars[] BarsArray
		{
			get { return series.ToArray(); }
		}

		public int[] CurrentBars
		{
			get { return series.Select(b => b.Count - 1).ToArray(); }
		}

		public int CurrentBar
		{
			get { return series[BarsInProgress].Count - 1; }
		}

		public Series<double>[] Opens { get { return series.Select(b => b.Open).ToArray(); } }
		public Series<double>[] Highs { get { return series.Select(b => b.High).ToArray(); } }
		public Series<double>[] Lows { get { return series.Select(b => b.Low).ToArray(); } }
		public Series<double>[] Closes { get { return series.Select(b => b.Close).ToArray(); } }
		public Series<double>[] Volumes { get { return series.Select(b => b.Volume).ToArray(); } }
		public Series<DateTime>[] Times { get { return series.Select(b => b.Time).ToArray(); } }

		// The primary series.
		public Series<double> Open { get { return series[0].Open; } }
		public Series<double> High { get { return series[0].High; } }
		public Series<double> Low { get { return series[0].Low; } }
		public Series<double> Close { get { return series[0].Close; } }
		public Series<DateTime> Time { get { return series[0].Time; } }

		// Set by the chart the indicator is put on; all null without one.
		public ChartControl ChartControl { get; set; }
		public ChartPanel ChartPanel { get; set; }
		public ChartBars ChartBars { get; set; }
		public SharpDX.Direct2D1.RenderTarget RenderTarget { get; set; }
		public bool IsInHitTest { get; set; }
		public ObservableCollection<UIElement> UserControlCollection { get; set; }

		/// <summary>
		/// Adds an empty series that the host then fills, as BarsInProgress 1, 2, ...
		/// </summary>
		protected void AddDataSeries(BarsPeriodType periodType, int period)
		{
			series.Add(new Bars());
		}

		protected void Alert(string id, Priority priority, string message, string soundLocation, int rearmSeconds,
			System.Windows.Media.Brush backBrush, System.Windows.Media.Brush foreBrush)
		{
			Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss}  {1}", Time[0], message);
		}

		protected void ForceRefresh()
		{
			if (ChartControl != null)
				ChartControl.InvalidateVisual();
		}

		protected virtual void OnStateChange()
		{
		}

		protected virtual void OnBarUpdate()
		{
		}

		protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
		}

		public virtual void OnRenderTargetChanged()
		{
		}

		// ========== The host's part ==========

		public void SetState(State state)
		{
			State = state;
			OnStateChange();
		}

		/// <summary>
		/// One trade on series seriesIndex: it opens a new bar or, with newBar false, goes into
		/// the series' current bar. Then OnBarUpdate runs for that series.
		/// </summary>
		public void AddTick(int seriesIndex, DateTime time, double price, double volume, bool newBar)
		{
			series[seriesIndex].AddTick(time, price, volume, newBar);
			BarsInProgress = seriesIndex;
			IsFirstTickOfBar = newBar;
			OnBarUpdate();
		}
	}
}
