/*
 * Builds a floating WPF control panel over the chart that toggles the indicator's display
 * settings, and holds helpers for drawing level labels, rebuilding profiles from cached volume and
 * picking a manual profile range with the mouse. The panel is created and removed on the chart's
 * dispatcher, and removal unhooks every handler before clearing the references. Each button
 * handler flips or cycles a property, calls ActualizarPanelManualUI to rewrite labels and the
 * status line, and usually calls ForceRefresh to redraw. Manual selection subscribes to the
 * chart's MouseDown: the first left click stores a start bar, the second builds a profile from
 * volumenManualPorBarra and unsubscribes. The same per-bar volume cache lets the automatic
 * profiles be rebuilt without reprocessing bars.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using NinjaTrader.Core;
using NinjaTrader.Gui.Chart;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Orientation = System.Windows.Controls.Orientation;
using ImageSource = System.Windows.Media.ImageSource;
#endregion

// LORVETRO-VolumeProfileZone: panel manual y utilidades visuales.

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class FTVolumeProfileZone
	{
		/// <summary>
		/// Draws "prefix price" vertically centred on the price's Y. Prices of zero or below are
		/// skipped, and so are prices whose Y lies more than 10 px outside the panel. With
		/// alinearDerecha the text ends at xBase instead of starting there. The text is then kept 2
		/// px inside the panel, and the right clamp runs last, so it wins when the text is wider
		/// than the panel. Example: panel X=0, W=300, xBase=290, width 40, left-aligned gives
		/// x=290, and 290+40 &gt; 298 moves it to 258.
		/// </summary>
		private void DibujarTextoNivel(string prefijo, double precio, ChartScale chartScale, float xBase, bool alinearDerecha)
		{
			if (precio <= 0)
				return;

			float y = chartScale.GetYByValue(precio);
			if (y < ChartPanel.Y - 10 || y > ChartPanel.Y + ChartPanel.H + 10)
				return;

			string txt = prefijo + " " + Instrument.MasterInstrument.FormatPrice(precio, true);
			// The layout is built fresh for each label with a 500 px width limit and a height of
			// the font size plus 8. It is disposed at the end because it is a DirectWrite
			// resource.
			var layout = new TextLayout(Globals.DirectWriteFactory, txt, textFormatEtiquetas, 500f, TamanoFuenteEtiquetas + 8);
			float x = xBase;
			if (alinearDerecha)
				x = xBase - layout.Metrics.Width;

			if (x < ChartPanel.X + 2)
				x = ChartPanel.X + 2;
			if (x + layout.Metrics.Width > ChartPanel.X + ChartPanel.W - 2)
				x = ChartPanel.X + ChartPanel.W - 2 - layout.Metrics.Width;

			float textY = y - (layout.Metrics.Height / 2f);
			RenderTarget.DrawTextLayout(new SharpDX.Vector2(x, textY), layout, dxBrushTexto);
			layout.Dispose();
		}

		// The logo's art is missing, so a blank 1×1 transparent PNG holds its place.
		private const string EmbeddedFtLogoPngBase64 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=";

		/// <summary>
		/// Returns the cached image when there is one. BitmapCacheOption.OnLoad makes EndInit read
		/// the whole stream, so the MemoryStream can be disposed right after. Freeze makes the
		/// image usable from other threads. Any decoding failure yields null, and the panel then
		/// shows no logo. A failure is not cached, so a later call tries again.
		/// </summary>
		private ImageSource CargarLogoFtEmbebido()
		{
			if (logoFtImageSource != null)
				return logoFtImageSource;

			try
			{
				byte[] data = Convert.FromBase64String(EmbeddedFtLogoPngBase64);
				using (var ms = new MemoryStream(data))
				{
					BitmapImage img = new BitmapImage();
					img.BeginInit();
					img.CacheOption = BitmapCacheOption.OnLoad;
					img.StreamSource = ms;
					img.EndInit();
					img.Freeze();
					logoFtImageSource = img;
				}
			}
			catch
			{
				logoFtImageSource = null;
			}

			return logoFtImageSource;
		}


		/// <summary>
		/// The guard runs once before queuing and again inside the dispatcher callback. Two calls
		/// can queue before either runs, and panelManualInsertado only becomes true at the end of
		/// the callback, so the second check stops a second panel from being inserted.
		/// </summary>
		private void IntentarCrearPanelManual()
		{
			if (!MostrarPanelManual || ChartControl == null || panelManualInsertado)
				return;

			ChartControl.Dispatcher.InvokeAsync(delegate
			{
				if (!MostrarPanelManual || ChartControl == null || panelManualInsertado)
					return;

				panelManual = new Grid();
				panelManual.HorizontalAlignment = HorizontalAlignment.Left;
				panelManual.VerticalAlignment = VerticalAlignment.Top;
				// The position comes from PanelManualLeftPx and PanelManualTopPx, which dragging
				// keeps up to date. A rebuilt panel therefore reappears where it was last left.
				panelManual.Margin = new Thickness(PanelManualLeftPx, PanelManualTopPx, 0, 0);
				panelManual.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(205, 18, 18, 18));
				panelManual.Opacity = 0.97;
				panelManual.MinWidth = 128;

				contenedorPanelManual = new StackPanel();
				contenedorPanelManual.Orientation = Orientation.Vertical;

				Grid cabecera = new Grid();
				cabecera.Height = 28;
				cabecera.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(240, 32, 32, 32));
				cabecera.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				cabecera.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

				TextBlock txtTitulo = new TextBlock();
				txtTitulo.Text = "LORVETRO-VolumeProfileZone";
				txtTitulo.Foreground = Brushes.Gainsboro;
				txtTitulo.FontWeight = FontWeights.Bold;
				txtTitulo.FontSize = 11;
				txtTitulo.VerticalAlignment = VerticalAlignment.Center;
				txtTitulo.Margin = new Thickness(7, 0, 2, 0);

				btnMinimizarPanel = new Button();
				btnMinimizarPanel.Content = "—";
				btnMinimizarPanel.Width = 24;
				btnMinimizarPanel.Height = 22;
				btnMinimizarPanel.Padding = new Thickness(0);
				btnMinimizarPanel.Margin = new Thickness(1);
				btnMinimizarPanel.Foreground = Brushes.White;
				btnMinimizarPanel.Background = Brushes.DimGray;
				btnMinimizarPanel.BorderBrush = Brushes.Gray;
				btnMinimizarPanel.FontWeight = FontWeights.Bold;
				btnMinimizarPanel.Click += BtnMinimizarPanel_Click;

				Grid.SetColumn(txtTitulo, 0);
				Grid.SetColumn(btnMinimizarPanel, 1);
				cabecera.Children.Add(txtTitulo);
				cabecera.Children.Add(btnMinimizarPanel);

				// The header Border is the drag handle. Its mouse handlers move the whole panel by
				// changing its margin.
				cabeceraPanel = new Border();
				cabeceraPanel.Child = cabecera;
				cabeceraPanel.Cursor = Cursors.SizeAll;
				cabeceraPanel.MouseLeftButtonDown += CabeceraPanel_MouseLeftButtonDown;
				cabeceraPanel.MouseMove += CabeceraPanel_MouseMove;
				cabeceraPanel.MouseLeftButtonUp += CabeceraPanel_MouseLeftButtonUp;

				cuerpoPanel = new StackPanel();
				cuerpoPanel.Orientation = Orientation.Vertical;
				cuerpoPanel.Margin = new Thickness(5);

				// Only the period, profiles, deviation and side buttons get their labels rewritten
				// by ActualizarPanelManualUI. The other buttons keep this fixed text.
				btnPeriodoPerfil = CrearBotonPanelManual("PERFIL " + ObtenerTextoPeriodoPerfil());
				btnPeriodoPerfil.ToolTip = "Cambiar entre perfil de sesion y perfil semanal";
				btnPeriodoPerfil.Click += BtnPeriodoPerfil_Click;

				btnMostrarPerfiles = CrearBotonPanelManual("PERFILES ON");
				btnMostrarPerfiles.ToolTip = "Ocultar/mostrar perfiles de volumen sin borrar ni recalcular";
				btnMostrarPerfiles.Click += BtnMostrarPerfiles_Click;

				btnVWAPSesion = CrearBotonPanelManual("VWAP SES");
				btnVWAPSesion.ToolTip = "Mostrar/ocultar VWAP de la sesion seleccionada";
				btnVWAPSesion.Click += BtnVWAPSesion_Click;

				btnVWAPSemanal = CrearBotonPanelManual("VWAP SEM");
				btnVWAPSemanal.ToolTip = "Mostrar/ocultar VWAP semanal";
				btnVWAPSemanal.Click += BtnVWAPSemanal_Click;

				btnDesvVWAPSesion = CrearBotonPanelManual("DESV SES OFF");
				btnDesvVWAPSesion.ToolTip = "Desviaciones estándar VWAP sesión: OFF → 1σ → 2σ → 3σ";
				btnDesvVWAPSesion.Click += BtnDesvVWAPSesion_Click;

				btnDesvVWAPSemanal = CrearBotonPanelManual("DESV SEM OFF");
				btnDesvVWAPSemanal.ToolTip = "Desviaciones estándar VWAP semanal: OFF → 1σ → 2σ → 3σ";
				btnDesvVWAPSemanal.Click += BtnDesvVWAPSemanal_Click;

				btnVSA = CrearBotonPanelManual("VSA/VPA");
				btnVSA.ToolTip = "Mostrar/ocultar señales contextuales ABS, CLX y TEST";
				btnVSA.Click += BtnVSA_Click;

				btnAlertasVSA = CrearBotonPanelManual("ALERTAS VSA");
				btnAlertasVSA.ToolTip = "Activar/desactivar alerta sonora de nuevas señales VSA";
				btnAlertasVSA.Click += BtnAlertasVSA_Click;

				btnPriorDay = CrearBotonPanelManual("PRIOR DAY");
				btnPriorDay.ToolTip = "Activar/desactivar todos los niveles, extensiones y etiquetas Prior Day";
				btnPriorDay.Click += BtnPriorDay_Click;

				btnPerfilManual = CrearBotonPanelManual("PERFIL MANUAL");
				btnPerfilManual.ToolTip = "Seleccionar rango manual: primer click inicio, segundo click fin";
				btnPerfilManual.Click += BtnPerfilManual_Click;

				btnBorrarManual = CrearBotonPanelManual("BORRAR");
				btnBorrarManual.ToolTip = "Borrar el perfil manual";
				btnBorrarManual.Click += BtnBorrarManual_Click;

				btnLadoActual = CrearBotonPanelManual("ACT DER");
				btnLadoActual.ToolTip = "Cambiar el perfil actual entre borde derecho e inicio del periodo";
				btnLadoActual.Click += BtnLadoActual_Click;

				btnPaleta = CrearBotonPanelManual("PALETA");
				btnPaleta.ToolTip = "Cambiar paleta";
				btnPaleta.Click += BtnPaleta_Click;

				txtEstadoManual = new TextBlock();
				txtEstadoManual.Text = "Listo";
				txtEstadoManual.Foreground = Brushes.Gainsboro;
				txtEstadoManual.FontSize = 10;
				txtEstadoManual.Margin = new Thickness(4, 3, 4, 1);

				cuerpoPanel.Children.Add(btnPeriodoPerfil);
				cuerpoPanel.Children.Add(btnMostrarPerfiles);
				cuerpoPanel.Children.Add(btnVWAPSesion);
				cuerpoPanel.Children.Add(btnVWAPSemanal);
				cuerpoPanel.Children.Add(btnDesvVWAPSesion);
				cuerpoPanel.Children.Add(btnDesvVWAPSemanal);
				cuerpoPanel.Children.Add(btnVSA);
				cuerpoPanel.Children.Add(btnAlertasVSA);
				cuerpoPanel.Children.Add(btnPriorDay);
				cuerpoPanel.Children.Add(btnPerfilManual);
				cuerpoPanel.Children.Add(btnBorrarManual);
				cuerpoPanel.Children.Add(btnLadoActual);
				cuerpoPanel.Children.Add(btnPaleta);
				cuerpoPanel.Children.Add(txtEstadoManual);

				ImageSource logo = CargarLogoFtEmbebido();
				if (logo != null)
				{
					System.Windows.Controls.Image logoImagen = new System.Windows.Controls.Image();
					logoImagen.Source = logo;
					logoImagen.Width = 112;
					logoImagen.Height = 42;
					logoImagen.Stretch = Stretch.Uniform;
					logoImagen.HorizontalAlignment = HorizontalAlignment.Center;
					logoImagen.Margin = new Thickness(3, 2, 3, 3);
					logoImagen.SnapsToDevicePixels = true;
					RenderOptions.SetBitmapScalingMode(logoImagen, BitmapScalingMode.HighQuality);
					cuerpoPanel.Children.Add(logoImagen);
				}

				contenedorPanelManual.Children.Add(cabeceraPanel);
				contenedorPanelManual.Children.Add(cuerpoPanel);
				panelManual.Children.Add(contenedorPanelManual);
				// The high Z index keeps the panel above other controls in the chart's user
				// control collection.
				Panel.SetZIndex(panelManual, 99999);
				UserControlCollection.Add(panelManual);
				panelManualInsertado = true;
				// Brings the state-dependent labels in line with the current property values,
				// which may differ from the defaults set above.
				ActualizarPanelManualUI("Listo");
			});
		}

		/// <summary>
		/// Writes the status line and renews the labels that carry a state. Does nothing while the
		/// panel doesn't exist.
		/// </summary>
		private void ActualizarPanelManualUI(string estado)
		{
			if (panelManual == null)
				return;

			// The child controls are used without null checks. This relies on them being created
			// together with panelManual and cleared together with it in RemoverPanelManual.
			txtEstadoManual.Text = estado;
			btnPeriodoPerfil.Content = "PERFIL " + ObtenerTextoPeriodoPerfil();
			btnMostrarPerfiles.Content = "PERFILES " + (perfilesVisibles ? "ON" : "OFF");
			btnDesvVWAPSesion.Content = "DESV SES " + ObtenerTextoDesviacionVWAP(DesviacionesVWAPSesion);
			btnDesvVWAPSemanal.Content = "DESV SEM " + ObtenerTextoDesviacionVWAP(DesviacionesVWAPSemanal);
			btnLadoActual.Content = UbicacionPerfilActual == ObneLinPerfilUbicacionVolumeProfileZone.Izquierda ? "ACT IZQ" : "ACT DER";
		}

		private string ObtenerTextoPeriodoPerfil()
		{
			return PeriodoPerfil == ObneLinPerfilPeriodoVolumeProfileZone.Semanal ? "SEM" : "SES";
		}

		private void BtnPeriodoPerfil_Click(object sender, RoutedEventArgs e)
		{
			PeriodoPerfil = PeriodoPerfil == ObneLinPerfilPeriodoVolumeProfileZone.Sesion
				? ObneLinPerfilPeriodoVolumeProfileZone.Semanal
				: ObneLinPerfilPeriodoVolumeProfileZone.Sesion;
			// Points perfilActual at the already-running profile for the chosen period, so the
			// display switches at once without recalculating.
			perfilActual = PeriodoPerfil == ObneLinPerfilPeriodoVolumeProfileZone.Semanal ? perfilActualSemanal : perfilActualSesion;
			ActualizarPanelManualUI("Perfil: " + ObtenerTextoPeriodoPerfil());
			ForceRefresh();
		}

		private void BtnMostrarPerfiles_Click(object sender, RoutedEventArgs e)
		{
			perfilesVisibles = !perfilesVisibles;
			ActualizarPanelManualUI("Perfiles " + (perfilesVisibles ? "ON" : "OFF"));
			ForceRefresh();
		}

		/// <summary>
		/// Under lockPerfiles, this empties the profile list and resets the running state. Setting
		/// clavePerfilActual to Globals.MinDate means the first rebuilt bar cannot match it and
		/// always starts a fresh profile. The rebuild then runs after the lock is released.
		/// </summary>
		private void ReiniciarPerfilesAutomaticos()
		{
			lock (lockPerfiles)
			{
				if (perfiles != null) perfiles.Clear();
				perfilActual = null;
				perfilInicializado = false;
				clavePerfilActual = Globals.MinDate;
			}

			ReconstruirPerfilesDesdeCache();
		}

		/// <summary>
		/// Replays the cached per-bar volume into automatic profiles. Bars are skipped when they
		/// are out of range, when their time can't be read, or when ObtenerInclusionYClave excludes
		/// them. When a bar's key differs from clavePerfilActual, the previous profile's value area
		/// is finished before CrearNuevoPerfil starts the next one. Example: bars 10 and 11 share
		/// key A and bar 12 has key B, so A's value area is computed on reaching bar 12 and B's at
		/// the end.
		/// </summary>
		private void ReconstruirPerfilesDesdeCache()
		{
			if (volumenManualPorBarra == null || volumenManualPorBarra.Count == 0 || BarsArray == null || BarsArray.Length == 0 || BarsArray[0] == null)
				return;

			// Dictionary order is unspecified, so the keys are sorted to feed the profiles in bar
			// order. The sorted copy is taken with ToList before the loop.
			foreach (int barIdx in volumenManualPorBarra.Keys.OrderBy(x => x).ToList())
			{
				if (barIdx < 0 || barIdx >= BarsArray[0].Count)
					continue;

				DateTime t;
				try { t = BarsArray[0].GetTime(barIdx); }
				catch { continue; }

				bool incluida;
				DateTime clave;
				ObtenerInclusionYClave(t, t, out incluida, out clave);
				if (!incluida)
					continue;

				if (!perfilInicializado || perfilActual == null || clave != clavePerfilActual)
				{
					if (perfilActual != null)
						perfilActual.CalcularAreaDeValor(AreaValorPct);

					CrearNuevoPerfil(clave, t, barIdx);
				}

				Dictionary<double, double> precios;
				if (volumenManualPorBarra.TryGetValue(barIdx, out precios) && precios != null)
				{
					foreach (KeyValuePair<double, double> kv in precios)
						perfilActual.AgregarTick(kv.Key, kv.Value, TickSize, 1, t, barIdx);
				}
			}

			// The last profile never sees a key change, so its value area is computed here.
			if (perfilActual != null)
				perfilActual.CalcularAreaDeValor(AreaValorPct);
		}

		/// <summary>
		/// Builds the manual profile from the stored volume of the bars between the two clicks,
		/// whichever came first. The cached levels are grouped already. With no stored volume in
		/// the range there is no manual profile.
		/// </summary>
		private void ConstruirPerfilManualDesdeRango(int inicio, int fin)
		{
			PerfilSesionTick perfil = null;

			// Min and Max make the range inclusive and independent of click order. Clicks on bar
			// 120 and then bar 100 cover bars 100 to 120, which is 21 bars. The profile's start
			// time and bar come from the first bar in that range that has cached volume.
			for (int barIdx = Math.Min(inicio, fin); barIdx <= Math.Max(inicio, fin); barIdx++)
			{
				Dictionary<double, double> precios;
				if (volumenManualPorBarra == null || !volumenManualPorBarra.TryGetValue(barIdx, out precios) || precios == null)
					continue;

				DateTime t = BarsArray[0].GetTime(barIdx);
				if (perfil == null)
					perfil = new PerfilSesionTick(t, t, barIdx);

				foreach (KeyValuePair<double, double> kv in precios)
					perfil.AgregarTick(kv.Key, kv.Value, TickSize, 1, t, barIdx);
			}

			// Assigned even when null, so an empty range also discards any previous manual
			// profile.
			perfilManual = perfil;
			if (perfil == null)
				return;

			perfil.CalcularAreaDeValor(AreaValorPct);
			// BORRAR turned the manual profile off.
			MostrarPerfilManual = true;
		}

		private void BtnVWAPSesion_Click(object sender, RoutedEventArgs e)
		{
			MostrarVWAPSesion = !MostrarVWAPSesion;
			ActualizarPanelManualUI("VWAP sesion " + (MostrarVWAPSesion ? "ON" : "OFF"));
			ForceRefresh();
		}

		private void BtnVWAPSemanal_Click(object sender, RoutedEventArgs e)
		{
			MostrarVWAPSemanal = !MostrarVWAPSemanal;
			ActualizarPanelManualUI("VWAP semanal " + (MostrarVWAPSemanal ? "ON" : "OFF"));
			ForceRefresh();
		}

		private void BtnDesvVWAPSesion_Click(object sender, RoutedEventArgs e)
		{
			// The modulo cycles the level through 0, 1, 2, 3 and back to 0.
			DesviacionesVWAPSesion = (DesviacionesVWAPSesion + 1) % 4;
			ActualizarPanelManualUI("Desv sesion " + ObtenerTextoDesviacionVWAP(DesviacionesVWAPSesion));
			ForceRefresh();
		}

		private void BtnDesvVWAPSemanal_Click(object sender, RoutedEventArgs e)
		{
			DesviacionesVWAPSemanal = (DesviacionesVWAPSemanal + 1) % 4;
			ActualizarPanelManualUI("Desv semanal " + ObtenerTextoDesviacionVWAP(DesviacionesVWAPSemanal));
			ForceRefresh();
		}

		/// <summary>
		/// Maps zero or less to OFF and anything from 3 upward to 3σ.
		/// </summary>
		private string ObtenerTextoDesviacionVWAP(int nivel)
		{
			if (nivel <= 0) return "OFF";
			if (nivel == 1) return "1σ";
			if (nivel == 2) return "2σ";
			return "3σ";
		}


		private void BtnVSA_Click(object sender, RoutedEventArgs e)
		{
			MostrarVSA = !MostrarVSA;
			ActualizarPanelManualUI("VSA/VPA " + (MostrarVSA ? "ON" : "OFF"));
			ForceRefresh();
		}

		/// <summary>
		/// Unlike the other toggles, this does not call ForceRefresh.
		/// </summary>
		private void BtnAlertasVSA_Click(object sender, RoutedEventArgs e)
		{
			AlertasVSA = !AlertasVSA;
			ActualizarPanelManualUI("Alertas VSA " + (AlertasVSA ? "ON" : "OFF"));
		}

		/// <summary>
		/// One button drives four flags. Whatever the three dependent flags held before is
		/// overwritten with the new value of MostrarPriorDayLevels.
		/// </summary>
		private void BtnPriorDay_Click(object sender, RoutedEventArgs e)
		{
			MostrarPriorDayLevels = !MostrarPriorDayLevels;
			MostrarPriorDayOHLC = MostrarPriorDayLevels;
			MostrarExtensionesPriorDay = MostrarPriorDayLevels;
			MostrarEtiquetasPriorDay = MostrarPriorDayLevels;
			ActualizarPanelManualUI("Prior Day " + (MostrarPriorDayLevels ? "ON" : "OFF"));
			ForceRefresh();
		}

		/// <summary>
		/// Only the body collapses. The header and its button stay visible so the panel can be
		/// expanded again.
		/// </summary>
		private void BtnMinimizarPanel_Click(object sender, RoutedEventArgs e)
		{
			panelMinimizado = !panelMinimizado;
			if (cuerpoPanel != null)
				cuerpoPanel.Visibility = panelMinimizado ? Visibility.Collapsed : Visibility.Visible;
			if (btnMinimizarPanel != null)
				btnMinimizarPanel.Content = panelMinimizado ? "▸" : "—";
		}

		/// <summary>
		/// Records the pointer in ChartControl coordinates and the panel's margin when the drag
		/// starts. Capturing the mouse keeps move and up events coming even when the pointer leaves
		/// the header. Handled stops the chart from acting on this click.
		/// </summary>
		private void CabeceraPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (panelManual == null || ChartControl == null)
				return;

			arrastrandoPanel = true;
			puntoInicioArrastre = e.GetPosition(ChartControl);
			margenInicioArrastre = panelManual.Margin;
			if (cabeceraPanel != null)
				cabeceraPanel.CaptureMouse();
			e.Handled = true;
		}

		private void CabeceraPanel_MouseMove(object sender, MouseEventArgs e)
		{
			if (!arrastrandoPanel || panelManual == null || ChartControl == null || e.LeftButton != MouseButtonState.Pressed)
				return;

			System.Windows.Point actual = e.GetPosition(ChartControl);
			// The new margin is the starting margin plus the pointer's offset, clamped at 0 so the
			// panel stays inside the top and left edges. There is no clamp on the right or bottom.
			// Example: a left margin of 20 with the pointer moving from X 100 to X 60 gives −20,
			// which becomes 0.
			double nuevoLeft = Math.Max(0, margenInicioArrastre.Left + (actual.X - puntoInicioArrastre.X));
			double nuevoTop = Math.Max(0, margenInicioArrastre.Top + (actual.Y - puntoInicioArrastre.Y));
			panelManual.Margin = new Thickness(nuevoLeft, nuevoTop, 0, 0);
			// The rounded values are stored so a recreated panel comes back in the same place.
			PanelManualLeftPx = (int)Math.Round(nuevoLeft);
			PanelManualTopPx = (int)Math.Round(nuevoTop);
		}

		private void CabeceraPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			arrastrandoPanel = false;
			if (cabeceraPanel != null)
				cabeceraPanel.ReleaseMouseCapture();
			e.Handled = true;
		}

		/// <summary>
		/// Gives every panel button the same size, colours and font.
		/// </summary>
		private Button CrearBotonPanelManual(string texto)
		{
			Button b = new Button();
			b.Content = texto;
			b.Width = 118;
			b.Height = 30;
			b.Margin = new Thickness(2);
			b.Padding = new Thickness(3);
			b.Foreground = Brushes.White;
			b.BorderBrush = Brushes.DimGray;
			b.Background = Brushes.SteelBlue;
			b.FontSize = 12;
			b.FontWeight = FontWeights.Bold;
			return b;
		}

		/// <summary>
		/// Without a ChartControl, only the inserted flag is reset. Otherwise, on the dispatcher,
		/// every Click and header mouse handler is unhooked and the panel is removed from the
		/// collection. All references are then cleared and panelManualInsertado is reset so
		/// IntentarCrearPanelManual can build the panel again.
		/// </summary>
		private void RemoverPanelManual()
		{
			if (ChartControl == null)
			{
				panelManualInsertado = false;
				return;
			}

			ChartControl.Dispatcher.InvokeAsync(delegate
			{
				if (btnPerfilManual != null)
					btnPerfilManual.Click -= BtnPerfilManual_Click;
				if (btnBorrarManual != null)
					btnBorrarManual.Click -= BtnBorrarManual_Click;
				if (btnLadoActual != null)
					btnLadoActual.Click -= BtnLadoActual_Click;
				if (btnPaleta != null)
					btnPaleta.Click -= BtnPaleta_Click;
				if (btnPeriodoPerfil != null)
					btnPeriodoPerfil.Click -= BtnPeriodoPerfil_Click;
				if (btnMostrarPerfiles != null)
					btnMostrarPerfiles.Click -= BtnMostrarPerfiles_Click;
				if (btnVWAPSesion != null)
					btnVWAPSesion.Click -= BtnVWAPSesion_Click;
				if (btnVWAPSemanal != null)
					btnVWAPSemanal.Click -= BtnVWAPSemanal_Click;
				if (btnDesvVWAPSesion != null)
					btnDesvVWAPSesion.Click -= BtnDesvVWAPSesion_Click;
				if (btnDesvVWAPSemanal != null)
					btnDesvVWAPSemanal.Click -= BtnDesvVWAPSemanal_Click;
				if (btnVSA != null)
					btnVSA.Click -= BtnVSA_Click;
				if (btnAlertasVSA != null)
					btnAlertasVSA.Click -= BtnAlertasVSA_Click;
				if (btnPriorDay != null)
					btnPriorDay.Click -= BtnPriorDay_Click;
				if (btnMinimizarPanel != null)
					btnMinimizarPanel.Click -= BtnMinimizarPanel_Click;
				if (cabeceraPanel != null)
				{
					cabeceraPanel.MouseLeftButtonDown -= CabeceraPanel_MouseLeftButtonDown;
					cabeceraPanel.MouseMove -= CabeceraPanel_MouseMove;
					cabeceraPanel.MouseLeftButtonUp -= CabeceraPanel_MouseLeftButtonUp;
				}

				if (panelManual != null && UserControlCollection.Contains(panelManual))
					UserControlCollection.Remove(panelManual);

				btnPerfilManual = null;
				btnBorrarManual = null;
				btnLadoActual = null;
				btnPaleta = null;
				btnPeriodoPerfil = null;
				btnMostrarPerfiles = null;
				btnVWAPSesion = null;
				btnVWAPSemanal = null;
				btnDesvVWAPSesion = null;
				btnDesvVWAPSemanal = null;
				btnVSA = null;
				btnAlertasVSA = null;
				btnPriorDay = null;
				btnMinimizarPanel = null;
				txtEstadoManual = null;
				cuerpoPanel = null;
				cabeceraPanel = null;
				contenedorPanelManual = null;
				panelManual = null;
				panelManualInsertado = false;
			});
		}


		/// <summary>
		/// The same button starts a selection or cancels one already in progress.
		/// </summary>
		private void BtnPerfilManual_Click(object sender, RoutedEventArgs e)
		{
			if (seleccionManualActiva)
			{
				CancelarSeleccionManual("Selección cancelada");
				return;
			}

			IniciarSeleccionManual();
		}

		/// <summary>
		/// Discards the manual profile and also ends any selection in progress, which unsubscribes
		/// the chart mouse handler.
		/// </summary>
		private void BtnBorrarManual_Click(object sender, RoutedEventArgs e)
		{
			perfilManual = null;
			MostrarPerfilManual = false;
			CancelarSeleccionManual("Manual borrado");
			ForceRefresh();
		}

		private void BtnLadoActual_Click(object sender, RoutedEventArgs e)
		{
			UbicacionPerfilActual = UbicacionPerfilActual == ObneLinPerfilUbicacionVolumeProfileZone.Izquierda
				? ObneLinPerfilUbicacionVolumeProfileZone.Derecha
				: ObneLinPerfilUbicacionVolumeProfileZone.Izquierda;
			ActualizarPanelManualUI("Actual: " + (UbicacionPerfilActual == ObneLinPerfilUbicacionVolumeProfileZone.Izquierda ? "Izq" : "Borde der"));
			ForceRefresh();
		}

		private void BtnPaleta_Click(object sender, RoutedEventArgs e)
		{
			// Cycles Grises → ObneLin → Manual → Grises.
			if (PaletaColores == ObneLinPaletaColorVolumeProfileZone.Grises)
				PaletaColores = ObneLinPaletaColorVolumeProfileZone.ObneLin;
			else if (PaletaColores == ObneLinPaletaColorVolumeProfileZone.ObneLin)
				PaletaColores = ObneLinPaletaColorVolumeProfileZone.Manual;
			else
				PaletaColores = ObneLinPaletaColorVolumeProfileZone.Grises;

			// The Direct2D brushes depend on the colour palette, so they are disposed and rebuilt
			// for the new one. Without a RenderTarget they are left as they are.
			if (RenderTarget != null)
			{
				DisposeDxBrushes();
				CrearBrushesSegunPaleta();
				CrearBrushesVWAP();
				CrearBrushesVSA();
			}

			ActualizarPanelManualUI("Paleta: " + ObtenerTextoPaleta());
			ForceRefresh();
		}

		private string ObtenerTextoPaleta()
		{
			if (PaletaColores == ObneLinPaletaColorVolumeProfileZone.Grises)
				return "Grises";
			if (PaletaColores == ObneLinPaletaColorVolumeProfileZone.ObneLin)
				return "LORVETRO";
			return "Manual";
		}

		/// <summary>
		/// Resets the selection to the first-click state before listening for clicks.
		/// SuscribirMouseManual checks mouseManualSuscripto, so starting again does not attach the
		/// handler twice.
		/// </summary>
		private void IniciarSeleccionManual()
		{
			seleccionManualActiva = true;
			esperandoSegundoClickManual = false;
			barraManualInicioSeleccion = -1;
			SuscribirMouseManual();
			ActualizarPanelManualUI("Click inicio");
		}

		private void CancelarSeleccionManual(string estado)
		{
			seleccionManualActiva = false;
			esperandoSegundoClickManual = false;
			barraManualInicioSeleccion = -1;
			DesuscribirMouseManual();
			ActualizarPanelManualUI(estado);
		}

		/// <summary>
		/// The mouseManualSuscripto flag keeps the subscribe and unsubscribe calls paired, even
		/// when they repeat or come in any order.
		/// </summary>
		private void SuscribirMouseManual()
		{
			if (ChartControl == null || mouseManualSuscripto)
				return;

			ChartControl.MouseDown += ChartControl_MouseDownManual;
			mouseManualSuscripto = true;
		}

		private void DesuscribirMouseManual()
		{
			if (ChartControl == null || !mouseManualSuscripto)
				return;

			ChartControl.MouseDown -= ChartControl_MouseDownManual;
			mouseManualSuscripto = false;
		}

		/// <summary>
		/// Ignores clicks that are not left-button clicks and clicks that map to no bar, where the
		/// index is negative. The first valid click stores the start bar. The second builds the
		/// profile from both bars and then cancels the selection, which unsubscribes this handler.
		/// Clicking the same bar twice gives a one-bar range. Handled keeps the chart from treating
		/// these clicks as normal chart interaction.
		/// </summary>
		private void ChartControl_MouseDownManual(object sender, MouseButtonEventArgs e)
		{
			if (!seleccionManualActiva || ChartControl == null || ChartBars == null)
				return;

			if (e.ChangedButton != MouseButton.Left)
				return;

			System.Windows.Point p = e.GetPosition(ChartControl);
			int barActual = ChartBars.GetBarIdxByX(ChartControl, (int)p.X);
			if (barActual < 0)
				return;

			if (!esperandoSegundoClickManual)
			{
				barraManualInicioSeleccion = barActual;
				esperandoSegundoClickManual = true;
				ActualizarPanelManualUI("Click fin");
				e.Handled = true;
				return;
			}

			ConstruirPerfilManualDesdeRango(barraManualInicioSeleccion, barActual);
			// With no stored volume in the range no profile was built.
			CancelarSeleccionManual(perfilManual != null ? "Manual OK" : "Sin volumen en el rango");
			e.Handled = true;
			ForceRefresh();
		}

	}
}
