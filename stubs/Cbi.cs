// Stand-in for the NinjaTrader 8 host API: the NinjaTrader.Cbi types that src/ calls. Not
// NinjaTrader itself.

#region Using declarations
using System;
using System.Globalization;
#endregion

namespace NinjaTrader.Cbi
{
	public class Instrument
	{
		public Instrument(double tickSize)
		{
			MasterInstrument = new MasterInstrument(tickSize);
		}

		public MasterInstrument MasterInstrument { get; private set; }
	}

	public class MasterInstrument
	{
		public MasterInstrument(double tickSize)
		{
			TickSize = tickSize;
		}

		public double TickSize { get; private set; }

		/// <summary>
		/// The price with as many decimals as the tick size has: 4502.5 at tick 0.25 reads
		/// "4502.50". roundToTick first moves it to the nearest tick.
		/// </summary>
		public string FormatPrice(double price, bool roundToTick = true)
		{
			if (roundToTick && TickSize > 0)
				price = Math.Round(price / TickSize) * TickSize;

			int decimals = (decimal.GetBits((decimal)TickSize)[3] >> 16) & 0xFF;
			return price.ToString("F" + decimals, CultureInfo.InvariantCulture);
		}
	}
}
