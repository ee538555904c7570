/*
 * Feeds tick volume into session, weekly and manual volume profiles and draws them on a
 * NinjaTrader chart with SharpDX Direct2D, along with prior-day levels, VWAP lines with deviation
 * bands, and VSA labels. The tick side starts a new profile whenever the period key changes and
 * closes the old one by computing its value area. Profile lists are shared with OnRender under
 * lockPerfiles. OnRender copies the selected period's list under that lock and draws from the
 * copy. It draws prior-day levels first, then period profiles, VWAP bands and lines, and VSA
 * labels, and the manual profile last so it sits on top.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;
using System.Xml.Serialization;
using SharpDX;
using SharpDX.Direct2D1;

using NinjaTrader.NinjaScript;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class FTVolumeProfileZone : Indicator
    {
        /// <summary>
        /// Adds one trade to the session profile. When nothing is initialized yet or the key
        /// differs from clavePerfilSesionActual, the previous profile is finalized and a new one is
        /// started at this time and bar. The tick then goes into whichever profile is current, so
        /// the first tick of a new key lands in the new profile.
        /// </summary>
        private void AgregarTickPerfilSesion(DateTime clave, DateTime tiempo, int barra, double precio, double volumen)
        {
            if (!perfilSesionInicializado || perfilActualSesion == null || clave != clavePerfilSesionActual)
            {
                // The outgoing profile gets its value area computed here, so its VAH, VAL and POC
                // reflect all the data it received before it is replaced.
                if (perfilActualSesion != null)
                    perfilActualSesion.CalcularAreaDeValor(AreaValorPct);

                perfilActualSesion = new PerfilSesionTick(clave, tiempo, barra);

                // The list is shared with OnRender, which copies it under the same lock, so adding
                // and trimming must not interleave with that copy.
                lock (lockPerfiles)
                {
                    perfilesSesion.Add(perfilActualSesion);
                    RecortarListaPerfiles(perfilesSesion);
                }

                // The key and flag are updated only after the profile is in the list, so later
                // ticks with the same key go to the same profile.
                clavePerfilSesionActual = clave;
                perfilSesionInicializado = true;
            }

            perfilActualSesion.AgregarTick(precio, volumen, TickSize, AgrupacionTicks, tiempo, barra);
        }

        /// <summary>
        /// Weekly counterpart of AgregarTickPerfilSesion, with its own key, flag, current profile
        /// and list. It also finalizes the previous week with AreaValorPct before starting a new
        /// one.
        /// </summary>
        private void AgregarTickPerfilSemanal(DateTime clave, DateTime tiempo, int barra, double precio, double volumen)
        {
            if (!perfilSemanalInicializado || perfilActualSemanal == null || clave != clavePerfilSemanalActual)
            {
                if (perfilActualSemanal != null)
                    perfilActualSemanal.CalcularAreaDeValor(AreaValorPct);

                perfilActualSemanal = new PerfilSesionTick(clave, tiempo, barra);

                lock (lockPerfiles)
                {
                    perfilesSemanal.Add(perfilActualSemanal);
                    RecortarListaPerfiles(perfilesSemanal);
                }

                clavePerfilSemanalActual = clave;
                perfilSemanalInicializado = true;
            }

            perfilActualSemanal.AgregarTick(precio, volumen, TickSize, AgrupacionTicks, tiempo, barra);
        }

        /// <summary>
        /// Removes the oldest profiles from the front until the count fits the limit, with a floor
        /// of 5. For example, MaximoPerfilesGuardar 2 still keeps 5, and a limit of 20 with 23
        /// entries removes index 0 three times. Callers hold lockPerfiles.
        /// </summary>
        private void RecortarListaPerfiles(List<PerfilSesionTick> lista)
        {
            if (lista == null)
                return;

            int maximo = Math.Max(5, MaximoPerfilesGuardar);

            while (lista.Count > maximo)
                lista.RemoveAt(0);
        }

        /// <summary>
        /// Accumulates volume per primary bar and price level for the manual profile, and does
        /// nothing unless GuardarTicksParaPerfilManual is on. Nonpositive volume, a negative bar or
        /// a nonpositive TickSize are ignored. The dictionary and the queue are created lazily on
        /// first use.
        /// </summary>
        private void RegistrarVolumenManualAgregado(int barraPrimaria, double precio, double volumen)
        {
            if (!GuardarTicksParaPerfilManual)
                return;

            if (volumen <= 0 || barraPrimaria < 0 || TickSize <= 0)
                return;

            if (volumenManualPorBarra == null)
                volumenManualPorBarra = new Dictionary<int, Dictionary<double, double>>();

            if (barrasVolumenManualOrden == null)
                barrasVolumenManualOrden = new Queue<int>();

            Dictionary<double, double> niveles;

            // A bar's level map is created, and the bar enqueued, only on its first volume, so the
            // queue holds each bar once in first-seen order.
            if (!volumenManualPorBarra.TryGetValue(barraPrimaria, out niveles))
            {
                niveles = new Dictionary<double, double>();
                volumenManualPorBarra[barraPrimaria] = niveles;
                barrasVolumenManualOrden.Enqueue(barraPrimaria);
            }

            // Snapping to the grouping grid makes nearby prices add into the same dictionary key.
            double nivel = RedondearPrecioANivel(precio);

            if (niveles.ContainsKey(nivel))
                niveles[nivel] += volumen;
            else
                niveles[nivel] = volumen;

            // The bar limit is BarrasHistoricasAProcesar when positive, otherwise 5000, and never
            // below 100. For example, 50 gives 100, 0 gives 5000, and 8000 stays 8000.
            int maximoBarras = BarrasHistoricasAProcesar > 0 ? BarrasHistoricasAProcesar : 5000;
            maximoBarras = Math.Max(100, maximoBarras);

            // Eviction follows first-seen order from the queue, not the lowest bar index. Each
            // evicted bar's whole level map is dropped.
            while (barrasVolumenManualOrden.Count > maximoBarras)
            {
                int viejaBarra = barrasVolumenManualOrden.Dequeue();
                volumenManualPorBarra.Remove(viejaBarra);
            }
        }

        /// <summary>
        /// Rounds a price to the nearest multiple of TickSize times the grouping, with the grouping
        /// treated as at least 1. For example, TickSize 0.25 and AgrupacionTicks 4 give a step of
        /// 1.0, so 4501.6 becomes 4502. The final rounding to 10 decimals removes floating residue,
        /// so equal levels produce equal dictionary keys. A nonpositive step returns the price
        /// unchanged.
        /// </summary>
        private double RedondearPrecioANivel(double precio)
        {
            int ticks = Math.Max(1, AgrupacionTicks);
            double tamano = TickSize * ticks;
            if (tamano <= 0)
                return precio;

            return Math.Round(Math.Round(precio / tamano) * tamano, 10);
        }

        /// <summary>
        /// Starts a profile in the perfiles list, which OnRender points at the selected period's
        /// list, and trims that list under the lock before setting the key and flag.
        /// </summary>
        private void CrearNuevoPerfil(DateTime clave, DateTime tiempo, int barra)
        {
            perfilActual = new PerfilSesionTick(clave, tiempo, barra);
            lock (lockPerfiles)
            {
                perfiles.Add(perfilActual);
                RecortarPerfiles();
            }
            clavePerfilActual = clave;
            perfilInicializado = true;
        }

        /// <summary>
        /// Same front trimming and floor of 5 as RecortarListaPerfiles, applied to the perfiles
        /// field. It runs inside CrearNuevoPerfil's lock.
        /// </summary>
        private void RecortarPerfiles()
        {
            if (perfiles == null)
                return;

            int maximo = Math.Max(5, MaximoPerfilesGuardar);

            while (perfiles.Count > maximo)
                perfiles.RemoveAt(0);
        }

        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            base.OnRender(chartControl, chartScale);

            // Hit-test passes return before anything is drawn.
            if (IsInHitTest) return;
            if (chartControl == null || chartScale == null || ChartPanel == null || ChartBars == null || RenderTarget == null)
                return;

            // The manual panel is inserted or removed to match MostrarPanelManual. The
            // panelManualInsertado flag keeps this from repeating on every render.
            if (MostrarPanelManual && !panelManualInsertado)
                IntentarCrearPanelManual();
            else if (!MostrarPanelManual && panelManualInsertado)
                RemoverPanelManual();

            // The label text format is rebuilt when it is missing or when the font size setting
            // has changed since it was last built.
            if (textFormatEtiquetas == null || ultimoTamanoFuente != TamanoFuenteEtiquetas)
                CrearRecursosTexto();

            // Prior Day Levels: líneas que arrancan en la apertura del día anterior y se extienden hasta la derecha.
            RenderizarPriorDay(chartControl, chartScale);

            // Perfiles de sesión / semanal fijados al gráfico.
            List<PerfilSesionTick> perfilesPeriodo = null;
            // PeriodoPerfil selects the weekly or session list. perfilActual and perfiles are
            // repointed to that period, so later checks such as perfil == perfilActual match the
            // live profile of the shown period. The list is copied inside the lock so drawing can
            // iterate without holding it. The copy holds the same profile objects.
            lock (lockPerfiles)
            {
                List<PerfilSesionTick> periodoSeleccionado = PeriodoPerfil == ObneLinPerfilPeriodoVolumeProfileZone.Semanal ? perfilesSemanal : perfilesSesion;
                perfilActual = PeriodoPerfil == ObneLinPerfilPeriodoVolumeProfileZone.Semanal ? perfilActualSemanal : perfilActualSesion;
                perfiles = periodoSeleccionado;

                if (periodoSeleccionado != null && periodoSeleccionado.Count > 0)
                    perfilesPeriodo = new List<PerfilSesionTick>(periodoSeleccionado);
            }

            if (perfilesVisibles && perfilesPeriodo != null)
            {
                // Only the newest CantidadPerfilesVisibles profiles are drawn, at least 1. For
                // example, 12 profiles with 3 visible gives inicio 9 and draws indices 9, 10 and
                // 11.
                int visibles = Math.Max(1, CantidadPerfilesVisibles);
                int inicio = Math.Max(0, perfilesPeriodo.Count - visibles);

                for (int i = inicio; i < perfilesPeriodo.Count; i++)
                {
                    PerfilSesionTick perfil = perfilesPeriodo[i];

                    // Empty profiles, or profiles with no positive level volume, are skipped
                    // because distribution widths divide by MaxVolumenNivel.
                    if (perfil == null || perfil.EstaVacio || perfil.MaxVolumenNivel <= 0)
                        continue;

                    // The value area is recomputed lazily for a profile flagged as stale, such as
                    // one still receiving ticks.
                    if (perfil.RequiereRecalculo)
                        perfil.CalcularAreaDeValor(AreaValorPct);

                    RenderizarPerfilSesion(chartControl, chartScale, perfil, false);
                }
            }

            // VWAP / desviaciones sobre los perfiles.
            if (DesviacionesVWAPSesion > 0 && dxBrushVWAPSesion != null)
                RenderizarDesviacionesVWAP(chartControl, chartScale, vwapSesionPorBarra, desviacionVWAPSesionPorBarra, inicioTramoVWAPSesion, dxBrushVWAPSesion, GrosorVWAPSesion, DesviacionesVWAPSesion);

            // Deviation bands are drawn before the VWAP lines, so the lines end up on top of the
            // bands.
            if (DesviacionesVWAPSemanal > 0 && dxBrushVWAPSemanal != null)
                RenderizarDesviacionesVWAP(chartControl, chartScale, vwapSemanalPorBarra, desviacionVWAPSemanalPorBarra, inicioTramoVWAPSemanal, dxBrushVWAPSemanal, GrosorVWAPSemanal, DesviacionesVWAPSemanal);

            if (MostrarVWAPSesion && dxBrushVWAPSesion != null)
                RenderizarVWAP(chartControl, chartScale, vwapSesionPorBarra, inicioTramoVWAPSesion, dxBrushVWAPSesion, GrosorVWAPSesion);

            if (MostrarVWAPSemanal && dxBrushVWAPSemanal != null)
                RenderizarVWAP(chartControl, chartScale, vwapSemanalPorBarra, inicioTramoVWAPSemanal, dxBrushVWAPSemanal, GrosorVWAPSemanal);

            // VSA se dibuja después de VWAP y perfiles de periodo para quedar encima de ellos.
            if (MostrarVSA)
            {
                // Confirmed signals are drawn before the pre-alert, so the pre-alert label
                // overlays any signal at the same spot.
                RenderizarSenalesVSA(chartControl, chartScale);
                RenderizarPrealertaVSA(chartControl, chartScale);
            }

            // Perfil manual por tick agrupado:
            // 1 tick  = 1 barra
            // 4 ticks = 1 barra
            // 8 ticks = 1 barra
            if (perfilesVisibles && MostrarPerfilManual && perfilManual != null && !perfilManual.EstaVacio && perfilManual.MaxVolumenNivel > 0)
            {
                // The manual profile is the last thing drawn, so it overlays the period profiles,
                // VWAP and VSA labels.
                if (perfilManual.RequiereRecalculo)
                    perfilManual.CalcularAreaDeValor(AreaValorPct);

                RenderizarPerfilSesion(chartControl, chartScale, perfilManual, true);
            }
        }

        /// <summary>
        /// Draws prior-day levels as horizontal lines from the x of the prior day's first bar to
        /// the panel's right edge. The start is clamped to the panel's left edge when that bar has
        /// scrolled off.
        /// </summary>
        private void RenderizarPriorDay(ChartControl chartControl, ChartScale chartScale)
        {
            if (!MostrarPriorDayLevels || !priorDayDisponible || barraInicioDiaPrior < 0)
                return;

            // Brushes are created lazily when any of the three is missing. If the main brush or
            // the text format is still unavailable, nothing is drawn.
            if (dxBrushPriorDayOH == null || dxBrushPriorDayLC == null || dxBrushPriorDayExt == null)
                CrearBrushesPriorDay();

            if (dxBrushPriorDayOH == null || textFormatEtiquetas == null)
                return;

            float xInicio = chartControl.GetXByBarIndex(ChartBars, barraInicioDiaPrior);
            float xFin = ChartPanel.X + ChartPanel.W;

            if (xInicio < ChartPanel.X)
                xInicio = ChartPanel.X;

            // The start can exceed the right edge when the prior day's first bar lies beyond the
            // visible area, and then there is nothing to draw.
            if (xInicio > xFin)
                return;

            if (MostrarPriorDayOHLC)
            {
                DibujarNivelPriorDay(chartScale, xInicio, xFin, pdHigh, "PDH", dxBrushPriorDayOH, false);
                DibujarNivelPriorDay(chartScale, xInicio, xFin, pdLow, "PDL", dxBrushPriorDayLC, false);
                DibujarNivelPriorDay(chartScale, xInicio, xFin, pdOpen, "PDO", dxBrushPriorDayOH, false);
                DibujarNivelPriorDay(chartScale, xInicio, xFin, pdClose, "PDC", dxBrushPriorDayLC, false);
            }

            if (MostrarExtensionesPriorDay)
            {
                // Extensions project fractions of the prior range above the high and below the low
                // as dashed lines. For example, high 110 and low 100 give a range of 10, which
                // yields 113.62, 116.18 and 120 above, and 96.38, 93.82 and 90 below. A zero or
                // negative range draws no extensions.
                double rango = pdHigh - pdLow;

                if (rango > 0)
                {
                    double[] extMul = new double[] { 0.362, 0.618, 1.000 };
                    string[] extNom = new string[] { "36.2%", "61.8%", "100%" };

                    for (int i = 0; i < extMul.Length; i++)
                    {
                        DibujarNivelPriorDay(chartScale, xInicio, xFin, pdHigh + rango * extMul[i], "PDH +" + extNom[i], dxBrushPriorDayExt, true);
                        DibujarNivelPriorDay(chartScale, xInicio, xFin, pdLow - rango * extMul[i], "PDL -" + extNom[i], dxBrushPriorDayExt, true);
                    }
                }
            }
        }

        private void DibujarNivelPriorDay(ChartScale chartScale, float x1, float x2, double precio, string etiqueta, SharpDX.Direct2D1.SolidColorBrush brush, bool discontinua)
        {
            // Levels more than 1 px outside the panel vertically are skipped.
            float y = chartScale.GetYByValue(precio);

            if (y < ChartPanel.Y - 1 || y > ChartPanel.Y + ChartPanel.H + 1)
                return;

            SharpDX.Direct2D1.StrokeStyle strokeStyle = null;

            try
            {
                if (discontinua)
                {
                    // A dash stroke style is created per call only for dashed lines and is
                    // released in the finally block, even if drawing throws.
                    strokeStyle = new SharpDX.Direct2D1.StrokeStyle(RenderTarget.Factory, new SharpDX.Direct2D1.StrokeStyleProperties
                    {
                        DashStyle = SharpDX.Direct2D1.DashStyle.Dash
                    });
                }

                // The line width is at least 1, whatever GrosorPriorDay holds.
                RenderTarget.DrawLine(new Vector2(x1, y), new Vector2(x2, y), brush, Math.Max(1, GrosorPriorDay), strokeStyle);

                if (MostrarEtiquetasPriorDay)
                {
                    string texto = etiqueta + "  " + Instrument.MasterInstrument.FormatPrice(precio);

                    using (SharpDX.DirectWrite.TextLayout layout = new SharpDX.DirectWrite.TextLayout(Core.Globals.DirectWriteFactory, texto, textFormatEtiquetas, 180f, 22f))
                    {
                        // The label is right-aligned to the line end with a 5 px gap, but it never
                        // starts left of x1 + 3. For example, x2 1000 and a text width of 120 give
                        // x 875. It sits 18 px above the line.
                        float xTexto = Math.Max(x1 + 3f, x2 - layout.Metrics.Width - 5f);
                        RenderTarget.DrawTextLayout(new Vector2(xTexto, y - 18f), layout, brush);
                    }
                }
            }
            finally
            {
                if (strokeStyle != null)
                    strokeStyle.Dispose();
            }
        }

        /// <summary>
        /// Draws a single pending VSA label when a pre-alert type is set and its bar lies within
        /// the visible bar range. AbsCompra and SpringCompra use the buy brush, and every other
        /// type uses the sell brush.
        /// </summary>
        private void RenderizarPrealertaVSA(ChartControl chartControl, ChartScale chartScale)
        {
            if (tipoPrealerta == TipoPrealertaVSA.Ninguna || barraPrealerta < 0 || textFormatEtiquetas == null || ChartBars == null)
                return;

            if (barraPrealerta < ChartBars.FromIndex || barraPrealerta > ChartBars.ToIndex)
                return;

            bool compra = tipoPrealerta == TipoPrealertaVSA.AbsCompra || tipoPrealerta == TipoPrealertaVSA.SpringCompra;
            SharpDX.Direct2D1.Brush brush = compra ? dxBrushVSACompra : dxBrushVSAVenta;

            if (brush == null)
                return;

            string texto = TextoPrealertaVSA(tipoPrealerta);
            SharpDX.DirectWrite.TextLayout layout = new SharpDX.DirectWrite.TextLayout(Core.Globals.DirectWriteFactory, texto, textFormatEtiquetas, 100f, TamanoFuenteEtiquetas + 12);

            // The label is centered on the bar's x and on the price's y before the offset is
            // applied.
            float x = chartControl.GetXByBarIndex(ChartBars, barraPrealerta) - (layout.Metrics.Width / 2f);
            float y = chartScale.GetYByValue(precioPrealerta) - (layout.Metrics.Height / 2f);

            // The offset is the label separation times 2 for SpringCompra or UpthrustVenta and
            // times 0.8 otherwise. Buy labels move down the screen, where y grows downward, and
            // sell labels move up. For example, a separation of 10 with SpringCompra gives +20.
            // The result is then clamped inside the panel with a 2 px margin.
            float separacion = Math.Max(0, SeparacionEtiquetasVSAPx) * ((tipoPrealerta == TipoPrealertaVSA.SpringCompra || tipoPrealerta == TipoPrealertaVSA.UpthrustVenta) ? 2f : 0.8f);
            y += compra ? separacion : -separacion;
            y = Math.Max(ChartPanel.Y + 2f, Math.Min(ChartPanel.Y + ChartPanel.H - layout.Metrics.Height - 2f, y));

            RenderTarget.DrawTextLayout(new Vector2(x, y), layout, brush);
            layout.Dispose();
        }

        /// <summary>
        /// Draws each stored VSA signal in bar order, only for bars between FromIndex and ToIndex.
        /// Buy types use the buy brush, sell types use the sell brush, and any other type keeps the
        /// climax brush. A signal whose brush is null is skipped.
        /// </summary>
        private void RenderizarSenalesVSA(ChartControl chartControl, ChartScale chartScale)
        {
            if (senalesVSA == null || senalesVSA.Count == 0 || textFormatEtiquetas == null)
                return;

            int inicio = Math.Max(0, ChartBars.FromIndex);
            int fin = Math.Max(inicio, ChartBars.ToIndex);
            float separacion = Math.Max(0, SeparacionEtiquetasVSAPx);

            foreach (SenalVSA senal in senalesVSA.Values.OrderBy(x => x.Barra))
            {
                if (senal.Barra < inicio || senal.Barra > fin)
                    continue;

                SharpDX.Direct2D1.Brush brush = dxBrushVSAClimax;
                bool compra = senal.Tipo == TipoSenalVSA.AbsCompra || senal.Tipo == TipoSenalVSA.TestCompra || senal.Tipo == TipoSenalVSA.SpringCompra;
                bool venta = senal.Tipo == TipoSenalVSA.AbsVenta || senal.Tipo == TipoSenalVSA.TestVenta || senal.Tipo == TipoSenalVSA.UpthrustVenta;

                if (compra)
                    brush = dxBrushVSACompra;
                else if (venta)
                    brush = dxBrushVSAVenta;

                if (brush == null)
                    continue;

                string texto = TextoSenalVSA(senal.Tipo);
                SharpDX.DirectWrite.TextLayout layout = new SharpDX.DirectWrite.TextLayout(Core.Globals.DirectWriteFactory, texto, textFormatEtiquetas, 100f, TamanoFuenteEtiquetas + 12);

                float x = chartControl.GetXByBarIndex(ChartBars, senal.Barra) - (layout.Metrics.Width / 2f);
                float y = chartScale.GetYByValue(senal.Precio) - (layout.Metrics.Height / 2f);
                float desplazamiento = 0f;

                // The offset multipliers are 1.4 for tests, 2.0 for springs and upthrusts, 0.8 for
                // absorptions, and 0.25 for the remaining types. This stacks labels of different
                // kinds at different distances from the price.
                if (senal.Tipo == TipoSenalVSA.TestCompra || senal.Tipo == TipoSenalVSA.TestVenta)
                    desplazamiento = separacion * 1.4f;
                else if (senal.Tipo == TipoSenalVSA.SpringCompra || senal.Tipo == TipoSenalVSA.UpthrustVenta)
                    desplazamiento = separacion * 2.0f;
                else if (senal.Tipo == TipoSenalVSA.AbsCompra || senal.Tipo == TipoSenalVSA.AbsVenta)
                    desplazamiento = separacion * 0.8f;
                else
                    desplazamiento = separacion * 0.25f;

                // Buy signals and ClimaxCompra move below the price, while sell signals and other
                // climax types move above it. The final y is clamped to stay 2 px inside the
                // panel.
                if (compra)
                    y += desplazamiento;
                else if (venta)
                    y -= desplazamiento;
                else if (senal.Tipo == TipoSenalVSA.ClimaxCompra)
                    y += desplazamiento;
                else
                    y -= desplazamiento;

                float minY = ChartPanel.Y + 2f;
                float maxY = ChartPanel.Y + ChartPanel.H - layout.Metrics.Height - 2f;
                y = Math.Max(minY, Math.Min(maxY, y));

                RenderTarget.DrawTextLayout(new Vector2(x, y), layout, brush);
                layout.Dispose();
            }
        }

        /// <summary>
        /// Draws up to three pairs of bands, one at +n and one at -n deviations for each level.
        /// Levels above 3 are capped. The band width is half the VWAP width, clamped to 0.5–1.0.
        /// For example, a VWAP width of 3 gives 1.0 and a width of 0.6 gives 0.5.
        /// </summary>
        private void RenderizarDesviacionesVWAP(ChartControl chartControl, ChartScale chartScale, Dictionary<int, double> valoresVWAP, Dictionary<int, double> desviaciones, HashSet<int> iniciosTramo, SharpDX.Direct2D1.Brush brush, float grosorVWAP, int niveles)
        {
            if (valoresVWAP == null || desviaciones == null || brush == null || niveles <= 0)
                return;

            int maximoNiveles = Math.Max(0, Math.Min(3, niveles));
            float grosorDesviacion = Math.Max(0.5f, Math.Min(1.0f, grosorVWAP * 0.5f));

            for (int nivel = 1; nivel <= maximoNiveles; nivel++)
            {
                RenderizarBandaVWAP(chartControl, chartScale, valoresVWAP, desviaciones, iniciosTramo, brush, grosorDesviacion, nivel);
                RenderizarBandaVWAP(chartControl, chartScale, valoresVWAP, desviaciones, iniciosTramo, brush, grosorDesviacion, -nivel);
            }
        }

        /// <summary>
        /// Draws one band as a polyline over the visible bars at vwap + desviacion × multiplicador.
        /// For example, vwap 100, deviation 2 and multiplier -3 give 94. The line breaks at segment
        /// starts and at bars missing either value or with a nonpositive vwap or deviation.
        /// </summary>
        private void RenderizarBandaVWAP(ChartControl chartControl, ChartScale chartScale, Dictionary<int, double> valoresVWAP, Dictionary<int, double> desviaciones, HashSet<int> iniciosTramo, SharpDX.Direct2D1.Brush brush, float grosor, int multiplicador)
        {
            bool hayPuntoAnterior = false;
            Vector2 puntoAnterior = new Vector2();
            int inicio = Math.Max(ChartBars.FromIndex, 0);
            int fin = Math.Max(inicio, ChartBars.ToIndex);

            for (int barra = inicio; barra <= fin; barra++)
            {
                // The reset at a segment start comes before the data check, so the first bar of a
                // new segment starts a fresh line instead of joining the previous segment's last
                // point.
                if (iniciosTramo != null && iniciosTramo.Contains(barra))
                    hayPuntoAnterior = false;

                double vwap;
                double desviacion;

                if (!valoresVWAP.TryGetValue(barra, out vwap) || !desviaciones.TryGetValue(barra, out desviacion) || vwap <= 0 || desviacion <= 0)
                {
                    hayPuntoAnterior = false;
                    continue;
                }

                double precio = vwap + (desviacion * multiplicador);
                float x = chartControl.GetXByBarIndex(ChartBars, barra);
                float y = chartScale.GetYByValue(precio);
                Vector2 punto = new Vector2(x, y);

                if (hayPuntoAnterior)
                    RenderTarget.DrawLine(puntoAnterior, punto, brush, grosor);

                puntoAnterior = punto;
                hayPuntoAnterior = true;
            }
        }

        /// <summary>
        /// Draws a VWAP polyline across the visible bars with the same break rules as the bands:
        /// segment starts, missing bars and nonpositive values. At least two stored values are
        /// required, and the width is never below 1.
        /// </summary>
        private void RenderizarVWAP(ChartControl chartControl, ChartScale chartScale, Dictionary<int, double> valores, HashSet<int> iniciosTramo, SharpDX.Direct2D1.Brush brush, float grosor)
        {
            if (valores == null || valores.Count < 2 || brush == null)
                return;

            bool hayPuntoAnterior = false;
            Vector2 puntoAnterior = new Vector2();
            int inicio = Math.Max(ChartBars.FromIndex, 0);
            int fin = Math.Max(inicio, ChartBars.ToIndex);

            for (int barra = inicio; barra <= fin; barra++)
            {
                if (iniciosTramo != null && iniciosTramo.Contains(barra))
                    hayPuntoAnterior = false;

                double valor;

                if (!valores.TryGetValue(barra, out valor) || valor <= 0)
                {
                    hayPuntoAnterior = false;
                    continue;
                }

                float x = chartControl.GetXByBarIndex(ChartBars, barra);
                float y = chartScale.GetYByValue(valor);
                Vector2 punto = new Vector2(x, y);

                if (hayPuntoAnterior)
                    RenderTarget.DrawLine(puntoAnterior, punto, brush, Math.Max(1f, grosor));

                puntoAnterior = punto;
                hayPuntoAnterior = true;
            }
        }

        /// <summary>
        /// Draws one profile over its bar span, clipped to the visible bars. An end before the
        /// start is collapsed to the start.
        /// </summary>
        private void RenderizarPerfilSesion(ChartControl chartControl, ChartScale chartScale, PerfilSesionTick perfil, bool esPerfilManual)
        {
            int inicio = perfil.BarraInicio;
            int fin = perfil.BarraFin;

            if (inicio < 0 || fin < 0)
                return;

            if (fin < inicio)
                fin = inicio;

            // El perfil actual puede pegarse al margen derecho del panel para no tapar velas nuevas.
            if (!esPerfilManual && perfil == perfilActual && UbicacionPerfilActual == ObneLinPerfilUbicacionVolumeProfileZone.Derecha)
            {
                if (fin >= ChartBars.FromIndex && inicio <= ChartBars.ToIndex)
                    RenderizarPerfilActualPegadoDerecha(chartScale, perfil);

                return;
            }

            if (fin < ChartBars.FromIndex || inicio > ChartBars.ToIndex)
                return;

            int inicioVisible = Math.Max(inicio, ChartBars.FromIndex);
            int finVisible = Math.Min(fin, ChartBars.ToIndex);

            float xInicioSesion = chartControl.GetXByBarIndex(ChartBars, inicioVisible);
            float xFinSesion = chartControl.GetXByBarIndex(ChartBars, finVisible);

            // A span of one visible bar has zero width, so it gets 20 px to give the box and bars
            // some room.
            if (xFinSesion <= xInicioSesion)
                xFinSesion = xInicioSesion + 20f;

            float anchoDisponible = xFinSesion - xInicioSesion;
            float anchoPerfilMax = anchoDisponible * (AnchoPerfilSesionPct / 100f);

            // When the percentage gives less than 6 px, the width falls back to the available
            // width clamped to 6–60. For example, 100 px available at 3% gives 3, so the fallback
            // is min(60, max(6, 100)) = 60.
            if (anchoPerfilMax < 6f)
                anchoPerfilMax = Math.Min(60f, Math.Max(6f, anchoDisponible));

            float yArriba = chartScale.GetYByValue(perfil.PrecioMax);
            float yAbajo = chartScale.GetYByValue(perfil.PrecioMin);
            float top = Math.Min(yArriba, yAbajo);
            float bottom = Math.Max(yArriba, yAbajo);

            // A profile lying entirely above or below the panel is skipped. Otherwise its vertical
            // extent is padded by 2 px and clamped to the panel.
            if (bottom < ChartPanel.Y || top > ChartPanel.Y + ChartPanel.H)
                return;

            top = Math.Max(ChartPanel.Y, top - 2f);
            bottom = Math.Min(ChartPanel.Y + ChartPanel.H, bottom + 2f);

            if ((esPerfilManual ? MostrarCajaPerfilManual : MostrarCajaSesion) && dxBrushCaja != null)
            {
                RectangleF rectCaja = new RectangleF(xInicioSesion, top, Math.Max(1f, xFinSesion - xInicioSesion), Math.Max(1f, bottom - top));
                RenderTarget.FillRectangle(rectCaja, dxBrushCaja);

                if (dxBrushBordeCaja != null)
                    RenderTarget.DrawRectangle(rectCaja, dxBrushBordeCaja, 1f);
            }

            // The manual profile always uses the historical placement, while the others use the
            // live or historical placement depending on whether they are perfilActual.
            ObneLinPerfilUbicacionVolumeProfileZone ubicacion = esPerfilManual ? UbicacionPerfilesHistoricos : ObtenerUbicacionParaPerfil(perfil);

            if (MostrarPerfil && dxBrushPerfil != null)
            {
                RenderizarDistribucion(chartScale, perfil, xInicioSesion, xFinSesion, anchoPerfilMax, ubicacion);
            }

            if (MostrarVAHVAL && dxBrushVA != null)
            {
                DibujarLineaNivel(chartScale, xInicioSesion, xFinSesion, perfil.PrecioVAH, dxBrushVA, 1f);
                DibujarLineaNivel(chartScale, xInicioSesion, xFinSesion, perfil.PrecioVAL, dxBrushVA, 1f);
            }

            if (MostrarPOC && dxBrushPOC != null)
            {
                // The POC line is drawn after the value-area lines and slightly thicker, at 1.6
                // versus 1, so it stays visible where they coincide.
                DibujarLineaNivel(chartScale, xInicioSesion, xFinSesion, perfil.PrecioPOC, dxBrushPOC, 1.6f);
            }

            if (MostrarEtiquetas && dxBrushTexto != null && textFormatEtiquetas != null)
            {
                RenderizarEtiquetas(chartScale, perfil, xInicioSesion, xFinSesion, ubicacion);
            }
        }

        /// <summary>
        /// Returns UbicacionPerfilActual only for the profile that is currently perfilActual, and
        /// UbicacionPerfilesHistoricos for any other profile, including null.
        /// </summary>
        private ObneLinPerfilUbicacionVolumeProfileZone ObtenerUbicacionParaPerfil(PerfilSesionTick perfil)
        {
            if (perfil != null && perfil == perfilActual)
                return UbicacionPerfilActual;

            return UbicacionPerfilesHistoricos;
        }

        /// <summary>
        /// Pins the live profile to the panel's right edge regardless of its bars. For example,
        /// panel X 0, W 1000, margin 50 and 15% give xFin 950, a width of 150 and xInicio 800. The
        /// end stays at least 2 px from the right edge and the start at least 2 px from the left.
        /// The width is at least 40 before clamping, and the profile is skipped if 5 px or less
        /// remains.
        /// </summary>
        private void RenderizarPerfilActualPegadoDerecha(ChartScale chartScale, PerfilSesionTick perfil)
        {
            if (perfil == null || perfil.EstaVacio || perfil.MaxVolumenNivel <= 0)
                return;

            float xFin = ChartPanel.X + ChartPanel.W - MargenDerechoPerfilActualPx;

            if (xFin > ChartPanel.X + ChartPanel.W - 2f)
                xFin = ChartPanel.X + ChartPanel.W - 2f;

            float ancho = ChartPanel.W * (AnchoPerfilActualDerechaPct / 100f);

            if (ancho < 40f)
                ancho = 40f;

            float xInicio = xFin - ancho;

            if (xInicio < ChartPanel.X + 2f)
                xInicio = ChartPanel.X + 2f;

            ancho = xFin - xInicio;

            if (ancho <= 5f)
                return;

            float yArriba = chartScale.GetYByValue(perfil.PrecioMax);
            float yAbajo = chartScale.GetYByValue(perfil.PrecioMin);
            float top = Math.Min(yArriba, yAbajo);
            float bottom = Math.Max(yArriba, yAbajo);

            if (bottom < ChartPanel.Y || top > ChartPanel.Y + ChartPanel.H)
                return;

            top = Math.Max(ChartPanel.Y, top - 2f);
            bottom = Math.Min(ChartPanel.Y + ChartPanel.H, bottom + 2f);

            if (MostrarCajaSesion && dxBrushCaja != null)
            {
                RectangleF rectCaja = new RectangleF(xInicio, top, Math.Max(1f, xFin - xInicio), Math.Max(1f, bottom - top));
                RenderTarget.FillRectangle(rectCaja, dxBrushCaja);

                if (dxBrushBordeCaja != null)
                    RenderTarget.DrawRectangle(rectCaja, dxBrushBordeCaja, 1f);
            }

            if (MostrarPerfil && dxBrushPerfil != null)
            {
                // The distribution always grows leftward from xFin here, using the full pinned
                // width as its maximum bar length.
                RenderizarDistribucion(chartScale, perfil, xInicio, xFin, ancho, ObneLinPerfilUbicacionVolumeProfileZone.Derecha);
            }

            if (MostrarVAHVAL && dxBrushVA != null)
            {
                DibujarLineaNivel(chartScale, xInicio, xFin, perfil.PrecioVAH, dxBrushVA, 1f);
                DibujarLineaNivel(chartScale, xInicio, xFin, perfil.PrecioVAL, dxBrushVA, 1f);
            }

            if (MostrarPOC && dxBrushPOC != null)
            {
                DibujarLineaNivel(chartScale, xInicio, xFin, perfil.PrecioPOC, dxBrushPOC, 1.6f);
            }

            if (MostrarEtiquetas && dxBrushTexto != null && textFormatEtiquetas != null)
            {
                RenderizarEtiquetas(chartScale, perfil, xInicio, xFin, ObneLinPerfilUbicacionVolumeProfileZone.Derecha);
            }
        }

        /// <summary>
        /// Draws one horizontal bar per price level, at least 1 px tall, with its length
        /// proportional to volume / MaxVolumenNivel. For example, a maximum length of 60 with
        /// volume 250 out of 1000 gives 15 px. Levels more than 5 px outside the panel are skipped.
        /// </summary>
        private void RenderizarDistribucion(ChartScale chartScale, PerfilSesionTick perfil, float xInicioSesion, float xFinSesion, float anchoPerfilMax, ObneLinPerfilUbicacionVolumeProfileZone ubicacion)
        {
            float altura = Math.Max(1f, AlturaNivelPx);

            foreach (KeyValuePair<double, double> item in perfil.Niveles)
            {
                double precio = item.Key;
                double volumen = item.Value;

                float yCentro = chartScale.GetYByValue(precio);

                if (yCentro < ChartPanel.Y - 5 || yCentro > ChartPanel.Y + ChartPanel.H + 5)
                    continue;

                float ancho = (float)(anchoPerfilMax * (volumen / perfil.MaxVolumenNivel));
                if (ancho <= 0)
                    continue;

                // A level counts as inside the value area when it falls within half a grouping
                // step outside VAL–VAH. That tolerance absorbs rounding in the level prices.
                bool enValueArea = precio >= perfil.PrecioVAL - (TickSize * Math.Max(1, AgrupacionTicks) * 0.5)
                    && precio <= perfil.PrecioVAH + (TickSize * Math.Max(1, AgrupacionTicks) * 0.5);

                SharpDX.Direct2D1.Brush brush = dxBrushPerfil;

                if (ResaltarAreaValor && enValueArea && dxBrushAreaValor != null)
                    brush = dxBrushAreaValor;

                // A level counts as the POC within half a grouping step. The POC brush is applied
                // after the value-area brush, so it overrides it.
                bool enPoc = Math.Abs(precio - perfil.PrecioPOC) < (TickSize * Math.Max(1, AgrupacionTicks) * 0.5);

                if (MostrarPOC && enPoc && dxBrushPOC != null)
                    brush = dxBrushPOC;

                // Left placement anchors the bars at the span start and grows them rightward. Any
                // other placement anchors them at the span end and grows them leftward.
                float xBarra = ubicacion == ObneLinPerfilUbicacionVolumeProfileZone.Izquierda
                    ? xInicioSesion
                    : xFinSesion - ancho;

                RectangleF rect = new RectangleF(
                    xBarra,
                    yCentro - (altura / 2f),
                    ancho,
                    altura
                );

                RenderTarget.FillRectangle(rect, brush);
            }
        }

        private void DibujarLineaNivel(ChartScale chartScale, float xInicio, float xFin, double precio, SharpDX.Direct2D1.Brush brush, float grosor)
        {
            // Nonpositive prices are treated as unset levels and draw nothing. Lines more than 5
            // px outside the panel are also skipped.
            if (precio <= 0)
                return;

            float y = chartScale.GetYByValue(precio);

            if (y < ChartPanel.Y - 5 || y > ChartPanel.Y + ChartPanel.H + 5)
                return;

            RenderTarget.DrawLine(new Vector2(xInicio, y), new Vector2(xFin, y), brush, grosor);
        }

        private void RenderizarEtiquetas(ChartScale chartScale, PerfilSesionTick perfil, float xInicioSesion, float xFinSesion, ObneLinPerfilUbicacionVolumeProfileZone ubicacion)
        {
            // The label anchor is 4 px inside the edge the profile is anchored to. The
            // right-placement flag is passed along with it for each POC, VAH and VAL label.
            float xTexto = ubicacion == ObneLinPerfilUbicacionVolumeProfileZone.Izquierda
                ? xInicioSesion + 4f
                : xFinSesion - 4f;

            bool esDerecha = ubicacion == ObneLinPerfilUbicacionVolumeProfileZone.Derecha;

            if (MostrarPOC)
                DibujarTextoNivel("POC", perfil.PrecioPOC, chartScale, xTexto, esDerecha);

            if (MostrarVAHVAL)
            {
                DibujarTextoNivel("VAH", perfil.PrecioVAH, chartScale, xTexto, esDerecha);
                DibujarTextoNivel("VAL", perfil.PrecioVAL, chartScale, xTexto, esDerecha);
            }
        }
    }
}
