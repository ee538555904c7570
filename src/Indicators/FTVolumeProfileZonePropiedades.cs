/*
 * Declares the user settings of the partial FTVolumeProfileZone indicator. They cover session
 * hours, profile period, prior-day levels, VSA/VPA thresholds, VWAP, layout, the manual profile,
 * performance and colors. Each [NinjaScriptProperty] value becomes an indicator parameter, and its
 * Display attribute places it in a named property-grid group at the position given by Order. Brush
 * settings carry [XmlIgnore], and each is paired with a hidden string property whose getter and
 * setter go through BrushAString and StringABrush. The workspace XML therefore holds the string
 * form, and the brush is rebuilt from it on load. Range attributes set the allowed bounds for the
 * numeric inputs.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using SharpDX;
using SharpDX.Direct2D1;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class FTVolumeProfileZone : Indicator
    {
        // ========== PROPIEDADES PUBLICAS ==========

        // --- Sesión ---
        [NinjaScriptProperty]
        [Display(Name = "Modo de sesión", Order = 0, GroupName = "Sesión")]
        public ObneLinSesionModoVolumeProfileZone ModoSesion { get; set; }

        /// <summary>
        /// Session times are plain integers that Range bounds to 0–2359. Following the HHmm label,
        /// 9:30 is entered as 930 and 16:00 as 1600, and no leading zero is kept because the type
        /// is int.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 2359), Display(Name = "RTH inicio (HHmm)", Order = 1, GroupName = "Sesión")]
        public int HoraInicioRTH { get; set; }

        /// <summary>
        /// Closes the window opened by HoraInicioRTH. Every start/end pair below uses the same
        /// 0–2359 integer form.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 2359), Display(Name = "RTH fin (HHmm)", Order = 2, GroupName = "Sesión")]
        public int HoraFinRTH { get; set; }

        /// <summary>
        /// Asia window start, in the same integer encoding: midnight is 0 and 23:59 is 2359, the
        /// top of the Range.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 2359), Display(Name = "Asia inicio (HHmm)", Order = 3, GroupName = "Sesión")]
        public int HoraInicioAsia { get; set; }

        [NinjaScriptProperty]
        [Range(0, 2359), Display(Name = "Asia fin (HHmm)", Order = 4, GroupName = "Sesión")]
        public int HoraFinAsia { get; set; }

        /// <summary>
        /// London window start, bounded like the other session fields.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 2359), Display(Name = "Londres inicio (HHmm)", Order = 5, GroupName = "Sesión")]
        public int HoraInicioLondres { get; set; }

        [NinjaScriptProperty]
        [Range(0, 2359), Display(Name = "Londres fin (HHmm)", Order = 6, GroupName = "Sesión")]
        public int HoraFinLondres { get; set; }

        /// <summary>
        /// New York window start, bounded like the other session fields.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 2359), Display(Name = "Nueva York inicio (HHmm)", Order = 7, GroupName = "Sesión")]
        public int HoraInicioNuevaYork { get; set; }

        [NinjaScriptProperty]
        [Range(0, 2359), Display(Name = "Nueva York fin (HHmm)", Order = 8, GroupName = "Sesión")]
        public int HoraFinNuevaYork { get; set; }

        /// <summary>
        /// Start of the custom window. The Personalizada pair is stored exactly like the named
        /// sessions, as HHmm integers.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 2359), Display(Name = "Personalizada inicio (HHmm)", Order = 9, GroupName = "Sesión")]
        public int HoraInicioPersonalizada { get; set; }

        [NinjaScriptProperty]
        [Range(0, 2359), Display(Name = "Personalizada fin (HHmm)", Order = 10, GroupName = "Sesión")]
        public int HoraFinPersonalizada { get; set; }

        // --- Perfil ---
        [NinjaScriptProperty]
        [Display(Name = "Periodo del perfil", Order = 0, GroupName = "Perfil")]
        public ObneLinPerfilPeriodoVolumeProfileZone PeriodoPerfil { get; set; }

        // --- Prior Day Levels ---
        [NinjaScriptProperty]
        [Display(Name = "Activar Prior Day Levels", Order = 0, GroupName = "Prior Day Levels")]
        public bool MostrarPriorDayLevels { get; set; }

        /// <summary>
        /// The Order values 1–7 in this group only set grid position below the group switch at
        /// Order 0. They carry no behavior of their own.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Mostrar PDH / PDL / PDO / PDC", Order = 1, GroupName = "Prior Day Levels")]
        public bool MostrarPriorDayOHLC { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Mostrar extensiones 36.2 / 61.8 / 100%", Order = 2, GroupName = "Prior Day Levels")]
        public bool MostrarExtensionesPriorDay { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Mostrar etiquetas", Order = 3, GroupName = "Prior Day Levels")]
        public bool MostrarEtiquetasPriorDay { get; set; }

        /// <summary>
        /// Range limits line thickness to 1–5. GrosorVWAPSesion and GrosorVWAPSemanal use the same
        /// bounds.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 5), Display(Name = "Grosor de lineas", Order = 4, GroupName = "Prior Day Levels")]
        public int GrosorPriorDay { get; set; }

        /// <summary>
        /// XmlIgnore stops XmlSerializer from writing the Brush object itself, so this color is
        /// persisted through ColorPriorDayOHSerializable. It has no NinjaScriptProperty, so it
        /// shows in the grid but is not an indicator parameter.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Color PDH / PDO", Order = 5, GroupName = "Prior Day Levels")]
        public System.Windows.Media.Brush ColorPriorDayOH { get; set; }

        /// <summary>
        /// Browsable(false) hides this string from the property grid, while being public lets
        /// XmlSerializer write it. Reading converts the current brush with BrushAString, and
        /// assigning on load replaces ColorPriorDayOH with what StringABrush returns.
        /// </summary>
        [Browsable(false)]
        public string ColorPriorDayOHSerializable
        { get { return BrushAString(ColorPriorDayOH); } set { ColorPriorDayOH = StringABrush(value); } }

        /// <summary>
        /// Same XmlIgnore plus string-shadow arrangement as ColorPriorDayOH, persisted through
        /// ColorPriorDayLCSerializable.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Color PDL / PDC", Order = 6, GroupName = "Prior Day Levels")]
        public System.Windows.Media.Brush ColorPriorDayLC { get; set; }

        [Browsable(false)]
        public string ColorPriorDayLCSerializable
        { get { return BrushAString(ColorPriorDayLC); } set { ColorPriorDayLC = StringABrush(value); } }

        /// <summary>
        /// Extension-line color, persisted through ColorPriorDayExtensionesSerializable.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Color extensiones", Order = 7, GroupName = "Prior Day Levels")]
        public System.Windows.Media.Brush ColorPriorDayExtensiones { get; set; }

        [Browsable(false)]
        public string ColorPriorDayExtensionesSerializable
        { get { return BrushAString(ColorPriorDayExtensiones); } set { ColorPriorDayExtensiones = StringABrush(value); } }

        // --- VSA / VPA ---
        [NinjaScriptProperty]
        [Display(Name = "VSA/VPA activo", Order = 0, GroupName = "VSA / VPA")]
        public bool MostrarVSA { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Alertas VSA", Order = 1, GroupName = "VSA / VPA")]
        public bool AlertasVSA { get; set; }

        /// <summary>
        /// Range bounds the averaging length to 10–100 bars.
        /// </summary>
        [NinjaScriptProperty]
        [Range(10, 100), Display(Name = "Periodo promedio volumen", Order = 2, GroupName = "VSA / VPA")]
        public int PeriodoVolumenVSA { get; set; }

        /// <summary>
        /// A double bounded 1.0–5.0. The CLX threshold below has a wider range of 1.2–8.0, and each
        /// is set on its own.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1.0, 5.0), Display(Name = "Volumen relativo ABS", Order = 3, GroupName = "VSA / VPA")]
        public double VolumenRelativoABS { get; set; }

        [NinjaScriptProperty]
        [Range(1.2, 8.0), Display(Name = "Volumen relativo CLX", Order = 4, GroupName = "VSA / VPA")]
        public double VolumenRelativoCLX { get; set; }

        /// <summary>
        /// Window length of 3–30 bars.
        /// </summary>
        [NinjaScriptProperty]
        [Range(3, 30), Display(Name = "Ventana TEST barras", Order = 5, GroupName = "VSA / VPA")]
        public int VentanaTestVSA { get; set; }

        /// <summary>
        /// Integer score threshold from 2 to 10.
        /// </summary>
        [NinjaScriptProperty]
        [Range(2, 10), Display(Name = "Puntaje minimo ABS", Order = 6, GroupName = "VSA / VPA")]
        public int PuntajeMinimoVSA { get; set; }

        /// <summary>
        /// Cooldown of 2–20 bars.
        /// </summary>
        [NinjaScriptProperty]
        [Range(2, 20), Display(Name = "Cooldown ABS barras", Order = 7, GroupName = "VSA / VPA")]
        public int CooldownAbsVSA { get; set; }

        /// <summary>
        /// Integer count from 2 to 10.
        /// </summary>
        [NinjaScriptProperty]
        [Range(2, 10), Display(Name = "Confirmacion perdida eficiencia", Order = 8, GroupName = "VSA / VPA")]
        public int BarrasComparacionVSA { get; set; }

        /// <summary>
        /// The label reads this as a multiple of range, so 0.25 would mean a quarter of it. Range
        /// allows 0.05 up to 1.0.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0.05, 1.0), Display(Name = "Penetracion maxima Spring (x rango)", Order = 9, GroupName = "VSA / VPA")]
        public double PenetracionMaxSpringVSA { get; set; }

        /// <summary>
        /// Relative-volume cap from 0.5 to 1.5, so values on either side of 1.0 are accepted.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0.5, 1.5), Display(Name = "Volumen max Spring (relativo)", Order = 10, GroupName = "VSA / VPA")]
        public double VolumenMaxSpringVSA { get; set; }

        /// <summary>
        /// Pixel spacing from 0 to 30. Zero is inside the Range.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 30), Display(Name = "Separacion etiquetas VSA px", Order = 11, GroupName = "VSA / VPA")]
        public int SeparacionEtiquetasVSAPx { get; set; }

        // --- VWAP ---
        [NinjaScriptProperty]
        [Display(Name = "Mostrar VWAP sesion", Order = 0, GroupName = "VWAP")]
        public bool MostrarVWAPSesion { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Mostrar VWAP semanal", Order = 1, GroupName = "VWAP")]
        public bool MostrarVWAPSemanal { get; set; }

        /// <summary>
        /// Number of deviation bands, 0–3, with 0 allowed. The weekly count below has the same
        /// bounds.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 3), Display(Name = "Desviaciones VWAP sesion", Order = 2, GroupName = "VWAP")]
        public int DesviacionesVWAPSesion { get; set; }

        [NinjaScriptProperty]
        [Range(0, 3), Display(Name = "Desviaciones VWAP semanal", Order = 3, GroupName = "VWAP")]
        public int DesviacionesVWAPSemanal { get; set; }

        /// <summary>
        /// Session VWAP thickness, 1–5.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 5), Display(Name = "Grosor VWAP sesion", Order = 4, GroupName = "VWAP")]
        public int GrosorVWAPSesion { get; set; }

        [NinjaScriptProperty]
        [Range(1, 5), Display(Name = "Grosor VWAP semanal", Order = 5, GroupName = "VWAP")]
        public int GrosorVWAPSemanal { get; set; }

        /// <summary>
        /// Although it sits with the VWAP settings, this brush has GroupName "Colores". The grid
        /// therefore lists it in the Colores group at Order 8, after the manual-profile colors at
        /// Orders 1–7.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Color VWAP sesion", Order = 8, GroupName = "Colores")]
        public System.Windows.Media.Brush ColorVWAPSesion { get; set; }

        /// <summary>
        /// Hidden string shadow that persists ColorVWAPSesion through BrushAString and
        /// StringABrush.
        /// </summary>
        [Browsable(false)]
        public string ColorVWAPSesionSerializable
        { get { return BrushAString(ColorVWAPSesion); } set { ColorVWAPSesion = StringABrush(value); } }

        /// <summary>
        /// Also placed in Colores, at Order 9.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Color VWAP semanal", Order = 9, GroupName = "Colores")]
        public System.Windows.Media.Brush ColorVWAPSemanal { get; set; }

        /// <summary>
        /// Hidden string shadow for ColorVWAPSemanal.
        /// </summary>
        [Browsable(false)]
        public string ColorVWAPSemanalSerializable
        { get { return BrushAString(ColorVWAPSemanal); } set { ColorVWAPSemanal = StringABrush(value); } }

        // --- Visual ---
        [NinjaScriptProperty]
        [Display(Name = "Ubicación perfiles históricos", Order = 0, GroupName = "Visual")]
        public ObneLinPerfilUbicacionVolumeProfileZone UbicacionPerfilesHistoricos { get; set; }

        /// <summary>
        /// Uses the same enum type as UbicacionPerfilesHistoricos, so current and historical
        /// placement are picked separately from one set of options.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Ubicación perfil actual", Order = 1, GroupName = "Visual")]
        public ObneLinPerfilUbicacionVolumeProfileZone UbicacionPerfilActual { get; set; }

        /// <summary>
        /// Percentage bounded 5–90. Per its label it is measured against the session, whereas the
        /// next width is measured against the screen.
        /// </summary>
        [NinjaScriptProperty]
        [Range(5, 90), Display(Name = "Ancho perfil dentro sesión %", Order = 2, GroupName = "Visual")]
        public int AnchoPerfilSesionPct { get; set; }

        /// <summary>
        /// Screen-percentage width from 5 to 45.
        /// </summary>
        [NinjaScriptProperty]
        [Range(5, 45), Display(Name = "Ancho perfil actual derecha % pantalla", Order = 3, GroupName = "Visual")]
        public int AnchoPerfilActualDerechaPct { get; set; }

        /// <summary>
        /// Right margin in pixels, 0–200.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 200), Display(Name = "Margen derecho perfil actual px", Order = 4, GroupName = "Visual")]
        public int MargenDerechoPerfilActualPx { get; set; }

        /// <summary>
        /// Between 1 and 20 profiles.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 20), Display(Name = "Cantidad perfiles visibles", Order = 5, GroupName = "Visual")]
        public int CantidadPerfilesVisibles { get; set; }

        /// <summary>
        /// Storage limit from 5 to 100. Its Range is separate from the visible count above.
        /// </summary>
        [NinjaScriptProperty]
        [Range(5, 100), Display(Name = "Máximo perfiles a guardar", Order = 6, GroupName = "Visual")]
        public int MaximoPerfilesGuardar { get; set; }

        /// <summary>
        /// Ticks merged per level, 1–20. Per the label, a value of 4 makes each level cover four
        /// ticks of price.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 20), Display(Name = "Agrupación ticks por nivel", Order = 7, GroupName = "Visual")]
        public int AgrupacionTicks { get; set; }

        /// <summary>
        /// Row height in pixels, 1–8.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 8), Display(Name = "Altura nivel px", Order = 8, GroupName = "Visual")]
        public int AlturaNivelPx { get; set; }

        /// <summary>
        /// Value-area percentage from 50 to 99. The Range stops at 99, so 100 is not accepted.
        /// </summary>
        [NinjaScriptProperty]
        [Range(50, 99), Display(Name = "Área de valor %", Order = 9, GroupName = "Visual")]
        public int AreaValorPct { get; set; }

        /// <summary>
        /// Toggle for the session box. The box's opacity is OpacidadCajaPct below.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Mostrar caja sesión", Order = 10, GroupName = "Visual")]
        public bool MostrarCajaSesion { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Mostrar perfil", Order = 11, GroupName = "Visual")]
        public bool MostrarPerfil { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Resaltar área de valor", Order = 12, GroupName = "Visual")]
        public bool ResaltarAreaValor { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Mostrar POC", Order = 13, GroupName = "Visual")]
        public bool MostrarPOC { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Mostrar VAH/VAL", Order = 14, GroupName = "Visual")]
        public bool MostrarVAHVAL { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Mostrar etiquetas", Order = 15, GroupName = "Visual")]
        public bool MostrarEtiquetas { get; set; }

        /// <summary>
        /// Profile opacity percentage from 1 to 100.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100), Display(Name = "Opacidad perfil %", Order = 16, GroupName = "Visual")]
        public int OpacidadPerfilPct { get; set; }

        /// <summary>
        /// Value-area opacity, also 1–100.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100), Display(Name = "Opacidad área valor %", Order = 17, GroupName = "Visual")]
        public int OpacidadAreaValorPct { get; set; }

        /// <summary>
        /// Unlike the two opacities above, this one starts at 0.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 100), Display(Name = "Opacidad caja %", Order = 18, GroupName = "Visual")]
        public int OpacidadCajaPct { get; set; }

        /// <summary>
        /// Label font size, 8–28.
        /// </summary>
        [NinjaScriptProperty]
        [Range(8, 28), Display(Name = "Tamaño fuente etiquetas", Order = 19, GroupName = "Visual")]
        public int TamanoFuenteEtiquetas { get; set; }

        // --- Perfil manual ---
        [NinjaScriptProperty]
        [Display(Name = "Mostrar panel manual", Order = 0, GroupName = "Perfil manual")]
        public bool MostrarPanelManual { get; set; }

        /// <summary>
        /// Separate from MostrarPanelManual, so the panel and the manual profile each have their
        /// own switch.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Mostrar perfil manual", Order = 1, GroupName = "Perfil manual")]
        public bool MostrarPerfilManual { get; set; }

        /// <summary>
        /// The Orders in this group run 0, 1, 3, 4, 5, which only affects grid position.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Mostrar caja perfil manual", Order = 3, GroupName = "Perfil manual")]
        public bool MostrarCajaPerfilManual { get; set; }

        /// <summary>
        /// Panel top offset in pixels, 0–500.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 500), Display(Name = "Panel manual top px", Order = 4, GroupName = "Perfil manual")]
        public int PanelManualTopPx { get; set; }

        /// <summary>
        /// Panel left offset in pixels, 0–500.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 500), Display(Name = "Panel manual left px", Order = 5, GroupName = "Perfil manual")]
        public int PanelManualLeftPx { get; set; }

        // --- Rendimiento ---
        [NinjaScriptProperty]
        [Range(0, 100000), Display(Name = "Barras históricas a procesar", Order = 0, GroupName = "Rendimiento")]
        public int BarrasHistoricasAProcesar { get; set; }

        /// <summary>
        /// Boolean in the Rendimiento group. Its label ties it to the manual profile.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Guardar volumen para perfil manual", Order = 1, GroupName = "Rendimiento")]
        public bool GuardarTicksParaPerfilManual { get; set; }

        // --- Colores ---
        [NinjaScriptProperty]
        [Display(Name = "Paleta de colores", Order = 0, GroupName = "Colores")]
        public ObneLinPaletaColorVolumeProfileZone PaletaColores { get; set; }

        /// <summary>
        /// First color in Colores at Order 1, below PaletaColores at Order 0. Persisted through
        /// ColorPerfilSerializable.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Color perfil manual", Order = 1, GroupName = "Colores")]
        public System.Windows.Media.Brush ColorPerfil { get; set; }

        /// <summary>
        /// Hidden string shadow. Getting calls BrushAString on ColorPerfil, and setting rebuilds
        /// ColorPerfil with StringABrush.
        /// </summary>
        [Browsable(false)]
        public string ColorPerfilSerializable
        { get { return BrushAString(ColorPerfil); } set { ColorPerfil = StringABrush(value); } }

        /// <summary>
        /// Manual value-area color, stored through its string shadow.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Color área valor manual", Order = 2, GroupName = "Colores")]
        public System.Windows.Media.Brush ColorAreaValor { get; set; }

        [Browsable(false)]
        public string ColorAreaValorSerializable
        { get { return BrushAString(ColorAreaValor); } set { ColorAreaValor = StringABrush(value); } }

        /// <summary>
        /// Manual POC color, stored through ColorPOCSerializable.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Color POC manual", Order = 3, GroupName = "Colores")]
        public System.Windows.Media.Brush ColorPOC { get; set; }

        [Browsable(false)]
        public string ColorPOCSerializable
        { get { return BrushAString(ColorPOC); } set { ColorPOC = StringABrush(value); } }

        /// <summary>
        /// Manual VAH/VAL color, stored through ColorVASerializable.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Color VAH/VAL manual", Order = 4, GroupName = "Colores")]
        public System.Windows.Media.Brush ColorVA { get; set; }

        [Browsable(false)]
        public string ColorVASerializable
        { get { return BrushAString(ColorVA); } set { ColorVA = StringABrush(value); } }

        /// <summary>
        /// Manual box fill color, stored through ColorCajaSerializable.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Color caja manual", Order = 5, GroupName = "Colores")]
        public System.Windows.Media.Brush ColorCaja { get; set; }

        [Browsable(false)]
        public string ColorCajaSerializable
        { get { return BrushAString(ColorCaja); } set { ColorCaja = StringABrush(value); } }

        /// <summary>
        /// Manual box border color, stored through ColorBordeCajaSerializable.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Color borde caja manual", Order = 6, GroupName = "Colores")]
        public System.Windows.Media.Brush ColorBordeCaja { get; set; }

        [Browsable(false)]
        public string ColorBordeCajaSerializable
        { get { return BrushAString(ColorBordeCaja); } set { ColorBordeCaja = StringABrush(value); } }

        /// <summary>
        /// Manual text color, the last brush in the group at Order 7.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Color texto manual", Order = 7, GroupName = "Colores")]
        public System.Windows.Media.Brush ColorTexto { get; set; }

        /// <summary>
        /// Hidden string shadow that persists ColorTexto, following the same pattern as every other
        /// brush in this class.
        /// </summary>
        [Browsable(false)]
        public string ColorTextoSerializable
        { get { return BrushAString(ColorTexto); } set { ColorTexto = StringABrush(value); } }
    }
}
