using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels
{
    public partial class LoginViewModel : ViewModelBase
    {
        public string VersionLabel => "Gescom v" + Licencia.VersionApp();

        /// <summary>Con una sola sucursal el combo no se muestra.</summary>
        public bool VariasSucursales => Sucursales.Length > 1;

        /// <summary>
        /// Lo pendiente por subir con el detalle de por qué no se está subiendo y, si hace falta, un
        /// control de que no pare. Se mira al entrar y, si ya se está subiendo, también después.
        /// </summary>
        private void MirarNubePendiente()
        {
            try
            {
                // Pending counts only while the cloud reports something to upload and a non-empty
                // status text; otherwise the text is cleared and the problem flag drops to false.
                bool hay = NubePendiente.Hay && NubePendiente.Estado.Length > 0;
                NubePendienteTexto = hay ? NubePendiente.EstadoConTiempo() : "";
                NubePendienteProblema = hay && NubePendiente.ConProblema;

                // Ya no queda nada pendiente y hay nube: empezar a mirar la recepción.
                if (HayNubePendiente && !hay && NubeService.Conectada && _relojRecepcion == null)
                {
                    MirarRecepcion();
                    _relojRecepcion = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    _relojRecepcion.Tick += (_, _) => MirarRecepcion();
                    _relojRecepcion.Start();
                }

                // Assigned after the check above on purpose: moving it earlier would make the
                // transition test never see the old true value.
                HayNubePendiente = hay;
                // Once nothing is pending the timer stops itself from its own tick, so this method
                // is not called again by it.
                if (!NubePendiente.Hay) { _relojNubePendiente?.Stop(); _relojNubePendiente = null; HayNubePendiente = false; }
            }
            catch { }
        }

        // ---------- recepción de los datos de la empresa al sincronizar ----------

        [ObservableProperty] private bool _recibiendo;
        [ObservableProperty] private double _avanceRecepcion;
        private DispatcherTimer? _relojRecepcion;
        [ObservableProperty] private bool _hayNubePendiente;
        [ObservableProperty] private bool _nubePendienteProblema;
        private DispatcherTimer? _relojNubePendiente;

        public Action? OnSuccess { get; set; }

        /// <summary>Mientras entra (guardando los datos recibidos de la nube) no dejamos tocar nada.</summary>
        public bool Entrando => EntrandoTexto.Length > 0;

        [ObservableProperty][NotifyPropertyChangedFor(nameof(TieneLogo))] private Bitmap? _logoEmpresa;
        public bool TieneLogo => LogoEmpresa != null;

        [ObservableProperty] private string _usuario = "";
        [ObservableProperty] private string _password = "";
        [ObservableProperty] private string _error = "";
        [ObservableProperty] private string _claveNueva = "";
        [ObservableProperty] private string _claveNueva2 = "";
        [ObservableProperty][NotifyPropertyChangedFor(nameof(VariasSucursales))] private SucursalItem[] _sucursales = System.Array.Empty<SucursalItem>();
        [ObservableProperty] private SucursalItem? _sucursalSeleccionada;
        [ObservableProperty] private string _textoRecepcion = "";
        [ObservableProperty] private string _nubePendienteTexto = "";
        [ObservableProperty][NotifyPropertyChangedFor(nameof(Entrando))] private string _entrandoTexto = "";
        [ObservableProperty] private string _pistaInstalacionNueva = "";
        [ObservableProperty] private string _nombreEmpresa = "";

        public LoginViewModel()
        {
            CargarEmpresa();
            // Lo pendiente por subir y qué pasa (mira también mientras se sube).
            if (NubePendiente.Hay)
            {
                MirarNubePendiente();
                _relojNubePendiente = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _relojNubePendiente.Tick += (_, _) => MirarNubePendiente();
                _relojNubePendiente.Start();
            }
            if (NubeService.Conectada)
            {
                MirarRecepcion();
                // Mientras se está recibiendo el login todavía no está disponible: cada segundo se mira
                // si ya terminó (entonces se rellena la lista de empresas y se puede entrar).
                _relojRecepcion = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _relojRecepcion.Tick += (_, _) => MirarRecepcion();
                _relojRecepcion.Start();
            }
        }

        /// <summary>
        /// Lo que se está recibiendo de la nube al sincronizar o actualizar, con el nombre de la
        /// empresa si ya ha llegado. Hasta que no termina no se deja tocar nada.
        /// </summary>
        private void MirarRecepcion()
        {
            try
            {
                double? avance = NubeService.AvanceRecepcion;
                bool todavia;
                // An empty active-user table is taken as data still arriving even when no progress
                // is reported, so login stays blocked until at least one non-deleted user exists.
                using (var conn = Db.Open()) todavia = Db.Scalar<long>(conn, "SELECT COUNT(*) FROM usuarios WHERE borrado = 0") == 0;
                bool recibiendo = avance != null || todavia;
                if (recibiendo)
                {
                    // Progress comes as a fraction; 0.42 becomes 42 for the bar. With no progress
                    // yet the bar shows 0.
                    AvanceRecepcion = (avance ?? 0) * 100.0;
                    // Example: total 1200 and 300 still to receive with progress 0.75 reads "900
                    // de 1.200 (75 %)", depending on the culture's number format.
                    TextoRecepcion = avance is double a
                        ? $"Recibiendo los datos de la empresa · {NubeService.RecibirTotal - NubeService.PorRecibir:N0} de {NubeService.RecibirTotal:N0} ({a * 100.0:0} %)"
                        : "Conectando con la nube para recibir los datos de la empresa…";
                }
                // Al terminar se vuelve a leer el nombre y el logo de la empresa (ya han llegado).
                else if (Recibiendo) CargarEmpresa();
                Recibiendo = recibiendo;
            }
            catch { }
        }

        private void DetenerRecepcion()
        {
            // Both timers are stopped before leaving the screen so their ticks no longer query the
            // database.
            _relojRecepcion?.Stop(); _relojRecepcion = null;
            _relojNubePendiente?.Stop(); _relojNubePendiente = null;
        }

        /// <summary>
        /// Sucursales para elegir y nombre y logo de la empresa.
        /// Se lee al abrir y de nuevo cuando termina la recepción de la nube.
        /// </summary>
        private void CargarEmpresa()
        {
            // La sucursal elegida se conserva al refrescar (si no se cierra la lista y no se puede escoger).
            long? elegida = SucursalSeleccionada?.Id;
            // Replacing the array clears the combo selection, so the id is captured beforehand and
            // matched again; if it is gone, the first branch is chosen, or null with no branches.
            Sucursales = Auth.SucursalesActivas();
            SucursalSeleccionada = Sucursales.FirstOrDefault(s => s.Id == elegida) ?? Sucursales.FirstOrDefault();

            try
            {
                using var conn = Db.Open();
                // Only the first company row by id is used; with no row the name and logo keep
                // their previous values.
                var orden = Db.Query(conn, "SELECT nombre, nombre_fantasia, logo_base64 FROM config_empresa ORDER BY id LIMIT 1").FirstOrDefault();
                if (orden != null)
                {
                    string fantasia = (Convert.ToString(orden["nombre_fantasia"]) ?? "").Trim();
                    string fiscal = (Convert.ToString(orden["nombre"]) ?? "").Trim();
                    // The trade name wins over the legal name when it is not blank.
                    string nombre = fantasia.Length > 0 ? fantasia : fiscal;
                    // "Mi Empresa" es el valor por defecto de instalación con la base vacía: no se pone.
                    NombreEmpresa = nombre.Equals("Mi Empresa", StringComparison.OrdinalIgnoreCase) ? "" : nombre;
                    string logo = (Convert.ToString(orden["logo_base64"]) ?? "").Trim();
                    // A blank logo clears the image so TieneLogo turns false.
                    LogoEmpresa = logo.Length > 0 ? Imagenes.Decodificar(logo, 440) : null;
                }
            }
            catch { }

            // Instalación nueva: avisar de que se entra con admin/admin y de que luego se pone clave propia.
            try
            {
                using var conn = Db.Open();
                // A new install means exactly one user, that user being admin and still required
                // to change the password, and no cloud connection.
                bool instalacionNueva = Db.Scalar<long>(conn, "SELECT COUNT(*) FROM usuarios") == 1
                                        && Db.Scalar<long>(conn, "SELECT COUNT(*) FROM usuarios WHERE usuario = 'admin' AND debe_cambiar_clave = 1") == 1
                                        && !NubeService.Conectada; // con nube se reciben los usuarios de la empresa
                PistaInstalacionNueva = instalacionNueva
                    ? "Instalación nueva: entra con usuario admin y clave admin. Al entrar deberás definir tu clave propia."
                    : "";
            }
            catch { }
        }

        [RelayCommand]
        private void Ingresar()
        {
            Error = "";
            // The user name is checked for whitespace, but the password is only checked for
            // emptiness, so a password made of spaces passes this check.
            if (string.IsNullOrWhiteSpace(Usuario) || string.IsNullOrEmpty(Password))
            {
                Error = "Ingresa usuario y clave."; return;
            }

            if (SucursalSeleccionada == null)
                SucursalSeleccionada = Auth.SucursalesActivas().FirstOrDefault();   // combo recién refrescado
            if (SucursalSeleccionada == null)
            {
                // Con nube, sin sucursales es que todavía se están recibiendo los datos. Sin nube, mensaje claro.
                Error = NubeService.Conectada
                    ? "Todavía se están recibiendo los datos de la empresa. Espera un momento y vuelve a intentar."
                    : "Selecciona una sucursal.";
                return;
            }
            string? err = Auth.Login(Usuario, Password, SucursalSeleccionada.Id);
            if (err != null)
            {
                Error = err; return;
            }

            // The login has already succeeded here; the screen stays open in password-change mode
            // and OnSuccess waits until ConfirmarClaveNueva succeeds.
            if (Session.DebeCambiarClave)
            {
                PideCambioClave = true;
                Error = "";
                return;
            }

            DetenerRecepcion();
            OnSuccess?.Invoke();
        }

        [ObservableProperty] private bool _pideCambioClave;

        /// <summary>Obliga a cambiar la clave al entrar.</summary>
        public void ExigirCambioClave()
        {
            Usuario = Session.Usuario;
            Password = "";
            ClaveNueva = "";
            ClaveNueva2 = "";
            Error = "";
            PideCambioClave = true;
        }

        [RelayCommand]
        private void ConfirmarClaveNueva()
        {
            Error = "";
            // Only the match is checked here; any other rule for the new password is left to
            // Auth.CambiarClaveActual, whose error is shown as given.
            if (ClaveNueva != ClaveNueva2)
            {
                Error = "Las claves no coinciden."; return;
            }
            string? err = Auth.CambiarClaveActual(ClaveNueva);
            if (err != null)
            {
                Error = err; return;
            }
            // The typed passwords are cleared before leaving so they do not stay in the view
            // model.
            ClaveNueva = ClaveNueva2 = "";
            PideCambioClave = false;
            DetenerRecepcion();
            OnSuccess?.Invoke();
        }
    }
}
