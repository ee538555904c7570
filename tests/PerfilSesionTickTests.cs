// Tests of the profile and absorption rules that the session, weekly and manual profiles and the
// VSA context score rest on.

#region Using declarations
using System;
using System.Linq;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;
#endregion

namespace VolumeProfileZone.Tests
{
	/// <summary>
	/// Checks how PerfilSesionTick groups ticks into price levels and tracks their volume, price
	/// range and bar span. It checks that CalcularAreaDeValor widens the value area from the POC
	/// toward the heavier neighbour until the percentage is covered. It checks that a new tick
	/// flags the profile for recalculation, and that EventoAbsorcionVSA.Limpiar ends an event.
	/// </summary>
	public class PerfilSesionTickTests
	{
		private static readonly DateTime Dia = new DateTime(2026, 3, 2);

		/// <summary>
		/// Arguments are read as price, volume pairs, so an odd count would index past the end;
		/// every tick shares 1.0, 1 and bar 0.
		/// </summary>
		private static PerfilSesionTick PerfilPorNiveles(params double[] precioVolumen)
		{
			PerfilSesionTick perfil = new PerfilSesionTick(Dia, Dia, 0);
			for (int i = 0; i < precioVolumen.Length; i += 2)
				perfil.AgregarTick(precioVolumen[i], precioVolumen[i + 1], 1.0, 1, Dia, 0);
			return perfil;
		}

		[Fact]
		public void LosPreciosCaenEnNivelesAgrupadosYElPerfilSigueLosTicks()
		{
			PerfilSesionTick perfil = new PerfilSesionTick(Dia, Dia, 5);

			perfil.AgregarTick(4501.6, 3, 0.25, 4, Dia, 5);
			perfil.AgregarTick(4502.3, 4, 0.25, 4, Dia, 6);
			perfil.AgregarTick(4499.9, 2, 0.25, 4, Dia, 7);

			// 4501.6 and 4502.3 are both expected at level 4502, so its volume is 3 + 4 = 7.
			Assert.Equal(new[] { 4500.0, 4502.0 }, perfil.Niveles.Select(n => n.Key).OrderBy(p => p));
			Assert.Equal(7, perfil.MaxVolumenNivel);
			Assert.Equal(4502, perfil.PrecioMax);
			Assert.Equal(4500, perfil.PrecioMin);
			// BarraInicio keeps the constructor's bar, while BarraFin follows the last tick's bar.
			Assert.Equal(5, perfil.BarraInicio);
			Assert.Equal(7, perfil.BarraFin);
		}

		[Fact]
		public void ElAreaDeValorCreceDesdeElPocHaciaElLadoConMasVolumen()
		{
			// Added out of price order: 5 + 20 + 50 + 15 + 10 = 100.
			PerfilSesionTick perfil = PerfilPorNiveles(103, 15, 100, 5, 102, 50, 104, 10, 101, 20);

			// 50 at the POC, then 101 (20 over 15) gives 70, then 103 (15 over 5) reaches 85.
			perfil.CalcularAreaDeValor(85);

			Assert.Equal(102, perfil.PrecioPOC);
			Assert.Equal(103, perfil.PrecioVAH);
			Assert.Equal(101, perfil.PrecioVAL);

			// The POC alone already holds half of the volume.
			perfil.CalcularAreaDeValor(50);

			// The second call replaces the earlier area rather than keeping 103 and 101.
			Assert.Equal(102, perfil.PrecioVAH);
			Assert.Equal(102, perfil.PrecioVAL);
		}

		[Fact]
		public void UnTickLlenaElPerfilYPideRecalculo()
		{
			PerfilSesionTick perfil = new PerfilSesionTick(Dia, Dia, 0);
			Assert.True(perfil.EstaVacio);

			perfil.AgregarTick(100, 1, 1.0, 1, Dia, 0);
			Assert.False(perfil.EstaVacio);
			Assert.True(perfil.RequiereRecalculo);

			perfil.CalcularAreaDeValor(70);
			Assert.False(perfil.RequiereRecalculo);
		}

		[Fact]
		public void LimpiarTerminaUnEventoDeAbsorcionActivo()
		{
			EventoAbsorcionVSA evento = new EventoAbsorcionVSA();
			evento.Activo = true;
			evento.HuboBarrido = true;
			evento.BarraBarrido = 12;

			evento.Limpiar();

			Assert.False(evento.Activo);
			Assert.False(evento.HuboBarrido);
			// Limpiar sets BarraBarrido to -100000 rather than zero.
			Assert.Equal(-100000, evento.BarraBarrido);
		}
	}
}
