using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Controls;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels
{
    /// <summary>
    /// Producción → «Calidad»: puntos de control por etapa, inspecciones
    /// y no conformidades de proceso.
    ///
    /// Tres hojas:
    ///  · **Puntos de control** — el catálogo, por etapa, con la
    ///    pregunta y (si es de medida) el rango aceptable.
    ///  · **Inspecciones** — el registro de lo que se miró.
    ///  · **No conformidades** — lo que salió mal en proceso, con su
    ///    análisis de causa y sus acciones.
    /// </summary>
    public partial class CalidadViewModel : ViewModelBase
    {
        /// <summary>Quita una inspección y vuelve a cargar los puntos,
        /// las inspecciones y el análisis.</summary>
        public void QuitarInspeccion(InspeccionRow r)
        {
            CalidadService.QuitarInspeccion(r.I.Id);
            // Reloads the per-order points as well as the list and analysis, because removing an
            // inspection can change what is pending for each point and what the analysis counts.
            CargarPuntosOrden();
            CargarInspecciones();
            Analizar();
        }

        private void CargarPuntos()
        {
            Puntos.Clear();
            foreach (var p in CalidadService.Puntos())
                Puntos.Add(new PuntoRow { P = p });

            // Asks the service for measurement points only, then keeps only those with `EsMedida`.
            // Each item is labelled "stage · name" for the chart picker.
            PuntosMedida = CalidadService.Puntos(null, true)
                .Where(p => p.EsMedida)
                .Select(p => new ComboItem(p.Id, $"{p.Etapa} · {p.Nombre}")).ToList();
            OnPropertyChanged(nameof(PuntosMedida));
            // Keeps the chart selection if that point is still in the list. Otherwise it moves to
            // the first one, or to null when there are no measurement points.
            if (PuntoCartaSel is null ||
                PuntosMedida.All(x => x.Id != PuntoCartaSel.Id))
                PuntoCartaSel = PuntosMedida.FirstOrDefault();
            // Skipped while the screen is starting up.
            if (!_iniciando) CargarPuntosOrden();
        }

        // --------------- puntos de control ------------------
        public string PuntoTitulo => _puntoId.HasValue
            ? "Editar punto de control" : "Nuevo punto de control";
        public bool PuntoExiste => _puntoId.HasValue;

        [RelayCommand]
        private void NuevoPunto()
        {
            // Creating and editing points both need the configure permission.
            if (!PuedeConfigurar) { Aviso("Configurar puntos de control pide el permiso «Configurar etapas y operarios».", true); return; }
            _puntoId = null;
            PuntoEtapa = Etapas.FirstOrDefault();
            PuntoNombre = "";
            PuntoEsMedida = false;
            PuntoUnidad = "";
            PuntoMinTxt = "";
            PuntoMaxTxt = "";
            PuntoActivo = true;
            CargarMuestreo(null);
            AbrirPunto();
        }

        public void EditarPunto(PuntoRow r)
        {
            if (!PuedeConfigurar) { Aviso("Configurar puntos de control pide el permiso «Configurar etapas y operarios».", true); return; }
            _puntoId = r.P.Id;
            // If the point's stage is no longer in the list, the first stage is used instead.
            PuntoEtapa = Etapas.FirstOrDefault(e => e.Id == r.P.EtapaId) ?? Etapas.FirstOrDefault();
            PuntoNombre = r.P.Nombre;
            PuntoEsMedida = r.P.EsMedida;
            PuntoUnidad = r.P.Unidad;
            PuntoActivo = r.P.Activo;
            PuntoMinTxt = r.P.Minimo?.ToString("0.###", InvComun.Cl) ?? "";
            PuntoMaxTxt = r.P.Maximo?.ToString("0.###", InvComun.Cl) ?? "";
            CargarMuestreo(r.P);
            AbrirPunto();
        }

        private void AbrirPunto()
        {
            PuntoError = "";
            // `PuntoTitulo` and `PuntoExiste` depend on `_puntoId`, which doesn't raise change
            // events, so they are refreshed here.
            OnPropertyChanged(nameof(PuntoTitulo));
            OnPropertyChanged(nameof(PuntoExiste));
            PuntoAbierto = true;
        }

        [RelayCommand]
        private void GuardarPunto()
        {
            if (PuntoEtapa is null) { PuntoError = "Elige la etapa."; return; }
            // Empty text means "no limit" (null). Text that can't be parsed becomes NaN, so the
            // check below can tell a missing bound from a bad one.
            double? Leer(string t) => string.IsNullOrWhiteSpace(t) ? null
                : (InvComun.LeerNumero(t, out var v) ? v : double.NaN);
            var min = Leer(PuntoMinTxt);
            var max = Leer(PuntoMaxTxt);
            if ((min is not null && double.IsNaN(min.Value)) ||
                (max is not null && double.IsNaN(max.Value)))
            { PuntoError = "El mínimo y el máximo deben ser números."; return; }

            var err = CalidadService.GuardarPunto(_puntoId, PuntoEtapa.Id, PuntoNombre,
                PuntoEsMedida ? "MEDIDA" : "SI_NO",
                PuntoUnidad, min, max, PuntoActivo);
            if (err != null) { PuntoError = err; return; }

            // El muestreo del punto se guarda aparte, con el id del punto
            // recién guardado.
            long idPunto;
            // For a new point `_puntoId` is still null, so its id is found again by stage and
            // trimmed name. `MAX(id)` picks the most recent row if the same name exists twice in
            // that stage. The sampling must be saved against this id, so this lookup has to run
            // after `GuardarPunto` has succeeded.
            using (var c = Db.Open())
                idPunto = _puntoId ?? Db.Scalar<long>(c,
                    "SELECT MAX(id) FROM fabrica_calidad_puntos WHERE etapa_id = $e AND nombre = $n",
                    ("$e", PuntoEtapa.Id), ("$n", PuntoNombre.Trim()));
            if (GuardarMuestreoDe(idPunto) is { } errMuestreo)
            { PuntoError = errMuestreo; return; }

            PuntoAbierto = false;
            CargarPuntos();
            Aviso($"Punto «{PuntoNombre.Trim()}» guardado.", false);
        }

        [RelayCommand]
        private void EliminarPunto()
        {
            // Does nothing for a point that was never saved.
            if (_puntoId is not { } id) return;
            // The service decides whether to delete the point or only make it inactive. It is made
            // inactive when inspections already refer to it.
            var (quedoInactivo, _) = CalidadService.EliminarPunto(id);
            PuntoAbierto = false;
            CargarPuntos();
            Aviso(quedoInactivo ? "Ese punto ya tiene inspecciones: quedó inactivo." : "Punto eliminado.", false);
        }

        [RelayCommand]
        private void CerrarPunto() => PuntoAbierto = false;

        // --------------- inspecciones ------------------
        private void CargarInspecciones()
        {
            Inspecciones.Clear();
            foreach (var i in CalidadService.Inspecciones(desde: D, hasta: H))
                Inspecciones.Add(new InspeccionRow { I = i });
        }

        // --------------- no conformidades ------------------
        private void CargarNoConformidades()
        {
            NoConformidades.Clear();
            foreach (var n in CalidadService.NoConformidades(desde: D, hasta: H, soloAbiertas: SoloAbiertas))
                NoConformidades.Add(new NoConformidadRow { N = n });
        }

        // --------------- análisis de causas ------
        // Las seis cajas del pez siguen el orden de la tabla de
        // categorías del servicio: lo que dibuja el control tiene que
        // ser lo mismo que se guarda.

        /// <summary>La «espina» de cada categoría, una pregunta por línea.</summary>
        private string[] TextosIsh => new[] { Ish0, Ish1, Ish2, Ish3, Ish4, Ish5 };

        /// <summary>
        /// Splits on '\n' only. `TrimEntries` removes a trailing '\r', and blank lines are dropped,
        /// so "a\r\n\r\nb" gives ["a", "b"].
        /// </summary>
        private static List<string> Lineas(string? t) =>
            (t ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                     .ToList();

        /// <summary>Lo que se ha escrito hasta ahora en cada categoría,
        /// para guardarlo.</summary>
        private Dictionary<string, IReadOnlyList<string>> IshikawaDatos() =>
            CalidadService.Categorias6M
                .Select((c, i) => (Clave: c.Codigo, Lineas: (IReadOnlyList<string>)Lineas(TextosIsh[i])))
                .ToDictionary(x => x.Clave, x => x.Lineas);

        /// <summary>El pez tal como está ahora, sin guardar: así se ve
        /// cómo queda mientras se escribe.</summary>
        public IshikawaDatos Ishikawa => new(NcMotivo,
            CalidadService.Categorias6M.Select((c, i) =>
                (c.Codigo, c.Nombre, (IReadOnlyList<string>)Lineas(TextosIsh[i]))).ToList(),
            NcCategoria?.Clave ?? "");

        // --------------- el PDCA de la no conformidad --------------
        // El paso en que va (Planificar / Hacer / Verificar / Actuar /
        // Cerrada): quien abra una no conformidad ve en qué punto está
        // y qué le falta.

        public bool PasoPlanificar => NcPaso == "Planificar";
        public bool PasoHacer => NcPaso == "Hacer";
        public bool PasoVerificar => NcPaso == "Verificar";
        public bool PasoActuar => NcPaso == "Actuar";

        /// <summary>Qué hacer en el paso en el que va.</summary>
        public string PasoAyuda => NcPaso switch
        {
            "Planificar" =>
                "Planificar: encuentra la causa raíz (pestaña Causa raíz) y anota qué se hará para que no se repita, quién y para cuándo.",
            "Hacer" =>
                "Hacer: aplica las acciones y márcalas como hechas.",
            "Verificar" =>
                "Verificar: deja pasar un tiempo y revisa si volvió a pasar. Si no se repitió, funcionó.",
            "Actuar" =>
                "Actuar: lo que funcionó queda como la forma de trabajar (una tarea, un punto de control, una instrucción) y se cierra.",
            _ => "Cerrada.",
        };

        private void CargarPdca()
        {
            AccionesNc.Clear();
            // With no saved non-conformity there are no actions, and the step is always
            // Planificar.
            if (_ncId is not { } id)
            {
                NcPaso = "Planificar";
                ReincidenciasTxt = "";
                VerificacionGuardada = "";
                return;
            }
            var acciones = CalidadService.AccionesDe(id);
            foreach (var a in acciones) AccionesNc.Add(new AccionNcRow { A = a });

            var causa = CalidadService.CausaDe(id);
            // Prefers the saved root cause. Falls back to the unsaved text in the box, so the step
            // already shows progress while the user is typing.
            NcPaso = CalidadService.PasoPdca(_ncEstaAbierta,
                causa.CausaRaiz.Length > 0 ? causa.CausaRaiz : NcCausaRaiz,
                acciones.Count, acciones.Count(a => a.Hecha), causa.Eficaz);

            // Si desde la última acción volvió a pasar, aquí se ve el
            // número de veces.
            var (ultima, veces, dias) = CalidadService.Reincidencias(id);
            var eficaz = causa.Eficaz;
            // null `ultima` means no completed last action yet. `veces` counts the repeats since
            // that date. `dias` is only shown when there were none.
            ReincidenciasTxt = ultima switch
            {
                null => "Cuando todas las acciones estén hechas, aquí se ve si el problema volvió a pasar.",
                _ when veces > 0 =>
                    $"Desde la última acción ({ultima:dd-MM-yyyy}) volvió a pasar {veces} {(veces == 1 ? "vez" : "veces")}: probablemente la causa era otra.",
                _ =>
                    $"Desde que se hizo la última acción ({ultima:dd-MM-yyyy}, hace {dias} días) no ha vuelto a pasar «{NcMotivo}»"
                    + $"{(NcEtapaSel is { Id: > 0 } e ? $" en {e.Nombre}" : "")}.",
            };

            // Empty when the check was never recorded. The saved note is added after a "·" only
            // when it is not empty.
            VerificacionGuardada = eficaz is { } ok
                ? $"{(ok ? "Verificado: funcionó" : "Verificado: NO funcionó")} ({causa.VerificadaEn:dd-MM-yyyy})"
                  + (causa.Verificacion.Length > 0 ? $" · {causa.Verificacion}" : "")
                : "";
        }

        /// <summary>Agrega una acción correctiva al PDCA de la no
        /// conformidad abierta.</summary>
        [RelayCommand]
        private void AgregarAccionNc()
        {
            if (_ncId is not { } id) { NcError = "Guarda primero la no conformidad."; return; }
            // The root cause is saved before the action. `CargarPdca` below reads the saved cause
            // to work out the step, so unsaved text would otherwise be lost.
            GuardarCausaSiExiste();
            var err = CalidadService.AgregarAccion(id, NuevaAccion, NuevaAccionResponsable, NuevaAccionFecha);
            if (err != null) { NcError = err; return; }
            NcError = "";
            NuevaAccion = "";
            NuevaAccionResponsable = "";
            NuevaAccionFecha = null;
            CargarPdca();
            CargarNoConformidades();
        }

        /// <summary>Marca (o desmarca) una acción como hecha.</summary>
        public void AlternarAccion(AccionNcRow r)
        {
            CalidadService.MarcarAccion(r.A.Id, !r.Hecha);
            CargarPdca();
            CargarNoConformidades();
        }

        public void QuitarAccion(AccionNcRow r)
        {
            CalidadService.QuitarAccion(r.A.Id);
            CargarPdca();
            CargarNoConformidades();
        }

        /// <summary>Anota que las acciones funcionaron, con lo escrito
        /// en «Verificación».</summary>
        [RelayCommand]
        private void Funciono() => VerificarNc(true);

        /// <summary>Anota que las acciones NO funcionaron: vuelve a
        /// Planificar para buscar otra causa o aplicar otra acción.</summary>
        [RelayCommand]
        private void NoFunciono() => VerificarNc(false);

        private void VerificarNc(bool eficaz)
        {
            if (_ncId is not { } id) return;
            var err = CalidadService.VerificarNc(id, eficaz, VerificacionTxt);
            if (err != null) { NcError = err; return; }
            // A failed check leaves the message on screen, because the user must go back to
            // Planificar.
            NcError = eficaz ? "" : "Anotado que no funcionó: vuelve a Planificar (revisa la causa raíz y agrega otra acción).";
            VerificacionTxt = "";
            CargarPdca();
            CargarNoConformidades();
        }

        /// <summary>Actuar: deja el estándar y cierra la no conformidad.</summary>
        [RelayCommand]
        private void Estandarizar()
        {
            if (_ncId is not { } id) return;
            // The cause is saved first so it is stored before the non-conformity is closed.
            GuardarCausaSiExiste();
            var err = CalidadService.EstandarizarYCerrar(id, EstandarTxt);
            if (err != null) { NcError = err; return; }
            NcAbierta = false;
            CargarNoConformidades();
            Analizar();
            Aviso("No conformidad cerrada: lo que funcionó quedó como estándar.", false);
        }

        /// <summary>Guarda lo escrito en «Causa raíz» (los porqués y las
        /// categorías), si la no conformidad ya existe.</summary>
        private void GuardarCausaSiExiste()
        {
            if (_ncId is not { } id) return;
            CalidadService.GuardarCausa(id,
                new[] { Porque1, Porque2, Porque3, Porque4, Porque5 },
                NcCausaRaiz, NcCategoria?.Clave ?? "", IshikawaDatos());
        }

        // --------------- no conformidades de proceso ------------------
        public List<ComboItem> OrdenesNc => new List<ComboItem> { Ninguno }.Concat(Ordenes).ToList();
        public List<ComboItem> EtapasNc => new List<ComboItem> { Ninguno }.Concat(Etapas).ToList();

        public string NcTitulo => _ncId.HasValue ? "No conformidad" : "Nueva no conformidad";
        public bool NcExiste => _ncId.HasValue;
        public bool NcPuedeCerrar => _ncId.HasValue && _ncEstaAbierta;
        public bool NcPuedeReabrir => _ncId.HasValue && !_ncEstaAbierta;

        [RelayCommand]
        private void NuevaNc()
        {
            _ncId = null;
            _ncEstaAbierta = true;
            NcOrdenSel = Ninguno;
            NcEtapaSel = Ninguno;
            NcProductoSel = Ninguno;
            NcMotivo = "";
            NcDescripcion = "";
            NcCantidadTxt = "";
            NcAccion = Acciones[0];
            NcCierre = "";
            CargarCausa(null);
            AbrirNc();
        }

        public void EditarNc(NoConformidadRow r)
        {
            _ncId = r.N.Id;
            _ncEstaAbierta = r.N.Abierta;
            // `Ninguno` stands for "none" with id 0. A null order, stage or product id is matched
            // as 0 so it selects `Ninguno`.
            NcOrdenSel = OrdenesNc.FirstOrDefault(o => o.Id == (r.N.OrdenId ?? 0)) ?? Ninguno;
            NcEtapaSel = EtapasNc.FirstOrDefault(o => o.Id == (r.N.EtapaId ?? 0)) ?? Ninguno;
            NcProductoSel = Productos.FirstOrDefault(o => o.Id == (r.N.ProductoId ?? 0)) ?? Ninguno;
            NcMotivo = r.N.Motivo;
            NcDescripcion = r.N.Descripcion;
            // A quantity of 0 is shown as empty. Saving empty text stores 0 again, so the value
            // survives a round trip.
            NcCantidadTxt = r.N.Cantidad > 0 ? r.N.Cantidad.ToString("0.###", InvComun.Cl) : "";
            NcAccion = Acciones.FirstOrDefault(a => a.Valor == r.N.Accion) ?? Acciones[0];
            NcCierre = r.N.Cierre;
            CargarCausa(r.N.Id);
            AbrirNc();
        }

        /// <summary>Carga o deja en blanco las cinco preguntas, la causa
        /// raíz y las seis categorías de Ishikawa: nueva no conformidad
        /// o editada. Lo que no se haya escrito sale vacío.</summary>
        private void CargarCausa(long? id)
        {
            var causa = id is { } n ? CalidadService.CausaDe(n) : null;
            var w = causa?.Porques ?? Array.Empty<string>();
            Porque1 = w.ElementAtOrDefault(0) ?? "";
            Porque2 = w.ElementAtOrDefault(1) ?? "";
            Porque3 = w.ElementAtOrDefault(2) ?? "";
            Porque4 = w.ElementAtOrDefault(3) ?? "";
            Porque5 = w.ElementAtOrDefault(4) ?? "";
            NcCausaRaiz = causa?.CausaRaiz ?? "";
            // Falls back to the first category when nothing is saved or the saved key is no longer
            // in the list.
            NcCategoria = Categorias.FirstOrDefault(k => k.Clave == (causa?.Categoria ?? ""))
                          ?? Categorias[0];

            // Las seis cajas del pez: lo que estaba escrito vuelve a salir,
            // con sus líneas (una por pregunta).
            var ishikawa = CalidadService.Categorias6M.Select(
                k => causa is not null && causa.Ishikawa.TryGetValue(k.Codigo, out var l)
                     ? string.Join("\n", l) : "").ToArray();
            Ish0 = ishikawa[0];
            Ish1 = ishikawa[1];
            Ish2 = ishikawa[2];
            Ish3 = ishikawa[3];
            Ish4 = ishikawa[4];
            Ish5 = ishikawa[5];

            NuevaAccion = "";
            NuevaAccionResponsable = "";
            // A new action's due date defaults to one week from today.
            NuevaAccionFecha = DateTime.Today.AddDays(7);
            VerificacionTxt = "";
            EstandarTxt = "";
            NcPestania = 0;
            CargarPdca();
        }

        private void AbrirNc()
        {
            NcError = "";
            // These are computed from `_ncId` and `_ncEstaAbierta`. They don't raise change events
            // on their own, so the form is told here before it opens.
            foreach (var p in new[] { nameof(NcTitulo), nameof(NcExiste), nameof(NcPuedeCerrar),
                                      nameof(NcPuedeReabrir), nameof(OrdenesNc), nameof(EtapasNc) })
                OnPropertyChanged(p);
            NcAbierta = true;
        }

        [RelayCommand]
        private void GuardarNc()
        {
            var cant = 0d;
            if (NcCantidadTxt.Trim().Length > 0 && !InvComun.LeerNumero(NcCantidadTxt, out cant))
            { NcError = "La cantidad debe ser un número."; return; }
            // Ids of 0 or below, which is `Ninguno`, are sent as null. Empty quantity text is sent
            // as 0.
            var err = CalidadService.GuardarNoConformidad(
                _ncId, NcOrdenSel?.Id is > 0 and var o ? o : null,
                NcEtapaSel?.Id is > 0 and var e ? e : null,
                NcProductoSel?.Id is > 0 and var p ? p : null,
                NcMotivo, NcDescripcion, cant, NcAccion?.Valor ?? "REPROCESO");
            if (err != null) { NcError = err; return; }
            // Only writes when `_ncId` already had a value. For a new non-conformity it is still
            // null here, so nothing from the root-cause tab is written on this save.
            GuardarCausaSiExiste();
            NcAbierta = false;
            // Si nació desde una señal, queda vinculada a ella.
            if (_senalParaNc.HasValue)
            {
                using var c = Db.Open();
                // For a new non-conformity `_ncId` is still null, and the id is taken as the
                // highest in the whole table. This is read right after the save, so the link to
                // the signal goes to the row just written.
                VincularNcConSenal(_ncId
                    ?? Db.Scalar<long?>(c, "SELECT MAX(id) FROM fabrica_no_conformidades"));
            }
            CargarNoConformidades();
            Analizar();
            Aviso("No conformidad guardada.", false);
        }

        /// <summary>Cierra la no conformidad dejando escrita la acción
        /// tomada.</summary>
        [RelayCommand]
        private void CerrarNoConformidad()
        {
            if (_ncId is not { } id) return;
            var err = CalidadService.CerrarNoConformidad(id, NcCierre);
            if (err != null) { NcError = err; return; }
            NcAbierta = false;
            CargarNoConformidades();
            Analizar();
            Aviso("No conformidad cerrada con su acción correctiva.", false);
        }

        [RelayCommand]
        private void ReabrirNc()
        {
            if (_ncId is not { } id) return;
            CalidadService.ReabrirNoConformidad(id);
            // The form is closed after reopening, and the list and analysis are reloaded with the
            // new state.
            NcAbierta = false;
            CargarNoConformidades();
            Analizar();
        }

        /// <summary>Elimina la no conformidad abierta.</summary>
        [RelayCommand]
        private void EliminarNc()
        {
            if (_ncId is not { } id) return;
            CalidadService.QuitarNoConformidad(id);
            NcAbierta = false;
            CargarNoConformidades();
            Analizar();
            Aviso("No conformidad eliminada.", false);
        }

        [RelayCommand]
        private void CerrarNc()
        {
            NcAbierta = false;
            // Closing without saving drops the pending link to the signal, so a later
            // non-conformity is not tied to it.
            _senalParaNc = null;
        }

        // --------------- carta SPC -----------------------
        // Los límites y la carta están en SpcService.

        /// <summary>Hay una carta elegida.</summary>
        public bool CartaSpcElegida => CartaSpc is not null;

        /// <summary>Se pueden fijar los límites: hay carta y no estaban
        /// fijados.</summary>
        public bool PuedeFijarSpc => CartaSpc?.L is { Fijos: false };

        /// <summary>Hay límites fijados que se pueden soltar.</summary>
        public bool PuedeSoltarSpc => CartaSpc?.L is { Fijos: true };
    }
}
