/*
 * On each new primary bar, the just-closed bar is scored on its range, close position, wicks and
 * volume against averages of earlier bars, which can flag climax (CLX) and absorption (ABS)
 * signals. An ABS opens a buy or sell event, and later bars check that event for a spring/upthrust
 * or a test until VentanaTestVSA bars have passed. Signals live in senalesVSA keyed by bar index,
 * one per bar, ranked by PrioridadVSA. In realtime the live bar is also scored with looser
 * thresholds into a single pre-alert state. OnBarUpdate sends primary-series updates to prior-day
 * tracking and these checks. Secondary-series updates go to VWAP, manual volume and session/weekly
 * profile accumulation.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.Data;
using NinjaTrader.Core;
using SharpDX;
using SharpDX.Direct2D1;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class FTVolumeProfileZone : Indicator
    {
    	#region VSA - Absorción de volumen

    	/// <summary>
    	/// Runs from OnBarUpdate only on the first tick of a primary bar, when index 1 is the bar
    	/// that just closed. The result depends on fields shared with the event processors and the
    	/// pre-alert, such as the last-signal bar indexes and the two absorption events.
    	/// </summary>
    	private void EvaluarVSAEnBarraCerrada()
    	{
    		if (!MostrarVSA || CurrentBars == null || CurrentBars.Length == 0)
    			return;

    		// The user settings are clamped so the baseline has at least 10 bars and the
    		// comparison window at least 2 bars.
    		int periodo = Math.Max(10, PeriodoVolumenVSA);
    		int comparacion = Math.Max(2, BarrasComparacionVSA);

    		// The loops below read back to index 1+periodo and comparacion+2, so enough history
    		// must exist. For example, periodo 20 and comparacion 3 need CurrentBars[0] >= 29.
    		if (CurrentBars[0] < periodo + comparacion + 6)
    			return;

    		// barra[1] = última barra cerrada. barra[0] = barra actual, no se toca.
    		int idx = CurrentBars[0] - 1;
    		// The same closed bar is never scored twice, even if the first-tick path runs again
    		// for the same index.
    		if (idx == ultimaBarraVSAEvaluada)
    			return;
    		ultimaBarraVSAEvaluada = idx;

    		double volumen = Volumes[0][1];
    		double volMed = 0;
    		double rangoMed = 0;

    		// The baseline uses bars 2..periodo+1 and leaves out the scored bar, so its own volume
    		// cannot raise its reference. Each range is floored at one tick.
    		for (int j = 2; j < 2 + periodo; j++)
    		{
    			volMed += Volumes[0][j];
    			rangoMed += Math.Max(TickSize, Highs[0][j] - Lows[0][j]);
    		}

    		volMed /= periodo;
    		rangoMed /= periodo;

    		// An instrument or period with zero volume would make relVol undefined, so evaluation
    		// stops.
    		if (volMed <= 0 || rangoMed <= 0)
    			return;

    		double open = Opens[0][1];
    		double high = Highs[0][1];
    		double low = Lows[0][1];
    		double close = Closes[0][1];
    		// Flooring the range at one tick keeps every ratio below finite. A bar with high equal
    		// to low gets a range of one tick.
    		double rango = Math.Max(TickSize, high - low);

    		double cuerpoAbs = Math.Abs(close - open);
    		// The close position is 0 at the low and 1 at the high, and the wick values are
    		// fractions of the range. For low 100, high 102, open 101.5 and close 101.8: rango 2,
    		// cierrePos 0.9, mechaInf 0.75, mechaSup 0.1, relCuerpo 0.15.
    		double cierrePos = (close - low) / rango;
    		double mechaInf = (Math.Min(open, close) - low) / rango;
    		double mechaSup = (high - Math.Max(open, close)) / rango;
    		double relVol = volumen / volMed;
    		double relCuerpo = cuerpoAbs / rango;

    		// The prior extremes cover bars 2..comparacion+1. Seeding from bar 2 makes the first
    		// loop pass a no-op.
    		double previoMinimo = Lows[0][2];
    		double previoMaximo = Highs[0][2];
    		double avgRangoPrevio = 0;

    		for (int j = 2; j < 2 + comparacion; j++)
    		{
    			previoMinimo = Math.Min(previoMinimo, Lows[0][j]);
    			previoMaximo = Math.Max(previoMaximo, Highs[0][j]);
    			avgRangoPrevio += Math.Max(TickSize, Highs[0][j] - Lows[0][j]);
    		}

    		avgRangoPrevio /= comparacion;

    		// These values measure how far the bar pokes past the prior extreme, and they are zero
    		// when it does not.
    		double largoInf = Math.Max(0, previoMinimo - low);
    		double largoSup = Math.Max(0, high - previoMaximo);
    		bool barreInf = low < previoMinimo;
    		bool barreSup = high > previoMaximo;

    		// A buy-side sweep must stay shallow, at most 0.35 of the average range under the
    		// prior low. The bar must then close in its upper part or leave a 30% lower wick, with
    		// a body of no more than 62% of the range. With rangoMed 4, the sweep can be at most
    		// 1.4 points.
    		bool limiteCompra =
    			barreInf &&
    			largoInf <= rangoMed * 0.35 &&
    			(cierrePos >= 0.58 || mechaInf >= 0.30) &&
    			relCuerpo <= 0.62;

    		bool limiteVenta =
    			barreSup &&
    			largoSup <= rangoMed * 0.35 &&
    			(cierrePos <= 0.42 || mechaSup >= 0.30) &&
    			relCuerpo <= 0.62;

    		// Without a sweep, the low must still come within a quarter of the average range above
    		// the prior low, with a strong close and a lower wick. This is exclusive with
    		// limiteCompra because it requires !barreInf.
    		bool enRangoCompra =
    			!barreInf &&
    			low <= previoMinimo + rangoMed * 0.25 &&
    			cierrePos >= 0.62 &&
    			mechaInf >= 0.20;

    		bool enRangoVenta =
    			!barreSup &&
    			high >= previoMaximo - rangoMed * 0.25 &&
    			cierrePos <= 0.38 &&
    			mechaSup >= 0.20;

    		// haciaArriba is true when the close of bar 2 is below the close comparacion bars
    		// earlier, or when the window made a lower low than bar comparacion+2. haciaAbajo is
    		// the mirror.
    		bool haciaArriba =
    			Closes[0][2] < Closes[0][comparacion + 2] ||
    			previoMinimo < Lows[0][comparacion + 2];

    		bool haciaAbajo =
    			Closes[0][2] > Closes[0][comparacion + 2] ||
    			previoMaximo > Highs[0][comparacion + 2];

			// Contexto institucional: aumenta confianza, nunca bloquea por sí solo.
			int contextoCompra = PuntajeContextoVSA(idx, low, close);
			// Each side earns 0–3 context points. The buy side is measured at the low and the sell
			// side at the high, both together with the close.
			int contextoVenta = PuntajeContextoVSA(idx, high, close);

			// CLX: expansión de rango + volumen extremo.
			if (relVol >= VolumenRelativoCLX &&
				rango >= rangoMed * 1.35 &&
				idx - ultimaClimaxBarra >= Math.Max(3, CooldownAbsVSA / 2))
			{
				// When the volume and range gates pass, a close in the bottom 40% with haciaArriba
				// flags ClimaxVenta, and a close in the top 60% with haciaAbajo flags
				// ClimaxCompra. The cooldown uses integer division, so CooldownAbsVSA 5 gives
				// max(3, 2) = 3 bars. These signals are scored 5 plus context.
				if (cierrePos <= 0.40 && haciaArriba)
				{
					RegistrarSenalVSA(idx, TipoSenalVSA.ClimaxVenta, high + rango * 0.18, 5 + contextoVenta);
					ultimaClimaxBarra = idx;
				}
				else if (cierrePos >= 0.60 && haciaAbajo)
				{
					RegistrarSenalVSA(idx, TipoSenalVSA.ClimaxCompra, low - rango * 0.18, 5 + contextoCompra);
					ultimaClimaxBarra = idx;
				}
			}

			// Absorción VSA puntuada.
			int puntajeCompra = 0;

			// The point tally is built for each side. Volume gives 2, direction 1, the zone 3 or 2
			// (sweep and in-range exclude each other), wick 1, close 1 and range 1. That makes 9
			// before context and at most 12 with it.
			if (relVol >= VolumenRelativoABS) puntajeCompra += 2;
			if (haciaArriba) puntajeCompra++;
			if (limiteCompra) puntajeCompra += 3;
			else if (enRangoCompra) puntajeCompra += 2;
			if (mechaInf >= 0.30) puntajeCompra++;
			if (cierrePos >= 0.60) puntajeCompra++;
			if (rango >= rangoMed * 0.85) puntajeCompra++;
			puntajeCompra += contextoCompra;

			int puntajeVenta = 0;

			if (relVol >= VolumenRelativoABS) puntajeVenta += 2;
			if (haciaAbajo) puntajeVenta++;
			if (limiteVenta) puntajeVenta += 3;
			else if (enRangoVenta) puntajeVenta += 2;
			if (mechaSup >= 0.30) puntajeVenta++;
			if (cierrePos <= 0.40) puntajeVenta++;
			if (rango >= rangoMed * 0.85) puntajeVenta++;
			puntajeVenta += contextoVenta;

			// The strict score comparison means a tie produces no ABS on either side. Cooldown
			// counts bars since the last buy ABS, and that counter is also read by the pre-alert.
			bool absCompra =
				relVol >= VolumenRelativoABS &&
				(limiteCompra || enRangoCompra) &&
				puntajeCompra >= PuntajeMinimoVSA &&
				puntajeCompra > puntajeVenta &&
				!(idx - ultimaSenalCompraBarra < CooldownAbsVSA);

			bool absVenta =
				relVol >= VolumenRelativoABS &&
				(limiteVenta || enRangoVenta) &&
				puntajeVenta >= PuntajeMinimoVSA &&
				puntajeVenta > puntajeCompra &&
				!(idx - ultimaSenalVentaBarra < CooldownAbsVSA);

			// ABS busca test.
			if (absCompra)
			{
				// A CLX already stored on this bar is replaced here, because ABS has a higher
				// priority. The stored low and inner zone, 55% of the range above the low, become
				// the reference for the event that follows.
				RegistrarSenalVSA(idx, TipoSenalVSA.AbsCompra, low - rango * 0.22, puntajeCompra);
				ultimaAbsCompraBarra = idx;
				ultimaAbsCompraNivel = low;
				ultimaAbsCompraZonaAlta = low + (rango * 0.55);
				ultimaSenalCompraBarra = idx;
				IniciarEventoAbsorcionCompra(idx, low, rango, volumen, relVol);
			}
			else if (absVenta)
			{
				// This mirrors the buy side. The zone extends 55% of the range below the high.
				RegistrarSenalVSA(idx, TipoSenalVSA.AbsVenta, high + rango * 0.22, puntajeVenta);
				ultimaAbsVentaBarra = idx;
				ultimaAbsVentaNivel = high;
				ultimaAbsVentaZonaBaja = high - (rango * 0.55);
				ultimaSenalVentaBarra = idx;
				IniciarEventoAbsorcionVenta(idx, high, rango, volumen, relVol);
			}

			// The events run after a new one may have started. A new event has age 0, so it waits
			// for later bars.
			ProcesarEventosAbsorcionVSA(
				idx, open, high, low, close, rango,
				cierrePos, mechaInf, mechaSup,
				relVol, volumen, volMed, rangoMed,
				contextoCompra, contextoVenta
			);

			// Trimming runs last so it sees any signal just added.
			RecortarSenalesVSA(idx);
    	}
    	/// <summary>
    	/// A single reused object holds the buy event, so a new ABS overwrites any event still in
    	/// progress. The -100000 value marks that no sweep bar has been recorded yet.
    	/// </summary>
    	private void IniciarEventoAbsorcionCompra(int barra, double minimo, double rango, double volumen, double relVol)
    	{
    		if (eventoAbsCompra == null)
    			eventoAbsCompra = new EventoAbsorcionVSA();

    		eventoAbsCompra.Activo = true;
    		eventoAbsCompra.Compra = true;
    		eventoAbsCompra.BarraInicio = barra;
    		eventoAbsCompra.BarraBarrido = -100000;
    		eventoAbsCompra.NivelBase = minimo;
    		eventoAbsCompra.ZonaInterior = minimo + (rango * 0.55);
    		eventoAbsCompra.Extremo = minimo;
    		// Volume is floored at 1 and relVol at 0.01, so the later 0.72×, 0.55× and 0.68×
    		// comparisons always have a positive reference.
    		eventoAbsCompra.VolumenAbs = Math.Max(1, volumen);
    		eventoAbsCompra.RelVolAbs = Math.Max(0.01, relVol);
    		eventoAbsCompra.HuboBarrido = false;
    	}
    	/// <summary>
    	/// This mirrors the buy event, with the inner zone below the high. For high 50 and range 2,
    	/// ZonaInterior is 48.9.
    	/// </summary>
    	private void IniciarEventoAbsorcionVenta(int barra, double maximo, double rango, double volumen, double relVol)
    	{
    		if (eventoAbsVenta == null)
    			eventoAbsVenta = new EventoAbsorcionVSA();

    		eventoAbsVenta.Activo = true;
    		eventoAbsVenta.Compra = false;
    		eventoAbsVenta.BarraInicio = barra;
    		eventoAbsVenta.BarraBarrido = -100000;
    		eventoAbsVenta.NivelBase = maximo;
    		eventoAbsVenta.ZonaInterior = maximo - (rango * 0.55);
    		eventoAbsVenta.Extremo = maximo;
    		eventoAbsVenta.VolumenAbs = Math.Max(1, volumen);
    		eventoAbsVenta.RelVolAbs = Math.Max(0.01, relVol);
    		eventoAbsVenta.HuboBarrido = false;
    	}
    	/// <summary>
    	/// The buy processor receives only the lower wick and buy context, and the sell processor
    	/// receives only the upper wick and sell context.
    	/// </summary>
    	private void ProcesarEventosAbsorcionVSA(
    		int barra,
    		double o, double h, double l, double c,
    		double rango, double cierrePos, double mechaInf,
    		double mechaSup, double relVol, double volumen,
    		double avgVol, double avgRango, int contextoCompra,
    		int contextoVenta)
    	{
    		ProcesarEventoCompraVSA(
    			barra, h, l, c, rango, cierrePos, mechaInf,
    			relVol, volumen, avgRango, contextoCompra
    		);

    		ProcesarEventoVentaVSA(
    			barra, h, l, c, rango, cierrePos, mechaSup,
    			relVol, volumen, avgRango, contextoVenta
    		);
    	}
    	/// <summary>
    	/// The buy event runs its steps in order: age gate, invalidation, sweep tracking, spring
    	/// check, then test check. A spring returns early, so a single bar can never also produce a
    	/// test.
    	/// </summary>
    	private void ProcesarEventoCompraVSA(
    		int barra,
    		double h, double l, double c,
    		double rango, double cierrePos, double mechaInf,
    		double relVol, double volumen, double avgRango,
    		int contextoCompra)
    	{
    		if (eventoAbsCompra == null || !eventoAbsCompra.Activo)
    			return;

    		int edad = barra - eventoAbsCompra.BarraInicio;

    		// The ABS bar and the bar after it are skipped. An ABS at bar 100 is first checked at
    		// bar 102.
    		if (edad < 2)
    			return;

    		// Past the window the event is dropped without a signal.
    		if (edad > VentanaTestVSA)
    		{
    			eventoAbsCompra.Limpiar();
    			return;
    		}

    		double tick = TickSize;
    		double soporte = eventoAbsCompra.Extremo;

    		// For example, with tick 0.25 and avgRango 2, the cutoff is max(4, 2.5) = 4. A low
    		// more than 4 below the base then ends the event.
    		double severidad = Math.Max(
    			tick * 16,
    			avgRango * 1.25
    		);

    		bool stopPorLimite = l < eventoAbsCompra.NivelBase - severidad;

    		// The event also ends on a strong sell bar, defined as a close more than 0.45 average
    		// range under the base, in the bottom 32% of the bar, on at least 1.1× average volume.
    		bool stopPorVentaInmediata =
    			c < eventoAbsCompra.NivelBase - avgRango * 0.45 &&
    			cierrePos <= 0.32 &&
    			relVol >= 1.1;

    		if (stopPorLimite || stopPorVentaInmediata)
    		{
    			eventoAbsCompra.Limpiar();
    			return;
    		}

    		// Extremo only moves down. Each new low more than a tick under it marks the sweep and
    		// becomes the new support.
    		if (l < soporte - tick)
    		{
    			eventoAbsCompra.HuboBarrido = true;
    			eventoAbsCompra.BarraBarrido = barra;
    			eventoAbsCompra.Extremo = l;
    		}

    		// Both volume checks compare against the ABS bar. The spring check is looser (72%)
    		// than the test check (55%).
    		bool volumenBajoSpring =
    			volumen <= eventoAbsCompra.VolumenAbs * 0.72 ||
    			relVol <= Math.Min(1.05, eventoAbsCompra.RelVolAbs * 0.68);

    		bool volumenBajoTest =
    			volumen <= eventoAbsCompra.VolumenAbs * 0.55 ||
    			relVol <= 0.82;

    		// Spring alcista:
    		// perfora soporte y vuelve arriba.
    		if (eventoAbsCompra.HuboBarrido)
    		{
    			// A spring needs the extreme more than a tick under the base. The close must be
    			// back above the base by two ticks and by 10% of the average range, with rejection
    			// shown by the close or wick, and quiet volume or relVol within
    			// VolumenMaxSpringVSA.
    			bool dentro = eventoAbsCompra.Extremo < eventoAbsCompra.NivelBase - tick;

    			bool vuelveArriba =
    				c > eventoAbsCompra.NivelBase + tick * 2;

    			bool confirma =
    				c >= eventoAbsCompra.NivelBase + avgRango * 0.10;

    			bool rechazoAbajo =
    				cierrePos >= 0.55 ||
    				mechaInf >= 0.28;

    			bool volOkSpring =
    				volumenBajoSpring ||
    				relVol <= VolumenMaxSpringVSA;

    			if (dentro && vuelveArriba && confirma && rechazoAbajo && volOkSpring)
    			{
    				int puntajeSpring = 8 + contextoCompra;

    				// The marker sits below the lower of the bar's low and the recorded extreme.
    				RegistrarSenalVSA(
    					barra,
    					TipoSenalVSA.SpringCompra,
    					Math.Min(l, eventoAbsCompra.Extremo) - rango * 0.22,
    					puntajeSpring
    				);

    				// Resetting the ABS bar to the sentinel after a confirmed spring means that
    				// ABS no longer counts as recent.
    				eventoAbsCompra.Limpiar();
    				ultimaAbsCompraBarra = -100000;
    				return;
    			}
    		}

    		// Test de soporte sin perforar o con perforación mínima.
    		double tolTest = Math.Max(tick * 8, avgRango * 0.35);

    		// The low must fall between base minus tolerance and inner zone plus tolerance. For
    		// base 100, zone 101.1 and tol 2, that means a low between 98 and 103.1.
    		bool toca =
    			l <= eventoAbsCompra.ZonaInterior + tolTest &&
    			l >= eventoAbsCompra.NivelBase - tolTest;

    		// Once a sweep goes more than two ticks under the base without springing, tests are
    		// blocked for the rest of the event.
    		bool stopLimpio =
    			!eventoAbsCompra.HuboBarrido ||
    			eventoAbsCompra.Extremo >= eventoAbsCompra.NivelBase - tick * 2;

    		bool cierreRecupera =
    			cierrePos >= 0.60 &&
    			c > eventoAbsCompra.NivelBase + tick * 2;

    		// A test scores 7 plus context, and PrioridadVSA ranks it below a spring.
    		if (toca && stopLimpio && cierreRecupera && volumenBajoTest)
    		{
    			int puntajeTest = 7 + contextoCompra;

    			RegistrarSenalVSA(
    				barra,
    				TipoSenalVSA.TestCompra,
    				l - rango * 0.20,
    				puntajeTest
    			);

    			eventoAbsCompra.Limpiar();
    			ultimaAbsCompraBarra = -100000;
    		}
    	}
    	/// <summary>
    	/// This mirrors the buy processor with prices reversed. Extremo only moves up, and the
    	/// immediate-buy stop needs a close in the top 32% (cierrePos &gt;= 0.68).
    	/// </summary>
    	private void ProcesarEventoVentaVSA(
    		int barra,
    		double h, double l, double c,
    		double rango, double cierrePos, double mechaSup,
    		double relVol, double volumen, double avgRango,
    		int contextoVenta)
    	{
    		if (eventoAbsVenta == null || !eventoAbsVenta.Activo)
    			return;

    		int edad = barra - eventoAbsVenta.BarraInicio;

    		if (edad < 2)
    			return;

    		if (edad > VentanaTestVSA)
    		{
    			eventoAbsVenta.Limpiar();
    			return;
    		}

    		double tick = TickSize;
    		double resistencia = eventoAbsVenta.Extremo;

    		double severidad = Math.Max(
    			tick * 16,
    			avgRango * 1.25
    		);

    		// For example, with tick 0.25 and avgRango 2, a high more than 4 above the base ends
    		// the event.
    		bool stopPorLimite = h > eventoAbsVenta.NivelBase + severidad;

    		bool stopPorCompraInmediata =
    			c > eventoAbsVenta.NivelBase + avgRango * 0.45 &&
    			cierrePos >= 0.68 &&
    			relVol >= 1.1;

    		if (stopPorLimite || stopPorCompraInmediata)
    		{
    			eventoAbsVenta.Limpiar();
    			return;
    		}

    		if (h > resistencia + tick)
    		{
    			eventoAbsVenta.HuboBarrido = true;
    			eventoAbsVenta.BarraBarrido = barra;
    			eventoAbsVenta.Extremo = h;
    		}

    		bool volumenBajoSpring =
    			volumen <= eventoAbsVenta.VolumenAbs * 0.72 ||
    			relVol <= Math.Min(1.05, eventoAbsVenta.RelVolAbs * 0.68);

    		bool volumenBajoTest =
    			volumen <= eventoAbsVenta.VolumenAbs * 0.55 ||
    			relVol <= 0.82;

    		if (eventoAbsVenta.HuboBarrido)
    		{
    			// An upthrust needs the extreme more than a tick above the base, with a close back
    			// under the base by two ticks and by 10% of the average range.
    			bool dentro = eventoAbsVenta.Extremo > eventoAbsVenta.NivelBase + tick;

    			bool vuelveAbajo =
    				c < eventoAbsVenta.NivelBase - tick * 2;

    			bool confirma =
    				c <= eventoAbsVenta.NivelBase - avgRango * 0.10;

    			bool rechazoArriba =
    				cierrePos <= 0.45 ||
    				mechaSup >= 0.28;

    			bool volOkUT =
    				volumenBajoSpring ||
    				relVol <= VolumenMaxSpringVSA;

    			if (dentro && vuelveAbajo && confirma && rechazoArriba && volOkUT)
    			{
    				int puntajeUT = 8 + contextoVenta;

    				RegistrarSenalVSA(
    					barra,
    					TipoSenalVSA.UpthrustVenta,
    					Math.Max(h, eventoAbsVenta.Extremo) + rango * 0.22,
    					puntajeUT
    				);

    				eventoAbsVenta.Limpiar();
    				ultimaAbsVentaBarra = -100000;
    				return;
    			}
    		}

    		double tolTest = Math.Max(tick * 8, avgRango * 0.35);

    		// The high must fall between zone minus tolerance and base plus tolerance.
    		bool toca =
    			h >= eventoAbsVenta.ZonaInterior - tolTest &&
    			h <= eventoAbsVenta.NivelBase + tolTest;

    		bool stopLimpio =
    			!eventoAbsVenta.HuboBarrido ||
    			eventoAbsVenta.Extremo <= eventoAbsVenta.NivelBase + tick * 2;

    		// A sell test needs a close in the bottom 40% and at least two ticks under the base.
    		bool cierreRechaza =
    			cierrePos <= 0.40 &&
    			c < eventoAbsVenta.NivelBase - tick * 2;

    		if (toca && stopLimpio && cierreRechaza && volumenBajoTest)
    		{
    			int puntajeTest = 7 + contextoVenta;

    			RegistrarSenalVSA(
    				barra,
    				TipoSenalVSA.TestVenta,
    				h + rango * 0.20,
    				puntajeTest
    			);

    			eventoAbsVenta.Limpiar();
    			ultimaAbsVentaBarra = -100000;
    		}
    	}
		/// <summary>
		/// The tolerance is the larger of 12 ticks and 65% of the average range of bars 1..3. With
		/// tick 0.25 and ranges 4, 5 and 6, that is max(3, 3.25) = 3.25. Bars 1..3 are used
		/// whatever barra is, so the pre-alert also measures from closed bars.
		/// </summary>
		private int PuntajeContextoVSA(int barra, double extremo, double cierre)
		{
			double tol = TickSize * 12;

			if (CurrentBars != null && CurrentBars[0] >= 3)
			{
				double rangoRef = 0;
				for (int j = 1; j <= 3; j++)
					rangoRef += Math.Max(TickSize, Highs[0][j] - Lows[0][j]);
				tol = Math.Max(tol, (rangoRef / 3.0) * 0.65);
			}

			int score = 0;

			// The profiles read are those current when the call happens, not as they stood at
			// barra.
			PerfilSesionTick pSesion = perfilActualSesion;
			PerfilSesionTick pSemanal = perfilActualSemanal;

			// POC/VAH/VAL de sesión y semanal cerca de la barra.
			if (CercaNivelVSA(extremo, pSesion, tol) || CercaNivelVSA(cierre, pSesion, tol))
				score++;

			// Each source gives at most one point: session profile, weekly profile, session VWAP
			// and weekly VWAP. That allows four hits, but the result is capped at 3.
			if (CercaNivelVSA(extremo, pSemanal, tol) || CercaNivelVSA(cierre, pSemanal, tol))
				score++;

			// VWAP por barra de sesión y semanal.
			double vwapBarra;
			// A bar index without a stored VWAP value adds nothing.
			if (vwapSesionPorBarra != null && vwapSesionPorBarra.TryGetValue(barra, out vwapBarra))
			{
				if (Math.Min(Math.Abs(extremo - vwapBarra), Math.Abs(cierre - vwapBarra)) <= tol)
					score++;
			}

			if (vwapSemanalPorBarra != null && vwapSemanalPorBarra.TryGetValue(barra, out vwapBarra))
			{
				if (Math.Min(Math.Abs(extremo - vwapBarra), Math.Abs(cierre - vwapBarra)) <= tol)
					score++;
			}

			return Math.Min(3, score);
		}
		/// <summary>
		/// A price counts as near when it is within distancia of the profile's POC, VAH or VAL.
		/// Levels at zero or below are skipped as unset.
		/// </summary>
		private bool CercaNivelVSA(double precio, PerfilSesionTick p, double distancia)
		{
			if (p == null || p.EstaVacio) return false;

			// Only OnRender brings the value area up to date, and only for the period shown, so a
			// pending one is computed here before its levels are read.
			if (p.RequiereRecalculo) p.CalcularAreaDeValor(AreaValorPct);

			if (p.PrecioPOC > 0 && Math.Abs(precio - p.PrecioPOC) <= distancia) return true;
			if (p.PrecioVAH > 0 && Math.Abs(precio - p.PrecioVAH) <= distancia) return true;
			if (p.PrecioVAL > 0 && Math.Abs(precio - p.PrecioVAL) <= distancia) return true;

			return false;
		}
    	/// <summary>
    	/// Each bar holds one signal. A new signal replaces the stored one unless its priority is
    	/// lower, and equal priority overwrites. For example, an ABS replaces a CLX on the same
    	/// bar, but a CLX arriving after an ABS is dropped.
    	/// </summary>
    	private void RegistrarSenalVSA(int barra, TipoSenalVSA tipo, double precio, int puntaje)
    	{
    		if (senalesVSA == null)
    			senalesVSA = new Dictionary<int, SenalVSA>();

    		SenalVSA existente;
    		if (senalesVSA.TryGetValue(barra, out existente))
    		{
    			int prioridadNueva = PrioridadVSA(tipo);
    			int prioridadActual = PrioridadVSA(existente.Tipo);

    			if (prioridadNueva < prioridadActual)
    				return;
    		}

    		senalesVSA[barra] = new SenalVSA(barra, tipo, precio, puntaje);

    		if (AlertasVSA && State == State.Realtime)
    		{
    			// Alerts fire only in realtime. The id joins bar and type, so each signal alerts
    			// separately, and any exception from Alert is swallowed.
    			string texto = TextoSenalVSA(tipo) + " | score " + puntaje;
    			try
    			{
    				Alert(
    					"FTINTRABAR_CONF_" + barra + "_" + tipo.ToString(),
    					Priority.Medium,
    					texto,
    					Globals.InstallDir + "\\sounds\\Alert1.wav",
    					10,
    					Brushes.Black,
    					Brushes.White
    				);
    			}
    			catch { }
    		}

    		// This runs only when a signal was stored, since a rejected lower-priority signal
    		// returns earlier.
    		ForceRefresh();
    	}
    	/// <summary>
    	/// The ranking is spring/upthrust 4, test 3, ABS 2, and anything else, including CLX, 1.
    	/// </summary>
    	private int PrioridadVSA(TipoSenalVSA tipo)
    	{
    		if (tipo == TipoSenalVSA.SpringCompra || tipo == TipoSenalVSA.UpthrustVenta)
    			return 4;

    		if (tipo == TipoSenalVSA.TestCompra || tipo == TipoSenalVSA.TestVenta)
    			return 3;

    		if (tipo == TipoSenalVSA.AbsCompra || tipo == TipoSenalVSA.AbsVenta)
    			return 2;

    		return 1;
    	}
    	/// <summary>
    	/// Any type not matched here falls through to the CLX label.
    	/// </summary>
    	private string TextoSenalVSA(TipoSenalVSA tipo)
    	{
    		if (tipo == TipoSenalVSA.AbsCompra) return "▲ ABS";
    		if (tipo == TipoSenalVSA.AbsVenta) return "▼ ABS";
    		if (tipo == TipoSenalVSA.TestCompra) return "▲ TEST";
    		if (tipo == TipoSenalVSA.TestVenta) return "▼ TEST";
    		if (tipo == TipoSenalVSA.SpringCompra) return "▲ SPR";
    		if (tipo == TipoSenalVSA.UpthrustVenta) return "▼ UT";

    		return "◆ CLX";
    	}
    	/// <summary>
    	/// Trimming starts only at 300 entries, and it keeps a window of max(1000,
    	/// BarrasHistoricasAProcesar) bars. At bar 5000 with the setting at 0, keys below 4000 are
    	/// removed.
    	/// </summary>
    	private void RecortarSenalesVSA(int barraActual)
    	{
    		if (senalesVSA == null || senalesVSA.Count < 300)
    			return;

    		int min = Math.Max(0, barraActual - Math.Max(1000, BarrasHistoricasAProcesar));
    		List<int> eliminar = senalesVSA.Keys.Where(x => x < min).ToList();

    		foreach (int k in eliminar)
    			senalesVSA.Remove(k);
    	}

		private void EvaluarPrealertaVSAIntrabar()
		{
			// Solo indica configuración en formación. La confirmación sigue viniendo por la vela cerrada.
			tipoPrealerta = TipoPrealertaVSA.Ninguna;
			barraPrealerta = -1;
			precioPrealerta = 0;
			puntajePrealerta = 0;

			if (!MostrarVSA || State != State.Realtime || CurrentBars == null || CurrentBars.Length == 0)
				return;

			int periodo = Math.Max(10, PeriodoVolumenVSA);
			int comparacion = Math.Max(2, BarrasComparacionVSA);

			// The baseline uses bars 1..periodo, and the comparison reaches comparacion+1, so one
			// bar less history is needed than for the closed-bar check.
			if (CurrentBars[0] < periodo + comparacion + 5)
				return;

			// Baseline usa las barras cerradas; barra 0 es la vela viva.
			double volMed = 0;
			double rangoMed = 0;
			for (int j = 1; j <= periodo; j++)
			{
				volMed += Volumes[0][j];
				rangoMed += Math.Max(TickSize, Highs[0][j] - Lows[0][j]);
			}
			volMed /= periodo;
			rangoMed /= periodo;

			if (volMed <= 0 || rangoMed <= 0)
				return;

			// The live bar is scored as it stands, and its values change with every tick.
			int idx = CurrentBars[0];
			double volumen = Volumes[0][0];
			double open = Opens[0][0];
			double high = Highs[0][0];
			double low = Lows[0][0];
			double close = Closes[0][0];
			double rango = Math.Max(TickSize, high - low);
			double cuerpoAbs = Math.Abs(close - open);
			double cierrePos = (close - low) / rango;
			double mechaInf = (Math.Min(open, close) - low) / rango;
			double mechaSup = (high - Math.Max(open, close)) / rango;
			double relVol = volumen / volMed;
			double relCuerpo = cuerpoAbs / rango;

			// ---------------------------------------------------
			// SPRING/UT provisional: se habilita durante formación.
			// ---------------------------------------------------
			if (eventoAbsCompra != null && eventoAbsCompra.Activo && idx > eventoAbsCompra.BarraInicio)
			{
				// Unlike the closed-bar check, a provisional spring only needs a later bar than
				// the ABS, not two bars after it. Its thresholds are looser: 8% of the average
				// range, 0.52/0.24 rejection, and volume at 82% or relVol within
				// max(VolumenMaxSpringVSA, 1.30). It scores 7 plus context.
				bool perforaProvisional = low < Math.Min(eventoAbsCompra.NivelBase, eventoAbsCompra.Extremo) - TickSize;
				bool recuperaProvisional = close > eventoAbsCompra.NivelBase + TickSize * 2;
				bool confirmaProvisional = close >= eventoAbsCompra.NivelBase + rangoMed * 0.08;
				bool rechazoInfProvisional = cierrePos >= 0.52 || mechaInf >= 0.24;
				bool volBajoProvisional = volumen <= eventoAbsCompra.VolumenAbs * 0.82 || relVol <= Math.Max(VolumenMaxSpringVSA, 1.30);

				if (perforaProvisional && recuperaProvisional && confirmaProvisional && rechazoInfProvisional && volBajoProvisional)
				{
					tipoPrealerta = TipoPrealertaVSA.SpringCompra;
					barraPrealerta = idx;
					precioPrealerta = low - rango * 0.22;
					puntajePrealerta = 7 + PuntajeContextoVSA(idx, low, close);
				}
			}

			// The upthrust is checked only when no spring pre-alert was set, so each tick holds at
			// most one pre-alert.
			if (tipoPrealerta == TipoPrealertaVSA.Ninguna && eventoAbsVenta != null && eventoAbsVenta.Activo && idx > eventoAbsVenta.BarraInicio)
			{
				bool perforaProvisional = high > Math.Max(eventoAbsVenta.NivelBase, eventoAbsVenta.Extremo) + TickSize;
				bool recuperaProvisional = close < eventoAbsVenta.NivelBase - TickSize * 2;
				bool confirmaProvisional = close <= eventoAbsVenta.NivelBase - rangoMed * 0.08;
				bool rechazoSupProvisional = cierrePos <= 0.48 || mechaSup >= 0.24;
				bool volBajoProvisional = volumen <= eventoAbsVenta.VolumenAbs * 0.82 || relVol <= Math.Max(VolumenMaxSpringVSA, 1.30);

				if (perforaProvisional && recuperaProvisional && confirmaProvisional && rechazoSupProvisional && volBajoProvisional)
				{
					tipoPrealerta = TipoPrealertaVSA.UpthrustVenta;
					barraPrealerta = idx;
					precioPrealerta = high + rango * 0.22;
					puntajePrealerta = 7 + PuntajeContextoVSA(idx, high, close);
				}
			}

			// ---------------------------------------------------
			// ABS provisional: para mostrar configuración antes del cierre.
			// No marca ultimaAbs* ni inicia eventos de absorción.
			// ---------------------------------------------------
			if (tipoPrealerta == TipoPrealertaVSA.Ninguna)
			{
				// The comparison window is bars 1..comparacion, one index closer than in the
				// closed-bar check because bar 0 is live.
				double previoMinimo = Lows[0][1];
				double previoMaximo = Highs[0][1];
				for (int j = 1; j <= comparacion; j++)
				{
					previoMinimo = Math.Min(previoMinimo, Lows[0][j]);
					previoMaximo = Math.Max(previoMaximo, Highs[0][j]);
				}

				bool barreInf = low < previoMinimo;
				bool barreSup = high > previoMaximo;
				double largoInf = Math.Max(0, previoMinimo - low);
				double largoSup = Math.Max(0, high - previoMaximo);

				// These mirror the closed-bar zones with looser limits: a 0.42 sweep depth, a 0.70
				// body, and an in-range band of 0.3 with a 0.16 wick.
				bool limiteCompra = barreInf && largoInf <= rangoMed * 0.42 && (cierrePos >= 0.52 || mechaInf >= 0.24) && relCuerpo <= 0.7;
				bool limiteVenta = barreSup && largoSup <= rangoMed * 0.42 && (cierrePos <= 0.48 || mechaSup >= 0.24) && relCuerpo <= 0.7;
				bool enRangoCompra = !barreInf && low <= previoMinimo + rangoMed * 0.3 && cierrePos >= 0.55 && mechaInf >= 0.16;
				bool enRangoVenta = !barreSup && high >= previoMaximo - rangoMed * 0.3 && cierrePos <= 0.45 && mechaSup >= 0.16;
				bool haciaArriba = Closes[0][1] < Closes[0][comparacion + 1] || previoMinimo < Lows[0][comparacion + 1];
				bool haciaAbajo = Closes[0][1] > Closes[0][comparacion + 1] || previoMaximo > Highs[0][comparacion + 1];

				int puntajeCompraProv = 0;
				// The volume point needs only 75% of VolumenRelativoABS, and the range point needs
				// 70% of the average range.
				if (relVol >= VolumenRelativoABS * 0.75) puntajeCompraProv += 2;
				if (haciaArriba) puntajeCompraProv++;
				if (limiteCompra) puntajeCompraProv += 3;
				else if (enRangoCompra) puntajeCompraProv += 2;
				if (mechaInf >= 0.24) puntajeCompraProv++;
				if (cierrePos >= 0.55) puntajeCompraProv++;
				if (rango >= rangoMed * 0.70) puntajeCompraProv++;
				puntajeCompraProv += PuntajeContextoVSA(idx, low, close);

				int puntajeVentaProv = 0;
				if (relVol >= VolumenRelativoABS * 0.75) puntajeVentaProv += 2;
				if (haciaAbajo) puntajeVentaProv++;
				if (limiteVenta) puntajeVentaProv += 3;
				else if (enRangoVenta) puntajeVentaProv += 2;
				if (mechaSup >= 0.24) puntajeVentaProv++;
				if (cierrePos <= 0.45) puntajeVentaProv++;
				if (rango >= rangoMed * 0.70) puntajeVentaProv++;
				puntajeVentaProv += PuntajeContextoVSA(idx, high, close);

				// The pre-alert threshold is one point below PuntajeMinimoVSA but never under 4. A
				// setting of 7 gives 6, and a setting of 4 gives 4.
				int minProv = Math.Max(4, PuntajeMinimoVSA - 1);

				// The cooldown reads the same last-signal bars as the confirmed ABS, and nothing
				// here updates them.
				if (relVol >= VolumenRelativoABS * 0.75 &&
					(limiteCompra || enRangoCompra) &&
					puntajeCompraProv >= minProv &&
					puntajeCompraProv > puntajeVentaProv &&
					idx - ultimaSenalCompraBarra >= CooldownAbsVSA)
				{
					tipoPrealerta = TipoPrealertaVSA.AbsCompra;
					barraPrealerta = idx;
					precioPrealerta = low - rango * 0.22;
					puntajePrealerta = puntajeCompraProv;
				}
				else if (relVol >= VolumenRelativoABS * 0.75 &&
					(limiteVenta || enRangoVenta) &&
					puntajeVentaProv >= minProv &&
					puntajeVentaProv > puntajeCompraProv &&
					idx - ultimaSenalVentaBarra >= CooldownAbsVSA)
				{
					tipoPrealerta = TipoPrealertaVSA.AbsVenta;
					barraPrealerta = idx;
					precioPrealerta = high + rango * 0.22;
					puntajePrealerta = puntajeVentaProv;
				}
			}

			// Alerta provisional.
			if (tipoPrealerta != TipoPrealertaVSA.Ninguna && AlertasVSA)
			{
				// Each (bar, type) pair alerts once, even though this method runs on every tick. A
				// type change within the same bar alerts again.
				if (ultimaAlertaPreBarra != barraPrealerta || ultimaAlertaPreTipo != tipoPrealerta)
				{
					ultimaAlertaPreBarra = barraPrealerta;
					ultimaAlertaPreTipo = tipoPrealerta;

					try
					{
						Alert(
							"FTINTRABAR_" + barraPrealerta + "_" + tipoPrealerta.ToString(),
							Priority.Medium,
							TextoPrealertaVSA(tipoPrealerta) + " | provisional | score " + puntajePrealerta,
							Globals.InstallDir + "\\sounds\\Alert1.wav",
							10,
							Brushes.Black,
							Brushes.Gold
						);
					}
					catch { }
				}
			}
		}

		/// <summary>
		/// The Ninguna case returns an empty label.
		/// </summary>
		private string TextoPrealertaVSA(TipoPrealertaVSA tipo)
		{
			if (tipo == TipoPrealertaVSA.AbsCompra) return "▲ ABS?";
			if (tipo == TipoPrealertaVSA.AbsVenta) return "▼ ABS?";
			if (tipo == TipoPrealertaVSA.SpringCompra) return "▲ SPR?";
			if (tipo == TipoPrealertaVSA.UpthrustVenta) return "▼ UT?";
			return string.Empty;
		}

    	#endregion
    
    	#region Actualización por barra / sesiones

    	/// <summary>
    	/// The primary series (0) drives prior-day levels and VSA. The secondary series (1) feeds
    	/// VWAP, volume and profiles, each update being credited to the current primary bar index.
    	/// </summary>
    	protected override void OnBarUpdate()
    	{
    		if (BarsInProgress == 0)
    		{
				// Prior-day levels update on every primary update. The closed-bar VSA then runs on
				// the first tick of each bar, and the pre-alert on every update.
				ActualizarPriorDayVisual();

				// VSA corre sobre BarsInProgress 0, es decir, el TimeFrame visual del usuario.
				if (IsFirstTickOfBar)
					EvaluarVSAEnBarraCerrada();

				EvaluarPrealertaVSAIntrabar();
				return;
    		}

    		if (BarsInProgress != 1)
    			return;

    		if (CurrentBars == null || CurrentBars.Length < 2)
    			return;

    		// Both series need at least one bar before secondary data can be attributed to a
    		// primary bar.
    		if (CurrentBars[1] < 0 || CurrentBars[0] < 0)
    			return;

    		// === CORTE HISTÓRICO: solo procesar las barras recientes ===
    		// Si BarrasHistoricasAProcesar > 0, las barras históricas más viejas se saltan.
    		if (State == State.Historical && BarrasHistoricasAProcesar > 0)
    		{
    			// For example, with 10000 primary bars and the setting at 2000, secondary updates
    			// while the primary index is below 8000 are skipped. This applies only in the
    			// Historical state.
    			if (BarsArray != null && BarsArray.Length > 0 && BarsArray[0] != null)
    			{
    				int cantidadBarras = BarsArray[0].Count;
    				int cutoffBar = Math.Max(0, cantidadBarras - BarrasHistoricasAProcesar);
    				if (CurrentBars[0] < cutoffBar) return; // barra muy vieja, la saltamos
    			}
    		}

    		// The secondary bar's close and volume are treated as one tick, stamped with both its
    		// own time and the primary bar's time.
    		DateTime tiempoTick = Times[1][0];
    		DateTime tiempoPrimario = Times[0][0];
    		double closeVela = Closes[1][0];
    		double volumenVela = Volumes[1][0];
    		int barraVisual = CurrentBars[0];

    		// VWAP
    		ActualizarVWAPs(
    			tiempoTick,
    			tiempoPrimario,
    			closeVela,
    			volumenVela,
    			barraVisual
    		);

    		// Volumen acumulado manualmente desde ticks.
    		RegistrarVolumenManualAgregado(barraVisual, closeVela, volumenVela);

    		// Perfil sesión
   		bool incluirTickSesion;
    		DateTime claveTickSesion;
    		// Only ticks inside the selected session are added, grouped under the key this call
    		// returns.
    		ObtenerInclusionYClaveSesion(tiempoTick, tiempoPrimario, out incluirTickSesion, out claveTickSesion);

    		if (incluirTickSesion)
    		{
    			AgregarTickPerfilSesion(
    				claveTickSesion,
    				tiempoTick,
    				barraVisual,
    				closeVela,
    				volumenVela
    			);
    		}

    		// Perfil semanal.
			// Lunes parte desde el domingo ETH 18:00.
    		DateTime diaTradingTickSemanal = ObtenerDiaTradingETH(tiempoPrimario);
    		// The weekly profile receives every secondary update, with no session filter.
    		DateTime claveTickSemanal = ObtenerInicioSemanaTrading(diaTradingTickSemanal);

    		AgregarTickPerfilSemanal(
    			claveTickSemanal,
    			tiempoTick,
    			barraVisual,
    			closeVela,
    			volumenVela
    		);

    		// After each update, perfiles and perfilActual point at the session or weekly set
    		// chosen by PeriodoPerfil.
    		if (PeriodoPerfil == ObneLinPerfilPeriodoVolumeProfileZone.Semanal)
    		{
    			perfiles = perfilesSemanal;
    			perfilActual = perfilActualSemanal;
    		}
    		else
    		{
    			perfiles = perfilesSesion;
    			perfilActual = perfilActualSesion;
    		}
    	}
		/// <summary>
		/// The first call seeds the running day from the current bar. When the ETH trading day
		/// changes, the finished day's OHLC moves into the pd fields and priorDayDisponible is set.
		/// Otherwise the running high, low and close are extended.
		/// </summary>
		private void ActualizarPriorDayVisual()
		{
			if (CurrentBar < 0)
				return;

			DateTime diaBarra = ObtenerDiaTradingETH(Time[0]);

			if (!diaPriorInicializado)
			{
				claveDiaPriorActual = diaBarra;
				diaPriorOpen = Open[0];
				diaPriorHigh = High[0];
				diaPriorLow = Low[0];
				diaPriorClose = Close[0];
				barraInicioDiaPrior = CurrentBar;
				diaPriorInicializado = true;
				return;
			}

			if (diaBarra != claveDiaPriorActual)
			{
				pdOpen = diaPriorOpen;
				pdHigh = diaPriorHigh;
				pdLow = diaPriorLow;
				pdClose = diaPriorClose;
				priorDayDisponible = true;

				claveDiaPriorActual = diaBarra;
				diaPriorOpen = Open[0];
				diaPriorHigh = High[0];
				diaPriorLow = Low[0];
				diaPriorClose = Close[0];
				barraInicioDiaPrior = CurrentBar;
				return;
			}

			diaPriorHigh = Math.Max(diaPriorHigh, High[0]);
			diaPriorLow = Math.Min(diaPriorLow, Low[0]);
			diaPriorClose = Close[0];
		}

		/// <summary>
		/// The defaults mean excluded with key Globals.MinDate. ETH mode includes every tick and
		/// keys it by the primary bar's trading day. Other modes include a tick only when its HHmm
		/// time falls inside the mode's window, and key it from that window.
		/// </summary>
		private void ObtenerInclusionYClaveSesion(DateTime tiempoTick, DateTime tiempoPrimario, out bool incluirTick, out DateTime claveTick)
		{
			incluirTick = false;
			claveTick = Globals.MinDate;

			// ETH cambia a las 18:00 ET.
			// Un tick posterior a las 18:00 ya pertenece al día siguiente.
			if (ModoSesion == ObneLinSesionModoVolumeProfileZone.ETH)
			{
				incluirTick = true;
				claveTick = ObtenerDiaTradingETH(tiempoPrimario);
				return;
			}

			int inicio;
			int fin;
			ObtenerHorasModo(out inicio, out fin);

			int horaTick = HoraActualHHmm(tiempoTick);

			incluirTick = EstaDentroVentana(horaTick, inicio, fin);

			if (incluirTick)
			{
				claveTick = ObtenerClaveVentana(tiempoTick, inicio, fin);
			}
		}
    	#endregion
    }
}
