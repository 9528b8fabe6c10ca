/*
 * Holds one precomputed replenishment alert for a client and product, and derives display text,
 * visibility flags, contact links and a row background from it. Every presentation property is
 * recomputed on each read from the init-only fields, so a row's output never changes after
 * construction. Phone checks and links share the phone normalizer of
 * ReporteClientesCaidaViewModel, and dates use the day-month-year formatter of
 * ReporteClientesInactivosViewModel, so changes there also change these rows.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix;

namespace PrivoRix.ViewModels;

/// <summary>Una fila por (cliente, producto) recurrente con período de reposición.</summary>
public class AlertaReposicionRow
{
    public long ProductoId { get; init; }
    public long ClienteId { get; init; }
    public string UltimaCompra { get; init; } = "";
    public string PrimeraCompra { get; init; } = "";
    public int Veces { get; init; }
    public double IntervaloPromedio { get; init; }
    public int DiasSinComprar { get; init; }
    public double DiasAtraso { get; init; }
    public double TotalUnidades { get; init; }
    public string Cliente { get; init; } = "";
    public string Rut { get; init; } = "";
    public string Contacto { get; init; } = "";
    public string Telefono { get; init; } = "";
    public string Email { get; init; } = "";
    public string Comuna { get; init; } = "";
    public string ProductoCodigo { get; init; } = "";
    public string ProductoNombre { get; init; } = "";
    public double ProductoStock { get; init; }
    public double ProductoPrecio { get; init; }

    // Presentación
    public string ClienteTexto => Cliente.Length > 0 ? Cliente : "-";
    public string RutComuna => (Rut.Length == 0 ? "-" : Rut)
        + (Comuna.Length > 0 ? " · " + Comuna : "");
    public bool TieneContacto => Contacto.Length > 0;
    public bool TieneTelefono => ReporteClientesCaidaViewModel.NormalizarTelefono(Telefono).Length > 0;
    /// <summary>
    /// A phone that is present but normalizes to an empty string is flagged here instead of being
    /// offered as a call or WhatsApp link.
    /// </summary>
    public bool TelefonoSinDigitos => Telefono.Length > 0 && !TieneTelefono;
    public bool TieneEmail => Email.Length > 0;
    /// <summary>
    /// This checks the raw strings, so a phone with no usable digits still counts as a contact
    /// medium.
    /// </summary>
    public bool SinMedios => Telefono.Length == 0 && Email.Length == 0;
    public string UrlLlamar => "tel:+" + ReporteClientesCaidaViewModel.NormalizarTelefono(Telefono);
    public string UrlWhatsApp => "https://wa.me/" + ReporteClientesCaidaViewModel.NormalizarTelefono(Telefono);
    /// <summary>
    /// EscapeDataString encodes the spaces, accents and newlines in the subject and body so they
    /// survive inside the mailto query.
    /// </summary>
    public string UrlEmail => $"mailto:{Email}?subject={Uri.EscapeDataString("Reposición de " + ProductoNombre + " — Nordavan")}" +
                              $"&body={Uri.EscapeDataString($"Hola {Cliente},\n\nNotamos que ya va tiempo desde tu última compra de {ProductoNombre}. ¿Te ayudamos con una nueva orden?\n\nSaludos,")}";

    public string ProductoTexto => ProductoNombre.Length > 0 ? ProductoNombre : "-";
    public string VecesTexto => Veces.ToString(CultureInfo.InvariantCulture);
    public string IntervaloTexto => IntervaloPromedio.ToString("0.#", InvComun.Cl);
    public string UltimaTexto => ReporteClientesInactivosViewModel.FechaDmy(UltimaCompra, "-");
    public string DiasSinTexto => (DiasSinComprar).ToString(CultureInfo.InvariantCulture) + "d";
    /// <summary>
    /// The value is rounded to whole days and only positive values get a sign: 12.6 gives "+13
    /// días", while -4 gives "-4 días".
    /// </summary>
    public string AtrasoTexto => (DiasAtraso > 0 ? "+" : "") + DiasAtraso.ToString("0", CultureInfo.InvariantCulture) + " días";
    /// <summary>
    /// Delay bands: above 30 is red, above 0 up to 30 is amber, and 0 or below is green.
    /// </summary>
    public bool AtrasoRojo => DiasAtraso > 30;
    public bool AtrasoAmbar => DiasAtraso > 0 && DiasAtraso <= 30;
    public bool AtrasoVerde => DiasAtraso <= 0;
    public bool ConStock => ProductoStock > 0;
    public bool SinStock => !ConStock;
    public string StockTexto => ProductoStock.ToString("#,##0.##", InvComun.Cl);

    /// <summary>
    /// Both brushes are created once and shared by every row.
    /// </summary>
    private static readonly IBrush FilaUrgente = new ImmutableSolidColorBrush(Color.Parse("#1FDC3545"));
    private static readonly IBrush FilaModerada = new ImmutableSolidColorBrush(Color.Parse("#1FFFC107"));
    /// <summary>
    /// This is typed object because it returns either a brush or UnsetValue. For on-time rows,
    /// UnsetValue lets the binding fall back to its default background.
    /// </summary>
    public object FondoFila => DiasAtraso > 30 ? FilaUrgente : DiasAtraso > 0 ? FilaModerada : AvaloniaProperty.UnsetValue;
}
