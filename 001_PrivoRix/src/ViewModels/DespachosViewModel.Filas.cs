using System;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PrivoRix.Services;
using PrivoRix.Views;

namespace PrivoRix.ViewModels;

public partial class DespachosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // Opciones fijas del combo de perfiles.
    private static readonly ComboItemTexto PerfilTodos = new("", "Todos los productos");
    /// <summary>
    /// The key "0" marks the choice to create a profile; the empty key of PerfilTodos stands for
    /// every product.
    /// </summary>
    private static readonly ComboItemTexto PerfilNuevo = new("0", "(Nuevo perfil)");
}

public class BorradorRow
{
    public PrivoRix.Services.DespachoBorrador.Entrada Entrada { get; }
    public PrivoRix.Services.DespachoService.Linea? Dato { get; }

    /// <summary>Una fila sin línea resolvible muestra la descripción recibida en la
    /// columna del documento.</summary>
    public BorradorRow(PrivoRix.Services.DespachoBorrador.Entrada entrada,
        PrivoRix.Services.DespachoService.Linea? dato, string motivo,
        string descripcion = "")
    {
        Entrada = entrada;
        Dato = dato;
        Motivo = motivo;
        _descripcion = descripcion;
    }

    private readonly string _descripcion;

    public string Motivo { get; }   // p. ej. "ya no está disponible"; "" si está
    /// <summary>
    /// Availability is decided only by an empty reason; a row whose line no longer resolves still
    /// counts as available unless a reason is given.
    /// </summary>
    public bool Disponible => Motivo.Length == 0;
    public bool NoDisponible => !Disponible;
    /// <summary>Fecha de la línea (dd-MM-yyyy); vacía si no hay línea.</summary>
    public string Fecha => Dato?.Fecha.ToString("dd-MM-yyyy") ?? "";

    /// <summary>
    /// Falls back to the description passed in when there is no line, so the row still says what it
    /// was.
    /// </summary>
    public string Documento
        => Dato is null
            ? _descripcion
            : PrivoRix.Services.DespachoService.Documento(Dato.TipoDocumento, Dato.DocNumero, Dato.VentaId);

    public string RazonSocial => Dato?.RazonSocial ?? "";
    /// <summary>
    /// An empty city on a real line reads "Sin ciudad", while a row with no line stays blank.
    /// </summary>
    public string Ciudad => Dato is null ? "" : Dato.Ciudad.Length > 0 ? Dato.Ciudad : "Sin ciudad";

    /// <summary>Producto y código de la línea; vacíos si no hay línea.</summary>
    public string Producto => Dato?.Producto ?? "";
    public string Codigo => Dato?.Codigo ?? "";
    /// <summary>
    /// Uses the InvComun.Cl culture with up to two decimals, so 1234.5 shows as "1,234.5" written
    /// with that culture's separators.
    /// </summary>
    public string CantidadTxt => Dato?.Cantidad.ToString("#,##0.##", InvComun.Cl) ?? "";

    /// <summary>Subtotal de la línea con el formato de <see cref="InvComun.N0"/>.</summary>
    public string SubtotalTxt => Dato is null ? "" : "$" + InvComun.N0(Dato.Subtotal);

    /// <summary>Lo que ya no está disponible se ve apagado: la fila sigue a la vista
    /// como aviso de que algo cambió.</summary>
    public double Opacidad => Disponible ? 1.0 : 0.6;
}

/// <summary>Un nodo del árbol de la derecha (TODOS, una marca o un encargo).</summary>
public class NodoCatalogoRow
{
    public string Clave { get; }
    public string Nombre { get; }
    public int Nivel { get; }     // 0 = marca/categoría, 1 = encargo NN
    public int Cantidad { get; }

    public bool EsCategoria => Nivel == 0;
    public string CantidadTxt => Cantidad.ToString("N0", InvComun.Cl);

    /// <summary>Si no está vacío, la opción del combo se muestra <b>entera</b> con
    /// este texto (sin la cantidad aparte).</summary>
    public string TextoOpcion { get; init; } = "";

    public NodoCatalogoRow(string clave, string nombre, int nivel, int cantidad)
    {
        Clave = clave;
        Nombre = nombre;
        Nivel = nivel;
        Cantidad = cantidad;
    }

    /// <summary>Marcas al borde; encargos metidos dentro de su marca.</summary>
    public Avalonia.Thickness Sangria
        => new(Nivel == 0 ? 0 : 16, 0, 0, 0);

    /// <summary>Lo que el combo muestra en la opción: el texto propio si lo hay; si no,
    /// el nombre con la cantidad.</summary>
    public override string ToString() => TextoOpcion.Length > 0 ? TextoOpcion : $"{Nombre} ({CantidadTxt})";
}

/// <summary>
/// Un producto de la lista que se trabaja dentro del perfil. Guarda el dato
/// y una bandera de "este producto está en el perfil".
/// </summary>
public partial class ProductoPerfilRow : ObservableObject
{
    public DespachoPerfilService.ProductoCatalogo Dato { get; }
    public ProductoPerfilRow(DespachoPerfilService.ProductoCatalogo dato) { Dato = dato; }

    public long Id => Dato.Id;
    public string Codigo => Dato.Codigo;
    public string Nombre => Dato.Nombre;

    /// <summary>"Categoría › Subcategoría", con la marca de inactivo si corresponde.</summary>
    public string Ubicacion
        => (Dato.Categoria.Length > 0 ? Dato.Categoria : "Sin categoría")
           + (Dato.Subcategoria.Length > 0 ? " › " + Dato.Subcategoria : "")
           + (Dato.Activo ? "" : " · inactivo");

    [ObservableProperty]
    private bool _marcado;

    // Marcar o desmarcar avisa a quien lo haya pedido.
    public System.Action? AlMarcar { get; set; }
    /// <summary>
    /// Fires on every real change of Marcado, including ones set from code, not only clicks in the
    /// list.
    /// </summary>
    partial void OnMarcadoChanged(bool value) => AlMarcar?.Invoke();
}
/// <summary>
/// Diálogo propio del despacho: confirma (dos botones) o solo avisa (un botón).
/// </summary>
public partial class DialogoInv : ObservableObject
{
    [ObservableProperty] private bool _abierto;
    // Confirmación (Sí / No) o aviso de un solo botón "Aceptar".
    [ObservableProperty] private bool _esConfirmacion;
    [ObservableProperty] private string _titulo = "";
    [ObservableProperty] private string _texto = "";
    [ObservableProperty] private string _textoSi = "Aceptar";
    [ObservableProperty] private string _textoNo = "Cancelar";
    // "Sí" marcado como acción peligrosa (p. ej. eliminar).
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SiNormal))] private bool _siPeligro;
    public bool SiNormal => !SiPeligro;

    private Action? _alSi;

    public void Confirmar(string titulo, string texto, Action alSi,
        string confirmar = "Aceptar", string textoNo = "Cancelar", bool peligro = false)
    {
        Titulo = titulo; Texto = texto; TextoSi = confirmar; TextoNo = textoNo;
        // Abierto is set last, after every text and the callback are in place, so the dialog opens
        // already filled in.
        SiPeligro = peligro; EsConfirmacion = true; _alSi = alSi; Abierto = true;
    }

    /// <summary>Solo avisa (un botón).</summary>
    public void Avisar(string texto, Action? alCerrar = null, string titulo = "")
    {
        // TextoNo is left as it was, since a notice shows no second button.
        Titulo = titulo; Texto = texto; TextoSi = "Aceptar"; SiPeligro = false;
        // In notice mode the optional close callback travels in the same slot as the confirm
        // action, so Aceptar runs it through Si.
        EsConfirmacion = false; _alSi = alCerrar; Abierto = true;
    }

    /// <summary>
    /// Clears the callback before running it, so a callback that opens another dialog keeps its new
    /// callback and a repeated press cannot run the old one twice.
    /// </summary>
    [RelayCommand] private void Si() { Abierto = false; var a = _alSi; _alSi = null; a?.Invoke(); }
    /// <summary>
    /// Dropping the callback means a later Si after cancelling runs nothing.
    /// </summary>
    [RelayCommand] private void No() { Abierto = false; _alSi = null; }
}
