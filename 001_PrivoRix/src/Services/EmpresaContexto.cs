using System;

namespace PrivoRix.Services
{
    /// <summary>
    /// Guarda en memoria en qué empresa (cumbre) está trabajando el programa (multiempresa).
    /// Se puede actualizar mientras se ejecuta, sin reiniciar.
    /// </summary>
    public static class EmpresaContexto
    {
        private static int _id;
        private static string _nombre = "";

        /// <summary>Id de la cumbre activa · 0 si no hay (ej. antes de iniciar sesión).</summary>
        public static int Id => _id;

        /// <summary>Nombre de la cumbre activa · "" si no hay.</summary>
        public static string Nombre => _nombre;

        /// <summary>True si hay una empresa seleccionada.</summary>
        public static bool Seleccionada => _id > 0;

        /// <summary>
        /// Lanzado cuando cambia la empresa activa, con (nuevoId, nuevoNombre).
        /// Hay suscriptores en la UI que refrescan los datos que estén viendo.
        /// </summary>
        public static event Action<int, string>? Cambiada;

        /// <summary>
        /// Establece la empresa activa y avisa de que ha cambiado. Si no hay cambio real
        /// (mismo id y nombre) no avisa, para no provocar refrescos innecesarios.
        /// </summary>
        public static void Establecer(int id, string nombre)
        {
            // The change check runs against the old values before they are overwritten. A null
            // name differs from "" and so fires the event, even though it is stored as "".
            bool cambio = id != _id || nombre != _nombre;
            _id = id;
            _nombre = nombre ?? "";
            // The fields are updated before the event, so handlers reading Id or Nombre see the
            // new company.
            if (cambio)
                Cambiada?.Invoke(id, _nombre);
        }

        /// <summary>Vuelve a "sin empresa seleccionada".</summary>
        public static void Limpiar()
        {
            // Clearing when already empty raises nothing. Otherwise subscribers receive (0, "").
            bool cambio = _id != 0 || _nombre != "";
            _id = 0;
            _nombre = "";
            if (cambio)
                Cambiada?.Invoke(0, "");
        }
    }
}
