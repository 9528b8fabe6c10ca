/*
 * Immutable record bundling a title, its lines and totals already formatted as text.
 */
using System.Collections.Generic;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public sealed record ParteVistaPrevia(string Titulo, IReadOnlyList<LineaFacturaSii> Lineas, string Neto, string Exento, string Iva, string Total, bool HayExento);
