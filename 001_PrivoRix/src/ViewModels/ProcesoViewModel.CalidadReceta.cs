/*
 * This part of the view model runs the dialogs for stage quality controls and recipe ingredients,
 * builds the ingredient tree of the selected product, drives the panel and palette toggles, and
 * exports or imports process paths from BPMN, draw.io and spreadsheet files. Each Abrir or Mostrar
 * method fills the dialog fields and remembers its context in fields such as _pasoControl,
 * _controlId, _paraProducto, _reemplazaA, _borrador and _borradorExcel. It then raises a Modal
 * flag. The matching Guardar or Confirmar method reads that context back and calls a service. A
 * returned error goes to ErrorModal and the dialog stays open. Success closes it and reports
 * through Hecho or Aviso.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// El control de calidad en palabras de planta: en las etapas que importan, una pregunta con límites; si la
/// respuesta sale del rango, la orden vuelve a la etapa que indiques.
/// </summary>
public partial class ProcesoViewModel : ViewModelBase
{
    /// <summary>
    /// A null c opens a new control after stage r, and a non-null c edits that control. Every field
    /// is reset so that nothing from the previous dialog remains. A new control starts as a
    /// measurement, and its limits are written with up to four decimals in the InvComun.Cl format.
    /// </summary>
    public void AbrirControl(PasoEditRow r, ControlEditRow? c = null)
    {
        // GuardarControl reads both values later: a null _controlId makes it add a control to r's
        // stage instead of editing one.
        _pasoControl = r;
        _controlId = c?.C.Id;
        ErrorModal = "";
        // Per-product ranges are offered only when editing an existing measurement control; for a
        // new control c is null, so this is false.
        PuedeRangosControl = c?.C.EsMedida == true;
        // The property pattern is false when c is null or Sensor is null or empty, so the sensor
        // note stays blank in those cases.
        SensorControlTxt = c is not { Sensor.Length: > 0 }
            ? ""
            : "Lo mide solo el sensor " + c.Sensor +
              ": cada lectura se anota en la orden que está en esta etapa, con el rango de su producto.";
        RangoProducto = null;
        RangoMin = RangoMax = "";
        TituloControl = c == null ? "Un control después de «" + r.Nombre + "»" : "Control «" + c.C.Nombre + "»";
        ControlNombre = c?.C.Nombre ?? "";
        ControlEsMedida = c?.C.EsMedida ?? true;
        ControlUnidad = c?.C.Unidad ?? "";
        ControlMin = c?.C.Minimo?.ToString("0.####", InvComun.Cl) ?? "";
        ControlMax = c?.C.Maximo?.ToString("0.####", InvComun.Cl) ?? "";
        // ¿El producto ya trae su rango? Se avisa aquí para que nadie lo capture dos veces ni lo cambie por defecto.
        CargarRangosControl();
        ModalControl = true;
    }

    [RelayCommand]
    private void CerrarControl()
    {
        ModalControl = false;
        ErrorModal = "";
    }

    [RelayCommand]
    private void GuardarControl()
    {
        // A blank field is null, meaning no limit on that side. Text that cannot be read as a
        // number is rejected with a message, and nothing is saved.
        static double? N(string s) => s.Trim().Length == 0 ? null : InvComun.LeerNumero(s, out var v) ? v : null;
        if (_pasoControl == null) return;
        // N returns null both for a blank field and for unreadable text, so the Trim test tells
        // them apart. "abc" fails here, while "" passes as no limit.
        if ((ControlMin.Trim().Length > 0 && N(ControlMin) == null) || (ControlMax.Trim().Length > 0 && N(ControlMax) == null))
        { ErrorModal = "El mínimo y el máximo deben ser números (o quedar vacíos)."; return; }
        // The service returns null on success or a message, which is shown without closing the
        // dialog.
        var err = _controlId is long id
            ? EditorProcesoService.EditarControl(id, ControlNombre, ControlEsMedida, ControlUnidad, N(ControlMin), N(ControlMax))
            : EditorProcesoService.AgregarControl(_pasoControl.EtapaId, ControlNombre, ControlEsMedida, ControlUnidad, N(ControlMin), N(ControlMax));
        if (err != null) { ErrorModal = err; return; }
        ModalControl = false;
        Hecho(null, $"Control «{ControlNombre.Trim()}» guardado: si no pasa, la orden vuelve a «{_pasoControl.Nombre}».");
    }

    // ===== Árbol: los ingredientes de cada producto ===========================================================
    public bool ViendoArbol => !EditandoArbol;

    /// <summary>
    /// The list is rebuilt from scratch as a depth-first walk from the selected product. Each node
    /// is added before its ingredients, so children follow their parent and carry Nivel as their
    /// depth. One connection serves the whole recursion.
    /// </summary>
    private void CargarNodos()
    {
        Nodos.Clear();
        var prod = ProductoSel;
        if (prod == null) return;
        using var cn = Db.Open();

        void Agregar(long productoId, long? padre, double cantidad, string unidadReceta, int nivel, HashSet<long> camino)
        {
            var nombre = Db.Scalar<string>(cn, "SELECT nombre FROM productos WHERE id = $p", ("$p", productoId)) ?? "";
            var receta = ProduccionService.RecetaActiva(cn, productoId);
            // A product with an active recipe is costed from that recipe, and any other product
            // takes MermasService's unit cost.
            var costo = receta is long recetaId
                ? ProduccionService.CostoUnidad(cn, recetaId)
                : MermasService.CostoUnitario(cn, productoId);
            // The root shows the product's own unit; an ingredient shows the unit written on its
            // parent's recipe line.
            var unidad = nivel == 0 ? RendimientoService.UnidadDe(cn, productoId) : unidadReceta;
            Nodos.Add(new NodoEditRow
            {
                ProductoId = productoId, PadreId = padre, Nivel = nivel, Nombre = nombre, Unidad = unidad,
                EsElaborado = receta.HasValue,
                CantidadTxt = nivel == 0 ? "1" : cantidad.ToString("0.####", InvComun.Cl),
                Costo = costo > 0 ? "$" + InvComun.N0(nivel == 0 ? costo : costo * cantidad) : "sin costo"
            });
            // Hasta 7 niveles; el camino evita dar vueltas si una receta se contiene a sí misma.
            if (receta is not long idReceta || nivel >= 7 || !camino.Add(productoId)) return;
            foreach (var i in ProduccionService.Insumos(cn, idReceta))
                Agregar(i.InsumoId, productoId, i.CantidadReceta, i.UnidadReceta, nivel + 1, camino);
            // Popping the product after its branch lets the same ingredient appear again under
            // sibling branches. The set blocks only true cycles.
            camino.Remove(productoId);
        }

        // The root is always shown as one unit with no parent. For a child, the cost shown is unit
        // cost times quantity: 40 × 0.25 gives 10.
        Agregar(prod.Id, null, 1, "", 0, new HashSet<long>());
    }

    /// <summary>
    /// Only ingredient rows have a parent recipe, so editing the root row does nothing. An invalid
    /// or non-positive quantity only raises a warning.
    /// </summary>
    public void GuardarCantidad(NodoEditRow n)
    {
        if (n.PadreId is not long padre) return;
        if (!InvComun.LeerNumero(n.CantidadTxt, out var cantidad) || cantidad <= 0)
        { Aviso("La cantidad debe ser un número mayor que cero.", true); return; }
        var actual = EditorProcesoService.Ingredientes(padre).FirstOrDefault(i => i.InsumoId == n.ProductoId);
        // Leaving a cell without a real change does not save: a stored 0.25 and a typed "0.25"
        // differ by less than 1e-9.
        if (actual != null && Math.Abs(actual.Cantidad - cantidad) < 1e-9) return;
        Hecho(EditorProcesoService.CambiarCantidad(padre, n.ProductoId, cantidad, null),
            $"«{n.Nombre}»: {cantidad.ToString("0.####", InvComun.Cl)} {n.Unidad}.");
    }

    /// <summary>
    /// The ingredient is removed from its parent's recipe, and a root row is ignored.
    /// </summary>
    public void QuitarIngrediente(NodoEditRow n)
    {
        if (n.PadreId is not long padre) return;
        Hecho(EditorProcesoService.QuitarIngrediente(padre, n.ProductoId), "«" + n.Nombre + "» salió de la receta.");
    }

    /// <summary>
    /// The service returns at most 4000 entries as (id, name, unit). _unidades keeps each id's unit
    /// for later lookups, and the property change is raised explicitly so the bound list refreshes.
    /// </summary>
    private void PrepararBuscables()
    {
        var lista = EditorProcesoService.Buscables(4000);
        Buscables = lista.Select(x => new ComboItem(x.Item1, x.Item2)).ToList();
        _unidades = lista.ToDictionary(x => x.Item1, x => x.Item3);
        OnPropertyChanged(nameof(Buscables));
    }

    /// <summary>
    /// Add mode targets the clicked product itself. A null _reemplazaA tells GuardarIngrediente to
    /// add, and the unit defaults to kg.
    /// </summary>
    public void AbrirAgregar(NodoEditRow n)
    {
        PrepararBuscables();
        _paraProducto = n.ProductoId; _reemplazaA = null; ErrorModal = "";
        TituloIngrediente = "Agregar un ingrediente a «" + n.Nombre + "»";
        IngredienteElegido = null; IngredienteCantidad = ""; IngredienteUnidad = "kg";
        InsumoNuevo = false; InsumoNombre = ""; InsumoCosto = "";
        ModalIngrediente = true;
    }

    /// <summary>Cambia un ingrediente por otro: de vanilla a vainilla mexicana, o de un fruto a otro.</summary>
    public void AbrirReemplazar(NodoEditRow n)
    {
        // Replace mode targets the parent recipe and remembers the old ingredient, and a root row
        // cannot be replaced. Quantity and unit are prefilled from the row.
        if (n.PadreId is not long padre) return;
        PrepararBuscables();
        _paraProducto = padre; _reemplazaA = n.ProductoId; ErrorModal = "";
        TituloIngrediente = "Cambiar «" + n.Nombre + "» por otro";
        IngredienteElegido = null; IngredienteCantidad = n.CantidadTxt; IngredienteUnidad = n.Unidad;
        InsumoNuevo = false; InsumoNombre = ""; InsumoCosto = "";
        ModalIngrediente = true;
    }

    /// <summary>
    /// This reuses the add dialog unchanged and changes only the title.
    /// </summary>
    public void AbrirCrearReceta(NodoEditRow n)
    {
        AbrirAgregar(n);
        TituloIngrediente = "La receta de «" + n.Nombre + "»: su primer ingrediente";
    }

    [RelayCommand]
    private void CerrarIngrediente()
    {
        ModalIngrediente = false;
        ErrorModal = "";
    }

    /// <summary>
    /// The ingredient id comes either from a newly created input or from the search choice. The id
    /// then either replaces _reemplazaA in the recipe, keeping the quantity unread, or is added
    /// with a positive quantity.
    /// </summary>
    [RelayCommand]
    private void GuardarIngrediente()
    {
        ErrorModal = "";
        long insumoId;
        if (InsumoNuevo)
        {
            // A blank cost is read as "0", so a new input may be created without a cost.
            if (!InvComun.LeerNumero(InsumoCosto.Trim().Length == 0 ? "0" : InsumoCosto, out var costoIns))
            { ErrorModal = "El costo debe ser un número."; return; }
            var (id, e) = EditorProcesoService.CrearInsumo(InsumoNombre, IngredienteUnidad, costoIns);
            if (e != null) { ErrorModal = e; return; }
            insumoId = id;
        }
        else
        {
            if (IngredienteElegido == null) { ErrorModal = "Busca el ingrediente o marca «Es un insumo nuevo»."; return; }
            insumoId = IngredienteElegido.Id;
        }

        string? err;
        if (_reemplazaA is long viejo)
            err = EditorProcesoService.Reemplazar(_paraProducto, viejo, insumoId);
        else
        {
            if (!InvComun.LeerNumero(IngredienteCantidad, out var cantidad) || cantidad <= 0)
            { ErrorModal = "Indica cuánto lleva (un número mayor que cero)."; return; }
            err = EditorProcesoService.AgregarIngrediente(_paraProducto, insumoId, cantidad,
                IngredienteUnidad.Trim().Length > 0 ? IngredienteUnidad.Trim() : "un");
        }
        if (err != null) { ErrorModal = err; return; }
        ModalIngrediente = false;
        Hecho(null, "Receta guardada.");
    }

    [ObservableProperty] private string _buscarPaleta = "";

    // La paleta que se puede ARRASTRAR a tu proceso (a la izquierda).
    public bool ToolboxCerrada => !ToolboxAbierta;
    /// <summary>
    /// The toolbox is 216 wide when open and 64 when collapsed; the tree palette below uses 260 and
    /// 52.
    /// </summary>
    public double AnchoToolbox => ToolboxAbierta ? 216 : 64;

    // Los paneles se abren UNO A LA VEZ (es lo fácil de seguir): la revisión o el catálogo de productos.
    public bool PanelVisible
        => PanelDerecho == PanelRevision || PanelDerecho == PanelProductos;

    public bool RevisionAbierta => PanelDerecho == PanelRevision;

    public bool ProductosAbierto => PanelDerecho == PanelProductos;

    public bool PaletaArbolCerrada => !PaletaArbolAbierta;
    public double AnchoPaletaArbol => PaletaArbolAbierta ? 260 : 52;
    public bool NoPantallaCompleta => !PantallaCompleta;
    public string TextoPantalla => PantallaCompleta ? "Salir de pantalla completa" : "Pantalla completa";

    /// <summary>Para el botón de revisión: cuántos avisos quedan, o ✓ si no queda ninguno.</summary>
    public string RevisionCuenta
    {
        // Findings at level "DATO" do not count: three findings with one "DATO" show "2", and none
        // left shows ✓.
        get
        {
            var n = Hallazgos.Count(h => h.H.Nivel != "DATO");
            return n > 0 ? n.ToString() : "✓";
        }
    }

    [ObservableProperty] private string _buscarPieza = "";  // filtra el catálogo de partes

    public string ProductosCuenta => ProductosCamino.Count.ToString();

    /// <summary>
    /// Any exception from Prefs falls back to the default on reading and is ignored on writing.
    /// </summary>
    private static string LeerPref(string clave, string porDefecto)
    { try { return Prefs.GetTexto(clave, porDefecto); } catch { return porDefecto; } }

    private static void GuardarPref(string clave, string valor)
    { try { Prefs.SetTexto(clave, valor); } catch { } }

    [RelayCommand]
    private void AlternarToolbox() => ToolboxAbierta = !ToolboxAbierta;

    [RelayCommand]
    private void AlternarPaletaArbol() => PaletaArbolAbierta = !PaletaArbolAbierta;

    [RelayCommand]
    private void AlternarPantalla() => PantallaCompleta = !PantallaCompleta;

    [RelayCommand]
    private void AlternarLeyenda() => VerLeyenda = !VerLeyenda;

    /// <summary>Cambia a Árbol enfocado en un producto del camino.</summary>
    [RelayCommand]
    private void IrAlArbol()
    {
        // Tab 1 is the tree. The current product is kept if it belongs to the path; otherwise the
        // first listed product on the path is chosen. When none matches, the selection stays as it
        // was.
        Pestania = 1;
        if (ProductoSel == null || !ProductosCamino.Any(p => p.Id == ProductoSel.Id))
            ProductoSel = Productos.FirstOrDefault(p => ProductosCamino.Any(c => c.Id == p.Id))
                          ?? ProductoSel;
    }

    /// <summary>
    /// Choosing the open panel again, or passing null, closes all panels, so each button acts as a
    /// toggle.
    /// </summary>
    [RelayCommand]
    private void VerPanel(string? cual) => PanelDerecho = (PanelDerecho == cual) ? "" : (cual ?? "");

    public void AlSalir() => PantallaCompleta = false;

    /// <summary>
    /// The materials text is computed only for a saved path (Id &gt; 0). Any database failure just
    /// blanks it.
    /// </summary>
    private void ActualizarCuentas()
    {
        OnPropertyChanged(nameof(RevisionCuenta));
        OnPropertyChanged(nameof(ProductosCuenta));
        try
        {
            using var cn = Db.Open();
            var id = PerfilSel?.Id;
            MaterialesTxt = id != null && id > 0 ? MaterialesDe(cn, id.Value) : "";
        }
        catch { MaterialesTxt = ""; }
    }

    // ===================== Exportar / Importar (intercambio BPMN) ============================================

    public bool HayNoSeUsan => ImportarNoSeUsan.Count > 0;
    public bool HayAvisosImportar => ImportarAvisos.Count > 0;
    /// <summary>
    /// For example, five stages with three new and two existing read "5 etapa(s): 3 nueva(s) y 2
    /// que ya tienes."
    /// </summary>
    public string ImportarResumen =>
        $"{ImportarPasos.Count} etapa(s): {ImportarPasos.Count(p => p.EtapaNueva)} nueva(s) y {ImportarPasos.Count(p => p.EtapaExiste)} que ya tienes.";

    /// <summary>
    /// Any format other than "DRAWIO", null included, exports BPMN. After writing, the downloads
    /// folder is opened.
    /// </summary>
    [RelayCommand]
    private void Exportar(string? formato)
    {
        var p = PerfilSel;
        if (p == null || p.Id <= 0) { Aviso("Elige el camino que quieres exportar.", true); return; }
        try
        {
            var f = formato == "DRAWIO" ? "DRAWIO" : "BPMN";
            var ruta = IntercambioProcesos.Exportar(p.Id, f, Carpetas.Descargas);
            Plataforma.AbrirEnSistema(Carpetas.Descargas);
            Aviso($"«{p.Nombre}» exportado en {Carpetas.DescargasNombre}: {Path.GetFileName(ruta)}" +
                  (f == "DRAWIO" ? " (se abre en draw.io o diagrams.net)." : " (se abre en cualquier programa de procesos BPMN 2.0)."));
        }
        catch (Exception ex) { Aviso("No se pudo exportar: " + ex.Message, true); Bitacora.Escribir("Exportar proceso", ex); }
    }

    /// <summary>Abre un archivo (desde el botón o el arrastre): Excel/CSV → hoja de rutas y recetas; si no,
    /// el borrador del intercambio BPMN 2.0.</summary>
    public void ImportarArchivo(string ruta)
    {
        // A FormatException is shown as it stands. Any other failure is prefixed and logged.
        try
        {
            if (EsPlanilla(ruta)) { MostrarBorradorExcel(ImportarExcelProduccion.Leer(ruta), Path.GetFileName(ruta)); return; }
            var texto = File.ReadAllText(ruta);
            MostrarBorrador(IntercambioProcesos.Leer(Path.GetFileName(ruta), texto), Path.GetFileName(ruta));
        }
        catch (FormatException ex) { Aviso(ex.Message, true); }
        catch (Exception ex) { Aviso("No se pudo leer el archivo: " + ex.Message, true); Bitacora.Escribir("Importar proceso", ex); }
    }

    /// <summary>
    /// A draft whose name matches an existing path, ignoring case, gets " (importado)": "Pan" next
    /// to "pan" becomes "Pan (importado)". The lists and the properties derived from them are
    /// notified by hand.
    /// </summary>
    public void MostrarBorrador(IntercambioProcesos.Borrador b, string archivo)
    {
        _borrador = b;
        var nombre = b.Nombre.Trim();
        if (PerfilesFabricaService.Perfiles(false).Any(p => p.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase)))
            nombre += " (importado)";
        ImportarNombre = nombre;
        ImportarOrigen = archivo + " · " + b.Formato + (b.DeGescom ? " · hecho con Gescom (trae todos sus datos)" : "");
        ImportarDeGescom = b.DeGescom;
        ImportarPasos = IntercambioProcesos.Vista(b).Select(v => new ImportarPasoRow { V = v }).ToList();
        ImportarNoSeUsan = b.NoSeUsan.ToList();
        ImportarAvisos = b.Avisos.ToList();
        OnPropertyChanged(nameof(ImportarPasos));
        OnPropertyChanged(nameof(ImportarNoSeUsan));
        OnPropertyChanged(nameof(ImportarAvisos));
        OnPropertyChanged(nameof(HayNoSeUsan));
        OnPropertyChanged(nameof(HayAvisosImportar));
        OnPropertyChanged(nameof(ImportarResumen));
        ErrorModal = "";
        ModalImportar = true;
    }

    [RelayCommand]
    private void CerrarImportar() { ModalImportar = false; ErrorModal = ""; _borrador = null; }

    [RelayCommand]
    private void ConfirmarImportar()
    {
        // A missing draft means the dialog was already closed or confirmed, so nothing is applied.
        if (_borrador == null) return;
        ErrorModal = "";
        var (idCamino, err, avisos) = IntercambioProcesos.Aplicar(_borrador, ImportarNombre);
        // An error blocks only when no path was created (id 0). If the path exists, the error is
        // shown as a warning after the reload.
        if (err != null && idCamino == 0) { ErrorModal = err; return; }
        ModalImportar = false; _borrador = null;
        Pestania = 0; Editando = true;
        RecargarPerfiles(idCamino);
        // ?? binds looser than +, so with an error the message is just err. Otherwise, with six
        // notes it shows the first four plus "(y 2 nota(s) más)" and the closing hint.
        var msg = err ?? string.Join(" ", avisos.Take(4)) +
                  (avisos.Count > 4 ? $" (y {avisos.Count - 4} nota(s) más)" : "") +
                  " Revisa a la derecha lo que falta (tiempos, máquinas, proveedores).";
        Aviso(msg, err != null);
    }

    // ===================== Excel: rutas y recetas + plantilla =================================================

    public bool HayExcelCaminos => ExcelCaminos.Count > 0;
    public bool HayExcelRecetas => ExcelRecetas.Count > 0;
    public bool HayExcelAvisos => ExcelAvisos.Count > 0;
    public bool HayExcelNoSeUsan => ExcelNoSeUsan.Count > 0;

    /// <summary>
    /// Only .xlsx, .csv and .txt, compared case-insensitively, count as spreadsheets. Every other
    /// file goes to the BPMN reader.
    /// </summary>
    private static bool EsPlanilla(string ruta)
    {
        var ext = Path.GetExtension(ruta).ToLowerInvariant();
        return ext is ".xlsx" or ".csv" or ".txt";
    }

    public void MostrarBorradorExcel(ImportarExcelProduccion.BorradorExcel b, string archivo)
    {
        _borradorExcel = b;
        var r = ImportarExcelProduccion.Contar(b);
        ExcelOrigen = archivo + " · " + string.Join(" · ", b.Hojas);
        // The clause about existing recipes appears only when at least one recipe is left
        // untouched.
        ExcelResumen = $"{r.Caminos} camino(s) con {r.Etapas} etapa(s) · {r.Recetas} receta(s) con {r.Ingredientes} ingrediente(s) · " +
                       $"{r.ProductosNuevos} producto(s) y {r.InsumosNuevos} insumo(s) nuevos" +
                       (r.RecetasQueYaExisten > 0 ? $" · {r.RecetasQueYaExisten} receta(s) que ya existen no se tocan" : "");
        ExcelCaminos = b.Caminos.Select(c => new CaminoExcelRow { C = c }).ToList();
        ExcelRecetas = b.Recetas.Select(x => new RecetaExcelRow { R = x }).ToList();
        ExcelAvisos = b.Avisos.ToList();
        ExcelNoSeUsan = b.NoSeUsan.ToList();
        ExcelHojas = b.Hojas.ToList();
        // Every list and every Hay flag bound to the dialog is notified in one pass.
        foreach (var p in new[] { nameof(ExcelCaminos), nameof(ExcelRecetas), nameof(ExcelAvisos), nameof(ExcelNoSeUsan), nameof(ExcelHojas),
                                  nameof(HayExcelCaminos), nameof(HayExcelRecetas), nameof(HayExcelAvisos), nameof(HayExcelNoSeUsan) })
            OnPropertyChanged(p);
        ErrorModal = "";
        ModalExcel = true;
    }

    [RelayCommand]
    private void CerrarExcel() { ModalExcel = false; _borradorExcel = null; ErrorModal = ""; }

    [RelayCommand]
    private void ConfirmarExcel()
    {
        var b = _borradorExcel;
        if (b == null) return;
        try
        {
            // On an exception the dialog stays open with the message, and the draft is kept for
            // another try.
            var (ids, avisos) = ImportarExcelProduccion.Aplicar(b);
            ModalExcel = false; _borradorExcel = null;
            Pestania = 0; Editando = true;
            // The first created path is selected, or the current one when none was created. At
            // most three notes are shown, and only those containing "no se" or "ya ".
            RecargarPerfiles(ids.Count > 0 ? ids[0] : PerfilSel?.Id);
            Aviso($"Listo: {ids.Count} camino(s) y {b.Recetas.Count} receta(s) desde Excel. " +
                  string.Join(" ", avisos.Where(h => h.Contains("no se") || h.Contains("ya ")).Take(3)));
        }
        catch (Exception ex) { ErrorModal = "No se pudo importar: " + ex.Message; Bitacora.Escribir("Importar Excel", ex); }
    }

    [RelayCommand]
    private void BajarPlantilla()
    {
        try
        {
            // RutaLibre supplies the target path for the template. The template is written there
            // and then opened with the system's default program.
            var ruta = Carpetas.RutaLibre("Plantilla rutas y recetas Gescom", ".xlsx");
            ImportarExcelProduccion.GuardarPlantilla(ruta);
            Plataforma.AbrirEnSistema(ruta);
            Aviso($"Plantilla en {Carpetas.DescargasNombre}: {Path.GetFileName(ruta)}. Llénala (o pega lo que exporta tu sistema, por ejemplo SAP) y luego «Importar».");
        }
        catch (Exception ex) { Aviso("No se pudo crear la plantilla: " + ex.Message, true); }
    }
}
