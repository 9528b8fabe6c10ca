using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using static PrivoRix.Services.Etiquetador;
using EtqSrv = PrivoRix.Services.Etiquetador;

namespace PrivoRix.ViewModels;

/// <summary>
/// El diseñador de etiquetas. Lista de etiquetas guardadas, con buscador y carpetas; editor
/// con la lista de piezas y sus propiedades; vista previa con aumento; papelera.
/// </summary>
public partial class EtiquetadorViewModel : ViewModelBase
{
    /// <summary>Carpeta a la que va la etiqueta nueva: la elegida en el árbol, o la de la etiqueta
    /// que esté abierta. <c>""</c>: ninguna.</summary>
    public string CarpetaActual
    {
        get
        {
            var n = NodoSel;
            return n is { EsCarpeta: true } ? n.Ruta : Sel?.P.Carpeta ?? "";
        }
    }

    /// <summary>Lo que se eligió en el árbol es una carpeta: hay subcarpetas, se puede renombrar
    /// y eliminar la carpeta.</summary>
    public bool NodoEsCarpeta => NodoSel is { EsCarpeta: true };

    /// <summary>Hay algo elegido en el árbol (carpeta o etiqueta).</summary>
    public bool HayNodo => NodoSel is not null;

    public string NuevaCarpetaTexto => NodoSel is { EsCarpeta: true } c
        ? "Nueva subcarpeta en «" + c.Titulo + "»"
        : "Nueva carpeta";

    public string EliminarNodoTexto => NodoSel is { EsCarpeta: true }
        ? "Eliminar la carpeta"
        : "Eliminar la etiqueta";

    /// <summary>Lo que corresponda a lo elegido en el árbol: si es una carpeta, eliminarla; si
    /// es una etiqueta, eliminarla (pasa por la confirmación de siempre).</summary>
    [RelayCommand]
    private void EliminarNodo()
    {
        // Si la fila del árbol corresponde a una etiqueta, dejamos seleccionada la fila.
        if (NodoSel is { EsCarpeta: true }) { EliminarCarpeta(); return; }
        if (NodoSel is { } n && n.Fila is { } f)
        {
            // The selection changes only when the row differs from the open label, so the label's
            // load does not run again before the confirmation.
            if (Sel != f) Sel = f;
            Eliminar();
        }
    }

    // ---------- Papelera de etiquetas eliminadas ----------

    /// <summary>
    /// Lo que hay en la papelera: las etiquetas que se eliminaron, listas para
    /// <see cref="Recuperar"/>. Se carga al abrirla.
    /// </summary>
    public ObservableCollection<EtqEliminada> Papelera { get; } = new();

    /// <summary>Lo de siempre en estados vacíos: si no hay eliminadas, el aviso en lugar de la lista.</summary>
    public bool PapeleraVacia => Papelera.Count == 0;

    /// <summary>Carga lo eliminado.</summary>
    private void LeerPapelera()
    {
        Papelera.Clear();
        try { foreach (var e in EtqSrv.Eliminadas()) Papelera.Add(new EtqEliminada(e)); }
        catch (Exception ex) { Bitacora.Escribir("Etiquetador: papelera", ex); }
        OnPropertyChanged(nameof(PapeleraVacia));
    }

    [RelayCommand]
    private void AbrirPapelera()
    {
        LeerPapelera();
        PapeleraAbierta = true;
    }

    [RelayCommand]
    private void CerrarPapelera() => PapeleraAbierta = false;

    /// <summary>
    /// Vuelve a traer una etiqueta eliminada: la saca de la papelera y la pone de nuevo en
    /// la lista de siempre (la deja en su carpeta, si tenía) y seleccionada.
    /// </summary>
    public void Recuperar(EtqEliminada e)
    {
        var (p, err) = EtqSrv.Recuperar(e.E.Id);
        // When recovery fails, the bin is reloaded anyway, since the entry may already be gone
        // from storage.
        if (p is null) { Aviso(err ?? "No se pudo recuperar.", true); LeerPapelera(); return; }
        var f = new EtqPlantillaFila { P = p };
        Plantillas.Add(f);
        // The search text is cleared and the label's folder is reopened so the recovered label can
        // be seen and selected.
        Buscar = "";
        _cerradas.Remove(p.Carpeta);
        Filtrar();
        Sel = f;
        LeerPapelera();
        if (Papelera.Count == 0) PapeleraAbierta = false;
        Aviso($"«{p.Nombre}» recuperada{(p.Carpeta.Length > 0 ? $" en «{EtqSrv.NombreDe(p.Carpeta)}»." : ".")}", false);
    }

    /// <summary>Avisa de todo lo que depende de lo seleccionado en el árbol.</summary>
    private void AvisarNodo()
    {
        foreach (var p in new[] { nameof(NodoEsCarpeta), nameof(CarpetaActual), nameof(HayNodo),
            nameof(NuevaCarpetaTexto), nameof(EliminarNodoTexto) })
            OnPropertyChanged(p);
    }

    /// <summary>Las carpetas disponibles (todas las que existen, con o sin etiquetas), la primera
    /// siempre es <c>""</c> («Sin carpeta»).</summary>
    public ObservableCollection<EtqOpcion> CarpetasParaMover { get; } = new();

    /// <summary>Lee la lista de carpetas y la deja armada para el combo. Se guarda la
    /// carpeta elegida si sigue existiendo; si no, vuelve a la primera («Sin carpeta»).</summary>
    private void LeerCarpetas()
    {
        // Lo guardado manda: una carpeta recién creada puede no tener todavía ninguna etiqueta.
        // Se le suman las que nombran las etiquetas, por las dudas.
        try { _carpetas = EtqSrv.Carpetas(); }
        catch (Exception e) { Bitacora.Escribir("Etiquetador: carpetas", e); _carpetas = new List<string>(); }
        // Every ancestor of a label's folder is added as well. For example, a label in "A/B/C"
        // ensures "A/B" and "A" exist, so Agregar can reach the label from the root.
        foreach (var f in Plantillas)
            for (var c = f.P.Carpeta; c.Length > 0; c = EtqSrv.PadreDe(c))
                if (!_carpetas.Contains(c, StringComparer.CurrentCultureIgnoreCase)) _carpetas.Add(c);
        _carpetas = _carpetas.OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase).ToList();
        // The previous _armando value is restored rather than cleared, because ArmarArbol calls
        // this method while already rebuilding and must stay in that state afterwards.
        var antes = _armando;
        _armando = true;
        CarpetasParaMover.Clear();
        CarpetasParaMover.Add(new EtqOpcion("", "Sin carpeta"));
        foreach (var c in _carpetas) CarpetasParaMover.Add(new EtqOpcion(c, c.Replace("/", "  ›  ")));
        // The combo falls back to «Sin carpeta» when the open label's folder is not in the list or
        // no label is open.
        CarpetaDeLaEtiqueta = CarpetasParaMover.FirstOrDefault(c => c.Clave == (Sel?.P.Carpeta ?? ""))
            ?? CarpetasParaMover[0];
        _armando = antes;
    }

    // ---------- Orden de la lista de etiquetas ----------

    // Por nombre: A→Z y Z→A. Por fecha: al elegirla, la más nueva arriba.
    public bool OrdenPorNombre => !_ordenPorFecha;
    public bool OrdenPorFecha => _ordenPorFecha;
    public string OrdenNombreTexto => "Nombre" + (_ordenPorFecha ? "" : _ordenAlReves ? " ↓" : " ↑");
    public string OrdenFechaTexto => "Fecha" + (!_ordenPorFecha ? "" : _ordenAlReves ? " ↓" : " ↑");

    [RelayCommand]
    private void Ordenar(string? por)
    {
        var porFecha = por == "fecha";
        // Choosing the same criterion again flips the direction. Switching criterion resets the
        // direction: ascending for name, newest first for date.
        if (porFecha == _ordenPorFecha) _ordenAlReves = !_ordenAlReves;
        else { _ordenPorFecha = porFecha; _ordenAlReves = porFecha; }  // por fecha, la más nueva primero
        // Failing to save the preference is ignored. The new order still applies for this session.
        try { Prefs.SetTexto("etiquetador_orden", (_ordenPorFecha ? "fecha" : "nombre") + (_ordenAlReves ? "-desc" : "-asc")); } catch { }
        foreach (var p in new[] { nameof(OrdenPorNombre), nameof(OrdenPorFecha), nameof(OrdenNombreTexto), nameof(OrdenFechaTexto) })
            OnPropertyChanged(p);
        ArmarArbol();
    }

    /// <summary>Ordena según la preferencia elegida: por fecha (y, a igual fecha, por nombre) o
    /// por nombre; al revés si así se pidió.</summary>
    private IEnumerable<T> EnOrden<T>(IEnumerable<T> cosas, Func<T, string> nombre, Func<T, string> fecha)
    {
        var por = _ordenPorFecha
            ? cosas.OrderBy(fecha, StringComparer.Ordinal).ThenBy(nombre, StringComparer.CurrentCultureIgnoreCase)
            : cosas.OrderBy(nombre, StringComparer.CurrentCultureIgnoreCase);
        // The descending order reverses the whole result, so ties on date are then also reversed
        // by name.
        return _ordenAlReves ? por.Reverse() : por;
    }

    /// <summary>La clave para ordenar por fecha: la fecha de creación (las sin guardar van al
    /// final, las sin fecha al principio) y, a igual fecha, el identificador.</summary>
    private static string FechaDe(EtqPlantillaFila p)
        => (p.P.Id == 0 ? "9999" : p.P.Creado.Length > 0 ? p.P.Creado : "0000") + "#" + p.P.Id.ToString("D9");

    /// <summary>Lleva una etiqueta (o una carpeta) a otra carpeta — o a ninguna, con <c>destino ""</c>.
    /// A una carpeta no se la lleva dentro de sí misma ni a las de ella.</summary>
    public void Mover(EtqNodo n, string destino)
    {
        destino = EtqSrv.LimpiarRuta(destino);
        if (n.EsEtiqueta && n.Fila is { } f)
        {
            if (f.P.Carpeta.Equals(destino, StringComparison.CurrentCultureIgnoreCase)) return;
            f.P.Carpeta = destino;
            // Unsaved labels (Id 0) only change in memory and are marked as pending, because there
            // is nothing stored to move yet. If the service refuses the move, the folder has
            // already changed in memory and the tree is not rebuilt.
            if (f.P.Id > 0) { if (EtqSrv.MoverACarpeta(f.P.Id, destino) is { } er) { Aviso(er, true); return; } }
            else f.Sucia = true;
            _cerradas.Remove(destino);
            ArmarArbol();
            Aviso(destino.Length > 0
                ? $"«{f.Titulo}» ahora está en «{EtqSrv.NombreDe(destino)}»."
                : $"«{f.Titulo}» quedó fuera de las carpetas.", false);
            return;
        }
        // Moving a folder is refused when it would go into itself or one of its own subfolders, or
        // into the parent it already sits in; the last case would rename the folder to its own
        // path.
        if (!n.EsCarpeta || destino.Equals(n.Ruta, StringComparison.CurrentCultureIgnoreCase)
            || destino.StartsWith(n.Ruta + "/", StringComparison.CurrentCultureIgnoreCase)
            || EtqSrv.PadreDe(n.Ruta).Equals(destino, StringComparison.CurrentCultureIgnoreCase)) return;
        var nueva = EtqSrv.LimpiarRuta(destino + "/" + EtqSrv.NombreDe(n.Ruta));
        if (EtqSrv.RenombrarCarpeta(n.Ruta, nueva) is { } err) { Aviso(err, true); return; }
        // Labels inside the moved folder are re-rooted by replacing only the old path prefix. For
        // example, moving "A/B" under "X" turns "A/B/C" into "X/B/C". The prefix check uses
        // ordinal comparison with "/" appended, so a sibling like "A/BC" is not caught.
        foreach (var p in Plantillas.Where(p => p.P.Carpeta == n.Ruta || p.P.Carpeta.StartsWith(n.Ruta + "/", StringComparison.Ordinal)))
            p.P.Carpeta = nueva + p.P.Carpeta[n.Ruta.Length..];
        _cerradas.Remove(destino);
        ArmarArbol();
    }

    /// <summary>Arma el árbol: primero las carpetas, y debajo de cada una sus etiquetas. Una
    /// carpeta vacía se ve igual.</summary>
    private void ArmarArbol()
    {
        LeerCarpetas();
        var elegido = NodoSel;
        // Repopulating CarpetasParaMover and the tree changes the combo's selection. The _armando
        // flag marks that change as a rebuild, not as the user moving the open label.
        _armando = true;                       // al repoblar la lista el combo cambia de elegida: no es cambiar de etiqueta
        Arbol.Clear();
        if (HayBusqueda)
        {
            // Con buscador: aplanado (carpeta visible como parte del detalle para no perder contexto)
            foreach (var f in PlantillasVista)
                Arbol.Add(new EtqNodo
                {
                    Fila = f,
                    Detalle = f.Detalle + (f.P.Carpeta.Length > 0 ? "  ·  " + f.P.Carpeta.Replace("/", " › ") : ""),
                });
        }
        else
        {
            Dictionary<string, string> fechas;
            try { fechas = EtqSrv.FechasDeCarpetas(); }
            catch { fechas = new(); }
            void Agregar(string ruta, int prof)
            {
                // Folders are sorted with the same name/date preference as labels. Folders with no
                // recorded date get a null key, and Ordinal puts null keys first.
                foreach (var c in EnOrden(_carpetas.Where(c => EtqSrv.PadreDe(c) == ruta), EtqSrv.NombreDe, c => fechas.GetValueOrDefault(c)))
                {
                    var abierta = !_cerradas.Contains(c);
                    Arbol.Add(new EtqNodo { EsCarpeta = true, Ruta = c, Nivel = prof, Abierta = abierta, Detalle = abierta ? "" : "cerrada" });
                    // Subfolders of a closed folder are skipped entirely, so their rows simply are
                    // not in Arbol. Selection code has to cope with a folder that is missing from
                    // the tree.
                    if (abierta) Agregar(c, prof + 1);    // cerrada: no se calcula qué hay adentro
                }
                foreach (var f in EnOrden(PlantillasVista.Where(f => f.P.Carpeta == ruta), f => f.Titulo, FechaDe))
                    Arbol.Add(new EtqNodo { Fila = f, Nivel = prof, Detalle = f.Detalle });
            }
            Agregar("", 0);
        }
        // Al repoblar se mantiene lo que estaba elegido: si era una carpeta, esa misma carpeta
        // (o, si ya no se ve, la primera etiqueta); si no, la fila de la etiqueta abierta.
        EtqNodo? nueva;
        // If the selected folder is no longer visible, for example after it was deleted or hidden
        // inside a closed parent, the first label row takes the selection so the tree is not left
        // with nothing chosen.
        if (elegido is { EsCarpeta: true })
            nueva = Arbol.FirstOrDefault(n => n.Ruta == elegido.Ruta) ?? Arbol.FirstOrDefault(n => n.EsEtiqueta);
        else
            nueva = Arbol.FirstOrDefault(n => n.Fila == Sel);
        NodoSel = nueva;
        _armando = false;                      // a partir de acá el combo de carpeta cuenta
        AvisarNodo();
    }

    /// <summary>Muestra u oculta el contenido de una carpeta (las que se cierran se recuerdan).</summary>
    public void AlternarCarpeta(EtqNodo n)
    {
        if (!n.EsCarpeta) return;
        if (!_cerradas.Remove(n.Ruta)) _cerradas.Add(n.Ruta);
        ArmarArbol();
    }

    /// <summary>
    /// Crea una carpeta nueva —en la elegida del árbol, si la hay; si no, al nivel de arriba—
    /// y la deja lista para escribirle el nombre.
    /// </summary>
    [RelayCommand]
    private void NuevaCarpeta()
    {
        var madre = NodoSel is { EsCarpeta: true } c ? c.Ruta : "";
        var nombre = "Carpeta nueva";
        // The name gains a number until it is free at this level. For example, if "Carpeta nueva"
        // and "Carpeta nueva 2" exist, the new folder gets "Carpeta nueva 3". Usada always reads
        // the current value of nombre.
        for (var n = 2; _carpetas.Contains(Usada(), StringComparer.CurrentCultureIgnoreCase); n++)
            nombre = $"Carpeta nueva {n}";
        string Usada() => madre.Length == 0 ? nombre : madre + "/" + nombre;
        if (EtqSrv.CrearCarpeta(Usada()) is { } err) { Aviso(err, true); return; }
        _cerradas.Remove(madre);               // si estaba cerrada, se muestra para que se vea adentro
        Buscar = "";                           // que el buscador no la oculte
        ArmarArbol();
        // Se selecciona y queda lista para escribir el nombre.
        var n2 = Arbol.FirstOrDefault(x => x.EsCarpeta && x.Ruta.Equals(Usada(), StringComparison.CurrentCultureIgnoreCase));
        if (n2 is not null)
        {
            NodoSel = n2;
            RenombrarNodo(n2);
        }
    }

    /// <summary>Pide, en línea, escribir el nombre nuevo.</summary>
    public void RenombrarNodo(EtqNodo? n)
    {
        if (n is null) return;
        // Committing any other row that was being edited keeps the tree to only one inline edit at
        // a time.
        foreach (var m in Arbol.Where(x => x.Editando && x != n).ToList())   // cerrar otro que estuviera abierto
            ConfirmarNombre(m);
        n.NombreEdit = n.Titulo;
        n.Editando = true;
    }

    /// <summary>Renombra la carpeta elegida. En la etiqueta elegida, queda pendiente de guardar.</summary>
    [RelayCommand]
    private void Renombrar()
        => RenombrarNodo(NodoSel);

    /// <summary>Deja de editar en línea un renglón sin tocar su nombre real.</summary>
    public void CancelarNombre(EtqNodo n) => n.Editando = false;

    /// <summary>Confirma el renglón en línea: carpeta (mueve la carpeta entera, con lo que haya
    /// adentro) o etiqueta (cambia el nombre de la plantilla).</summary>
    public void ConfirmarNombre(EtqNodo n)
    {
        if (!n.Editando) return;
        n.Editando = false;
        // A "/" would be read as a path separator, so it is swapped for "-". Empty names and
        // unchanged names are ignored.
        var nombre = (n.NombreEdit ?? "").Trim().Replace("/", "-");
        if (nombre.Length == 0 || nombre == n.Titulo) return;
        if (n.EsEtiqueta && n.Fila is { } f)
        {
            if (Plantillas.Any(p => p != f && string.Equals(p.P.Nombre, nombre, StringComparison.CurrentCultureIgnoreCase)))
            { Aviso("Ya hay una etiqueta con ese nombre.", true); return; }
            // For the open label, the change goes through Nombre so the editor updates and marks
            // the label dirty. Other labels are changed directly and marked pending.
            if (Sel == f) Nombre = nombre;
            else { f.P.Nombre = nombre; f.Sucia = true; f.Refrescar(); }
            n.Refrescar();
            return;
        }
        var nueva = EtqSrv.LimpiarRuta(EtqSrv.PadreDe(n.Ruta) + "/" + nombre);
        if (EtqSrv.RenombrarCarpeta(n.Ruta, nueva) is { } err) { Aviso(err, true); return; }
        // This is the same prefix rewrite as in Mover. Renaming "A/B" to "A/Z" turns a label in
        // "A/B/C" into one in "A/Z/C". It runs only after the service rename succeeded, so the
        // in-memory folders never get ahead of storage.
        foreach (var p in Plantillas.Where(p => p.P.Carpeta == n.Ruta || p.P.Carpeta.StartsWith(n.Ruta + "/", StringComparison.Ordinal)))
            p.P.Carpeta = nueva + p.P.Carpeta[n.Ruta.Length..];
        // The closed state is keyed by path, so it has to follow the folder to its new path or the
        // folder would reopen after the rename.
        if (_cerradas.Remove(n.Ruta)) _cerradas.Add(nueva);   // tenía «cerrada»: se la sigue viendo cerrada
        ArmarArbol();
        // Deja seleccionada la carpeta renombrada en su nueva posición (si la hay).
        NodoSel = Arbol.FirstOrDefault(x => x.EsCarpeta && x.Ruta == nueva) ?? NodoSel;
    }

    /// <summary>
    /// Elimina la carpeta elegida. Lo que tenía adentro (etiquetas y subcarpetas) no se borra:
    /// pasa a la carpeta de encima. En una etiqueta, esto no sirve — eso es <see cref="Eliminar"/>.
    /// </summary>
    [RelayCommand]
    private void EliminarCarpeta()
    {
        if (NodoSel is not { EsCarpeta: true } c) return;
        if (EtqSrv.EliminarCarpeta(c.Ruta) is { } err) { Aviso(err, true); return; }
        var madre = EtqSrv.PadreDe(c.Ruta);    // a qué carpeta quedan lo que había adentro
        foreach (var p in Plantillas)
        {
            // Contents move up exactly one level. For example, deleting "A/B" puts labels from
            // "A/B" into "A" and labels from "A/B/C" into "A/C". Skipping the "/" in the slice
            // keeps the result from gaining a double slash.
            if (p.P.Carpeta == c.Ruta) p.P.Carpeta = madre;
            else if (p.P.Carpeta.StartsWith(c.Ruta + "/", StringComparison.Ordinal))
                p.P.Carpeta = EtqSrv.LimpiarRuta(madre + "/" + p.P.Carpeta[(c.Ruta.Length + 1)..]);
        }
        // The selection is dropped before rebuilding so that ArmarArbol does not try to reselect
        // the folder that no longer exists.
        NodoSel = null;
        ArmarArbol();
        Aviso($"Carpeta «{c.Titulo}» eliminada. Lo que tenía dentro quedó {(madre.Length > 0 ? "en «" + EtqSrv.NombreDe(madre) + "»" : "fuera de las carpetas")}.", false);
    }

    private void AlCambiarPiezas(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null) foreach (Pieza p in e.OldItems) p.PropertyChanged -= AlCambiarPieza;
        if (e.NewItems is not null) foreach (Pieza p in e.NewItems) p.PropertyChanged += AlCambiarPieza;
        ArmarCapas();                              // entró o salió una capa: la lista de capas se rehace
        Tocar();
    }

    private void AlCambiarPieza(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Pieza.Elegida)) AvisarVarias();
        // These properties only affect how a piece is shown or picked, not the label's content, so
        // they do not mark the label as dirty.
        if (e.PropertyName is nameof(Pieza.Elegida) or nameof(Pieza.Resumen)
            or nameof(Pieza.NombrePorDefecto) or nameof(Pieza.Visible) or nameof(Pieza.SinNombre)) return;
        // The properties panel is reread only when the changed piece is the open one, and not
        // during a load, to avoid re-entering while fields are being filled.
        if (s == PiezaSel && !_cargando) LeerPieza();
        Tocar();
    }

    /// <summary>Algo cambió: la etiqueta queda pendiente de guardar y se vuelve a revisar.</summary>
    private void Tocar()
    {
        if (_cargando || Sel is null) return;
        // Tree rows are refreshed only on the first change, because after that the dirty mark is
        // already visible.
        if (!Sel.Sucia)
        {
            Sel.Sucia = true;
            foreach (var n in Arbol.Where(n => n.Fila == Sel)) n.Refrescar();
        }
        Revisar();
    }

    /// <summary>
    /// Cambió el ancho o el alto: la hoja toma la medida nueva y cada pieza se ciñe y se
    /// contiene en ella. Por debajo de 10 mm la medida no se toma.
    /// </summary>
    private void Medir()
    {
        // Values under 10 mm or empty fields leave the stored size as it was.
        if (_cargando || Sel is null || Ancho is not { } a || Alto is not { } b || a < 10 || b < 10) return;
        Sel.P.Ancho = (double)a; Sel.P.Alto = (double)b;
        Sel.Refrescar();
        var antes = _cargando;
        // _cargando suppresses the Tocar call from every piece touched by Cenir and Contener. A
        // single Tocar at the end marks the label once. The previous value is restored in finally.
        _cargando = true;
        try
        {
            foreach (var x in Sel.P.Piezas) { Cenir(x, Sel.P); EtqSrv.Contener(x, Sel.P); }
            if (PiezaSel is { } guia) LeerMedidas(guia);   // la pieza puede haberse achicado: sus campos se ajustan
        }
        finally { _cargando = antes; }
        Version++;
        Tocar();
    }

    /// <summary>
    /// The check ignores case. For example, "X (copia)" becomes "X (copia) 2" if the first name is
    /// taken.
    /// </summary>
    private string NombreLibre(string b)
    {
        var n = b; var i = 2;
        while (Plantillas.Any(p => string.Equals(p.P.Nombre, n, StringComparison.OrdinalIgnoreCase))) n = $"{b} {i++}";
        return n;
    }

    /// <summary>Copia la plantilla elegida como una nueva (sin Id), con nombre libre.</summary>
    [RelayCommand]
    private void Duplicar()
    {
        if (Sel is not { } s) return;
        var copia = new Plantilla
        {
            Nombre = NombreLibre(s.P.Nombre + " (copia)"),
            Uso = s.P.Uso, Ancho = s.P.Ancho, Alto = s.P.Alto,
            Carpeta = s.P.Carpeta, Radio = s.P.Radio, Redonda = s.P.Redonda,
            Modelo = s.P.Modelo, Hoja = s.P.Hoja,
        };
        // Pieces are copied one by one so the new label does not share Pieza objects with the
        // original.
        foreach (var m in s.P.Piezas) copia.Piezas.Add(m.Copia());
        var f = new EtqPlantillaFila { P = copia, Sucia = true };
        Plantillas.Add(f);
        Buscar = "";
        Filtrar();
        Sel = f;
    }

    [RelayCommand]
    private void Guardar()
    {
        if (Sel is not { } s) return;
        if (EtqSrv.Guardar(s.P) is { } err) { Aviso(err, true); return; }
        s.Sucia = false;
        s.Refrescar();
        foreach (var n in Arbol.Where(n => n.Fila == s)) n.Refrescar();
        Aviso($"«{s.P.Nombre}» guardada.", false);
    }

    /// <summary>Lo que avisa el diálogo antes de eliminar una etiqueta: si va a la papelera
    /// —y desde dónde se recupera— o si se pierde para siempre.</summary>
    public string EliminarTexto
        => $"¿Eliminar la etiqueta «{Sel?.Titulo}»?"
            + (Sel?.P is { Id: > 0 } ? " Queda en la papelera, desde donde se puede recuperar." : " Todavía no está guardada: se pierde.");

    /// <summary>Pide confirmación; <see cref="ConfirmarEliminar"/> es la que la elimina
    /// (guardada o —recién hecha y todavía sin Id— no: solo se saca de la lista).</summary>
    [RelayCommand]
    private void Eliminar()
    {
        if (Sel is null) return;
        OnPropertyChanged(nameof(EliminarTexto));    // el diálogo lee el título de la etiqueta elegida
        EliminarAbierto = true;
    }

    [RelayCommand]
    private void CancelarEliminar() => EliminarAbierto = false;

    [RelayCommand]
    private void ConfirmarEliminar()
    {
        EliminarAbierto = false;
        if (Sel is not { } s) return;
        // Unsaved labels never reach the service. They are only removed from the list.
        try { if (s.P.Id > 0) EtqSrv.Eliminar(s.P.Id); }
        catch (Exception e)
        {
            Bitacora.Escribir("Etiquetador: eliminar", e);
            Aviso("No se pudo eliminar la etiqueta: " + e.Message, true);
            return;
        }
        // The position is taken before removal so that the label that moves into the same slot
        // gets selected. Clamp handles deleting the last row.
        var i = PlantillasVista.IndexOf(s);
        Plantillas.Remove(s);
        // Clearing Sel before Filtrar keeps the removed label from staying selected while the view
        // is recalculated.
        Sel = null;                                   // se suelta antes de refiltrar; después se elige la que quedó en su lugar
        Filtrar();
        Sel = PlantillasVista.Count == 0
            ? null
            : PlantillasVista[Math.Clamp(i, 0, PlantillasVista.Count - 1)];
        Aviso(s.P.Id > 0
            ? $"«{s.P.Nombre}» eliminada: quedó en la papelera, desde donde se puede recuperar."
            : "Etiqueta eliminada.", false);
    }

    // ---------- Aumento de la vista previa ----------

    public string ZoomTexto => $"{Math.Round(Zoom * 100):0} %";

    [RelayCommand]
    private void Acercar() => Zoom = Pasos.FirstOrDefault(p => p > Zoom + 0.001, 8);

    [RelayCommand]
    private void Alejar() => Zoom = Pasos.LastOrDefault(p => p < Zoom - 0.001, 0.25);

    [RelayCommand]
    private void ZoomNormal() => Zoom = 1;

    // ---------- Capas, ocultar y varias elegidas ----------

    /// <summary>Las capas de la etiqueta abierta, la de arriba primero (al revés que en
    /// <c>Piezas</c>).</summary>
    public ObservableCollection<Pieza> Capas { get; } = new();
    public bool SinCapas => Sel is not null && Capas.Count == 0;

    /// <summary>Rehace la lista de capas a partir de las piezas de la etiqueta abierta.</summary>
    private void ArmarCapas()
    {
        Capas.Clear();
        // With no label open, the layer list is left empty.
        foreach (var p in (Actual?.Piezas ?? new ObservableCollection<Pieza>()).Reverse()) Capas.Add(p);
        OnPropertyChanged(nameof(SinCapas));                    // la fila de aviso ya puede saber si hay capas
    }

    /// <summary>Mueve la capa <paramref name="desde"/> (contando de arriba, la primera
    /// es <c>0</c>) a la posición <paramref name="hasta"/>. <c>Piezas</c> tiene la de abajo
    /// primero, así que las posiciones se dan vuelta al mover.</summary>
    public void MoverCapa(int desde, int hasta)
    {
        if (Actual is not { } t) return;
        var n = t.Piezas.Count;
        if (desde < 0 || hasta < 0 || desde >= n || hasta >= n || desde == hasta) return;
        // Capas lists the top layer first, so an index i in Capas is n-1-i in Piezas. For example,
        // with n=3, layer 0 is Piezas[2].
        t.Piezas.Move(n - 1 - desde, n - 1 - hasta);
    }

    /// <summary>Apaga o prende una capa sin tocar su lugar ni lo que tiene escrito.</summary>
    public void AlternarOculta(Pieza p) => p.Oculta = !p.Oculta;

    /// <summary>Hay una pieza abierta en la pestaña <em>⚡ Propiedades</em>.</summary>
    public bool HayPieza => PiezaSel is not null;

    /// <summary>No hay nada elegido en el editor derecho: ni capa, ni varias.</summary>
    public bool SinPieza => PiezaSel is null && Sel is not null && !VariasElegidas;

    /// <summary>Cuántas de las <see cref="Pieza"/> del editor derecho están marcadas.</summary>
    public int CuantasElegidas => PiezaSel is not null ? 0
        : Actual?.Piezas.Count(p => p.Elegida && !p.Oculta) ?? 0;    // la oculta no cuenta: no se ve, no se elige para ninguna operación

    /// <summary>Hay dos o más <see cref="Pieza"/> marcadas en la hoja del editor derecho.</summary>
    public bool VariasElegidas => CuantasElegidas >= 2;

    /// <summary>El texto de la fila de operaciones de varias a la vez.</summary>
    public string TextoVarias => $"{CuantasElegidas} piezas seleccionadas";

    /// <summary>Avisa de todo lo que depende de cuántas piezas están marcadas.</summary>
    private void AvisarVarias()
    {
        foreach (var p in new[] { nameof(CuantasElegidas), nameof(VariasElegidas), nameof(TextoVarias), nameof(SinPieza) }) OnPropertyChanged(p);
    }

    /// <summary>El nombre legible del tipo de la pieza elegida.</summary>
    public string PiezaTitulo
        => PiezaSel is not null ? EtqSrv.NombreTipo(PiezaSel.Tipo) : "";

    // Qué filas de la pestaña corresponden según el tipo de la pieza elegida.
    public bool PiezaEsTexto => PiezaSel?.Tipo == "texto";
    public bool PiezaEsBarras => PiezaSel?.Tipo == "barras";
    public bool PiezaEsCodigo => PiezaSel?.Tipo is "barras" or "qr";

    public bool PiezaLlevaDato => PiezaSel?.Tipo is "texto" or "barras" or "qr";

    /// <summary>Llevan letra: el texto y las barras.</summary>
    public bool PiezaLlevaLetra => PiezaSel?.Tipo is "texto" or "barras";

    /// <summary>Tienen grosor de borde: línea, caja y elipse.</summary>
    public bool PiezaConGrosor => PiezaSel?.Tipo is "linea" or "caja" or "elipse";

    public bool PiezaGira => PiezaSel is not null;

    /// <summary>Tienen un borde o un relleno al que hay que poder ponerle un color:
    /// todas menos el logo.</summary>
    public bool PiezaConTinta => PiezaSel is not null && PiezaSel.Tipo != "logo";

    /// <summary>Tienen relleno: caja y elipse.</summary>
    public bool PiezaConRelleno => PiezaSel?.Tipo is "caja" or "elipse";

    public bool PiezaEsCaja => PiezaSel?.Tipo == "caja";
}
