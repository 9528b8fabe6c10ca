using System;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services
{
    /// <summary>
    /// Módulo TERRENO: responsables (trabajadores), protocolos de avance y
    /// retiro de materiales de obra. Tablas prefijadas terr_ (mismo patrón de
    /// docs_ y cob_); esquema y migración idempotente viven aquí.
    /// </summary>
    public static partial class TerrenoService
    {
        // --- Protocolos de avance -------------------------------------------

        /// <summary>Un ítem de protocolo.</summary>
        public sealed partial record ItemProtocolo
        { public bool Propia => ObraId is > 0; }

        /// <summary>Un casillero del trackeador: ítem × lugar (torre/piso), con su hecho.</summary>
        public sealed record Casillero(long ItemId, string Grupo, string Item, string Torre, int Piso,
            long? AvanceId, DateTime? Fecha, string Trabajador, string Observacion, bool ConFoto,
            bool Visado, DateTime? VisadoEn, string Cuadrilla = "")
        {
            /// <summary>
            /// Cuadrilla wins over Trabajador whenever it is non-empty, so a crew name hides the
            /// individual worker.
            /// </summary>
            public string Quien => Cuadrilla.Length > 0 ? Cuadrilla : Trabajador;
            /// <summary>
            /// A cell counts as done only when it has an AvanceId; Fecha, Visado and the rest are
            /// not consulted.
            /// </summary>
            public bool Hecho => AvanceId.HasValue;
            public string Repite { get; init; } = "Zona";
            public long ProtocoloId { get; init; }
            /// <summary>
            /// Lugar joins the parts shown: Torre "A", Piso 3, Repite "Piso" gives "Torre A · Piso
            /// 3"; empty Torre gives "Piso 3"; Piso 0 or less drops the zone part, and both empty
            /// gives "".
            /// </summary>
            public string Lugar => (Torre.Length > 0 ? $"Torre {Torre}" : "") +
                                   (Piso > 0 ? (Torre.Length > 0 ? " · " : "") + $"{Repite} {Piso}" : "");
        }

        // --- Inconvenientes --------------------------------------------------

        public sealed record Inconveniente(long Id, long ObraId, string Obra,
            long? ItemId, string Item, string Torre, int Piso, DateTime Fecha,
            string Descripcion, bool ConFoto, string Estado, string Solucion,
            DateTime? ResueltoEn, string Trabajador)
        {
            /// <summary>
            /// Exact, case-sensitive match: any other Estado value, including lowercase "abierto",
            /// counts as not open.
            /// </summary>
            public bool Abierto => Estado == "ABIERTO";
            /// <summary>
            /// Same format as Casillero.Lugar, except the zone label is always "Zona".
            /// </summary>
            public string Lugar => (Torre.Length > 0 ? $"Torre {Torre}" : "") +
                                   (Piso > 0 ? (Torre.Length > 0 ? " · " : "") + $"Zona {Piso}" : "");
        }

    }
}
