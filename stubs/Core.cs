// Stand-in for the NinjaTrader 8 host API: the NinjaTrader.Core types that src/ calls, and the
// namespaces that src/ only names in a using. Not NinjaTrader itself.

#region Using declarations
using System;
using System.ComponentModel;
#endregion

namespace NinjaTrader.Core
{
	public static class Globals
	{
		private static SharpDX.DirectWrite.Factory directWriteFactory;

		public static readonly DateTime MinDate = DateTime.MinValue;

		public static readonly string InstallDir = AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>
		/// Made on first use, since DirectWrite exists only on Windows.
		/// </summary>
		public static SharpDX.DirectWrite.Factory DirectWriteFactory
		{
			get
			{
				if (directWriteFactory == null)
					directWriteFactory = new SharpDX.DirectWrite.Factory();
				return directWriteFactory;
			}
		}
	}

	/// <summary>
	/// Shows and reads an enum property by its member names.
	/// </summary>
	public class CoreEnumConverter : EnumConverter
	{
		public CoreEnumConverter(Type type) : base(type)
		{
		}
	}
}

namespace NinjaTrader.Core.FloatingPoint
{
}

namespace NinjaTrader.Gui.Tools
{
}

namespace NinjaTrader.Gui.NinjaScript
{
}
