/*
 * Plain data classes that carry the rows of the explanatory SELECT queries, one class per result
 * shape, with no logic of their own. Non-nullable strings start as empty text, so a new instance
 * never holds null there, while nullable properties mark values that may be absent.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Generic;

namespace PrivoRix.Services
{
    // Modelos de soporte para los SELECT explicativos de consultas SQL PRO < Ultra
    public class SchemaColumnaModel
    {
        public string Columna { get; set; } = "";
        public string? Tipo { get; set; }
    }

    public class SchemaTablaModel
    {
        public string NombreTabla { get; set; } = "";
        public int ConteoRegistros { get; set; }
        /// <summary>
        /// Starts as an empty list, so columns can be added straight away and a table with no
        /// columns gives an empty list, not null.
        /// </summary>
        public List<SchemaColumnaModel> Columnas { get; set; } = new();
    }

    // Mapa de Tablas (200)
    public class TablaMapeoModel
    {
        public string Tabla { get; set; } = "";
        public int Referencias { get; set; }
        public string Tipo { get; set; } = ""; // VACIA, LIBRE, CON_DATOS
    }

    // Relación Padre-Hijo (201)
    public class RelacionFormularioModel
    {
        public int Id { get; set; }
        public string TablaPadre { get; set; } = "";
        public string TablaHija { get; set; } = "";
        public string? ColumnaHija { get; set; }
        public int ExisteFormulario { get; set; } // 1 = SÍ, 0 = NO
    }

    public class TablasHuerfanasModel
    {
        public string NombreTabla { get; set; } = "";
    }

    // Menú Raíz (202)
    public class MenuRaizModel
    {
        public int Id { get; set; }
        public int IdPadre { get; set; }
        public string Formulario { get; set; } = "";
        public string NombreMenu { get; set; } = "";
    }

    public class TablasSinMenuModel
    {
        public string NombreTabla { get; set; } = "";
    }

    // Diseño Formulario (203)
    public class DisenoFormularioModel
    {
        /// <summary>
        /// A long holds the full range of a SQLite INTEGER, which is 64-bit.
        /// </summary>
        public long Id { get; set; }
        public string? Nombre { get; set; }
        /// <summary>
        /// Fondo is a nullable double, so a missing value stays null instead of becoming 0.
        /// </summary>
        public double? Fondo { get; set; }
        public int? Documento { get; set; }
    }

    // Control de Seguimiento (204)
    public class ControlSeguimientoModel
    {
        public string TablaDb { get; set; } = "";
        public string? Nombre { get; set; }
        public string Tipo { get; set; } = "";
        public double? FormulWidth { get; set; }
        public double? FormulHeight { get; set; }
    }

    // Consistencia Codigo (205)
    public class ConsistenciaCodigoModel
    {
        public long Id { get; set; }
        public string? Nombre { get; set; }
        public string? Opciones { get; set; }
    }

    public class SimuladorDatosModel
    {
        public string NombreTabla { get; set; } = "";
        public string Columna { get; set; } = "";
        public string? Tipo { get; set; }
        /// <summary>
        /// Obligatorio is a plain int rather than a bool, so it holds a numeric flag as it stands.
        /// </summary>
        public int Obligatorio { get; set; }
    }
}
