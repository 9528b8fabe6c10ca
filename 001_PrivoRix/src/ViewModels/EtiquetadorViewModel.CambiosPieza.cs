/*
 * Turns edits made in the editor's bound fields into changes on the chosen template and its
 * pieces, and keeps the tree, folder and panels in step with what is chosen. Choosing a template
 * moves the piece listeners to it, loads its name and size while _cargando is set, matches the
 * tree node and folder while _armando is set, and then rebuilds layers and checks. Most piece
 * fields check their value and pass one edit through APieza. The color fields go through shared
 * conversion helpers instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using static PrivoRix.Services.Etiquetador;

namespace PrivoRix.ViewModels;

public partial class EtiquetadorViewModel : ViewModelBase
{
    [ObservableProperty]
    private Plantilla _muestraModelo = new();

    [ObservableProperty] private int _muestraVersion;

    [ObservableProperty]
    private string _modeloResumen = "";

    [ObservableProperty]
    private string _modeloDonde = "";

    [ObservableProperty]
    private decimal? _impPrimera;

    [ObservableProperty]
    private int _impVistaVersion;

    partial void OnBuscarChanged(string value)
    {
        OnPropertyChanged(nameof(HayBusqueda));
        Filtrar();
    }

    partial void OnSelChanged(EtqPlantillaFila? oldValue, EtqPlantillaFila? newValue)
    {
        // When the text filter removes the chosen row, its null is undone by setting Sel back to
        // the old row. Any other selection change made during filtering is ignored.
        if (_filtrando)
        {
            // El filtro de texto quitó la elegida del árbol: no le digo a los demás
            // que la plantilla desapareció, solo sigo mostrando lo que ya estaba cargado.
            if (newValue is null && oldValue is not null) { _filtrando = false; Sel = oldValue; _filtrando = true; }
            return;
        }
        var f = newValue;

        // La plantilla vieja ya no escucha: si no, sus movidas moverían al
        // papel equivocado.
        if (_escuchada is not null)
        {
            _escuchada.Piezas.CollectionChanged -= AlCambiarPiezas;
            foreach (var pv in _escuchada.Piezas) pv.PropertyChanged -= AlCambiarPieza;
        }
        _escuchada = f?.P;
        // Set before Nombre, Ancho and Alto are loaded, so OnNombreChanged does not rename the
        // template with its own name.
        _cargando = true;
        // Clearing PiezaSel runs OnPiezaSelChanged, which unmarks the old piece and refreshes the
        // piece panel.
        PiezaSel = null;
        if (_escuchada is not null)
        {
            // La elección de la pieza no se sigue de archivo en archivo.
            foreach (var pv in _escuchada.Piezas)
            {
                pv.Elegida = false;
                Etiquetador.AjustarBarras(pv, Datos, _escuchada.Ancho, false);
            }
            _escuchada.Piezas.CollectionChanged += AlCambiarPiezas;
            foreach (var pv in _escuchada.Piezas) pv.PropertyChanged += AlCambiarPieza;
        }
        Nombre  = f?.P.Nombre ?? "";
        Ancho   = (decimal?)f?.P.Ancho;
        Alto    = (decimal?)f?.P.Alto;
        _cargando = false;
        OnPropertyChanged(nameof(Actual));
        OnPropertyChanged(nameof(HayPlantilla));
        LeerPapel();
        // El árbol sigue a la plantilla elegida.
        if (f is not null && !_armando)
        {
            _armando = true;
            // _armando keeps OnNodoSelChanged from setting Sel again and keeps
            // OnCarpetaDeLaEtiquetaChanged from moving the template. If the template's folder key
            // is not in CarpetasParaMover, the first option is shown.
            var n = NodoSel;
            if (n is null || !n.EsCarpeta || n.Fila != f)
            {
                // If no tree node holds this row, the current node stays chosen.
                NodoSel = Arbol.FirstOrDefault(x => x.Fila == f) ?? NodoSel;
            }
            // La carpeta elegida es la de la plantilla.
            CarpetaDeLaEtiqueta = CarpetasParaMover.FirstOrDefault(c => c.Clave == f.P.Carpeta)
                                  ?? CarpetasParaMover.FirstOrDefault();
            _armando = false;
            AvisarNodo();
        }
        Version++;
        ArmarCapas();
        AplicarConexion();
        Revisar();
    }

    partial void OnNodoSelChanged(EtqNodo? oldValue, EtqNodo? newValue)
    {
        if (_armando)
        {
            // A rebuild that nulls the node puts back the old one, but only if that node is still
            // in Arbol.
            if (newValue is null && oldValue is not null && Arbol.Contains(oldValue)) { _armando = false; NodoSel = oldValue; _armando = true; }
            return;
        }
        // Leaving a node while its name is being edited commits the name.
        if (oldValue is not null && oldValue.Editando) ConfirmarNombre(oldValue);
        if (newValue is not null && newValue.EsEtiqueta)
        {
            var f = newValue.Fila;
            // The check skips reloading a template that is already chosen.
            if (f is not null && Sel != f) Sel = f;
        }
        AvisarNodo();
    }

    partial void OnCarpetaDeLaEtiquetaChanged(EtqOpcion? value)
    {
        if (_armando || _cargando || value is null) return;
        var f = Sel;
        if (f is null || f.P.Carpeta == value.Clave) return;
        f.P.Carpeta = value.Clave;
        // A saved template (Id > 0) is moved at once through the service, and any error is shown.
        // An unsaved one is only marked dirty and is moved when it is saved.
        if (f.P.Id > 0)
        {
            var error = Etiquetador.MoverACarpeta(f.P.Id, value.Clave);
            if (error is not null) Aviso(error, true);
        }
        else
        {
            f.Sucia = true;
        }
        // The destination key is dropped from _cerradas before the tree is rebuilt.
        _cerradas.Remove(value.Clave);
        ArmarArbol();
    }

    partial void OnNombreChanged(string value)
    {
        if (_cargando || Sel is null) return;
        // The connection is renamed while the old name is still on the template. Both use the
        // trimmed text.
        RenombrarConexion(Sel.P.Nombre, value.Trim());
        Sel.P.Nombre = value.Trim();
        Sel.Refrescar();
        Tocar();
        foreach (var n in Arbol.Where(x => x.Fila == Sel)) n.Refrescar();
    }

    partial void OnAnchoChanged(decimal? value) => Medir();

    partial void OnAltoChanged(decimal? value) => Medir();

    partial void OnZoomChanged(double value)
    {
        // Zoom is kept between 0.25 and 8. Setting 10 stores 8, which calls this handler again,
        // and that second call updates ZoomTexto.
        var z = Math.Clamp(value, 0.25, 8);
        if (Math.Abs(z - value) > 1e-9)
        {
            Zoom = z;
            return;
        }
        OnPropertyChanged(nameof(ZoomTexto));
    }

    partial void OnPiezaSelChanged(Pieza? oldValue, Pieza? newValue)
    {
        ColorAbierto = false;
        EditaDegradado = false;
        if (oldValue is not null) oldValue.Elegida = false;
        if (newValue is not null) newValue.Elegida = true;
        ArmarContenidos(newValue);
        LeerPieza();
        AvisarVarias();
        // Every panel property that depends on the chosen piece is announced by name.
        foreach (var nombre in new[]
                 {
                     "HayPieza", "SinPieza", "PiezaTitulo", "PiezaEsTexto", "PiezaEsCodigo", "PiezaEsBarras",
                     "PiezaLlevaDato", "PiezaLlevaLetra", "PiezaConGrosor", "EsFijo", "Contenidos", "ContenidoSel",
                     "PiezaConAntes", "PiezaGira", "PiezaConTinta", "PiezaConRelleno", "PiezaEsCaja",
                     "HayDegradado", "HayDireccion"
                 })
            OnPropertyChanged(nombre);
    }

    partial void OnGradInicioPctChanged(double value)
    {
        OnPropertyChanged(nameof(GradRango));
        if (_cargando) return;
        // The start stays at least 2 points below the end. With the end at 50, a start of 49 is
        // reset to 48, and the re-entered call stores 0.48.
        if (value > GradFinPct - 2)
        {
            GradInicioPct = Math.Max(0, GradFinPct - 2);
            return;
        }
        // Stored as a fraction rounded to three places: 37.5 becomes 0.375.
        APieza(p => p.GradInicio = Math.Round(value / 100, 3));
    }

    partial void OnGradFinPctChanged(double value)
    {
        OnPropertyChanged(nameof(GradRango));
        if (_cargando) return;
        // The end stays at least 2 points above the start. With the start at 60, an end of 61
        // becomes 62, stored as 0.62.
        if (value < GradInicioPct + 2)
        {
            GradFinPct = Math.Min(100, GradInicioPct + 2);
            return;
        }
        APieza(p => p.GradFin = Math.Round(value / 100, 3));
    }

    partial void OnPtintaChanged(string value)
    {
        // Text that Hex rejects leaves the ink unchanged.
        var h = Hex(value);
        if (!string.IsNullOrEmpty(h)) APieza(p => p.Tinta = h);
    }

    partial void OnPrellenoChanged(string value)
    {
        // Blank text or text Hex accepts is applied. Anything else is ignored while the user is
        // still typing.
        if ((value ?? "").Trim().Length == 0 || Hex(value).Length > 0)
        {
            APieza(p => p.Relleno = Hex(value));
            AvisarRelleno();
        }
    }

    partial void OnPrelleno2Changed(string value)
    {
        if ((value ?? "").Trim().Length != 0 && Hex(value).Length == 0) return;
        APieza(p =>
        {
            p.Relleno2 = Hex(value);
            // When a second fill first appears and no gradient points have been placed, the
            // piece's default points are filled in.
            if (p.Relleno2.Length > 0 && !p.GradPuesto)
                (p.GradX1, p.GradY1, p.GradX2, p.GradY2) = p.GradPuntos();
        });
        AvisarRelleno();
        // Closes the gradient editor if the piece no longer has a direction to edit.
        if (!HayDireccion) EditaDegradado = false;
    }

    partial void OnPdireccionChanged(EtqOpcion? value)
    {
        // int.Parse throws if Clave is not numeric.
        if (value is not null) APieza(p => p.Degradado = int.Parse(value.Clave));
    }

    partial void OnPradioChanged(decimal? value)
    {
        // A negative or empty radius is ignored, and zero is allowed.
        if (value is decimal v && v >= 0) APieza(p => p.Radio = (double)v);
    }

    partial void OnColorModeloChanged(int value)
    {
        OnPropertyChanged(nameof(ModeloHex));
        OnPropertyChanged(nameof(ModeloRgb));
        OnPropertyChanged(nameof(ModeloCmyk));
    }

    partial void OnCHexChanged(string value) => ColorElegido(Hex(value), "hex");

    partial void OnCRChanged(decimal? value) => DesdeRgb();

    partial void OnCGChanged(decimal? value) => DesdeRgb();

    partial void OnCBChanged(decimal? value) => DesdeRgb();

    partial void OnCCChanged(decimal? value) => DesdeCmyk();

    partial void OnCMChanged(decimal? value) => DesdeCmyk();

    partial void OnCYChanged(decimal? value) => DesdeCmyk();

    partial void OnCKChanged(decimal? value) => DesdeCmyk();

    partial void OnContenidoTextoSelChanged(EtqOpcion? value)
    {
        // A content choice applies only when the chosen piece is of the matching kind.
        if (PiezaSel?.Tipo == "texto") AlElegirContenido(value);
    }

    partial void OnContenidoCodigoSelChanged(EtqOpcion? value)
    {
        if (PiezaSel?.Tipo is "barras" or "qr") AlElegirContenido(value);
    }

    partial void OnPantesChanged(string value) => PonerPartes();

    partial void OnPdespuesChanged(string value) => PonerPartes();

    partial void OnPxChanged(decimal? value)
    {
        if (value is decimal v) APieza(p => p.X = (double)v);
    }

    partial void OnPyChanged(decimal? value)
    {
        if (value is decimal v) APieza(p => p.Y = (double)v);
    }

    partial void OnPwChanged(decimal? value)
    {
        if (value is decimal v && v > 0)
            APieza(p =>
            {
                // A change of more than 0.005 marks a text piece as fixed width, so rounding noise
                // from the field does not.
                if (p.Tipo == "texto" && Math.Abs(p.W - (double)v) > 0.005) p.AnchoFijo = true;
                p.W = (double)v;
            });
    }

    partial void OnPhChanged(decimal? value)
    {
        if (value is decimal v && v > 0) APieza(p => p.H = (double)v);
    }

    partial void OnPptChanged(decimal? value)
    {
        // Point sizes below 3 are ignored.
        if (value is decimal v && v >= 3) APieza(p => p.Pt = (double)v);
    }

    partial void OnPgrosorChanged(decimal? value)
    {
        // Zero is rejected only for lines. Boxes and ellipses accept a zero stroke.
        if (value is not decimal v || v < 0 || (v == 0 && PiezaSel?.Tipo == "linea")) return;
        APieza(p =>
        {
            if (p.Tipo is "caja" or "elipse")
            {
                p.Grosor = (double)v;
            }
            else if (p.Tipo == "linea")
            {
                // A line's thickness is its smaller side. If W is 40 and H is 0.3, the value
                // replaces H.
                if (p.W >= p.H) p.H = (double)v;
                else p.W = (double)v;
            }
        });
    }

    partial void OnPanguloChanged(decimal? value)
    {
        // Barcodes and QR codes snap to multiples of 90: 130 / 90 rounds to 1, giving 90, which is
        // then normalized. Other kinds are normalized and rounded to 0.1.
        if (value is decimal v)
            APieza(p => p.Angulo = p.Tipo is "barras" or "qr"
                ? Etiquetador.Normal(Math.Round((double)v / 90) * 90)
                : Math.Round(Etiquetador.Normal((double)v), 1));
    }

    partial void OnPtextoChanged(string value)
    {
        // Only fixed text is written, since EsFijo gates the edit.
        if (EsFijo) APieza(p => p.Texto = value ?? "");
    }

    partial void OnPconNumeroChanged(bool value) => APieza(p => p.ConNumero = value);

    partial void OnPsimbologiaChanged(EtqOpcion? value)
    {
        if (value is not null) APieza(p => p.Simbologia = value.Clave);
    }

    partial void OnPfuenteChanged(EtqOpcion? value)
    {
        if (value is not null) APieza(p => p.Fuente = value.Clave);
    }

    partial void OnPformatoChanged(EtqOpcion? value)
    {
        if (value is not null) APieza(p => p.Formato = value.Clave);
    }

    partial void OnPdecimalesChanged(EtqOpcion? value)
    {
        // Non-numeric keys are skipped here, unlike the direction key, which is parsed with
        // int.Parse.
        if (value is not null && int.TryParse(value.Clave, out var d)) APieza(p => p.Decimales = d);
    }
}
