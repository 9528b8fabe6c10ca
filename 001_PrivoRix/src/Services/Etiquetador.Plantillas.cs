using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using UglyToad.PdfPig.Core;

namespace PrivoRix.Services;

/// <summary>
/// Motor del editor de etiquetas: plantillas reutilizables y sus piezas.
/// </summary>
public static partial class Etiquetador
{
    /// <summary>Un objeto de etiqueta (tipo + frame + atributos). Mutable: el panel de atributos enlaza directamente.</summary>
    public partial class Pieza : ObservableObject
    {
        [ObservableProperty] private string _tipo = "texto";
        [ObservableProperty] private double _w = 30;
        [ObservableProperty] private double _h = 6;

        // ---- Atributos del panel ----
        [ObservableProperty] private double _gradFin = 1;
        [ObservableProperty] private string _imagen = "";
        [ObservableProperty] private string _formato = "";
        /// <summary>
        /// The default -1 is a separate starting value from any real count of decimals.
        /// </summary>
        [ObservableProperty] private int _decimales = -1;

        /// <summary>
        /// Changing the text also raises change notifications for NombrePorDefecto and Resumen, so
        /// panel bindings that show them refresh.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(NombrePorDefecto)), NotifyPropertyChangedFor(nameof(Resumen))]
        private string _texto = "";
        [ObservableProperty] private double _pt = 9;

        [ObservableProperty] private string _simbologia = "auto";

        [ObservableProperty] private bool _conNumero = true;
        [ObservableProperty] private string _fuente = "";
        /// <summary>
        /// Changing the name refreshes Resumen and SinNombre in the same way.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Resumen)), NotifyPropertyChangedFor(nameof(SinNombre))]
        private string _nombre = "";

        [ObservableProperty] private double _grosor = 0.3;

        // ---- Atributos de estilo ----
        [ObservableProperty] private string _tinta = "#000000";
        [ObservableProperty] private string _relleno = "";
        [ObservableProperty] private string _relleno2 = "";
    }

    /// <summary>Una plantilla: medidas de la etiqueta + sus piezas.</summary>
    public sealed class Plantilla
    {
        /// <summary>Id de fila (0 = sin guardar).</summary>
        public long Id { get; set; }
        public string Nombre { get; set; } = "";
        public string Uso { get; set; } = "universal";
        public string Carpeta { get; set; } = "";
        public string Creado { get; set; } = "";
        public double Ancho { get; set; } = 60;
        public double Alto { get; set; } = 40;
        /// <summary>
        /// The collection is observable, so adding or removing pieces notifies bound views.
        /// </summary>
        public ObservableCollection<Pieza> Piezas { get; set; } = new();
        /// <summary>Radio (mm) de las esquinas; 0 = esquinas rectas.</summary>
        public double Radio { get; set; } = 2;
        /// <summary>Etiqueta REDONDA (diámetro = el lado menor).</summary>
        public bool Redonda { get; set; }
        /// <summary>
        /// The radius is kept between 0 and half the shorter side, so a rectangle never draws a
        /// corner wider than it can hold; for a 60 × 40 label a stored Radio of 25 draws as 20. A
        /// round label always uses that same half of the shorter side, whatever Radio holds.
        /// </summary>
        public double RadioVisible => Redonda ? Math.Min(Ancho, Alto) / 2 : Math.Clamp(Radio, 0, Math.Min(Ancho, Alto) / 2);
        /// <summary>Clave del modelo de etiqueta de origen.</summary>
        public string? Modelo { get; set; } = "";
        /// <summary>Hoja del modelo de origen.</summary>
        public HojaEtiquetas? Hoja { get; set; }
        /// <summary>
        /// Copies only the size and shape fields and the model key and sheet; Nombre, Piezas and
        /// the other fields stay as they are. Returns the same instance so it can be chained.
        /// </summary>
        public Plantilla TomarModelo(ModeloEtiqueta m)
        {
            Ancho = m.Ancho; Alto = m.Alto; Radio = m.Radio; Redonda = m.Redonda; Modelo = m.Clave; Hoja = m.Hoja;
            return this;
        }
        /// <summary>
        /// Sizes are shown with at most one decimal, so 60 prints as "60" and 62.55 as "62.6".
        /// </summary>
        public override string ToString() => $"{Nombre} ({Ancho:0.#} × {Alto:0.#} mm)";
    }

    /// <summary>Forma de la etiqueta guardada con el formato. Radio = redondeo de las esquinas en mm
    /// (0 = rectangular) · Redonda = etiqueta circular.</summary>
    private sealed record FormatoJson(double Radio, bool Redonda = false, string? Modelo = null,
        HojaEtiquetas? Hoja = null);

    /// <summary>Objeto JSON de una pieza.</summary>
    private sealed partial record PiezaJson(
        string Tipo, double X, double Y, double W, double H,
        string Texto, double Pt, bool Negrita, int Alinear, string Simbologia, bool ConNumero,
        string? Fuente = null, string? Nombre = null, bool Oculta = false, double Grosor = 0,
        bool Cursiva = false, bool Subrayado = false, string? Tinta = null, string? Relleno = null,
        string? Relleno2 = null, int Degradado = 0, double Radio = 0, double GradX1 = 0, double GradY1 = 0,
        double GradX2 = 0, double GradY2 = 0, double GradInicio = 0, double GradFin = 0, string? Imagen = null,
        double Angulo = 0, bool AnchoFijo = false, string? Formato = null, int? Decimales = null);
}
