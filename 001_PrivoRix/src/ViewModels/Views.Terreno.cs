/*
 * Read-only display rows that wrap attendance records from TerrenoService: a person's current
 * situation at the site, individual clock marks, workdays, staff events and the phone-clocking
 * agreement. Each row takes its record through an init property and builds text and colour brushes
 * from it on every read. For each row, EstadoFg and EstadoBg test the same conditions in the same
 * order, so a badge's text colour and background always belong to the same state.
 */
using System;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    // =====================================================================
    //  LA SITUACION DE CADA PERSONA EN LA OBRA
    // =====================================================================

    public class SituacionRow
    {
        /// <summary>
        /// Must be set in the object initializer, because every derived property reads through S
        /// and the null default would throw on the first read.
        /// </summary>
        public TerrenoService.Situacion S { get; init; } = null!;

        public string Trabajador => S.T.Nombre;
        public string Cargo => S.T.Cargo;
        /// <summary>
        /// An empty site name is shown as a dash rather than a blank cell.
        /// </summary>
        public string Obra => S.Obra.Length > 0 ? S.Obra : "—";
        public string Detalle => S.Detalle;

        /// <summary>
        /// The time is hidden for AUSENTE even when Desde has a value: Desde at 08:05 shows "08:05"
        /// for EN_OBRA but "—" for AUSENTE.
        /// </summary>
        public string DesdeTxt =>
            S.Desde.HasValue && S.Estado != "AUSENTE" ? S.Desde.Value.ToString("HH:mm") : "—";

        /// <summary>
        /// The order of the tests decides the text. Someone not on site gets an empty string.
        /// Dentro is checked before Latitud, so a mark inside the geofence wins. A latitude without
        /// Dentro means the mark was outside, and no latitude means the entry was written by hand.
        /// </summary>
        public string Ubicacion =>
            !S.EnObra ? ""
            : S.Dentro ? "Dentro de la obra"
            : S.Latitud.HasValue ? "Marcó fuera de la geocerca"
            : "Sin ubicación (anotado a mano)";

        /// <summary>
        /// PuedeMarcarPorTelefono is tested first, so UsaGeo alone only means the agreement is
        /// still pending.
        /// </summary>
        public string Telefono =>
            S.T.PuedeMarcarPorTelefono ? "Marca por teléfono"
            : S.T.UsaGeo ? "Falta aceptar el acuerdo"
            : "No usa el teléfono";

        // la foto de la cara, o las iniciales si no hay
        public Bitmap? Foto { get; init; }
        /// <summary>
        /// Lets the view choose between the photo and the initials.
        /// </summary>
        public bool TieneFoto => Foto != null;
        public string Iniciales => TerrenoComun.Iniciales(S.T.Nombre);

        public string Estado => TerrenoService.NombreSituacion(S.Estado).ToUpperInvariant();

        /// <summary>
        /// Unknown state codes fall back to grey. EstadoBg repeats these cases, so a new state must
        /// be added to both switches.
        /// </summary>
        public IBrush EstadoFg => S.Estado switch
        {
            "EN_OBRA" => Paleta.Verde,
            "EN_COLACION" => Paleta.Ambar,
            "SALIO" => Paleta.Azul,
            "AUSENTE" => Paleta.Rojo,
            _ => Paleta.Gris
        };

        public IBrush EstadoBg => S.Estado switch
        {
            "EN_OBRA" => Paleta.FondoVerde,
            "EN_COLACION" => Paleta.FondoAmbar,
            "SALIO" => Paleta.FondoAzul,
            "AUSENTE" => Paleta.FondoRojo,
            _ => Paleta.FondoGris
        };
    }

    // =====================================================================
    //  LOS MOVIMIENTOS (marcaciones de entrada, salida y colación)
    // =====================================================================

    public class MovimientoPersonalRow
    {
        public TerrenoService.Marcacion M { get; init; } = null!;

        public DateTime Momento => M.Momento;
        public string FechaTxt => M.Momento.ToString("dd-MM-yyyy");
        public string HoraTxt => M.Momento.ToString("HH:mm");
        public string Trabajador => M.Trabajador;
        public string Obra => M.Obra;

        /// <summary>
        /// Any origin other than OFICINA is shown as a phone mark.
        /// </summary>
        public string Como => M.Origen == "OFICINA" ? "Anotada por la oficina" : "Teléfono";

        public string Ubicacion
        {
            get
            {
                // Marks entered by the office carry no position, so no distance is shown.
                if (M.Origen == "OFICINA") return "—";
                if (!M.DistanciaM.HasValue) return "Sin ubicación";
                // With Dentro false and a distance present, this gives "Fuera · a " plus the
                // distance formatted by InvComun.N0, then " m del centro".
                return (M.Dentro ? "Dentro" : "Fuera") + " · a " + InvComun.N0(M.DistanciaM.Value) + " m del centro";
            }
        }

        public string Nota => M.Nota;
        public bool ConFoto => M.ConFoto;

        public string Estado => TerrenoService.NombreMarcacion(M.Tipo).ToUpperInvariant();

        /// <summary>
        /// ENTRADA is green and SALIDA blue; every other type, including lunch marks, is amber.
        /// </summary>
        public IBrush EstadoFg =>
            M.Tipo == "ENTRADA" ? Paleta.Verde
            : M.Tipo == "SALIDA" ? Paleta.Azul
            : Paleta.Ambar;

        public IBrush EstadoBg =>
            M.Tipo == "ENTRADA" ? Paleta.FondoVerde
            : M.Tipo == "SALIDA" ? Paleta.FondoAzul
            : Paleta.FondoAmbar;
    }

    // =====================================================================
    //  LAS JORNADAS (entrada, salida, colación y horas del día)
    // =====================================================================

    public class JornadaPersonalRow
    {
        public TerrenoService.Jornada J { get; init; } = null!;

        public DateTime Entrada => J.Entrada;
        public string FechaTxt => J.Entrada.ToString("dd-MM-yyyy");
        public string Trabajador => J.Trabajador;
        public string Obra => J.Obra;
        public string EntradaTxt => J.Entrada.ToString("HH:mm");
        public string SalidaTxt => J.Salida?.ToString("HH:mm") ?? "—";

        public double Colacion => J.Colacion;

        /// <summary>
        /// Colacion is in hours: 0.5 becomes "30 min" and 0.75 becomes "45 min", with minutes
        /// rounded by the "0" format. At zero the text shows whether a lunch break is under way.
        /// </summary>
        public string ColacionTxt =>
            J.Colacion > 0 ? TimeSpan.FromHours(J.Colacion).TotalMinutes.ToString("0") + " min"
            : J.EnColacion ? "en colación"
            : "—";

        public double Horas => J.Horas;
        /// <summary>
        /// An open workday has no final hours yet, so it shows "en curso".
        /// </summary>
        public string HorasTxt => J.Abierta ? "en curso" : TerrenoComun.Horas(J.Horas);

        /// <summary>
        /// Abierta is checked before AMano, so an open hand-entered workday reads ABIERTA.
        /// </summary>
        public string Estado =>
            J.Abierta ? "ABIERTA"
            : J.AMano ? "A MANO"
            : "COMPLETA";

        public IBrush EstadoFg =>
            J.Abierta ? Paleta.Ambar
            : J.AMano ? Paleta.Azul
            : Paleta.Verde;

        public IBrush EstadoBg =>
            J.Abierta ? Paleta.FondoAmbar
            : J.AMano ? Paleta.FondoAzul
            : Paleta.FondoVerde;
    }

    // =====================================================================
    //  LAS NOVEDADES DEL PERSONAL (vacaciones, licencias, ingresos...)
    // =====================================================================

    public class NovedadRow
    {
        public TerrenoService.NovedadPersonal N { get; init; } = null!;
        public bool PuedeEditar { get; init; }

        public DateTime Desde => N.Desde;
        public string DesdeTxt => N.Desde.ToString("dd-MM-yyyy");
        public string HastaTxt => N.Hasta?.ToString("dd-MM-yyyy") ?? "—";
        public string Trabajador => N.Trabajador;
        public string Cargo => N.Cargo;
        public string Nota => N.Nota;
        public string Usuario => N.Usuario;

        /// <summary>
        /// The badge shows Tipo uppercased. The brush switches compare the exact original spelling
        /// with accents, and any other value is grey.
        /// </summary>
        public string Estado => N.Tipo.ToUpperInvariant();

        public IBrush EstadoFg => N.Tipo switch
        {
            "Vacaciones" => Paleta.Azul,
            "Licencia médica" or "Ausencia" => Paleta.Ambar,
            "Desvinculación" or "Amonestación" => Paleta.Rojo,
            "Ingreso" => Paleta.Verde,
            _ => Paleta.Gris
        };

        public IBrush EstadoBg => N.Tipo switch
        {
            "Vacaciones" => Paleta.FondoAzul,
            "Licencia médica" or "Ausencia" => Paleta.FondoAmbar,
            "Desvinculación" or "Amonestación" => Paleta.FondoRojo,
            "Ingreso" => Paleta.FondoVerde,
            _ => Paleta.FondoGris
        };
    }

    // =====================================================================
    //  EL ACUERDO PARA MARCAR CON EL TELEFONO
    // =====================================================================

    public class AcuerdoRow
    {
        public TerrenoService.Trabajador T { get; init; } = null!;
        public bool PuedeEditar { get; init; }

        public string Trabajador => T.Nombre;
        public string Rut => T.Rut;
        public string Cargo => T.Cargo;
        public string UsaGeoTxt => T.UsaGeo ? "Sí" : "No";
        public string FechaTxt => T.ConsentEn?.ToString("dd-MM-yyyy HH:mm") ?? "—";

        /// <summary>
        /// Not using the phone takes priority, then a recorded consent date means accepted, and
        /// otherwise the agreement is pending.
        /// </summary>
        public string Estado =>
            !T.UsaGeo ? "NO USA TELÉFONO"
            : T.ConsentEn.HasValue ? "ACEPTADO"
            : "PENDIENTE";

        public IBrush EstadoFg =>
            !T.UsaGeo ? Paleta.Gris
            : T.ConsentEn.HasValue ? Paleta.Verde
            : Paleta.Ambar;

        public IBrush EstadoBg =>
            !T.UsaGeo ? Paleta.FondoGris
            : T.ConsentEn.HasValue ? Paleta.FondoVerde
            : Paleta.FondoAmbar;

        /// <summary>
        /// Paper signing is offered only to editors, only for phone users, and only before any
        /// consent exists.
        /// </summary>
        public bool PuedeFirmarPapel => PuedeEditar && T.UsaGeo && !T.ConsentEn.HasValue;
        /// <summary>
        /// Revoking depends only on a recorded consent and the editor flag, not on UsaGeo.
        /// </summary>
        public bool PuedeRevocar => PuedeEditar && T.ConsentEn.HasValue;

        /// <summary>
        /// Defaults to empty when the initializer gives no signature.
        /// </summary>
        public string Firma { get; init; } = "";
    }
}
