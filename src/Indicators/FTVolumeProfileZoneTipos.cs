#region Using declarations
using System;
using System.Collections.Generic;
#endregion

// LORVETRO-VolumeProfileZone: perfil de volumen por niveles y tipos de las señales VSA.

namespace NinjaTrader.NinjaScript.Indicators
{
	/// <summary>
	/// One volume profile: volume per price level, grouped by tickSize × agrupacionTicks. The data
	/// side adds ticks while OnRender reads the levels, so both go through the same lock.
	/// </summary>
	public class PerfilSesionTick
	{
		private readonly Dictionary<double, double> niveles = new Dictionary<double, double>();

		public double MaxVolumenNivel { get; private set; }
		public double PrecioMax { get; private set; }
		public double PrecioMin { get; private set; }
		public double PrecioPOC { get; private set; }
		public double PrecioVAH { get; private set; }
		public double PrecioVAL { get; private set; }
		public int BarraInicio { get; private set; }
		public int BarraFin { get; private set; }
		public bool RequiereRecalculo { get; private set; }

		/// <summary>
		/// The key and time name the period for the caller, which keeps its own copy of them.
		/// </summary>
		public PerfilSesionTick(DateTime clave, DateTime tiempo, int barra)
		{
			BarraInicio = barra;
			BarraFin = barra;
		}

		public bool EstaVacio
		{
			get { return MaxVolumenNivel <= 0; }
		}

		/// <summary>
		/// A copy of the levels as (price, volume), so drawing never walks the live dictionary.
		/// </summary>
		public IEnumerable<KeyValuePair<double, double>> Niveles
		{
			get { lock (niveles) return new List<KeyValuePair<double, double>>(niveles); }
		}

		public void AgregarTick(double precio, double volumen, double tickSize, int agrupacionTicks, DateTime tiempo, int barra)
		{
			// Same rule as RedondearPrecioANivel: the nearest multiple of the grouped step,
			// rounded to 10 decimals so that equal levels give identical keys.
			double tamano = tickSize * Math.Max(1, agrupacionTicks);
			double nivel = tamano > 0 ? Math.Round(Math.Round(precio / tamano) * tamano, 10) : precio;

			lock (niveles)
			{
				bool primero = niveles.Count == 0;
				double acumulado;
				niveles.TryGetValue(nivel, out acumulado);
				acumulado += volumen;
				niveles[nivel] = acumulado;

				MaxVolumenNivel = Math.Max(MaxVolumenNivel, acumulado);
				PrecioMax = primero ? nivel : Math.Max(PrecioMax, nivel);
				PrecioMin = primero ? nivel : Math.Min(PrecioMin, nivel);
				BarraFin = Math.Max(BarraFin, barra);
				RequiereRecalculo = true;
			}
		}

		/// <summary>
		/// POC is the level with the most volume. From there the value area takes in the next level
		/// above or below, whichever holds more, until it holds areaValorPct percent of the volume.
		/// </summary>
		public void CalcularAreaDeValor(int areaValorPct)
		{
			lock (niveles)
			{
				RequiereRecalculo = false;
				if (niveles.Count == 0)
					return;

				List<double> precios = new List<double>(niveles.Keys);
				precios.Sort();

				int poc = 0;
				double total = 0;
				for (int i = 0; i < precios.Count; i++)
				{
					total += niveles[precios[i]];
					if (niveles[precios[i]] > niveles[precios[poc]])
						poc = i;
				}

				double objetivo = total * areaValorPct / 100.0;
				double acumulado = niveles[precios[poc]];
				int abajo = poc;
				int arriba = poc;

				while (acumulado < objetivo && (abajo > 0 || arriba < precios.Count - 1))
				{
					double volArriba = arriba < precios.Count - 1 ? niveles[precios[arriba + 1]] : -1;
					double volAbajo = abajo > 0 ? niveles[precios[abajo - 1]] : -1;

					if (volArriba >= volAbajo)
						acumulado += niveles[precios[++arriba]];
					else
						acumulado += niveles[precios[--abajo]];
				}

				PrecioPOC = precios[poc];
				PrecioVAH = precios[arriba];
				PrecioVAL = precios[abajo];
			}
		}
	}

	public enum TipoSenalVSA
	{
		AbsCompra,
		AbsVenta,
		TestCompra,
		TestVenta,
		SpringCompra,
		UpthrustVenta,
		ClimaxCompra,
		ClimaxVenta
	}

	public enum TipoPrealertaVSA
	{
		Ninguna,
		AbsCompra,
		AbsVenta,
		SpringCompra,
		UpthrustVenta
	}

	/// <summary>
	/// A confirmed signal on a closed bar, drawn at Precio.
	/// </summary>
	public class SenalVSA
	{
		public int Barra { get; private set; }
		public TipoSenalVSA Tipo { get; private set; }
		public double Precio { get; private set; }
		public int Puntaje { get; private set; }

		public SenalVSA(int barra, TipoSenalVSA tipo, double precio, int puntaje)
		{
			Barra = barra;
			Tipo = tipo;
			Precio = precio;
			Puntaje = puntaje;
		}
	}

	/// <summary>
	/// An absorption waiting for its test, spring or upthrust. One object per side is reused.
	/// </summary>
	public class EventoAbsorcionVSA
	{
		public bool Activo { get; set; }
		public bool Compra { get; set; }
		public int BarraInicio { get; set; }
		public int BarraBarrido { get; set; }
		public double NivelBase { get; set; }
		public double ZonaInterior { get; set; }
		public double Extremo { get; set; }
		public double VolumenAbs { get; set; }
		public double RelVolAbs { get; set; }
		public bool HuboBarrido { get; set; }

		/// <summary>
		/// Ends the event and resets the rest; -100000 marks that no sweep is recorded.
		/// </summary>
		public void Limpiar()
		{
			Activo = false;
			Compra = false;
			BarraInicio = 0;
			BarraBarrido = -100000;
			NivelBase = 0;
			ZonaInterior = 0;
			Extremo = 0;
			VolumenAbs = 0;
			RelVolAbs = 0;
			HuboBarrido = false;
		}
	}
}
