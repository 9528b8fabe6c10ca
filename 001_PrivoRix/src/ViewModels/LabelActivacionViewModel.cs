/*
 * Runs the activation screen. The constructor starts loading the privacy policy. The Activar
 * command needs a loaded policy, then sends the form data and the policy version to
 * LicenciaLabel.Activar. The computed properties depend on the generated ones, so the partial
 * On…Changed hooks raise their change notifications by hand. After a successful activation the
 * command cleans up the serial and runs the callback the owner supplied. Activando blocks a second
 * submission and is reset in finally.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    /// <summary>
    /// Pantalla de activación de GescomLabel: el usuario ve y acepta la política de privacidad y
    /// pide el período de prueba o pega el serial de la licencia. Con esto además se van
    /// registrando los correos.
    /// </summary>
    public partial class LabelActivacionViewModel : ViewModelBase
    {
        /// <summary>
        /// Callback that runs only after a successful activation. The owner uses it to replace this
        /// screen.
        /// </summary>
        private readonly Action _alActivar;

        [ObservableProperty]
        private string _aviso = "";

        [ObservableProperty]
        private string _serial = "";

        [ObservableProperty]
        private string _nombre = "";

        [ObservableProperty]
        private string _rut = "";

        [ObservableProperty]
        private string _correo = "";

        [ObservableProperty]
        private string _telefono = "";

        [ObservableProperty]
        private bool _acepta;

        [ObservableProperty]
        private string _error = "";

        [ObservableProperty]
        private bool _activando;

        [ObservableProperty]
        private bool _cargandoPolitica = true;

        [ObservableProperty]
        private LicenciaLabel.Politica? _politica;

        [ObservableProperty]
        private string _errorPolitica = "";

        public LabelActivacionViewModel(Action alActivar, string aviso = "")
        {
            _alActivar = alActivar;
            Aviso = aviso;
            // This call is not awaited, so the constructor returns while the policy loads.
            // CargandoPolitica starts as true so the screen shows the loading state from the
            // start.
            CargarPolitica();
        }

        public bool HayAviso => Aviso.Length > 0;

        public bool HayError => Error.Length > 0;

        public string TextoBoton => Activando ? "Activando…" : "Activar GescomLabel";

        public bool HayPolitica => Politica is not null;

        public bool SinPolitica => !CargandoPolitica && Politica is null;

        public string PoliticaTitulo => Politica?.Titulo ?? "";

        public string PoliticaTexto => Politica?.Texto ?? "";

        public string PoliticaPie => Politica is null ? "" : "Versión " + Politica.Version;

        /// <summary>
        /// All three conditions must hold. For example, with the policy loaded and Acepta checked,
        /// setting Activando to true makes this false and disables the button while the request
        /// runs.
        /// </summary>
        public bool PuedeActivar => !Activando && HayPolitica && Acepta;

        partial void OnAvisoChanged(string value)
        {
            OnPropertyChanged(nameof(HayAviso));
        }

        partial void OnAceptaChanged(bool value)
        {
            OnPropertyChanged(nameof(PuedeActivar));
        }

        partial void OnErrorChanged(string value)
        {
            OnPropertyChanged(nameof(HayError));
        }

        partial void OnActivandoChanged(bool value)
        {
            OnPropertyChanged(nameof(PuedeActivar));
            OnPropertyChanged(nameof(TextoBoton));
        }

        partial void OnPoliticaChanged(LicenciaLabel.Politica? value)
        {
            AvisarPolitica();
        }

        partial void OnCargandoPoliticaChanged(bool value)
        {
            AvisarPolitica();
        }

        /// <summary>
        /// Every property listed here reads Politica or CargandoPolitica, so a change to either one
        /// refreshes the whole group. A new property that depends on the policy must be added here.
        /// </summary>
        private void AvisarPolitica()
        {
            foreach (var p in new[] { nameof(HayPolitica), nameof(SinPolitica), nameof(PoliticaTitulo), nameof(PoliticaTexto), nameof(PoliticaPie), nameof(PuedeActivar) })
            {
                OnPropertyChanged(p);
            }
        }

        [RelayCommand]
        private async Task CargarPolitica()
        {
            CargandoPolitica = true;
            ErrorPolitica = "";
            // Mientras dure la simulación del SII, en línea no se le pregunta nada a nadie.
            if (BoletaSii.ModoPruebas)
            {
                // In test mode, loading ends with Politica still null. SinPolitica then becomes
                // true and PuedeActivar stays false.
                CargandoPolitica = false;
                return;
            }
            var (politica, error) = await LicenciaLabel.LeerPolitica();
            Politica = politica;
            // When the read fails and gives no message, a fixed text is shown. A successful read
            // clears the error.
            ErrorPolitica = politica is null ? error ?? "No se pudo traer el aviso de privacidad." : "";
            // Set after Politica is assigned, so SinPolitica does not briefly turn true before a
            // policy that did arrive is in place.
            CargandoPolitica = false;
        }

        [RelayCommand]
        private void VerPoliticaCompleta()
        {
            var url = Politica?.Url;
            // A null or empty Url does nothing. If AbrirEnSistema is not set, nothing happens
            // either.
            if (!string.IsNullOrEmpty(url))
            {
                Plataforma.AbrirEnSistema?.Invoke(url);
            }
        }

        [RelayCommand]
        private void Comprar()
        {
            Plataforma.AbrirEnSistema?.Invoke("https://ventas.example/gescomlabel.php");
        }

        [RelayCommand]
        private async Task Activar()
        {
            // Ignores repeat calls while a request is still running.
            if (Activando)
            {
                return;
            }
            // Sin política cargada no se puede activar.
            if (Politica is null)
            {
                // The activation sends the loaded policy's version, so it cannot go ahead without
                // a policy.
                Error = "Primero tiene que cargarse el aviso de privacidad.";
                return;
            }
            Error = "";
            Activando = true;
            try
            {
                // A null result means success. Any other value is a message that is shown as it
                // is.
                var error = await LicenciaLabel.Activar(Serial, Nombre, Rut, Correo, Telefono, Acepta, Politica.Version);
                if (error is not null)
                {
                    Error = error;
                    return;
                }
                var serialLimpio = LicenciaLabel.SerialLimpio(Serial);
                // The typed serial is replaced only by a non-empty cleaned form. A null or ""
                // result keeps what the user wrote.
                if (serialLimpio is { Length: > 0 })
                {
                    Serial = serialLimpio;
                }
                _alActivar();
            }
            finally
            {
                // Runs on every exit path, including an error return or an exception from the
                // callback, so the button becomes usable again.
                Activando = false;
            }
        }
    }
}
