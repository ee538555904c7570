// The host's part: what NinjaTrader does for the indicator. It creates FTVolumeProfileZone, takes
// it through its states and feeds it the trades of a file, one a line as
// "yyyy-MM-dd HH:mm:ss;price;volume" in time order, as bars of the 1-tick series and as 1-minute
// primary bars. The file's last 20 % of trades run in real time, where alerts fire; the host
// stand-in prints each one.

#region Using declarations
using System;
using System.Globalization;
using System.IO;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
#endregion

namespace Ejemplo
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("uso: Ejemplo.exe trades.csv");
				return 2;
			}

			string[] lineas = File.ReadAllLines(args[0]);

			FTVolumeProfileZone indicador = new FTVolumeProfileZone();
			indicador.Instrument = new Instrument(0.25);
			indicador.SetState(State.SetDefaults);
			indicador.SetState(State.Configure);
			indicador.SetState(State.DataLoaded);
			indicador.SetState(State.Historical);

			int inicioTiempoReal = lineas.Length * 4 / 5;
			DateTime barraActual = DateTime.MinValue;

			for (int i = 0; i < lineas.Length; i++)
			{
				if (i == inicioTiempoReal)
					indicador.SetState(State.Realtime);

				string[] campos = lineas[i].Split(';');
				DateTime tiempo = DateTime.ParseExact(campos[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
				double precio = double.Parse(campos[1], CultureInfo.InvariantCulture);
				double volumen = double.Parse(campos[2], CultureInfo.InvariantCulture);

				// A 1-minute bar is stamped with its close, so a trade at 09:30:15 goes into 09:31.
				DateTime barra = tiempo.Date.AddMinutes(Math.Floor(tiempo.TimeOfDay.TotalMinutes) + 1);
				indicador.AddTick(0, barra, precio, volumen, barra != barraActual);
				barraActual = barra;

				indicador.AddTick(1, tiempo, precio, volumen, true);
			}

			indicador.SetState(State.Terminated);
			return 0;
		}
	}
}
