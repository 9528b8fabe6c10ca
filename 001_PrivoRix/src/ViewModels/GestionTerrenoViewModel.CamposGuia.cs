/*
 * Declares backing fields for part of the Gestión de Terreno view model's bindable state. Each
 * field carries [ObservableProperty], so the CommunityToolkit.Mvvm source generator emits a public
 * property named after the field, without the underscore and with the first letter capitalised,
 * that raises change notifications when assigned. The fields are grouped by dialog or display area
 * under the section banners and hold only state, with no logic of their own.
 */
using System;
using PrivoRix.Helpers;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Net.Http;
using System.Text.Json;
using System.IO.Ports;
using Avalonia;
using Avalonia.Data.Converters;
using PrivoRix.Models;
using PrivoRix.Views;
using System.IO.Compression;
using SkiaSharp;
using Avalonia.Controls.Documents;
using UglyToad.PdfPig;
using Microsoft.Win32;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Avalonia.Input;
using System.CodeDom.Compiler;
using Avalonia.Platform;
using Color = Avalonia.Media.Color;
using FontWeight = Avalonia.Media.FontWeight;
using FontStyle = Avalonia.Media.FontStyle;

namespace PrivoRix.ViewModels
{
    /// <summary>
    /// ViewModel de la página Gestión de Terreno.
    /// </summary>
    public partial class GestionTerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        /// <summary>
        /// Text fields start as empty strings rather than null, so anything reading the generated
        /// properties gets a non-null value until another value is assigned.
        /// </summary>
        [ObservableProperty] private string _gObservacion = "";
        [ObservableProperty] private string _gError = "";

        [ObservableProperty] private string _gOrdenCompra = "";
        [ObservableProperty] private string _gContacto = "";
        [ObservableProperty] private string _gContactoFono = "";
        [ObservableProperty] private string _gRecibe = "";
        /// <summary>
        /// Nullable so that no delivery date is set until one is assigned.
        /// </summary>
        [ObservableProperty] private DateTime? _gFechaEntrega;
        [ObservableProperty] private string _gCiudad = "";

        // ── Diálogo Recepcionar ──────────────────────────────────────
        [ObservableProperty] private bool _recepAbierta = false;
        [ObservableProperty] private string _recepTitulo = "";
        [ObservableProperty] private string _recepError = "";

        // ── Diálogo Recibir Cliente ──────────────────────────────────
        [ObservableProperty] private string? _rcCondicion = "buena";
        [ObservableProperty] private string _rcRecibidoPor = "";
        [ObservableProperty] private string _rcRut = "";
        [ObservableProperty] private string _rcObservacion = "";

        // ── Diálogo Confirmar Acción ─────────────────────────────────
        [ObservableProperty] private bool _confirmarAbierto = false;
        [ObservableProperty] private string _confirmarTexto = "";
        /// <summary>
        /// Starts as "Confirmar" and keeps that caption until something assigns another.
        /// </summary>
        [ObservableProperty] private string _confirmarBoton = "Confirmar";

        // ── Display ───────────────────────────────────────────────────
        [ObservableProperty] private string _kMzAbiertas = "0";
        /// <summary>
        /// Display values are preformatted strings, not numbers. Counts start as "0", and the HH
        /// fields already carry their unit and currency text, as in "0 HH ($ 0)", which holds hours
        /// and cost in a single string.
        /// </summary>
        [ObservableProperty] private string _kMzListas = "0";
        /// <summary>
        /// Hours and cost here start empty rather than at a zero figure, unlike the HH display
        /// fields below.
        /// </summary>
        [ObservableProperty] private string _kMzHoras = "";
        [ObservableProperty] private string _kMzCosto = "";
        [ObservableProperty] private string _kHhTotal = "0 HH";
        [ObservableProperty] private string _kHhCosto = "$ 0";
        [ObservableProperty] private string _kHhInstalacion = "0 HH ($ 0)";
        [ObservableProperty] private string _kHhMaestranza = "0 HH ($ 0)";

        // ── Requerimiento ────────────────────────────────────────────
        [ObservableProperty] private bool _mzAbierta = false;
        /// <summary>
        /// Nullable because no ComboItem is selected at first; null stands for no selection.
        /// </summary>
        [ObservableProperty] private ComboItem? _mzObra;
        [ObservableProperty] private string _mzDescripcion = "";
        /// <summary>
        /// Both dates are nullable, so each can stay unset independently of the other.
        /// </summary>
        [ObservableProperty] private DateTime? _mzFecha;
        [ObservableProperty] private DateTime? _mzRequerida;
        [ObservableProperty] private string _mzObservacion = "";
        [ObservableProperty] private string _mzError = "";

        // ── Diálogo Horas ─────────────────────────────────────────────
        [ObservableProperty] private bool _mzHorasAbierto = false;
        [ObservableProperty] private string _mzHorasTitulo = "";

    }
}
