/*
 * Declares only enumerations: four in the global namespace listing palette, session, period and
 * left-or-right placement choices, then marker sizes, a time-or-price highlight mode and text
 * positions inside the required drawing tools namespace.
 */
#region Using declarations
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.NinjaScript;
using SharpDX;
using SharpDX.Direct2D1;
#endregion

/// <summary>
/// Being outside any namespace, these enums need no using directive.
/// </summary>
public enum ObneLinPaletaColorVolumeProfileZone
{
	Grises,
	ObneLin,
	Manual
}

public enum ObneLinSesionModoVolumeProfileZone
{
	ETH,
	RTH,
	Asia,
	Londres,
	NuevaYork,
	Personalizada
}

public enum ObneLinPerfilPeriodoVolumeProfileZone
{
	Sesion,
	Semanal
}

public enum ObneLinPerfilUbicacionVolumeProfileZone
{
	Izquierda,
	Derecha
}

//This namespace holds Drawing tools in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.DrawingTools
{
	[TypeConverter(typeof(NinjaTrader.Core.CoreEnumConverter))]
	public enum ChartMarkerSize
	{
		ExtraSmall,
		Small,
		Medium,
		Large,
		ExtraLarge
	}

	/// <summary>
	/// Internal, so it is visible only inside this assembly.
	/// </summary>
	internal enum RegionHighlightMode
	{
		Time,
		Price
	}

	/// <summary>
	/// The converter is named by a string, so it is resolved at run time, not at compile time.
	/// </summary>
	[TypeConverter("NinjaTrader.Custom.ResourceEnumConverter")]
	public enum TextPosition
	{
		BottomLeft,
		BottomRight,
		Center,
		TopLeft,
		TopRight
	}
}
