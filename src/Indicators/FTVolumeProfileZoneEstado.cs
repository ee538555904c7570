/*
 * Keeps the state and setup for a chart overlay that builds volume profiles, session and weekly
 * VWAP with standard deviation, prior-day levels and VSA signals. OnStateChange sets defaults,
 * adds a one-tick series in Configure, and in DataLoaded resets every collection, running sum and
 * sentinel; Terminated removes the panel, drops the mouse subscription and frees Direct2D and
 * DirectWrite resources. Brushes are rebuilt whenever the render target changes. Time helpers turn
 * an HHmm window and a timestamp into an inclusion flag and a grouping key, and ActualizarVWAPs
 * uses those keys to reset its sums and store VWAP and deviation per primary bar.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Core;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	/// <summary>
	/// LORVETRO - Volume Profile Zone
	/// Monitor de contexto de volumen: perfil, VWAP, VSA confirmado y anticipación ABS?/SPR? intrabar.
	/// </summary>
	public partial class FTVolumeProfileZone : Indicator
	{
		// ========== ESTADO INTERNO ==========

		// --- Perfiles: sesión, semanal, el del periodo elegido y el manual ---
		private List<PerfilSesionTick> perfilesSesion;
		private List<PerfilSesionTick> perfilesSemanal;
		/// <summary>
		/// perfiles is pointed at the same list object as perfilesSesion in DataLoaded, so it
		/// aliases that list rather than holding its own copy.
		/// </summary>
		private List<PerfilSesionTick> perfiles;
		private PerfilSesionTick perfilActualSesion;
		private PerfilSesionTick perfilActualSemanal;
		private PerfilSesionTick perfilActual;
		private PerfilSesionTick perfilManual;
		/// <summary>
		/// The current keys start at Globals.MinDate in DataLoaded, so the first real key computed
		/// always differs from them.
		/// </summary>
		private DateTime clavePerfilSesionActual;
		private DateTime clavePerfilSemanalActual;
		private DateTime clavePerfilActual;
		private bool perfilSesionInicializado;
		private bool perfilSemanalInicializado;
		private bool perfilInicializado;
		// Only the PERFILES button turns the drawing of profiles off.
		private bool perfilesVisibles = true;
		/// <summary>
		/// Readonly, so any lock taken on it always uses the same instance.
		/// </summary>
		private readonly object lockPerfiles = new object();

		// --- VWAP ---
		private double sumaPVWAPSesion;
		/// <summary>
		/// Running sums for the current session window: price times volume, price squared times
		/// volume, and volume. ActualizarVWAPs derives the VWAP and variance from them and zeroes
		/// them when the session key changes.
		/// </summary>
		private double sumaP2VWAPSesion;
		private double sumaVolVWAPSesion;
		private double sumaPVWAPSemanal;
		private double sumaP2VWAPSemanal;
		private double sumaVolVWAPSemanal;
		/// <summary>
		/// Key of the session or week that the running sums belong to; a change in key is what
		/// triggers a reset.
		/// </summary>
		private DateTime claveVWAPSesion;
		private DateTime claveVWAPSemanal;
		/// <summary>
		/// These maps are keyed by primary bar index, and each holds the value as of the last tick
		/// seen for that bar.
		/// </summary>
		private Dictionary<int, double> vwapSesionPorBarra;
		private Dictionary<int, double> vwapSemanalPorBarra;
		private Dictionary<int, double> desviacionVWAPSesionPorBarra;
		private Dictionary<int, double> desviacionVWAPSemanalPorBarra;
		/// <summary>
		/// Bar indexes at which a new session or week began, added when the key changes.
		/// </summary>
		private HashSet<int> inicioTramoVWAPSesion;
		private HashSet<int> inicioTramoVWAPSemanal;

		// --- Prior Day ---
		private DateTime claveDiaPriorActual;
		private bool diaPriorInicializado;
		private bool priorDayDisponible;
		/// <summary>
		/// Set to -1 in DataLoaded as a marker for no bar yet.
		/// </summary>
		private int barraInicioDiaPrior;
		private double diaPriorOpen;
		private double diaPriorHigh;
		private double diaPriorLow;
		private double diaPriorClose;
		private double pdOpen;
		private double pdHigh;
		private double pdLow;
		private double pdClose;

		// --- VSA / VPA ---
		private Dictionary<int, SenalVSA> senalesVSA;
		/// <summary>
		/// Two separate event objects: one flagged Compra = true and one flagged false, both
		/// cleared in DataLoaded.
		/// </summary>
		private EventoAbsorcionVSA eventoAbsCompra;
		private EventoAbsorcionVSA eventoAbsVenta;
		/// <summary>
		/// Starts at -1 so that bar 0 is above it.
		/// </summary>
		private int ultimaBarraVSAEvaluada;
		/// <summary>
		/// The last-bar fields start at -100000, far below any bar index, as a marker for no event
		/// yet.
		/// </summary>
		private int ultimaAbsCompraBarra;
		private int ultimaAbsVentaBarra;
		private double ultimaAbsCompraNivel;
		private double ultimaAbsVentaNivel;
		private double ultimaAbsCompraZonaAlta;
		private double ultimaAbsVentaZonaBaja;
		private int ultimaSenalCompraBarra;
		private int ultimaSenalVentaBarra;
		private int ultimaClimaxBarra;
		private TipoPrealertaVSA tipoPrealerta;
		private int barraPrealerta;
		private double precioPrealerta;
		private int puntajePrealerta;
		private int ultimaAlertaPreBarra;
		private TipoPrealertaVSA ultimaAlertaPreTipo;

		// --- Perfil manual: volumen por barra y selección ---
		private Dictionary<int, Dictionary<double, double>> volumenManualPorBarra;
		private Queue<int> barrasVolumenManualOrden;
		private bool seleccionManualActiva;
		private bool esperandoSegundoClickManual;
		private int barraManualInicioSeleccion;
		private bool mouseManualSuscripto;

		// --- Panel manual (WPF) ---
		private bool panelManualInsertado;
		private System.Windows.Controls.Grid panelManual;
		private System.Windows.Controls.StackPanel contenedorPanelManual;
		private System.Windows.Controls.Border cabeceraPanel;
		private System.Windows.Controls.StackPanel cuerpoPanel;
		private System.Windows.Controls.Button btnMinimizarPanel;
		private System.Windows.Controls.Button btnPeriodoPerfil;
		private System.Windows.Controls.Button btnMostrarPerfiles;
		private System.Windows.Controls.Button btnVWAPSesion;
		private System.Windows.Controls.Button btnVWAPSemanal;
		private System.Windows.Controls.Button btnDesvVWAPSesion;
		private System.Windows.Controls.Button btnDesvVWAPSemanal;
		private System.Windows.Controls.Button btnVSA;
		private System.Windows.Controls.Button btnAlertasVSA;
		private System.Windows.Controls.Button btnPriorDay;
		private System.Windows.Controls.Button btnPerfilManual;
		private System.Windows.Controls.Button btnBorrarManual;
		private System.Windows.Controls.Button btnLadoActual;
		private System.Windows.Controls.Button btnPaleta;
		private System.Windows.Controls.TextBlock txtEstadoManual;
		private bool panelMinimizado;
		private bool arrastrandoPanel;
		private System.Windows.Point puntoInicioArrastre;
		private System.Windows.Thickness margenInicioArrastre;
		private System.Windows.Media.ImageSource logoFtImageSource;

		// --- Direct2D / DirectWrite ---
		private SharpDX.Direct2D1.SolidColorBrush dxBrushPerfil;
		private SharpDX.Direct2D1.SolidColorBrush dxBrushAreaValor;
		private SharpDX.Direct2D1.SolidColorBrush dxBrushPOC;
		private SharpDX.Direct2D1.SolidColorBrush dxBrushVA;
		private SharpDX.Direct2D1.SolidColorBrush dxBrushCaja;
		private SharpDX.Direct2D1.SolidColorBrush dxBrushBordeCaja;
		private SharpDX.Direct2D1.SolidColorBrush dxBrushTexto;
		private SharpDX.Direct2D1.SolidColorBrush dxBrushVWAPSesion;
		private SharpDX.Direct2D1.SolidColorBrush dxBrushVWAPSemanal;
		private SharpDX.Direct2D1.SolidColorBrush dxBrushVSACompra;
		private SharpDX.Direct2D1.SolidColorBrush dxBrushVSAVenta;
		private SharpDX.Direct2D1.SolidColorBrush dxBrushVSAClimax;
		private SharpDX.Direct2D1.SolidColorBrush dxBrushPriorDayOH;
		private SharpDX.Direct2D1.SolidColorBrush dxBrushPriorDayLC;
		private SharpDX.Direct2D1.SolidColorBrush dxBrushPriorDayExt;
		/// <summary>
		/// Created once in DataLoaded from the DirectWrite factory; ultimoTamanoFuente records the
		/// size it was built with.
		/// </summary>
		private TextFormat textFormatEtiquetas;
		private int ultimoTamanoFuente;

		/// <summary>
		/// Built on BarsArray[0] in DataLoaded; ObtenerDiaTradingETH asks it for the trading day
		/// before falling back to a clock rule.
		/// </summary>
		private SessionIterator iteradorSesiones;

		/// <summary>
		/// Each state has its own job. SetDefaults only assigns property defaults; Configure adds
		/// the extra series; DataLoaded allocates and resets runtime state; Terminated releases UI
		/// and graphics resources.
		/// </summary>
		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Name = "LORVETRO-VolumeProfileZone";
				Description = "Indicador independiente con perfil, VWAP, VSA confirmado y prealertas ABS?/SPR? intrabar.";
				// With OnEachTick the indicator updates on every incoming tick instead of once at
				// bar close.
				Calculate = Calculate.OnEachTick;
				IsOverlay = true;
				DrawOnPricePanel = true;
				DisplayInDataBox = false;
				PaintPriceMarkers = false;
				IsSuspendedWhileInactive = false;

				ModoSesion = ObneLinSesionModoVolumeProfileZone.ETH;
				PeriodoPerfil = ObneLinPerfilPeriodoVolumeProfileZone.Sesion;

				MostrarPriorDayLevels = true;
				MostrarPriorDayOHLC = true;
				MostrarExtensionesPriorDay = true;
				MostrarEtiquetasPriorDay = true;
				GrosorPriorDay = 1;
				ColorPriorDayOH = System.Windows.Media.Brushes.DodgerBlue;
				ColorPriorDayLC = System.Windows.Media.Brushes.OrangeRed;
				ColorPriorDayExtensiones = System.Windows.Media.Brushes.MediumPurple;

				MostrarVWAPSesion = true;
				MostrarVWAPSemanal = true;
				DesviacionesVWAPSesion = 0;
				DesviacionesVWAPSemanal = 0;

				MostrarVSA = true;
				AlertasVSA = true;
				PeriodoVolumenVSA = 10;
				VolumenRelativoABS = 1.20;
				VolumenRelativoCLX = 1.70;
				VentanaTestVSA = 20;
				PuntajeMinimoVSA = 6;
				CooldownAbsVSA = 6;
				BarrasComparacionVSA = 4;
				PenetracionMaxSpringVSA = 0.45;
				VolumenMaxSpringVSA = 1.20;
				SeparacionEtiquetasVSAPx = 10;

				GrosorVWAPSesion = 2;
				GrosorVWAPSemanal = 2;

				// Session times are HHmm integers, so 830 means 08:30. A window whose start is
				// later than its end wraps past midnight, as with Asia at 1700 to 200.
				HoraInicioRTH = 830;
				HoraFinRTH = 1500;
				HoraInicioAsia = 1700;
				HoraFinAsia = 200;
				HoraInicioLondres = 200;
				HoraFinLondres = 830;
				HoraInicioNuevaYork = 830;
				HoraFinNuevaYork = 1600;
				HoraInicioPersonalizada = 1700;
				HoraFinPersonalizada = 1600;

				UbicacionPerfilesHistoricos = ObneLinPerfilUbicacionVolumeProfileZone.Izquierda;
				UbicacionPerfilActual = ObneLinPerfilUbicacionVolumeProfileZone.Derecha;
				AnchoPerfilSesionPct = 35;
				AnchoPerfilActualDerechaPct = 18;
				MargenDerechoPerfilActualPx = 8;
				CantidadPerfilesVisibles = 8;
				MaximoPerfilesGuardar = 12;

				AgrupacionTicks = 2;
				AlturaNivelPx = 1;
				AreaValorPct = 70;

				MostrarCajaSesion = false;
				MostrarPerfil = true;
				ResaltarAreaValor = true;
				MostrarPOC = true;
				MostrarVAHVAL = true;
				MostrarEtiquetas = true;

				OpacidadPerfilPct = 55;
				OpacidadAreaValorPct = 72;
				OpacidadCajaPct = 12;
				TamanoFuenteEtiquetas = 11;

				MostrarPanelManual = true;
				MostrarPerfilManual = true;
				MostrarCajaPerfilManual = false;
				PanelManualTopPx = 55;
				PanelManualLeftPx = 18;
				// This value also sets the history limit that RecortarHistorialVWAP trims to.
				BarrasHistoricasAProcesar = 15000;
				GuardarTicksParaPerfilManual = true;

				PaletaColores = ObneLinPaletaColorVolumeProfileZone.Grises;

				ColorPerfil = System.Windows.Media.Brushes.CornflowerBlue;
				ColorAreaValor = System.Windows.Media.Brushes.MediumSlateBlue;
				ColorPOC = System.Windows.Media.Brushes.Gold;
				ColorVA = System.Windows.Media.Brushes.Gray;
				ColorCaja = System.Windows.Media.Brushes.SlateGray;
				ColorBordeCaja = System.Windows.Media.Brushes.DimGray;
				ColorTexto = System.Windows.Media.Brushes.White;
				ColorVWAPSesion = System.Windows.Media.Brushes.DeepSkyBlue;
				ColorVWAPSemanal = System.Windows.Media.Brushes.Gold;
			}
			else if (State == State.Configure)
			{
				// Adds a one-tick series as BarsArray[1], giving per-trade price and volume; this
				// is why the time helpers take both a tick time and a primary bar time.
				AddDataSeries(BarsPeriodType.Tick, 1);
			}
			else if (State == State.DataLoaded)
			{
				perfilesSesion = new List<PerfilSesionTick>();
				perfilesSemanal = new List<PerfilSesionTick>();

				// Aliases the session list, so at start profiles are read from the session
				// collection.
				perfiles = perfilesSesion;
				perfilActualSesion = null;
				perfilActualSemanal = null;

				// MinDate acts as a marker for no key yet, so the first tick always starts a new
				// session and week.
				clavePerfilSesionActual = Globals.MinDate;
				clavePerfilSemanalActual = Globals.MinDate;

				perfilSesionInicializado = false;
				perfilSemanalInicializado = false;

				vwapSesionPorBarra = new Dictionary<int, double>();
				vwapSemanalPorBarra = new Dictionary<int, double>();
				desviacionVWAPSesionPorBarra = new Dictionary<int, double>();
				desviacionVWAPSemanalPorBarra = new Dictionary<int, double>();
				inicioTramoVWAPSesion = new HashSet<int>();
				inicioTramoVWAPSemanal = new HashSet<int>();
				sumaPVWAPSesion = 0;
				sumaP2VWAPSesion = 0;
				sumaVolVWAPSesion = 0;
				sumaPVWAPSemanal = 0;
				sumaP2VWAPSemanal = 0;
				sumaVolVWAPSemanal = 0;
				claveVWAPSesion = Globals.MinDate;
				claveVWAPSemanal = Globals.MinDate;

				panelMinimizado = false;
				arrastrandoPanel = false;

				senalesVSA = new Dictionary<int, SenalVSA>();
				eventoAbsCompra = new EventoAbsorcionVSA();
				eventoAbsCompra.Limpiar();
				eventoAbsCompra.Compra = true;
				eventoAbsVenta = new EventoAbsorcionVSA();
				eventoAbsVenta.Limpiar();
				eventoAbsVenta.Compra = false;
				ultimaBarraVSAEvaluada = -1;
				// Far-past sentinels, matching the field notes above.
				ultimaAbsCompraBarra = -100000;
				ultimaAbsVentaBarra = -100000;
				ultimaAbsCompraNivel = 0;
				ultimaAbsVentaNivel = 0;
				ultimaAbsCompraZonaAlta = 0;
				ultimaAbsVentaZonaBaja = 0;
				ultimaSenalCompraBarra = -100000;
				ultimaSenalVentaBarra = -100000;
				ultimaClimaxBarra = -100000;

				volumenManualPorBarra = new Dictionary<int, Dictionary<double, double>>();
				barrasVolumenManualOrden = new Queue<int>();

				perfilActual = null;
				perfilManual = null;

				claveDiaPriorActual = Globals.MinDate;
				diaPriorInicializado = false;
				priorDayDisponible = false;
				barraInicioDiaPrior = -1;

				// Created here because BarsArray[0] only exists once data has loaded.
				iteradorSesiones = new SessionIterator(BarsArray[0]);

				clavePerfilActual = Globals.MinDate;
				perfilInicializado = false;

				seleccionManualActiva = false;
				esperandoSegundoClickManual = false;
				barraManualInicioSeleccion = -1;
				mouseManualSuscripto = false;
				panelManualInsertado = false;

				// Text resources need only the DirectWrite factory, not a render target, so they
				// can be built here instead of in OnRenderTargetChanged.
				CrearRecursosTexto();
			}
			else if (State == State.Terminated)
			{
				// Removes the panel first, then drops the mouse subscription, then disposes the
				// brushes and text format.
				RemoverPanelManual();
				DesuscribirMouseManual();
				DisposeDxBrushes();
				DisposeTexto();
			}
		}

		/// <summary>
		/// Disposes every brush first. If there is no new target, all brush fields are left null;
		/// otherwise the palette, VWAP, VSA and prior-day brushes are recreated against the new
		/// target.
		/// </summary>
		public override void OnRenderTargetChanged()
		{
			DisposeDxBrushes();

			if (RenderTarget == null)
				return;

			CrearBrushesSegunPaleta();
			CrearBrushesVWAP();
			CrearBrushesVSA();
			CrearBrushesPriorDay();
		}

		/// <summary>
		/// Disposes its own three brushes before checking for a target, so a call with no
		/// RenderTarget still leaves them null.
		/// </summary>
		private void CrearBrushesPriorDay()
		{
			// Dispose previous
			if (dxBrushPriorDayOH != null) { dxBrushPriorDayOH.Dispose(); dxBrushPriorDayOH = null; }
			if (dxBrushPriorDayLC != null) { dxBrushPriorDayLC.Dispose(); dxBrushPriorDayLC = null; }
			if (dxBrushPriorDayExt != null) { dxBrushPriorDayExt.Dispose(); dxBrushPriorDayExt = null; }
			if (RenderTarget == null) return;
			// The byte arguments are fallback RGBA values, used only when the color property is
			// not a SolidColorBrush.
			dxBrushPriorDayOH = CrearDxBrush(ColorPriorDayOH, 30, 144, 255, 255, 0.90f);
			dxBrushPriorDayLC = CrearDxBrush(ColorPriorDayLC, 255, 69, 0, 255, 0.90f);
			dxBrushPriorDayExt = CrearDxBrush(ColorPriorDayExtensiones, 147, 112, 219, 255, 0.78f);
		}

		/// <summary>
		/// Uses fixed colors and ignores the user color properties. Unlike the prior-day method, it
		/// returns before disposing when there is no target.
		/// </summary>
		private void CrearBrushesVSA()
		{
			if (RenderTarget == null)
				return;

			if (dxBrushVSACompra != null)
			{
				dxBrushVSACompra.Dispose();
				dxBrushVSACompra = null;
			}

			if (dxBrushVSAVenta != null)
			{
				dxBrushVSAVenta.Dispose();
				dxBrushVSAVenta = null;
			}

			if (dxBrushVSAClimax != null)
			{
				dxBrushVSAClimax.Dispose();
				dxBrushVSAClimax = null;
			}

			dxBrushVSACompra = CrearDxBrushDesdeColor(70, 220, 120, 255, 1.0f);
			dxBrushVSAVenta = CrearDxBrushDesdeColor(255, 95, 105, 255, 1.0f);
			dxBrushVSAClimax = CrearDxBrushDesdeColor(255, 190, 55, 255, 1.0f);
		}

		/// <summary>
		/// Opacity percentages become factors, so 55 becomes 0.55 and gives alpha round(255 × 0.55)
		/// = 140. This method does not dispose old brushes, so it depends on OnRenderTargetChanged
		/// calling DisposeDxBrushes first.
		/// </summary>
		private void CrearBrushesSegunPaleta()
		{
			float factorPerfil = OpacidadPerfilPct / 100f;
			float factorAreaValor = OpacidadAreaValorPct / 100f;
			float factorCaja = OpacidadCajaPct / 100f;

			// The Grises and ObneLin palettes ignore the user color properties. Only the
			// remaining palette reads them.
			if (PaletaColores == ObneLinPaletaColorVolumeProfileZone.Grises)
			{
				dxBrushPerfil = CrearDxBrushDesdeColor(95, 95, 95, 255, factorPerfil);
				dxBrushAreaValor = CrearDxBrushDesdeColor(170, 170, 170, 255, factorAreaValor);
				dxBrushPOC = CrearDxBrushDesdeColor(235, 235, 235, 255, 1.0f);
				dxBrushVA = CrearDxBrushDesdeColor(130, 130, 130, 255, 0.90f);
				dxBrushCaja = CrearDxBrushDesdeColor(90, 90, 90, 255, factorCaja);
				dxBrushBordeCaja = CrearDxBrushDesdeColor(120, 120, 120, 255, 0.65f);
				dxBrushTexto = CrearDxBrushDesdeColor(245, 245, 245, 255, 1.0f);
				return;
			}

			if (PaletaColores == ObneLinPaletaColorVolumeProfileZone.ObneLin)
			{
				dxBrushPerfil = CrearDxBrushDesdeColor(37, 99, 235, 255, factorPerfil);
				dxBrushAreaValor = CrearDxBrushDesdeColor(96, 165, 250, 255, factorAreaValor);
				dxBrushPOC = CrearDxBrushDesdeColor(34, 211, 238, 255, 1.0f);
				dxBrushVA = CrearDxBrushDesdeColor(147, 197, 253, 255, 0.90f);
				dxBrushCaja = CrearDxBrushDesdeColor(15, 23, 42, 255, factorCaja);
				dxBrushBordeCaja = CrearDxBrushDesdeColor(59, 130, 246, 255, 0.65f);
				dxBrushTexto = CrearDxBrushDesdeColor(239, 246, 255, 255, 1.0f);
				return;
			}

			// Only this path reads ColorPerfil and the other Color properties, each with a
			// fallback RGBA.
			dxBrushPerfil = CrearDxBrush(ColorPerfil, 100, 149, 237, 255, factorPerfil);
			dxBrushAreaValor = CrearDxBrush(ColorAreaValor, 123, 104, 238, 255, factorAreaValor);
			dxBrushPOC = CrearDxBrush(ColorPOC, 255, 215, 0, 255, 1.0f);
			dxBrushVA = CrearDxBrush(ColorVA, 160, 160, 160, 255, 0.85f);
			dxBrushCaja = CrearDxBrush(ColorCaja, 112, 128, 144, 255, factorCaja);
			dxBrushBordeCaja = CrearDxBrush(ColorBordeCaja, 105, 105, 105, 255, 0.65f);
			dxBrushTexto = CrearDxBrush(ColorTexto, 255, 255, 255, 255, 1.0f);
		}

		private void CrearBrushesVWAP()
		{
			if (RenderTarget == null)
				return;

			if (dxBrushVWAPSesion != null)
			{
				dxBrushVWAPSesion.Dispose();
				dxBrushVWAPSesion = null;
			}

			if (dxBrushVWAPSemanal != null)
			{
				dxBrushVWAPSemanal.Dispose();
				dxBrushVWAPSemanal = null;
			}

			dxBrushVWAPSesion = CrearDxBrush(ColorVWAPSesion, 0, 191, 255, 255, 0.95f);
			dxBrushVWAPSemanal = CrearDxBrush(ColorVWAPSemanal, 255, 215, 0, 255, 0.95f);
		}

		/// <summary>
		/// Alpha is the given alpha times the factor, rounded and clamped to 0..255. For example,
		/// 255 × 0.72 = 183.6 gives 184, and a factor of 1.5 gives 382.5, which clamps to 255.
		/// </summary>
		private SharpDX.Direct2D1.SolidColorBrush CrearDxBrushDesdeColor(
			byte r,
			byte g,
			byte b,
			byte a,
			float factorOpacidad)
		{
			int alpha = (int)Math.Round(a * factorOpacidad);

			if (alpha < 0)
				alpha = 0;

			if (alpha > 255)
				alpha = 255;

			return new SharpDX.Direct2D1.SolidColorBrush(
				RenderTarget,
				new SharpDX.Color(r, g, b, (byte)alpha)
			);
		}

		/// <summary>
		/// Disposes any previous format first, so calling it again does not leak the old one.
		/// </summary>
		private void CrearRecursosTexto()
		{
			DisposeTexto();

			ultimoTamanoFuente = TamanoFuenteEtiquetas;

			textFormatEtiquetas = new TextFormat(
				Globals.DirectWriteFactory,
				"Arial",
				TamanoFuenteEtiquetas
			);
		}

		private void DisposeTexto()
		{
			if (textFormatEtiquetas != null)
			{
				textFormatEtiquetas.Dispose();
				textFormatEtiquetas = null;
			}
		}

		/// <summary>
		/// Each brush is null-checked and then set to null, so repeated calls, such as from
		/// OnRenderTargetChanged and then Terminated, never dispose an object twice.
		/// </summary>
		private void DisposeDxBrushes()
		{
			if (dxBrushPerfil != null)
			{
				dxBrushPerfil.Dispose();
				dxBrushPerfil = null;
			}

			if (dxBrushAreaValor != null)
			{
				dxBrushAreaValor.Dispose();
				dxBrushAreaValor = null;
			}

			if (dxBrushPOC != null)
			{
				dxBrushPOC.Dispose();
				dxBrushPOC = null;
			}

			if (dxBrushVA != null)
			{
				dxBrushVA.Dispose();
				dxBrushVA = null;
			}

			if (dxBrushCaja != null)
			{
				dxBrushCaja.Dispose();
				dxBrushCaja = null;
			}

			if (dxBrushBordeCaja != null)
			{
				dxBrushBordeCaja.Dispose();
				dxBrushBordeCaja = null;
			}

			if (dxBrushTexto != null)
			{
				dxBrushTexto.Dispose();
				dxBrushTexto = null;
			}

			if (dxBrushVWAPSesion != null)
			{
				dxBrushVWAPSesion.Dispose();
				dxBrushVWAPSesion = null;
			}

			if (dxBrushVWAPSemanal != null)
			{
				dxBrushVWAPSemanal.Dispose();
				dxBrushVWAPSemanal = null;
			}

			if (dxBrushVSACompra != null)
			{
				dxBrushVSACompra.Dispose();
				dxBrushVSACompra = null;
			}

			if (dxBrushVSAVenta != null)
			{
				dxBrushVSAVenta.Dispose();
				dxBrushVSAVenta = null;
			}

			if (dxBrushVSAClimax != null)
			{
				dxBrushVSAClimax.Dispose();
				dxBrushVSAClimax = null;
			}

			if (dxBrushPriorDayOH != null) { dxBrushPriorDayOH.Dispose(); dxBrushPriorDayOH = null; }
			if (dxBrushPriorDayLC != null) { dxBrushPriorDayLC.Dispose(); dxBrushPriorDayLC = null; }
			if (dxBrushPriorDayExt != null) { dxBrushPriorDayExt.Dispose(); dxBrushPriorDayExt = null; }
		}

		/// <summary>
		/// If the WPF brush is a SolidColorBrush, its own RGBA replaces the defaults, and its alpha
		/// is still multiplied by the factor: a color alpha of 128 with factor 0.95 gives
		/// round(121.6) = 122. A null brush or a non-solid brush uses the default bytes.
		/// </summary>
		private SharpDX.Direct2D1.SolidColorBrush CrearDxBrush(
			System.Windows.Media.Brush brush,
			byte rDefault,
			byte gDefault,
			byte bDefault,
			byte aDefault,
			float factorOpacidad)
		{
			byte r = rDefault;
			byte g = gDefault;
			byte b = bDefault;
			byte a = aDefault;

			System.Windows.Media.SolidColorBrush solidBrush = brush as System.Windows.Media.SolidColorBrush;
			if (solidBrush != null)
			{
				r = solidBrush.Color.R;
				g = solidBrush.Color.G;
				b = solidBrush.Color.B;
				a = solidBrush.Color.A;
			}

			int alpha = (int)Math.Round(a * factorOpacidad);

			if (alpha < 0)
				alpha = 0;

			if (alpha > 255)
				alpha = 255;

			return new SharpDX.Direct2D1.SolidColorBrush(
				RenderTarget,
				new SharpDX.Color(r, g, b, (byte)alpha)
			);
		}

		/// <summary>
		/// A null brush is written as the string for Transparent, so StringABrush can read it back.
		/// </summary>
		private string BrushAString(System.Windows.Media.Brush brush)
		{
			if (brush == null)
				return System.Windows.Media.Brushes.Transparent.ToString();

			return brush.ToString();
		}

		/// <summary>
		/// A blank string, or any text the BrushConverter rejects with an exception, gives
		/// Transparent instead of an error.
		/// </summary>
		private System.Windows.Media.Brush StringABrush(string valor)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(valor))
					return System.Windows.Media.Brushes.Transparent;

				System.Windows.Media.BrushConverter converter = new System.Windows.Media.BrushConverter();
				return (System.Windows.Media.Brush)converter.ConvertFromString(valor);
			}
			catch
			{
				return System.Windows.Media.Brushes.Transparent;
			}
		}

		/// <summary>
		/// Splits HHmm by integer division. For example, 1775 gives 17 hours and 75 minutes and is
		/// invalid, 2400 gives hour 24 and is invalid, and -130 gives hour -1 and is invalid.
		/// </summary>
		private bool HoraEsValida(int hhmm)
		{
			int horas = hhmm / 100;
			int minutos = hhmm % 100;

			if (horas < 0 || horas > 23)
				return false;

			if (minutos < 0 || minutos > 59)
				return false;

			return true;
		}

		/// <summary>
		/// For example, 14:05 becomes 1405; seconds are dropped.
		/// </summary>
		private int HoraActualHHmm(DateTime tiempo)
		{
			return tiempo.Hour * 100 + tiempo.Minute;
		}

		/// <summary>
		/// The start is inclusive and the end exclusive; equal bounds mean the whole day. When
		/// start is greater than end the window wraps midnight, so for 1700 to 200 the times 2300
		/// and 130 are inside, while 200 and 1600 are outside.
		/// </summary>
		private bool EstaDentroVentana(int horaActual, int inicio, int fin)
		{
			if (inicio == fin)
				return true;

			if (inicio < fin)
				return horaActual >= inicio && horaActual < fin;

			return horaActual >= inicio || horaActual < fin;
		}

		/// <summary>
		/// For a wrapping window, a time before the end belongs to the window that opened the
		/// previous day. With 1700 to 200, a tick at 01:30 on day D gets key D-1, the same key as
		/// 18:00 on D-1. Non-wrapping and whole-day windows use the calendar date.
		/// </summary>
		private DateTime ObtenerClaveVentana(DateTime tiempo, int inicio, int fin)
		{
			int horaActual = HoraActualHHmm(tiempo);

			if (inicio < fin)
				return tiempo.Date;

			if (inicio == fin)
				return tiempo.Date;

			if (horaActual < fin)
				return tiempo.Date.AddDays(-1);

			return tiempo.Date;
		}

		/// <summary>
		/// Each configured time that fails HoraEsValida falls back to that mode's default. ETH, or
		/// any mode not listed, leaves 0 and 0, which EstaDentroVentana treats as the whole day;
		/// both callers handle ETH before calling this.
		/// </summary>
		private void ObtenerHorasModo(out int inicio, out int fin)
		{
			inicio = 0;
			fin = 0;

			switch (ModoSesion)
			{
				case ObneLinSesionModoVolumeProfileZone.RTH:
					inicio = HoraEsValida(HoraInicioRTH) ? HoraInicioRTH : 830;
					fin = HoraEsValida(HoraFinRTH) ? HoraFinRTH : 1500;
					break;

				case ObneLinSesionModoVolumeProfileZone.Asia:
					inicio = HoraEsValida(HoraInicioAsia) ? HoraInicioAsia : 1700;
					fin = HoraEsValida(HoraFinAsia) ? HoraFinAsia : 200;
					break;

				case ObneLinSesionModoVolumeProfileZone.Londres:
					inicio = HoraEsValida(HoraInicioLondres) ? HoraInicioLondres : 200;
					fin = HoraEsValida(HoraFinLondres) ? HoraFinLondres : 830;
					break;

				case ObneLinSesionModoVolumeProfileZone.NuevaYork:
					inicio = HoraEsValida(HoraInicioNuevaYork) ? HoraInicioNuevaYork : 830;
					fin = HoraEsValida(HoraFinNuevaYork) ? HoraFinNuevaYork : 1600;
					break;

				case ObneLinSesionModoVolumeProfileZone.Personalizada:
					inicio = HoraEsValida(HoraInicioPersonalizada) ? HoraInicioPersonalizada : 1700;
					fin = HoraEsValida(HoraFinPersonalizada) ? HoraFinPersonalizada : 1600;
					break;
			}
		}

		/// <summary>
		/// The iterator's answer is used only when it is above MinDate and after the year 2000, and
		/// any exception it throws is swallowed. Otherwise a fixed rule applies: times from 18:00
		/// on count toward the next date, so 19:00 Monday gives Tuesday.
		/// </summary>
		private DateTime ObtenerDiaTradingETH(DateTime tiempoPrimario)
		{
			if (iteradorSesiones != null)
			{
				try
				{
					DateTime tradingDay = iteradorSesiones.GetTradingDay(tiempoPrimario);
					if (tradingDay > Globals.MinDate && tradingDay.Year > 2000)
						return tradingDay.Date;
				}
				catch { }
			}

			if (tiempoPrimario.Hour >= 18)
				return tiempoPrimario.Date.AddDays(1);

			return tiempoPrimario.Date;
		}

		/// <summary>
		/// Steps back to the Monday of the week. Wednesday gives (3 − 1 + 7) % 7 = 2 days back, and
		/// Sunday gives 6 days back. A Sunday 19:00 bar that the fallback maps to Monday therefore
		/// keys to that Monday.
		/// </summary>
		private DateTime ObtenerInicioSemanaTrading(DateTime diaTrading)
		{
			DateTime dia = diaTrading.Date;
			int desplazamientoALunes = ((int)dia.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
			return dia.AddDays(-desplazamientoALunes);
		}

		/// <summary>
		/// The weekly period takes priority over the session mode: every tick is included and keyed
		/// by the Monday of the trading week of the primary bar time. In ETH mode every tick is
		/// included and keyed by trading day. Other modes test the tick time against the window and
		/// set a key only for included ticks.
		/// </summary>
		private void ObtenerInclusionYClave(
			DateTime tiempoTick,
			DateTime tiempoPrimario,
			out bool incluirTick,
			out DateTime claveTick)
		{
			incluirTick = false;
			claveTick = Globals.MinDate;

			if (PeriodoPerfil == ObneLinPerfilPeriodoVolumeProfileZone.Semanal)
			{
				incluirTick = true;
				claveTick = ObtenerInicioSemanaTrading(ObtenerDiaTradingETH(tiempoPrimario));
				return;
			}

			if (ModoSesion == ObneLinSesionModoVolumeProfileZone.ETH)
			{
				incluirTick = true;
				claveTick = ObtenerDiaTradingETH(tiempoPrimario);
				return;
			}

			int inicio;
			int fin;
			ObtenerHorasModo(out inicio, out fin);

			int horaActual = HoraActualHHmm(tiempoTick);
			incluirTick = EstaDentroVentana(horaActual, inicio, fin);

			if (incluirTick)
				claveTick = ObtenerClaveVentana(tiempoTick, inicio, fin);
		}

		/// <summary>
		/// Same session logic as ObtenerInclusionYClave without the weekly branch. A false result
		/// means the tick is outside the window, and ActualizarVWAPs then skips only the session
		/// part.
		/// </summary>
		private bool ObtenerClaveSesionVWAP(
			DateTime tiempoTick,
			DateTime tiempoPrimario,
			out DateTime clave)
		{
			clave = Globals.MinDate;

			if (ModoSesion == ObneLinSesionModoVolumeProfileZone.ETH)
			{
				clave = ObtenerDiaTradingETH(tiempoPrimario);
				return true;
			}

			int inicio;
			int fin;
			ObtenerHorasModo(out inicio, out fin);

			int horaActual = HoraActualHHmm(tiempoTick);
			if (!EstaDentroVentana(horaActual, inicio, fin))
				return false;

			clave = ObtenerClaveVentana(tiempoTick, inicio, fin);
			return true;
		}

		/// <summary>
		/// Ticks with zero or negative volume, or a negative bar index, are ignored, so the sums
		/// never divide by zero from them. The weekly VWAP is updated for every accepted tick,
		/// including ticks outside the session window.
		/// </summary>
		private void ActualizarVWAPs(DateTime tiempoTick, DateTime tiempoPrimario, double precio, double volumen, int barraPrimaria)
		{
			if (volumen <= 0 || barraPrimaria < 0)
				return;

			DateTime tiempoSesionVWAP;
			if (ObtenerClaveSesionVWAP(tiempoTick, tiempoPrimario, out tiempoSesionVWAP))
			{
				// A new key restarts the sums, so the VWAP restarts at the first tick of each
				// session, and that bar is recorded as the start of a segment.
				if (claveVWAPSesion != tiempoSesionVWAP)
				{
					claveVWAPSesion = tiempoSesionVWAP;
					sumaPVWAPSesion = 0;
					sumaP2VWAPSesion = 0;
					sumaVolVWAPSesion = 0;
					if (inicioTramoVWAPSesion != null)
						inicioTramoVWAPSesion.Add(barraPrimaria);
				}

				// For example, ticks of 100 × 2 and 102 × 1 give sums 302, 30404 and 3, so VWAP =
				// 100.667, variance = 10134.667 − 10133.778 = 0.889, and the deviation is about
				// 0.943.
				sumaPVWAPSesion += precio * volumen;
				sumaP2VWAPSesion += precio * precio * volumen;
				sumaVolVWAPSesion += volumen;

				if (sumaVolVWAPSesion > 0)
				{
					double vwapSesion = sumaPVWAPSesion / sumaVolVWAPSesion;
					vwapSesionPorBarra[barraPrimaria] = vwapSesion;
					double varianza = (sumaP2VWAPSesion / sumaVolVWAPSesion) - (vwapSesion * vwapSesion);
					// Variance is computed as E[p²] − VWAP², which rounding can push slightly
					// below zero, so it is floored at 0 before the square root.
					desviacionVWAPSesionPorBarra[barraPrimaria] = Math.Sqrt(Math.Max(0, varianza));
				}
			}

			// The week key comes from the primary bar time through the trading day, not from the
			// tick time, so a week starts with its first trading day's bars.
			DateTime tiempoSemanaVWAP = ObtenerInicioSemanaTrading(ObtenerDiaTradingETH(tiempoPrimario));
			if (claveVWAPSemanal != tiempoSemanaVWAP)
			{
				claveVWAPSemanal = tiempoSemanaVWAP;
				sumaPVWAPSemanal = 0;
				sumaP2VWAPSemanal = 0;
				sumaVolVWAPSemanal = 0;
				if (inicioTramoVWAPSemanal != null)
					inicioTramoVWAPSemanal.Add(barraPrimaria);
			}

			sumaPVWAPSemanal += precio * volumen;
			sumaP2VWAPSemanal += precio * precio * volumen;
			sumaVolVWAPSemanal += volumen;

			if (sumaVolVWAPSemanal > 0)
			{
				double vwapSemanal = sumaPVWAPSemanal / sumaVolVWAPSemanal;
				vwapSemanalPorBarra[barraPrimaria] = vwapSemanal;
				double varianzaSemanal = (sumaP2VWAPSemanal / sumaVolVWAPSemanal) - (vwapSemanal * vwapSemanal);
				desviacionVWAPSemanalPorBarra[barraPrimaria] = Math.Sqrt(Math.Max(0, varianzaSemanal));
			}

			// Recorta el prefijo del historial para acotar memoria
			RecortarHistorialVWAP(barraPrimaria);
		}

		/// <summary>
		/// The limit is BarrasHistoricasAProcesar raised to at least 100, or 5000 when that setting
		/// is 0 or less. Keys below barraActual − limit − 50, floored at 0, are removed. With 15000
		/// and bar 20000, the cutoff is 4950.
		/// </summary>
		private void RecortarHistorialVWAP(int barraActual)
		{
			int limiteHistorial = BarrasHistoricasAProcesar > 0 ? Math.Max(100, BarrasHistoricasAProcesar) : 5000;
			int minimoBarra = Math.Max(0, barraActual - limiteHistorial - 50);

			// Each map is trimmed only once its count exceeds the limit plus 200, so removal runs
			// in batches instead of on every tick. The keys are copied with ToList because
			// removing entries while enumerating Keys would throw.
			if (vwapSesionPorBarra != null && vwapSesionPorBarra.Count > limiteHistorial + 200)
			{
				var claves = vwapSesionPorBarra.Keys.Where(x => x < minimoBarra).ToList();
				foreach (int k in claves) vwapSesionPorBarra.Remove(k);
			}
			if (vwapSemanalPorBarra != null && vwapSemanalPorBarra.Count > limiteHistorial + 200)
			{
				var claves = vwapSemanalPorBarra.Keys.Where(x => x < minimoBarra).ToList();
				foreach (int k in claves) vwapSemanalPorBarra.Remove(k);
			}
			if (desviacionVWAPSesionPorBarra != null && desviacionVWAPSesionPorBarra.Count > limiteHistorial + 200)
			{
				var claves = desviacionVWAPSesionPorBarra.Keys.Where(x => x < minimoBarra).ToList();
				foreach (int k in claves) desviacionVWAPSesionPorBarra.Remove(k);
			}
			if (desviacionVWAPSemanalPorBarra != null && desviacionVWAPSemanalPorBarra.Count > limiteHistorial + 200)
			{
				var claves = desviacionVWAPSemanalPorBarra.Keys.Where(x => x < minimoBarra).ToList();
				foreach (int k in claves) desviacionVWAPSemanalPorBarra.Remove(k);
			}
			// The segment-start sets are trimmed on every call, with no size threshold.
			if (inicioTramoVWAPSesion != null)
				inicioTramoVWAPSesion.RemoveWhere(x => x < minimoBarra);
			if (inicioTramoVWAPSemanal != null)
				inicioTramoVWAPSemanal.RemoveWhere(x => x < minimoBarra);
		}
	}
}
