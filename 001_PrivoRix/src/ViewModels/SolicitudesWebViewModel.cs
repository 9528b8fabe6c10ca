using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    // Una solicitud recibida desde el sitio web.
    public partial class SolicitudWebRow : ObservableObject
    {
        public long Id { get; init; }
        public string Tipo { get; init; } = "";
        public string TipoTxt => Tipo == "licencia" ? "Licencia" : "Equipos";
        public string Estado { get; init; } = "";
        public string EstadoTxt => SolicitudesWebService.EstadoTexto(Estado);
        /// <summary>
        /// Gives -1 when the state is not in SolicitudesWebService.Estados, so unknown states sort
        /// before known ones.
        /// </summary>
        public int EstadoOrden => Array.FindIndex(SolicitudesWebService.Estados, e => e.Clave == Estado);
        public TonoEstado Tono => SolicitudesWebViewModel.TonoDe(Estado);
        public DateTime? Creado { get; init; }
        public string Fecha => Creado?.ToString("dd-MM-yyyy HH:mm") ?? "";
        // fecha como ordenable ISO (el DD-MM-AAAA de arriba no se ordena bien al mezclar días).
        public string FechaOrden => Creado?.ToString("yyyy-MM-dd HH:mm:ss") ?? "";
        public string RazonSocial { get; init; } = "";
        public string Rut { get; init; } = "";
        // Qué se pide / a quién, en una línea para la lista.
        public string Detalle => string.Join(" · ", new[] { Rut, Contacto, Email }.Where(x => x.Length > 0));
        public string Contacto { get; init; } = "";
        public string Email { get; init; } = "";
        public string Productos { get; init; } = "";
        public string Comuna { get; init; } = "";
        public double Total { get; init; }
        // ítems pedidos sin precio: hay que poner el precio antes de convertir en cotización.
        public int SinPrecio { get; init; }
        /// <summary>
        /// Items without a price take priority over the amount, so a partial total is never shown
        /// as if it were complete.
        /// </summary>
        public string TotalTxt => SinPrecio > 0 ? $"{SinPrecio} sin precio" : "$" + InvComun.N0(Total);
        public bool FaltaPrecio => SinPrecio > 0;
        public bool ClienteExistente { get; init; }
        public string ClienteTxt => ClienteExistente ? "Ya es cliente" : "Cliente nuevo";

        // Selección para "marcar leídas".
        [ObservableProperty] private bool _marcada;
        /// <summary>
        /// The derived texts are notified together so the badge and its count refresh at the same
        /// time.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HayNoLeidos), nameof(NoLeidosTxt))]
        private int _noLeidos;
        public bool HayNoLeidos => NoLeidos > 0;
        public string NoLeidosTxt => $"{NoLeidos} sin leer";
        // se avisa al marcar o desmarcar
        public Action? AlMarcar { get; set; }
        /// <summary>
        /// Fires on both check and uncheck, including changes made in code.
        /// </summary>
        partial void OnMarcadaChanged(bool value) => AlMarcar?.Invoke();

        // Cotización generada: número de la venta (0 si aún no se cotiza).
        public long VentaId { get; init; }
        /// <summary>
        /// A request can be deleted only while it has no quote number, and only in one of these
        /// four states.
        /// </summary>
        public bool Borrable => VentaId == 0 && Estado is "REVISAR" or "DESCARTADA" or "NUEVA" or "COTIZADA";
        public bool TieneCotizacion => VentaId > 0;
        public string CotizacionTxt => VentaId > 0 ? $"Cot. N° {VentaId}" : "";
        public bool Aprobable => Estado is "NUEVA" or "COTIZADA";
        public bool Enviable => Estado is "COTIZADA" or "APROBADA";
    }

    // Un dato de la solicitud: etiqueta y valor.
    public record DatoWeb(string Etiqueta, string Valor);

    // Línea de un chip de estado de la pestaña Solicitudes: color por tono.
    public partial class ChipEstadoWeb : ObservableObject
    {
        public string Clave { get; init; } = "";
        public string Nombre { get; init; } = "";
        public TonoEstado Tono => SolicitudesWebViewModel.TonoDe(Clave);
        public IRelayCommand Elegir { get; init; } = null!;
        [ObservableProperty] private int _cuenta;
        [ObservableProperty] private bool _activo;
    }

    // Línea editable del formulario "Cotizar" del panel de detalle: el precio y el
    // descuento se pueden ajustar antes de convertir la solicitud en cotización.
    public partial class ItemCotWebRow : ObservableObject
    {
        public long Id { get; init; }
        public long ProductoId { get; init; }
        public string Codigo { get; init; } = "";
        [ObservableProperty] private string _nombre = "";
        [ObservableProperty] private string _cantidadTxt = "1";
        [ObservableProperty] private string _precioTxt = "";   // vacío = no se pudo prellenar
        [ObservableProperty] private string _descuentoTxt = "0";
        public double PrecioLista { get; init; }
        public bool Editable { get; init; }
        // se invoca al cambiar nombre, cantidad, precio o descuento
        public Action? AlCambiar { get; set; }

        private static double Leer(string t) => InvComun.LeerNumero(t, out var n) ? n : 0;
        public double Cantidad => Math.Max(0, Leer(CantidadTxt));
        /// <summary>
        /// A blank price stays null to mean "not filled"; unreadable text counts as 0 instead.
        /// </summary>
        public double? Precio => string.IsNullOrWhiteSpace(PrecioTxt) ? null : Math.Max(0, Leer(PrecioTxt));
        public double Descuento => Math.Clamp(Leer(DescuentoTxt), 0, 100);
        public static string Dec(double v) => v.ToString("#,##0.##", InvComun.Cl);

        // sin precio: hay que ponerlo antes de cotizar.
        public bool SinPrecio => !(Precio > 0);
        /// <summary>
        /// Rounded to whole pesos. Example: 3 × 1000 with 15% discount gives 2550. The discount is
        /// already clamped to 0–100, so the subtotal is never negative.
        /// </summary>
        public double Subtotal => Precio is double p && p > 0 ? Math.Round(Cantidad * p * (1 - Descuento / 100)) : 0;
        public string SubtotalTxt => "$" + InvComun.N0(Subtotal);
        // si el precio se movió del de lista, se marca para que se note
        public bool Distinto => Precio is not null && PrecioLista > 0 && Math.Abs(Precio.Value - PrecioLista) > 0.5;
        public string ListaTxt => "Lista: $" + InvComun.N0(PrecioLista);

        partial void OnNombreChanged(string value) => AlCambiar?.Invoke();
        partial void OnCantidadTxtChanged(string value) { OnPropertyChanged(nameof(SubtotalTxt)); AlCambiar?.Invoke(); }
        /// <summary>
        /// Only this setter notifies SinPrecio, since only the price affects it.
        /// </summary>
        partial void OnPrecioTxtChanged(string value) { OnPropertyChanged(nameof(SubtotalTxt)); OnPropertyChanged(nameof(SinPrecio)); AlCambiar?.Invoke(); }
        partial void OnDescuentoTxtChanged(string value) { OnPropertyChanged(nameof(SubtotalTxt)); AlCambiar?.Invoke(); }
    }

    // Producto sugerido para una solicitud.
    public class ProductoSugeridoWeb
    {
        public long Id { get; init; }
        public string Codigo { get; init; } = "";
        public string Nombre { get; init; } = "";
        public double Precio { get; init; }
        public string PrecioTxt => "$" + InvComun.N0(Precio);
    }

    // Archivo adjunto de una solicitud web (CV de una vacante, documento…).
    public class AdjuntoWebRow
    {
        public long Id { get; init; }
        public string Nombre { get; init; } = "";
        public string Mime { get; init; } = "";
        public long Tamano { get; init; }
        /// <summary>
        /// Uses integer division with a 1 KB floor: 500 bytes and 2047 bytes both show "1 KB".
        /// </summary>
        public string TamanoTxt => $"{Math.Max(1, Tamano / 1024)} KB";
    }

    // Un mensaje del caso: lo que el cliente escribió (entrante) o una respuesta/aviso
    // que mandó la empresa (saliente).
    public partial class MensajeWebRow : ObservableObject
    {
        public long Id { get; init; }
        public bool Entrante { get; init; }
        public bool Saliente => !Entrante;
        [ObservableProperty] private bool _noLeido;
        public string De { get; init; } = "";
        public string DeNombre { get; init; } = "";
        public string DeCorreo { get; init; } = "";
        public string Para { get; init; } = "";
        public DateTime? Fecha { get; init; }
        public string Asunto { get; init; } = "";
        public string Texto { get; init; } = "";
        public bool Error { get; init; }
        public string ErrorTxt { get; init; } = "";
        // ¿el mensaje trae versión HTML?
        public bool TieneHtml { get; init; }
        public List<AdjuntoWebRow> Adjuntos { get; init; } = new();
        public bool TieneAdjuntos => Adjuntos.Count > 0;
        public string Quien { get; init; } = "";
        public string Extracto { get; init; } = "";

        // hoy → la hora; este año → día y mes; antes → fecha completa.
        public string Cuando => Fecha is not DateTime f ? ""
            : f.Date == DateTime.Today ? f.ToString("HH:mm")
            : f.Year == DateTime.Today.Year ? f.ToString("dd-MM")
            : f.ToString("dd-MM-yyyy");
        public string FechaCompleta => Fecha?.ToString("dd-MM-yyyy HH:mm") ?? "";

        // lo que se muestra en el hilo: inbound → nombre del remitente;
        // outbound → el equipo que mandó el mensaje.
        public string Remitente => Entrante ? DeNombre : "Equipo de Ventas Evrera";
        public string RemitenteCorreo => Entrante ? DeCorreo : "ventas@evrera.example";
        public string ParaTxt => "Para: " + (Entrante ? "ventas@evrera.example" : Para) + " · " + FechaCompleta;
        /// <summary>
        /// Takes the first letter of at most two words: "ana maría soto" gives "AM". An empty or
        /// blank name gives "".
        /// </summary>
        public string Iniciales => Entrante
            ? string.Concat(DeNombre.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Take(2).Select(w => char.ToUpperInvariant(w[0])))
            : "CS";

        // el correo citado abajo ("El 29 may escribió:") y la firma ("--") del cuerpo:
        // el texto llega con el hilo entero, así que se separan al mostrar.
        public string CuerpoTexto => Partes.cuerpo;
        public string CitaTexto => Partes.cita;
        public string PieTexto => Partes.pie;
        public bool HayCita => Partes.cita.Length > 0;
        public bool HayPie => Partes.pie.Length > 0;
        // el enlace del pie se muestra aparte, como una dirección web.
        public string PieUrl => System.Text.RegularExpressions.Regex.Match(Partes.pie, @"https?://\S+").Value;
        public bool HayPieUrl => PieUrl.Length > 0;
        /// <summary>
        /// The trailing ", " is left on purpose so the link shown right after reads as a
        /// continuation of the signature text.
        /// </summary>
        public string PieSinUrl => HayPieUrl
            ? System.Text.RegularExpressions.Regex.Replace(Partes.pie, @"[:,]?\s*https?://\S+", "").TrimEnd(' ', ':', ',', '.') + ", "
            : Partes.pie;

        private (string cuerpo, string cita, string pie)? _partes;

        /// <summary>
        /// Splitting runs at most once per row and is cached; this stays valid only because Texto
        /// is init-only.
        /// </summary>
        private (string cuerpo, string cita, string pie) Partes
            => _partes ??= Separar(Texto);

        // corta el correo citado y la firma; devuelve cuerpo, cita y firma por separado.
        public static (string cuerpo, string cita, string pie) Separar(string texto)
        {
            // Line endings are normalized to "\n" first because both the signature search and the
            // quote patterns look only for "\n"; a CRLF body would otherwise never match.
            var cuerpo = (texto ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            var pie = "";

            // firma del remitente: un "--" solo en su línea (convención de correo)
            var iPie = cuerpo.IndexOf("\n--\n", StringComparison.Ordinal);
            // The signature is cut before the quote is searched, so a "--" line inside quoted mail
            // also ends the body there. The +4 skips the "\n--\n" marker itself.
            if (iPie >= 0) { pie = cuerpo[(iPie + 4)..].Trim(); cuerpo = cuerpo[..iPie]; }

            var cita = "";
            // la cita empieza en una línea con su marcador: "El ... escribió:", "On ... wrote:",
            // "--- Original" o "De: ...", con espacios al inicio permitidos.
            int iCita;
            // Every marker needs a preceding "\n", so a body whose very first line is "El ...
            // escribió:" is not split on that marker. The 3–160 length bound keeps an ordinary
            // sentence starting with "El" from matching across a long paragraph.
            var mEl = System.Text.RegularExpressions.Regex.Match(cuerpo,
                @"\n[ \t]*(El .{3,160}escribió:|On .{3,160}wrote:|-{3,} ?Original|De: .{3,120}\n)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            iCita = mEl.Success ? mEl.Index : -1;
            // una línea que abre con ">" también es cita, si aparece antes del marcador.
            var mMuda = System.Text.RegularExpressions.Regex.Match(cuerpo, @"(^|\n)[ \t]*>");
            // Whichever cut point comes first wins, so everything from the earliest marker or ">"
            // line on is treated as quote.
            if (mMuda.Success)
                if (iCita < 0 || mMuda.Index < iCita) iCita = mMuda.Index;
            if (iCita >= 0)
            {
                // One level of leading ">" markers, plus an optional following space, is removed
                // from each line, so "> > hola" becomes "> hola".
                cita = string.Join("\n", cuerpo[iCita..].Trim().Split('\n')
                    .Select(l => System.Text.RegularExpressions.Regex.Replace(l, @"^[ \t]*>+ ?", "")));
                cuerpo = cuerpo[..iCita];
            }
            return (cuerpo.Trim(), cita.Trim(), pie);
        }
    }

    // Bitácora del caso: quién hizo qué y cuándo, con el detalle legible del cambio.
    public class BitacoraWebRow
    {
        public string Fecha { get; init; } = "";
        public string Accion { get; init; } = "";
        public string Usuario { get; init; } = "";
        public string Detalle { get; init; } = "";
        public string Cabecera => Usuario.Length > 0 ? $"{Fecha} · {Accion} · {Usuario}" : $"{Fecha} · {Accion}";
    }
}
