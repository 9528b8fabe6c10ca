using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// Productos a medida: el modelo de un producto que no es de catálogo —un letrero, un vinilo, una carpa, un muro— se dibuja con medidas que la persona escribe a mano y con fórmulas de papel, y solo se inventa y se guarda una vuelta por cada medida distinta.
///
/// <para>Se escriben las medidas (ancho, alto…) y el <b>material</b> —los insumos que lleva, cada uno con una fórmula de lo que gasta—. Abajo, el <b>cálculo en vivo</b> —el costo y el precio—, lo que queda sin escribir y el <b>nombre que tendrá</b>, y <b>«Crear producto»</b> la primera vez.</para>
///
/// <para>Abajo, todos los <b>productos ya creados</b> de un modelo.</para>
///
/// <para>La fórmula del costo y la del precio se escriben con las medidas por su nombre. La validación, el cálculo y la verdad viven en <c>ProductosMedidaService</c>; esto es la pantalla.</para>
/// </summary>
public partial class ProductosMedidaViewModel : ViewModelBase
{
    /// <summary>El modelo abierto.</summary>
    [ObservableProperty] private ModeloMedidaRow? _elegido;

    public bool HayElegido => Elegido != null;
    public bool SinElegido => Elegido == null;
    public bool SinModelos => Modelos.Count == 0;

    /// <summary>Todos los modelos, ya armados para la lista.</summary>
    public ObservableCollection<ModeloMedidaRow> Modelos { get; } = new();

    /// <summary>Las medidas donde el cliente escribe; cambian con el modelo.</summary>
    public ObservableCollection<ValorMedidaRow> Valores { get; } = new();

    /// <summary>Lo que fórmula por fórmula va costando lo que el cliente escribió —el papel, paso a paso—.</summary>
    public ObservableCollection<LineaCalculadaRow> Calculo { get; } = new();

    /// <summary>Lo que le falta para que el cálculo salga.</summary>
    public ObservableCollection<string> Errores { get; } = new();

    /// <summary>Las variantes ya creadas del modelo abierto.</summary>
    public ObservableCollection<VarianteRow> Variantes { get; } = new();

    [ObservableProperty] private string _nombreVariante = "";
    [ObservableProperty] private string _codigoVariante = "";
    [ObservableProperty] private string _costoTxt = "";
    [ObservableProperty] private string _precioTxt = "";
    [ObservableProperty] private string _yaExisteTxt = "";
    [ObservableProperty] private bool _puedeCrear;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _modalAbierto;
    [ObservableProperty] private string _tituloModal = "";
    [ObservableProperty] private string _errorModal = "";

    // El modelo en armado: identidad, medidas, material (los insumos y sus fórmulas) y la fórmula del precio
    [ObservableProperty] private string _nombreModelo = "";
    public ObservableCollection<MedidaEdicionRow> MedidasEdicion { get; } = new();
    public ObservableCollection<LineaEdicionRow> LineasEdicion { get; } = new();
    [ObservableProperty] private string _formulaPrecio = "";
    [ObservableProperty] private string _notas = "";
    [ObservableProperty] private bool _activo = true;
    [ObservableProperty] private ComboItem? _productoBase;

    /// <summary>
    /// La pestaña abierta del armado; 0 identidad, 1 medidas, 2 material.
    /// </summary>
    [ObservableProperty] private int _pestania;
    private long? _editando;

    /// <summary>Los productos del catálogo para elegir el producto base y los insumos; se cargan al abrir el armado.</summary>
    public List<ComboItem> Productos { get; private set; } = new();

    public ProductosMedidaViewModel() => Cargar();

    public bool HayErrores => Errores.Count > 0;
    public bool HayCalculo => Calculo.Count > 0;
    public bool HayVariantes => Variantes.Count > 0;
    public bool HayYaExiste => YaExisteTxt.Length > 0;

    private void Cargar(long? elegir = null)
    {
        // The id must be read before Modelos.Clear(), because Elegido still points at a row from
        // the old list.
        var id = elegir ?? Elegido?.M.Id;
        Modelos.Clear();
        try
        {
            foreach (var m in ProductosMedidaService.Modelos(false))
            {
                Modelos.Add(new ModeloMedidaRow { M = m });
            }
        }
        catch (Exception ex)
        {
            Estado = "No se pudieron leer los modelos: " + ex.Message;
            EstadoEsError = true;
            Bitacora.Escribir("Productos a medida", ex);
        }
        OnPropertyChanged(nameof(SinModelos));

        // Reselects the requested model, or the one that was open before the reload, matched by id
        // because the rows are rebuilt; falls back to the first model, or to none when the list is
        // empty. Setting Elegido here triggers OnElegidoChanged, which refills the measures, the
        // variants and the live calculation.
        Elegido = Modelos.FirstOrDefault(m => m.M.Id == id) ?? Modelos.FirstOrDefault();
    }

    private void CargarVariantes()
    {
        Variantes.Clear();
        if (Elegido != null)
        {
            foreach (var v in ProductosMedidaService.Variantes(Elegido.M.Id))
            {
                Variantes.Add(new VarianteRow { V = v });
            }
        }
        OnPropertyChanged(nameof(HayVariantes));
    }

    partial void OnElegidoChanged(ModeloMedidaRow? value)
    {
        OnPropertyChanged(nameof(HayElegido));
        OnPropertyChanged(nameof(SinElegido));
        Valores.Clear();
        if (value != null)
        {
            foreach (var m in value.M.Medidas)
            {
                Valores.Add(new ValorMedidaRow
                {
                    M = m,
                    // Las que son de elegir traen su primera opción ya marcada; las de escribir, vacías.
                    Texto = m.EsNumero ? "" : m.Opciones.FirstOrDefault() ?? "",
                    AlCambiar = Probar,
                });
            }
        }
        CargarVariantes();
        Probar();
    }

    partial void OnYaExisteTxtChanged(string value) => OnPropertyChanged(nameof(HayYaExiste));

    /// <summary>Lo que el cliente escribió, por variable —lo mismo para armar y para guardar—.</summary>
    private Dictionary<string, string> ValoresEscritos() =>
        Valores.ToDictionary(v => v.M.Variable, v => v.Texto);

    /// <summary>
    /// Corre la prueba con lo escrito y pinta el resultado; si falta algo, ahí mismo queda qué. Es la misma cuenta que hace «Crear producto».
    /// </summary>
    private void Probar()
    {
        Calculo.Clear();
        Errores.Clear();
        // Every result is cleared first, so a calculation that fails or throws never leaves the
        // name, price or Crear button from an earlier run.
        NombreVariante = CodigoVariante = CostoTxt = PrecioTxt = YaExisteTxt = "";
        PuedeCrear = false;
        if (Elegido != null && Valores.Count > 0)
        {
            try
            {
                var prueba = ProductosMedidaService.Probar(Elegido.M.Id, ValoresEscritos());
                // Los avisos «Escribe …» de las medidas numéricas que siguen vacías no se muestran.
                var faltaEscribir = Valores.Where(v => v.EsNumero && v.Texto.Trim().Length == 0).ToList();
                // When no numeric measure is empty, every error from the service is shown;
                // otherwise only the "Escribe …" messages for those empty measures are dropped.
                // The match is by exact text, so it depends on the service building the message as
                // "Escribe " + label + ".".
                foreach (var e in prueba.Errores.Where(e =>
                    faltaEscribir.Count == 0 || !faltaEscribir.Any(f => e == "Escribe " + f.Etiqueta + ".")))
                {
                    Errores.Add(e);
                }
                foreach (var l in prueba.Lineas)
                {
                    Calculo.Add(new LineaCalculadaRow { L = l });
                }
                // Name, code, cost and price are filled in, and creating is allowed, only when the
                // service reports no errors at all, including the hidden "Escribe …" ones. So a
                // model with an empty numeric measure shows no error list yet still cannot be
                // created.
                if (prueba.Errores.Count == 0)
                {
                    NombreVariante = prueba.Nombre;
                    CodigoVariante = prueba.Codigo;
                    CostoTxt = "$" + InvComun.N0(prueba.Costo);
                    // A null net price means the model has no price formula, and the product then
                    // takes the base product's price.
                    PrecioTxt = prueba.PrecioNeto is double p ? "$" + InvComun.N0(p) + " neto" : "el del producto base (el modelo no tiene fórmula de precio)";
                    YaExisteTxt = prueba.YaExiste != null
                        ? "Esta variante ya se creó antes con estas mismas medidas: se usa la misma."
                        : "";
                    PuedeCrear = true;
                }
            }
            catch (Exception ex)
            {
                Errores.Add(ex.Message);
            }
        }
        OnPropertyChanged(nameof(HayErrores));
        OnPropertyChanged(nameof(HayCalculo));
    }

    [RelayCommand]
    private void Crear()
    {
        var modelo = Elegido;
        if (modelo == null)
        {
            return;
        }
        // Crear recomputes from the same written values rather than trusting the on-screen result;
        // "creado" is false when an identical variant already existed and was reused.
        var (_, creado, error) = ProductosMedidaService.Crear(modelo.M.Id, ValoresEscritos());
        if (error != null)
        {
            Estado = error;
            EstadoEsError = true;
            return;
        }
        // NombreVariante is read before Cargar, because reloading reselects the model and Probar
        // runs again, clearing or replacing it.
        Estado = creado
            ? $"Listo: se creó «{NombreVariante}» con su receta y su camino. Ya se puede vender y fabricar en una orden."
            : $"«{NombreVariante}» ya existía: es el mismo producto.";
        EstadoEsError = false;
        Cargar(modelo.M.Id);
    }

    // -------------------------------------------------------------------
    // Las fórmulas se escriben con las medidas por su nombre; la ayuda de las variables se arma con las del modelo en armado
    // -------------------------------------------------------------------

    /// <summary>
    /// Las variables del modelo en armado, con una opción vacía al principio.
    /// </summary>
    public List<string> VariablesOpcion =>
        ["", .. MedidasEdicion.Select(m => m.Variable.Length > 0 ? m.Variable : FormulaMedidas.NombreVariable(m.Etiqueta))];

    public string VariablesTxt => MedidasEdicion.Count == 0
        ? "Primero agrega las medidas en la pestaña anterior."
        : "Puedes usar: " + string.Join(", ", MedidasEdicion.Where(m => m.EsNumero)
                .Select(m => m.Variable.Length > 0 ? m.Variable : FormulaMedidas.NombreVariable(m.Etiqueta)))
            + " · y las funciones arriba(x), abajo(x), redondear(x; 2), max(a; b), min(a; b), si(condición; sí; no). Ejemplo: 2*(ancho+alto)";

    /// <summary>
    /// VariablesOpcion and VariablesTxt are computed from MedidasEdicion but not notified when a
    /// label is edited in place, so they are refreshed on each tab change.
    /// </summary>
    partial void OnPestaniaChanged(int value)
    {
        // El aviso de las variables depende de las medidas ya agregadas; se vuelve a leer al llegar a cada pestaña.
        OnPropertyChanged(nameof(VariablesOpcion));
        OnPropertyChanged(nameof(VariablesTxt));
    }

    // -------------------------------------------------------------------
    // Armar el modelo a medida (pestaña «Modelo»)
    // -------------------------------------------------------------------

    /// <summary>
    /// Trae los productos del catálogo para elegir el producto base del modelo y amarrar los insumos de las líneas de la receta. Se llama al abrir el armado; se lee de la BD en ese mismo instante.
    /// </summary>
    private void PrepararProductos()
    {
        using var con = Db.Open();
        // Only active, non-deleted products are listed, capped at 6000 rows ordered by name;
        // products beyond that cap cannot be picked.
        var productos = Db.Query(con, "SELECT id, nombre FROM productos WHERE activo = 1 AND IFNULL(borrado,0) = 0 ORDER BY nombre LIMIT 6000");
        Productos = productos.Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "")).ToList();
        OnPropertyChanged(nameof(Productos));
    }

    /// <summary>
    /// Formats with up to three decimals using Chilean culture, so the decimal separator is a
    /// comma, matching what the user types back in.
    /// </summary>
    private static string T(double? v) => v.HasValue ? v.Value.ToString("0.###", CultureInfo.GetCultureInfo("es-CL")) : "";

    [RelayCommand]
    private void Nuevo()
    {
        PrepararProductos();
        _editando = null;
        TituloModal = "Nuevo modelo a medida";
        ErrorModal = "";
        Pestania = 0;
        NombreModelo = "";
        // The default price formula uses a decimal comma, the same as the other values typed on
        // this screen.
        FormulaPrecio = "costo*1,5";
        Notas = "";
        Activo = true;
        ProductoBase = null;
        MedidasEdicion.Clear();
        MedidasEdicion.Add(new MedidaEdicionRow { Etiqueta = "Ancho (m)" });
        MedidasEdicion.Add(new MedidaEdicionRow { Etiqueta = "Alto (m)" });
        LineasEdicion.Clear();
        LineasEdicion.Add(new LineaEdicionRow());
        ModalAbierto = true;
    }

    [RelayCommand]
    private void Editar()
    {
        var row = Elegido;
        if (row == null)
        {
            return;
        }
        PrepararProductos();
        var m = row.M;
        _editando = m.Id;
        TituloModal = m.Nombre;
        ErrorModal = "";
        Pestania = 0;
        NombreModelo = m.Nombre;
        FormulaPrecio = m.FormulaPrecio;
        Notas = m.Notas;
        Activo = m.Activo;
        ProductoBase = Productos.FirstOrDefault(p => p.Id == m.ProductoId);
        MedidasEdicion.Clear();
        foreach (var x in m.Medidas)
        {
            MedidasEdicion.Add(new MedidaEdicionRow
            {
                Variable = x.Variable,
                Etiqueta = x.Etiqueta,
                Tipo = x.EsNumero ? 0 : 1,
                MinimoTxt = T(x.Minimo),
                MaximoTxt = T(x.Maximo),
                OpcionesTxt = string.Join(" | ", x.Opciones),
            });
        }
        LineasEdicion.Clear();
        foreach (var l in m.Lineas)
        {
            LineasEdicion.Add(new LineaEdicionRow
            {
                Insumo = Productos.FirstOrDefault(p => p.Id == l.InsumoId) ?? new ComboItem(l.InsumoId, l.Insumo),
                Formula = l.Formula,
                SiVariable = l.SiVariable,
                SiValor = l.SiValor,
            });
        }
        ModalAbierto = true;
    }

    [RelayCommand]
    private void AgregarMedida()
    {
        MedidasEdicion.Add(new MedidaEdicionRow());
        OnPropertyChanged(nameof(VariablesOpcion));
    }

    /// <summary>Quita la medida del armado.</summary>
    public void QuitarMedida(MedidaEdicionRow r)
    {
        MedidasEdicion.Remove(r);
        OnPropertyChanged(nameof(VariablesOpcion));
    }

    [RelayCommand]
    private void AgregarLinea() => LineasEdicion.Add(new LineaEdicionRow());

    public void QuitarLinea(LineaEdicionRow r) => LineasEdicion.Remove(r);

    [RelayCommand]
    private void Cerrar() => ModalAbierto = false;

    [RelayCommand]
    private void Guardar()
    {
        // El service valida todo; solo se pasan las filas con algo escrito
        var medidas = new List<ProductosMedidaService.Medida>();
        // Rows with an empty label are skipped, not reported, so a blank row added by mistake does
        // not block saving.
        foreach (var x in MedidasEdicion.Where(m => m.Etiqueta.Trim().Length > 0))
        {
            var min = x.MinimoTxt.Trim().Length > 0 ? XlsxLector.Numero(x.MinimoTxt) : null;
            var max = x.MaximoTxt.Trim().Length > 0 ? XlsxLector.Numero(x.MaximoTxt) : null;
            // A minimum or maximum that was typed but does not parse is rejected here, rather than
            // being sent on as null, which would mean "no limit".
            if ((x.MinimoTxt.Trim().Length > 0 && min == null) || (x.MaximoTxt.Trim().Length > 0 && max == null))
            {
                ErrorModal = $"El mínimo o el máximo de «{x.Etiqueta}» no es un número.";
                Pestania = 1;
                return;
            }
            // When no variable name was given, it is derived from the label in the same way as in
            // VariablesOpcion and VariablesTxt, so the help shown matches what gets saved.
            medidas.Add(new ProductosMedidaService.Medida(
                x.Variable.Length > 0 ? x.Variable : Services.FormulaMedidas.NombreVariable(x.Etiqueta),
                x.Etiqueta.Trim(),
                x.EsNumero ? "NUMERO" : "OPCION",
                min, max,
                x.OpcionesTxt.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
        }
        // A material row is kept if it has either an input or a formula. A formula with no input
        // is sent with id 0, which leaves the service to reject it.
        var lineas = LineasEdicion
            .Where(l => l.Insumo != null || l.Formula.Trim().Length > 0)
            .Select(l => new ProductosMedidaService.Linea(l.Insumo?.Id ?? 0, l.Insumo?.Nombre ?? "", "", l.Formula, l.SiVariable ?? "", l.SiValor ?? "")).ToList();

        var (id, error) = ProductosMedidaService.Guardar(_editando, NombreModelo, ProductoBase?.Id ?? 0, FormulaPrecio, Notas, Activo, medidas, lineas);
        if (error != null)
        {
            ErrorModal = error;
            // Chooses the tab to reopen by searching the service's error text for keywords: 1 for
            // measures, 2 for material, 0 otherwise. If the service rewords its messages, this
            // silently falls back to tab 0.
            Pestania = error.Contains("medida") || error.Contains("opción") || error.Contains("mínimo") ? 1
                : error.Contains("material") || error.Contains("fórmula de «") ? 2 : 0;
            return;
        }
        ModalAbierto = false;
        Estado = $"Guardado el modelo «{NombreModelo.Trim()}».";
        EstadoEsError = false;
        Cargar(id);
    }

    [RelayCommand]
    private void Eliminar()
    {
        // With nothing being edited (a new model), there is nothing to delete, so the dialog
        // simply closes.
        if (_editando is not long id)
        {
            ModalAbierto = false;
            return;
        }
        var error = ProductosMedidaService.Eliminar(id);
        if (error != null)
        {
            ErrorModal = error;
            return;
        }
        ModalAbierto = false;
        // Called with no id, so it reselects the previously open model if it still exists, or the
        // first one.
        Cargar();
    }
}
