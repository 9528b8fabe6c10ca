using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using static PrivoRix.Services.Etiquetador;

namespace PrivoRix.ViewModels;

public partial class EtiquetadorViewModel : ViewModelBase
{
    /// <summary>
    /// Lo que la ventana dejó escrito, como plantilla: el modelo elegido o la medida a mano,
    /// con su hoja si va en hoja. Si algo no vale, null y el motivo en <paramref name="error"/>.
    /// </summary>
    private Plantilla? PapelElegido(out string error)
    {
        error = "";
        var p = new Plantilla();
        if (_modeloElegido?.Modelo is { } etq)
        {
            p.TomarModelo(etq);
            // A catalogue model brings its own size, so the typed radius is capped only against
            // that size, and the typed width and height are not checked.
            p.Radio = Math.Min(MRadio, EtiquetaModelos.RadioMaximo(etq.Ancho, etq.Alto));
            return p;
        }
        // Custom sizes must be given on both sides and lie within 10 to 300 mm. Otherwise no
        // template is returned and the window shows why.
        if (MAncho is not { } ae || MAlto is not { } at || ae < 10 || at < 10 || ae > 300 || at > 300)
        { error = "El tamaño va de 10 a 300 mm por lado."; return null; }
        p.Ancho = (double)ae;
        p.Alto = (double)at;
        p.Redonda = MRedonda;
        p.Radio = Math.Min(MRadio, EtiquetaModelos.RadioMaximo(p.Ancho, p.Alto));
        // A medida: sin modelo, y la hoja la dan los campos de la ventana, no el catálogo.
        p.Modelo = "";
        if (!MEnHoja) return p;
        // With no paper picked, the first paper in the list is the fallback.
        var papel = EtiquetaModelos.Papeles.FirstOrDefault(x => x.Nombre == (MPapel ?? Papeles[0]).Clave);
        if (MColumnas is not { } c || MFilas is not { } f || MMargenIzq is not { } ml
            || MMargenSup is not { } ms || MSepX is not { } sx || MSepY is not { } sy)
        { error = "Completa las medidas de la hoja."; return null; }
        var hoja = new HojaEtiquetas(papel.Ancho, papel.Alto, (int)c, (int)f,
            (double)ml, (double)ms, p.Ancho + (double)sx, p.Alto + (double)sy);
        // The checker returns a message when the sheet layout is not valid for this label size,
        // and null when it is valid.
        var mal = EtiquetaModelos.Revisar(hoja, p.Ancho, p.Alto);
        if (mal != null) { error = mal; return null; }
        p.Hoja = hoja;
        return p;
    }

    /// <summary>La muestra y su resumen, del papel de la ventana.</summary>
    private void ArmarMuestra()
    {
        // Rebuilding the list or filling fields sets _leyendoModelo, and a preview during that
        // would read half-written fields.
        if (!ModelosAbierto || _leyendoModelo) return;
        var label = PapelElegido(out var error);
        // The error is written even when it is empty, so a fixed input clears the previous
        // message.
        ModeloError = error;
        if (label == null) return;
        // For a new label the preview borrows the starting pieces of the chosen layout. It is only
        // a preview, so the name is empty.
        if (ModelosParaNueva)
        {
            // Etiqueta nueva: la muestra lleva las piezas con que nacerá.
            foreach (var pieza in Etiquetador.Nueva((NuevaModelo ?? Modelos[0]).Clave,
                label.Ancho, label.Alto, "").Piezas)
                label.Piezas.Add(pieza);
        }
        MuestraModelo = label;
        // The version bump forces a redraw even when the same template object comes back.
        MuestraVersion++;
        ModeloResumen = TextoDelPapel(label);
        ModeloDonde = label.Hoja is { } h
            ? $"Hoja {h.Papel} con {h.PorHoja} etiquetas ({h.Columnas} × {h.Filas})"
            : "Rollo o etiqueta suelta: una por vez";
    }

    /// <summary>
    /// El papel nombrado como el usuario lo busca: primero por su modelo del catálogo (o el
    /// rollo de esa medida), y solo si no hay, por la medida escrita.
    /// </summary>
    private static string TextoDelPapel(Plantilla p)
    {
        // A round label with equal sides, within 0.05 mm, is shown as a single diameter.
        var medida = p.Redonda && Math.Abs(p.Ancho - p.Alto) < 0.05
            ? $"Ø {p.Ancho:0.#} mm" : $"{p.Ancho:0.#} × {p.Alto:0.#} mm";
        if (EtiquetaModelos.PorClave(p.Modelo) is { } m)
            return $"{m.Grupo} · {m.Titulo}";
        // Only a plain roll with no sheet and square corners is matched to a roll from the
        // catalogue by its size.
        if (p.Hoja is null && !p.Redonda && EtiquetaModelos.RolloDe(p.Ancho, p.Alto) is { } rollo)
            return $"{rollo.Grupo} · {rollo.Titulo}";
        return $"A medida · {medida}";
    }

    private void LlenarModelos()
    {
        // The selected row is kept before the list is cleared, because clearing drops the row
        // objects.
        var elegida = _modeloElegido;     // la fila elegida: la que queda marcada

        _leyendoModelo = true;            // armar la lista no es elegir modelo
        ModeloFilas.Clear();
        var palabras = BusquedaTexto.Palabras(ModeloBuscar);

        bool Coincide(string texto) =>
            palabras.All(pal => texto.Contains(pal, StringComparison.OrdinalIgnoreCase));

        var aMedida = new EtqModeloFila
            { AMedida = true, Titulo = "A medida", Detalle = "Cualquier tamaño, en rollo o en hoja" };
        // The custom row takes part in the search through fixed keywords, so typing "rollo" or
        // "hoja" still finds it.
        if (Coincide("a medida personalizada otro tamaño propia hoja rollo"))
        {
            ModeloFilas.Add(new EtqModeloFila { EsGrupo = true, Titulo = "Tu propia medida" });
            ModeloFilas.Add(aMedida);
        }

        foreach (var g in EtiquetaModelos.Grupos)
        {
            var del = EtiquetaModelos.Todos
                .Where(m => m.Grupo == g && Coincide(m.Grupo + " " + m.Titulo + " " + m.Detalle)).ToList();
            // Groups with no matching model are left out, so no empty header appears.
            if (del.Count == 0) continue;
            ModeloFilas.Add(new EtqModeloFila { EsGrupo = true, Titulo = g });
            foreach (var m in del)
                ModeloFilas.Add(new EtqModeloFila { Modelo = m, Titulo = m.Titulo, Detalle = m.Detalle });
        }

        // Lo elegido sigue marcado al rearmar la lista.
        var marcar = elegida is null
            ? null
            : ModeloFilas.FirstOrDefault(f => f.EsModelo && f.Modelo?.Clave == elegida.Modelo?.Clave);
        if (marcar is not null) { marcar.Elegido = true; _modeloElegido = marcar; }
        ModeloSel = marcar;

        _leyendoModelo = false;
        OnPropertyChanged(nameof(SinModelos));
    }

    /// <summary>Pasa el papel de una plantilla a los campos de la ventana, sin que cuente como elegir.</summary>
    private void LeerPapelEnVentana(Plantilla p)
    {
        // The previous flag is restored rather than cleared, so a caller that already set it keeps
        // it set.
        var ya = _leyendoModelo;          // llenar los campos no es elegir modelo
        _leyendoModelo = true;
        try
        {
            MAncho = (decimal)p.Ancho;
            MAlto = (decimal)p.Alto;
            MRedonda = p.Redonda;
            MRadio = Math.Min(p.Radio, EtiquetaModelos.RadioMaximo(p.Ancho, p.Alto));
            MEnHoja = p.Hoja != null;
            if (p.Hoja is { } h)
            {
                // A sheet whose paper key is unknown falls back to the first paper.
                MPapel = Papeles.FirstOrDefault(x => x.Clave == h.Papel) ?? Papeles[0];
                MColumnas = h.Columnas;
                MFilas = h.Filas;
                MMargenIzq = (decimal)Math.Round(h.MargenIzq, 2);
                MMargenSup = (decimal)Math.Round(h.MargenSup, 2);
                // This is the inverse of building the step from size plus separation. It is
                // floored at zero so a sheet whose step is smaller than the label shows no
                // negative gap.
                MSepX = (decimal)Math.Round(Math.Max(0, h.PasoX - p.Ancho), 2);
                MSepY = (decimal)Math.Round(Math.Max(0, h.PasoY - p.Alto), 2);
            }
            else MPapel ??= Papeles[0];
        }
        finally { _leyendoModelo = ya; }
    }

    [RelayCommand] private void FormaModelo(string cual) => MRedonda = cual == "redonda";

    [RelayCommand] private void DondeModelo(string cual) => MEnHoja = cual == "hoja";

    [RelayCommand] private void ElegirModelo(EtqModeloFila? fila)
    { if (fila is { EsModelo: true }) ModeloSel = fila; }

    /// <summary>Abre la ventana de modelos con las medidas dadas (etiqueta nueva o cambio).</summary>
    private void AbrirVentanaDeModelos(bool paraNueva, Plantilla papel)
    {
        ModelosParaNueva = paraNueva;
        _modeloElegido = null;
        ModelosAbierto = true;
        // Abre sin la búsqueda anterior.
        if (ModeloBuscar.Length > 0) ModeloBuscar = "";   // arma la lista de una vez
        else LlenarModelos();
        LeerPapelEnVentana(papel);
        // The row to preselect is the catalogue model, or for a plain roll the roll of that size.
        // With neither, the custom row is chosen.
        var clave = EtiquetaModelos.PorClave(papel.Modelo)?.Clave
            ?? (papel.Hoja == null && !papel.Redonda ? EtiquetaModelos.RolloDe(papel.Ancho, papel.Alto)?.Clave : null);
        // Marking the row is not a choice by the user, so the field values read just before it
        // stay in place.
        _leyendoModelo = true;
        ModeloSel = ModeloFilas.FirstOrDefault(f => f.EsModelo
            && (clave is null ? f.AMedida : f.Modelo?.Clave == clave));
        _leyendoModelo = false;
        AlCambiarPapel();
    }

    [RelayCommand]
    private void Nueva()
    {
        bool nueva = true;
        // Punto de partida: el papel de la etiqueta seleccionada; si no hay, una en blanco.
        var b = Sel?.P is { } e ? new Plantilla { Ancho = e.Ancho, Alto = e.Alto, Radio = e.Radio,
                Redonda = e.Redonda, Modelo = e.Modelo, Hoja = e.Hoja } : new Plantilla();
        AbrirVentanaDeModelos(nueva, b);
    }

    [RelayCommand]
    private void AbrirModelos()
    {
        if (Sel is not { } fila) return;
        AbrirVentanaDeModelos(false, fila.P);
    }

    [RelayCommand]
    private void CancelarModelos() => ModelosAbierto = false;

    [RelayCommand]
    private void AceptarModelo()
    {
        // Lo que dejaron en la ventana, o queda dicho sin cerrarla.
        var p = PapelElegido(out var mal);
        // On a bad input the window stays open and shows the message.
        if (p == null) { ModeloError = mal; return; }
        ModelosAbierto = false;

        if (ModelosParaNueva)
        {
            // El nombre de la nueva lleva su medida.
            var medida = p.Redonda && Math.Abs(p.Ancho - p.Alto) < 0.05
                ? $"Ø {p.Ancho:0.#}" : $"{p.Ancho:0.#} × {p.Alto:0.#}";
            var t = Etiquetador.Nueva((NuevaModelo ?? Modelos[0]).Clave, p.Ancho, p.Alto, NombreLibre("Etiqueta " + medida));
            t.Radio = p.Radio;
            t.Redonda = p.Redonda;
            t.Modelo = p.Modelo;
            t.Hoja = p.Hoja;
            var fila = new EtqPlantillaFila { P = t, Sucia = true };
            fila.P.Carpeta = CarpetaActual;
            Plantillas.Add(fila);
            // A search still set from before could hide the new row from the filtered list.
            Buscar = "";                  // si no, puede no mostrarse
            Filtrar();
            Sel = fila;
            Aviso("Etiqueta nueva: arrastra las piezas, cámbialas a la derecha y guarda.", false);
            return;
        }

        if (Sel is not { } sel) return;
        sel.P.Radio = p.Radio;
        sel.P.Redonda = p.Redonda;
        sel.P.Modelo = p.Modelo;
        sel.P.Hoja = p.Hoja;
        // A change in size goes through the Ancho and Alto fields with _cargando set, then Medir
        // runs. When only the paper changes, bumping the version and calling Tocar is enough.
        if (Math.Abs(sel.P.Ancho - p.Ancho) > 0.001 || Math.Abs(sel.P.Alto - p.Alto) > 0.001)
        {
            _cargando = true;
            Ancho = (decimal)p.Ancho;
            Alto = (decimal)p.Alto;
            _cargando = false;
            Medir();
        }
        else { Version++; Tocar(); }
        sel.Refrescar();
        // Tree nodes that show this row are refreshed too, since they do not update on their own.
        foreach (var en in Arbol.Where(n => n.Fila == sel)) en.Refrescar();    // la ramita de arriba
        LeerPapel();
    }

    [RelayCommand]
    private void CrearNueva() => AceptarModelo();

    /// <summary>Lo que dice el papel seleccionado: el modelo o la medida.</summary>
    public string ModeloTexto => Sel?.P is { } p ? TextoDelPapel(p) : "";

    /// <summary>Medidas o formato, para el encabezado del panel derecho.</summary>
    public string ModeloDetalle => Sel?.P.Hoja is { } h
        ? $"{h.PorHoja} por hoja {h.Papel}" : "Rollo: una por vez";

    /// <summary>Hoja o rollo, según el papel de la etiqueta seleccionada.</summary>
    public bool EnHoja => Sel?.P.Hoja != null;
    public bool EnRollo => Sel?.P.Hoja is null;

    /// <summary>Lo que cabe de esquina redonda en esta etiqueta.</summary>
    public double EsquinasMax => Sel?.P is { } p ? Math.Max(0.5, EtiquetaModelos.RadioMaximo(p.Ancho, p.Alto)) : 20;

    /// <summary>El radio de las esquinas, o «Rectas» si no tiene.</summary>
    public string EsquinasTexto => Esquinas >= 0.05 ? $"{Esquinas:0.#} mm" : "Rectas";

    /// <summary>En una etiqueta redonda la forma manda y estas esquinas no existen.</summary>
    public bool EsquinasVisible => Sel?.P is { Redonda: false };

    /// <summary>Lee de la etiqueta seleccionada el radio de las esquinas y avisa lo que depende del papel.</summary>
    private void LeerPapel()
    {
        // The flag marks the corner change as a read from the template, not an edit by the user.
        _leyendoPapel = true;
        try
        {
            OnPropertyChanged(nameof(EsquinasMax));
            // A stored radius larger than the label allows is shown capped.
            Esquinas = Sel?.P is { } p ? Math.Min(p.Radio, EtiquetaModelos.RadioMaximo(p.Ancho, p.Alto)) : 0;
        }
        finally { _leyendoPapel = false; }
        foreach (var p in new[] { nameof(ModeloTexto), nameof(ModeloDetalle), nameof(EnHoja),
                                  nameof(EnRollo), nameof(EsquinasVisible), nameof(EsquinasTexto),
                                  nameof(EsquinasMax) })
            OnPropertyChanged(p);
    }

    #region Lo que dibuja el panel de impresión

    /// <summary>Si la etiqueta a imprimir va en hoja.</summary>
    public bool ImpEnHoja => Actual?.Hoja != null;

    /// <summary>Etiquetas por hoja; 1 en rollo.</summary>
    public int ImpPorHoja => Actual?.Hoja?.PorHoja ?? 1;

    /// <summary>La hoja a imprimir y cómo indicar dónde empezar.</summary>
    public string ImpHojaTexto => Actual?.Hoja is { } h
        ? $"Hoja {h.Papel} de {h.PorHoja} etiquetas ({h.Columnas} × {h.Filas}). Si la primera hoja ya tiene etiquetas usadas, indica en cuál empezar (se cuentan por filas, de izquierda a derecha)."
        : "";

    /// <summary>Cuántas etiquetas ya usadas saltar en la primera hoja.</summary>
    public int ImpSaltar => ImpEnHoja ? Math.Clamp((int)(ImpPrimera ?? 1m) - 1, 0, ImpPorHoja - 1) : 0;

    /// <summary>La etiqueta que dibuja la vista previa.</summary>
    public Plantilla? ImpMuestra => Actual;

    /// <summary>Los datos de la etiqueta más lo que se está escribiendo en los cuadros.</summary>
    public IReadOnlyDictionary<string, string> ImpDatosEscritos => new Dictionary<string, string>(Datos)
    {
        ["codigo"] = ImpCodigo.Trim(),
        ["nombre"] = ImpNombre.Trim(),
        ["texto"] = ImpNombre.Trim(),
        ["gas"] = ImpNombre.Trim(),
        ["precio"] = ImpPrecio.Trim(),
    };

    /// <summary>Cuántas etiquetas muestra la vista previa.</summary>
    public int ImpCuantasVista => ModalDatos ? 1 : Math.Clamp(Copias, 1, 500);

    /// <summary>El texto junto a la vista previa: el papel y cuántas hojas ocupa.</summary>
    public string ImpVistaTexto
    {
        get
        {
            if (Actual is not { } p) return "";
            // Sizes use the es-CL culture, so the decimal mark is a comma.
            var cultura = CultureInfo.GetCultureInfo("es-CL");
            var medida = p.Ancho.ToString("0.#", cultura) + " × " + p.Alto.ToString("0.#", cultura) + " mm";
            if (p.Hoja is not { } h) return "Rollo de etiquetas de " + medida + ": salen una tras otra.";
            int cuantas = ImpCuantasVista;
            int libres = h.PorHoja - ImpSaltar;
            if (ModalDatos) return $"Hoja {h.Papel} de {h.PorHoja} etiquetas de {medida}.";
            // Sheets needed: the first sheet holds only the free slots, the rest hold PorHoja
            // each. Example: 24 per sheet, 5 skipped, 50 copies gives 19 on the first and 31 more,
            // so 1 + ceil(31/24) = 3 sheets.
            int hojas = cuantas <= libres ? 1 : 1 + (int)Math.Ceiling((double)(cuantas - libres) / h.PorHoja);
            return $"Hoja {h.Papel} de {h.PorHoja} etiquetas de {medida}. "
                 + (hojas == 1 ? "Cabe todo en una hoja; en gris, las etiquetas ya usadas." : $"Ocupa {hojas} hojas: aquí se ve la primera.");
        }
    }

    private void RefrescarVistaImp()
    {
        foreach (var p in new[] { nameof(ImpMuestra), nameof(ImpDatosEscritos),
                                  nameof(ImpCuantasVista), nameof(ImpVistaTexto) })
            OnPropertyChanged(p);
        ImpVistaVersion++;
    }
    #endregion
}
