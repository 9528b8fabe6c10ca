/*
 * Immutable records that carry work-site data: event log entries, expense rows, per-product
 * material balances and individual material movements. Each positional parameter feeds an explicit
 * init-only property of the same name, so values can also be changed through `with` expressions.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

public static partial class ObrasService
{
	public sealed partial record EventoEp(DateTime Fecha, string Usuario, string Texto, string Severidad = "");

	public sealed record Gasto(long Id, long? PartidaId, string Partida, DateTime Fecha, string Tipo, string Descripcion, string Proveedor, string Documento, double Monto, long? ProductoId, double? Cantidad)
	{
		public long Id
		{
			get;
			init;
		} = Id;

		public long? PartidaId
		{
			get;
			init;
		} = PartidaId;

		public string Partida
		{
			get;
			init;
		} = Partida;

		public DateTime Fecha
		{
			get;
			init;
		} = Fecha;

		public string Tipo
		{
			get;
			init;
		} = Tipo;

		public string Descripcion
		{
			get;
			init;
		} = Descripcion;

		public string Proveedor
		{
			get;
			init;
		} = Proveedor;

		public string Documento
		{
			get;
			init;
		} = Documento;

		public double Monto
		{
			get;
			init;
		} = Monto;

		public long? ProductoId
		{
			get;
			init;
		} = ProductoId;

		public double? Cantidad
		{
			get;
			init;
		} = Cantidad;

		/// <summary>
		/// RetiroId, Retiro and GuiaNumero are outside the positional list. They are set only by an
		/// object initializer or `with`, so they stay null, empty and null unless a caller supplies
		/// them.
		/// </summary>
		public long? RetiroId
		{
			get;
			init;
		}

		public string Retiro
		{
			get;
			init;
		} = "";

		public long? GuiaNumero
		{
			get;
			init;
		}
	}

	public sealed record MaterialObra(long ProductoId, string Codigo, string Nombre, string Unidad, double Entregado, double Devuelto, double Costo, DateTime Ultimo)
	{
		public long ProductoId
		{
			get;
			init;
		} = ProductoId;

		public string Codigo
		{
			get;
			init;
		} = Codigo;

		public string Nombre
		{
			get;
			init;
		} = Nombre;

		public string Unidad
		{
			get;
			init;
		} = Unidad;

		public double Entregado
		{
			get;
			init;
		} = Entregado;

		public double Devuelto
		{
			get;
			init;
		} = Devuelto;

		public double Costo
		{
			get;
			init;
		} = Costo;

		public DateTime Ultimo
		{
			get;
			init;
		} = Ultimo;

		/// <summary>
		/// Net quantity still on site, rounded to four decimals to absorb floating-point noise. For
		/// example, 0.3 delivered minus 0.1 returned gives 0.19999999999999998 before rounding and
		/// 0.2 after; 10.5 minus 2.25 gives 8.25.
		/// </summary>
		public double EnObra => Math.Round(Entregado - Devuelto, 4);
	}

	public sealed record MovimientoMaterial(long GastoId, DateTime Momento, string Origen, string Quien, double Cantidad, double Monto, string Detalle)
	{
		public long GastoId
		{
			get;
			init;
		} = GastoId;

		public DateTime Momento
		{
			get;
			init;
		} = Momento;

		public string Origen
		{
			get;
			init;
		} = Origen;

		public string Quien
		{
			get;
			init;
		} = Quien;

		public double Cantidad
		{
			get;
			init;
		} = Cantidad;

		public double Monto
		{
			get;
			init;
		} = Monto;

		public string Detalle
		{
			get;
			init;
		} = Detalle;

		/// <summary>
		/// A negative Cantidad marks the movement as a return. Zero counts as a delivery, not a
		/// return.
		/// </summary>
		public bool EsDevolucion => Cantidad < 0.0;
	}

}
