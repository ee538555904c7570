// Stand-in for the NinjaTrader 8 host API: the NinjaTrader.Data types that src/ calls. Not
// NinjaTrader itself.

#region Using declarations
using System;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.Data
{
	public enum BarsPeriodType
	{
		Tick
	}

	/// <summary>
	/// The bars of one series, oldest first.
	/// </summary>
	public class Bars
	{
		internal readonly Series<double> Open = new Series<double>();
		internal readonly Series<double> High = new Series<double>();
		internal readonly Series<double> Low = new Series<double>();
		internal readonly Series<double> Close = new Series<double>();
		internal readonly Series<double> Volume = new Series<double>();
		internal readonly Series<DateTime> Time = new Series<DateTime>();

		// One trading-hours template for every series: a trading day starts at 18:00 of the day
		// before, so Sunday 18:00 opens Monday's.
		internal readonly int SessionStartHour = 18;

		public int Count
		{
			get { return Time.Values.Count; }
		}

		public DateTime GetTime(int index)
		{
			return Time.Values[index];
		}

		internal void AddTick(DateTime time, double price, double volume, bool newBar)
		{
			if (newBar || Count == 0)
			{
				Open.Values.Add(price);
				High.Values.Add(price);
				Low.Values.Add(price);
				Close.Values.Add(price);
				Volume.Values.Add(volume);
				Time.Values.Add(time);
				return;
			}

			int last = Count - 1;
			High.Values[last] = Math.Max(High.Values[last], price);
			Low.Values[last] = Math.Min(Low.Values[last], price);
			Close.Values[last] = price;
			Volume.Values[last] += volume;
		}
	}

	public class SessionIterator
	{
		private readonly int sessionStartHour;

		public SessionIterator(Bars bars)
		{
			sessionStartHour = bars.SessionStartHour;
		}

		public DateTime GetTradingDay(DateTime time)
		{
			return time.Hour >= sessionStartHour ? time.Date.AddDays(1) : time.Date;
		}
	}
}
