using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Data;
using PrivoRix.Services;
using static PrivoRix.Services.Etiquetador;

namespace PrivoRix.ViewModels;

/// <summary>
/// Lo que ninguna pieza del diseñador tenía: el estado de base (las etiquetas, la elegida, el
/// árbol, los datos que se muestran, la línea de aviso), las banderas que las demás piezas leen y
/// el constructor.
/// </summary>
public partial class EtiquetadorViewModel : ViewModelBase
{
    private const string PrefConexiones = "etiquetador_conexiones";

    // ----- Las etiquetas y la elegida -----

    /// <summary>Todas las etiquetas guardadas (y las nuevas sin guardar).</summary>
    public ObservableCollection<EtqPlantillaFila> Plantillas { get; } = new();

    /// <summary>Las que deja ver el buscador.</summary>
    public ObservableCollection<EtqPlantillaFila> PlantillasVista { get; } = new();

    /// <summary>El árbol de carpetas y etiquetas del panel izquierdo.</summary>
    public ObservableCollection<EtqNodo> Arbol { get; } = new();

    [ObservableProperty] private EtqPlantillaFila? _sel;
    [ObservableProperty] private EtqNodo? _nodoSel;
    [ObservableProperty] private EtqOpcion? _carpetaDeLaEtiqueta;
    [ObservableProperty] private string _buscar = "";

    /// <summary>Nombre y medidas de la etiqueta elegida, editables.</summary>
    [ObservableProperty] private string _nombre = "";
    [ObservableProperty] private decimal? _ancho;
    [ObservableProperty] private decimal? _alto;

    /// <summary>Sube con cada cambio del diseño: el lienzo y las vistas previas se redibujan.</summary>
    [ObservableProperty] private int _version;

    [ObservableProperty] private bool _papeleraAbierta;
    [ObservableProperty] private bool _eliminarAbierto;

    /// <summary>Los datos con que se pintan los campos de la etiqueta.</summary>
    [ObservableProperty] private IReadOnlyDictionary<string, string> _datos = Muestra();

    /// <summary>La plantilla de la etiqueta elegida.</summary>
    public Plantilla? Actual => Sel?.P;
    public bool HayPlantilla => Sel is not null;
    public bool HayBusqueda => Buscar.Trim().Length > 0;

    // ----- La línea de aviso -----

    [ObservableProperty] private string _avisoTexto = "";
    [ObservableProperty] private bool _avisoEsError;

    private void Aviso(string texto, bool error)
    {
        AvisoTexto = texto;
        AvisoEsError = error;
    }

    // ----- Estado interno que leen las demás piezas -----

    private bool _cargando, _armando, _filtrando, _leyendoModelo, _leyendoPapel, _cargandoImp;
    private bool _sincColumnas, _sincColor, _marcandoItems, _marcandoFilas, _aplicandoConexion;
    private bool _ordenPorFecha, _ordenAlReves;
    private Plantilla? _escuchada;
    private List<string> _carpetas = new();
    private readonly HashSet<string> _cerradas = new();
    private string _colorDestino = "tinta";
    private string? _contenidosDe;
    private readonly List<string> _columnasSueltas = new();
    private EtqModeloFila? _modeloElegido;

    // El archivo de datos: todas sus filas (con títulos), las de datos y las que quedan fuera.
    private List<List<string>> _archivoCrudo = new();
    private List<List<string>> _archivoFilas = new();
    private readonly HashSet<int> _filasFuera = new();
    private string _archivoRuta = "";
    private Dictionary<string, Conexion>? _conexiones;

    // Lo marcado y las copias de cada ítem en la ventana de imprimir (clave: código y nombre).
    private readonly Dictionary<string, bool> _marcasImp = new();
    private readonly Dictionary<string, string> _copiasImp = new();

    public EtiquetadorViewModel()
    {
        Paleta = Etiquetador.Paleta.Select(c => new EtqColor(c.Item1, c.Item2)).ToList();
        PaletaRelleno = new[] { new EtqColor("", "Sin relleno") }.Concat(Paleta).ToList();
        PaletaDegradado = Paleta.ToList();
        Direcciones = new List<EtqOpcion>
        {
            new("0", "Horizontal"), new("1", "Vertical"), new("2", "Diagonal"),
        };
        Simbologias = Etiquetador.Simbologias.Select(s => new EtqOpcion(s.Item1, s.Item2)).ToList();
        List<string> fuentes;
        try { fuentes = Etiquetador.Fuentes(); }
        catch (Exception e) { Bitacora.Escribir("Etiquetador: fuentes", e); fuentes = new(); }
        Fuentes = new[] { new EtqOpcion("", "Predeterminada") }
            .Concat(fuentes.Where(f => f.Length > 0).Select(f => new EtqOpcion(f, f))).ToList();
        FormatosNumero = Etiquetador.FormatosNumero.Select(f => new EtqOpcion(f.formato, f.nombre)).ToList();
        DecimalesNumero = new List<EtqOpcion>
        {
            new("-1", "Los decimales del dato"), new("0", "Sin decimales"), new("1", "1 decimal"),
            new("2", "2 decimales"), new("3", "3 decimales"),
        };
        Modelos = Etiquetador.Modelos.Select(m => new EtqOpcion(m.Item1, m.Item2)).ToList();
        Papeles = EtiquetaModelos.Papeles
            .Select(p => new EtqOpcion(p.Nombre, $"{p.Nombre} ({p.Ancho:0.#} × {p.Alto:0.#} mm)")).ToList();
        DatosModelo = Muestra();

        try
        {
            foreach (var p in Etiquetador.Plantillas())
                Plantillas.Add(new EtqPlantillaFila { P = p });
        }
        catch (Exception e)
        {
            Bitacora.Escribir("Etiquetador: leer las etiquetas", e);
            Aviso("No se pudieron leer las etiquetas guardadas: " + e.Message, true);
        }
        Filtrar();
        Sel = PlantillasVista.FirstOrDefault();
        ArmarCampos();
        MostrarRegistro();
    }

    /// <summary>
    /// Aplica el buscador: por parecido del nombre (o de la carpeta) con lo buscado, las más
    /// parecidas primero; sin búsqueda, todas. Rehace el árbol sin soltar la elegida.
    /// </summary>
    private void Filtrar()
    {
        var q = Buscar.Trim();
        IEnumerable<EtqPlantillaFila> vista = Plantillas;
        if (q.Length > 0)
            vista = Plantillas
                .Select(f => (f, puntos: Math.Max(Coincidencia(q, f.Titulo), Coincidencia(q, f.P.Carpeta) * 0.8)))
                .Where(x => x.puntos > 0)
                .OrderByDescending(x => x.puntos)
                .Select(x => x.f);
        _filtrando = true;
        try
        {
            PlantillasVista.Clear();
            foreach (var f in vista) PlantillasVista.Add(f);
            ArmarArbol();
        }
        finally { _filtrando = false; }
        OnPropertyChanged(nameof(HayBusqueda));
    }

    // ----- Medidas del texto y números -----

    /// <summary>Ancho y alto (mm) que ocupa el texto de la pieza con estos datos.</summary>
    private static (double w, double h) MedirTexto(Pieza p, IReadOnlyDictionary<string, string> datos)
    {
        var r = LimitesTexto(p, datos);
        return (r.Width, r.Height);
    }

    /// <summary>Si el texto de la pieza, con estos datos, es un número (al que se le puede dar formato).</summary>
    private static bool HayNumero(Pieza p, IReadOnlyDictionary<string, string> datos)
    {
        var crudo = Resolver(p.Texto, datos).Trim().Replace("$", "").Replace("%", "").Replace(" ", "");
        if (crudo.Length == 0) return false;
        return decimal.TryParse(crudo, System.Globalization.NumberStyles.Number,
                   System.Globalization.CultureInfo.GetCultureInfo("es-CL"), out _)
               || decimal.TryParse(crudo, System.Globalization.NumberStyles.Number,
                   System.Globalization.CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// Guarda junto a las etiquetas una copia de las filas que trae el archivo de la etiqueta
    /// (cuando su planilla no está en este equipo) y devuelve la ruta, o "" si no se pudo.
    /// </summary>
    private static string GuardarCopiaDeDatos(DatosEtiqueta d)
    {
        try
        {
            var carpeta = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Db.DbPath) ?? ".", "etiquetas", "datos");
            System.IO.Directory.CreateDirectory(carpeta);
            var nombre = System.IO.Path.GetFileNameWithoutExtension(d.Archivo is { Length: > 0 } a ? a : "datos");
            foreach (var c in System.IO.Path.GetInvalidFileNameChars()) nombre = nombre.Replace(c, '_');
            var ruta = System.IO.Path.Combine(carpeta, nombre + ".csv");
            var lineas = (d.Filas ?? new()).Select(f => string.Join(";", f.Select(Celda)));
            System.IO.File.WriteAllLines(ruta, lineas, new System.Text.UTF8Encoding(true));
            return ruta;
        }
        catch (Exception e)
        {
            Bitacora.Escribir("Etiquetador: copia de los datos", e);
            return "";
        }

        static string Celda(string v) =>
            v.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }
}
