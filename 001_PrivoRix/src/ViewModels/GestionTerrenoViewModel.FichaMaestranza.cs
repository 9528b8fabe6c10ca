/*
 * Drives the workshop orders and material requisitions of the land-management view model, mostly
 * by asking for confirmation, calling TerrenoService, reloading with Cargar and reporting through
 * Aviso. A review panel (the Rv members) depends on AbrirRevision having set _rvOrden and
 * _rvArmado, because GuardarRv reads both. A detail sheet (the FichaMz and F members) depends on
 * AbrirFichaMaestranza having set _fichaMzId, which every sheet command then uses. After each
 * change on the sheet, RefrescarFichaMz rereads the order from the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using static PrivoRix.Services.Plataforma;
using static PrivoRix.ViewModels.TerrenoComun;

namespace PrivoRix.ViewModels;

public partial class GestionTerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // Las fotos de la revisión; el visor se lee al usarlo.
    public FotosFormulario RvFotos => _rvFotos ??= new FotosFormulario(3, () => Visor,
        "Foto de la revisión");
    /// <summary>
    /// Reading this also creates RvFotos the first time, through the lazy getter above.
    /// </summary>
    public bool RvHayFotos => RvFotos.HayFotos;

    public void PedirEntregarRequisicion(RequisicionRow q)
    {
        // When the row says it cannot be delivered, the method returns silently with no message.
        if (!q.PuedeEntregar)
            return;
        // The question depends on the case: a non-empty Ordenes means the cost comes from the
        // purchase order; otherwise an ObraId above 0 means stock leaves the warehouse; otherwise
        // no stock moves.
        string pregunta = q.Q.Ordenes.Length > 0
            ? $"¿Marcar entregada la requisición {q.NumeroTxt}? Su material viene de la orden de compra {q.Q.Ordenes}: " +
              "entra al costo de la obra al recibir la orden, aquí solo se cierra."
            : q.Q.ObraId is > 0
                ? $"¿Entregar la requisición {q.NumeroTxt}? Los materiales salen de la bodega y quedan en el costo de {q.Obra}, a nombre " +
                  $"de {q.Solicitante}."
                : $"¿Marcar entregada la requisición {q.NumeroTxt}? No tiene obra: no mueve stock.";
        Confirmar(pregunta, "Entregar", () =>
        {
            // The service returns how many materials left the warehouse, plus an error text.
            // Cargar runs before either message, so the list is current even when the call failed.
            var (salieron, error) = TerrenoService.EntregarRequisicion(q.Q.Id);
            Cargar();
            if (error != null)
                Aviso(error, enRojo: true);
            else
            {
                Aviso(salieron > 0 ? $"Requisición entregada: {salieron} materiales salieron de la bodega." : "Requisición entregada.",
                    enRojo: false);
                // Lo que salió cruza a la obra como guía de despacho.
                if (salieron > 0)
                    Confirmar("¿Emitir la guía de despacho de esta entrega?", "Emitir guía", () =>
                    {
                        // Only lines with a ProductoId above 0 go on the dispatch guide, each as
                        // "code · description" with its quantity.
                        AbrirGuia(q.Q.ObraId, q.Q.Lineas
                            .Where(l => l.ProductoId is > 0)
                            .Select(l => (l.Codigo + " · " + l.Descripcion, l.Cantidad)).ToList(), "Traslado a obra");
                        // The guide's withdrawals are remembered only when there is a work site; a
                        // missing requester becomes 0.
                        if (q.Q.ObraId is > 0)
                            _retirosDeLaGuia = (q.Q.ObraId!.Value, DateTime.Today, q.Q.SolicitanteId ?? 0);
                    });
            }
        });
    }

    public void PedirAnularRequisicion(RequisicionRow q)
    {
        if (!q.PuedeAnular)
            return;
        Confirmar($"¿Anular la requisición {q.NumeroTxt}?", "Anular", () =>
        {
            string? error = TerrenoService.AnularRequisicion(q.Q.Id);
            Cargar();
            // A null error means success: the neutral message shows, not in red.
            Aviso(error ?? "Requisición anulada.", enRojo: error != null);
        });
    }

    // Lo que sigue para esa orden, en un toque. Si la etapa es de revisión, abre la revisión.
    public void SiguientePaso(OrdenMaestranzaRow m)
    {
        if (!m.TieneSiguiente)
            return;
        switch (m.M.Estado)
        {
            // This guarded case has to come before the plain "ABIERTA" case, or orders at a review
            // stage would be advanced without a review. Any state not listed does nothing.
            case "ABIERTA" when m.EnRevision:
                AbrirRevision(m);
                break;
            case "ABIERTA":
                PedirAvanzarMaestranza(m);
                break;
            case "TERMINADA":
                PedirDespacharMaestranza(m);
                break;
            case "DESPACHADA":
                Confirmar($"¿Las piezas de {m.NumeroTxt} ya llegaron a {m.Obra}? Quedan por armar.", "Sí, llegaron", () =>
                {
                    string? error = TerrenoService.RecibirEnObra(m.M.Id);
                    Cargar();
                    Aviso(error ?? $"{m.NumeroTxt} recibida en la obra: falta armarla y revisar el armado.", enRojo: error != null);
                });
                break;
            // For "EN_OBRA", AbrirRevision sets _rvArmado, so this opens the review of the
            // assembly rather than a workshop stage.
            case "EN_OBRA":
                AbrirRevision(m);
                break;
        }
    }

    public void PedirAvanzarMaestranza(OrdenMaestranzaRow m)
    {
        if (!m.PuedeAvanzar)
            return;
        Confirmar($"¿Pasar {m.NumeroTxt} de «{m.EtapaTxt}» a «{m.SiguienteTxt}»?", "Pasar de etapa", () =>
        {
            // Only the error, Item2, of the returned tuple is used; the second argument is passed
            // as an empty string.
            string? error = TerrenoService.AvanzarEtapaMaestranza(m.M.Id, "").Item2;
            Cargar();
            Aviso(error ?? $"{m.NumeroTxt} pasó a «{m.SiguienteTxt}».", enRojo: error != null);
        });
    }

    public void VerInformeMaestranza(OrdenMaestranzaRow m)
    {
        // Only a report file is produced, so the list is not reloaded.
        string? error = TerrenoService.AbrirInformeMaestranza(m.M.Id);
        Aviso(error ?? $"Informe técnico de {m.NumeroTxt} guardado en {Carpetas.DescargasNombre}.", enRojo: error != null);
    }

    public void AbrirRevision(OrdenMaestranzaRow m)
    {
        // Orders at the site normally cannot advance, so editors still get in for the assembly
        // review because of the second half of the guard.
        _rvArmado = m.M.Estado == "EN_OBRA";
        if (!m.PuedeAvanzar && !(_rvArmado && PuedeEditar))
            return;
        _rvOrden = m.M.Id;
        RvTitulo = _rvArmado ? "Revisión del armado en la obra" : "Revisión · " + m.EtapaTxt;
        RvSub = $"{m.NumeroTxt} · {m.Descripcion} · {m.Obra}";
        // PropertyChanged is raised explicitly after the reviewer list is replaced.
        RvRevisores = TerrenoService.Trabajadores(true).Select(t => t.Nombre).ToList();
        OnPropertyChanged(nameof(RvRevisores));
        // The reviewer is prefilled from the last review that the query returns for this order, or
        // left empty if there is none.
        using (var cn = Db.Open())
            RvRevisor = TerrenoService.Revisiones(cn, null, null, 0, m.M.Id).LastOrDefault()?.Revisor ?? "";
        // Resetting to the first result means the panel opens on the option that GuardarRv treats
        // as approval.
        RvResultado = RvResultados[0];
        RvObservacion = "";
        RvError = "";
        RvFotos.Limpiar();
        RvAbierta = true;
    }

    public void SumarFotoRv(string ruta)
    {
        // A rejected photo leaves the panel open and shows RvFotos' own error.
        if (!RvFotos.Sumar(ruta))
        {
            RvError = RvFotos.Error;
            return;
        }
        RvError = "";
    }

    [RelayCommand]
    private void CerrarRv() => RvAbierta = false;

    [RelayCommand]
    private void GuardarRv()
    {
        // Approval is exactly "the first entry of RvResultados is selected"; any other entry
        // counts as observations.
        bool apr = RvResultado == RvResultados[0];
        if (_rvArmado)
        {
            // For the assembly, the returned state is "ARMADA" when it was approved, and the
            // message is chosen by it.
            var (_, est, eA) = TerrenoService.RegistrarArmado(_rvOrden, apr, RvObservacion, RvRevisor,
                RvFotos.ParaGuardar());
            // On error the panel stays open with the message and nothing is reloaded.
            if (eA != null)
            {
                RvError = eA;
                return;
            }
            RvAbierta = false;
            Cargar();
            Aviso(est == "ARMADA" ? "Armado aprobado: las piezas quedaron armadas en la obra."
                : "Armado con observaciones: sigue por armar hasta que se corrija.", enRojo: false);
            return;
        }
        // The returned etapa is the stage the order is in after the review; it is named in the
        // approval message.
        var (_, etapa, error) = TerrenoService.RegistrarRevision(_rvOrden, apr, RvObservacion, RvRevisor,
            RvFotos.ParaGuardar());
        if (error != null)
        {
            RvError = error;
            return;
        }
        RvAbierta = false;
        Cargar();
        Aviso(apr
            ? "Revisión aprobada. La orden está en «" + TerrenoService.NombreEtapaTaller(etapa) + "»."
            : "Revisión con observaciones anotada: la orden sigue en esta etapa hasta que se corrija y se apruebe.", enRojo: false);
    }

    // Abre las fotos de la revisión en el visor; quien puede editar las marca y se guardan con esa revisión.
    public void VerFotosRevision(RevisionTallerRow r)
    {
        try
        {
            // Photos are read by table name and review id; each comes with the key used to save it
            // back.
            List<(string Clave, FotoGuardada F)> fs;
            using (var cn = Db.Open())
                fs = FotosMarcadas.LeerTodas(cn, "terr_maestranza_revisiones", r.R.Id);
            if (fs.Count == 0)
            {
                Aviso("Esa revisión no tiene fotos.", enRojo: true);
                return;
            }
            string titulo = "Revisión: " + r.Etapa + " · " + r.Estado.ToLowerInvariant();
            string sub = $"{r.Orden} · {r.MomentoTxt} · revisó {r.Revisor}";
            // Photos are numbered from 1, and only the first one carries the review's observation
            // as its caption.
            var ps = fs.Select((f, i) => new FotoParaMarcar($"Foto {i + 1}",
                i == 0 && r.Observacion.Length > 0 ? r.Observacion : "",
                f.F.Original, f.F.Marcas, f.F.Observacion, f.Clave));
            // Users who cannot edit only view. Editors get a callback that saves each photo
            // flagged as changed that has a string key, then reloads.
            if (!PuedeEditar)
                Visor.AbrirParaVer(titulo, sub, ps, 0);
            else
                Visor.AbrirParaMarcar(titulo, sub, ps, 0, cambiadas =>
                {
                    using var cn2 = Db.Open();
                    foreach (var v in cambiadas.Where(v => v.Cambiada && v.Clave is string))
                        FotosMarcadas.Guardar(cn2, "terr_maestranza_revisiones", r.R.Id, (string)v.Clave,
                            v.ParaGuardar());
                    Cargar();
                    return null;
                });
        }
        catch (Exception ex)
        {
            // Any exception while reading or opening the photos ends up here as a red message.
            Aviso("No se pudieron abrir las fotos: " + ex.Message, enRojo: true);
        }
    }

    public void AbrirFichaMaestranza(OrdenMaestranzaRow m)
    {
        // The id must be set before the refresh, which reads it. The true argument loads the saved
        // complexity and analysis into the fields.
        _fichaMzId = m.M.Id;
        FzNota = "";
        FzMotivo = "";
        FichaMzError = "";
        FichaMzAviso = "";
        RefrescarFichaMz(true);
        FichaMzAbierta = true;
    }

    // Se relee lo que hay en la base y se rearma el panel: nada de valores copiados, así no se
    // muestra nunca algo que ya no existe o cambió desde otro lado. conTextos es false al refrescar
    // tras guardar, para no pisar lo que el usuario está escribiendo.
    private void RefrescarFichaMz(bool conTextos)
    {
        using var cn = Db.Open();
        // The order is looked up by _fichaMzId alone; if it no longer exists, the sheet is closed.
        var m = TerrenoService.OrdenesMaestranza(cn, null, null, 0, _fichaMzId, false).FirstOrDefault();
        if (m == null)
        {
            FichaMzAbierta = false;
            return;
        }
        FichaMzTitulo = $"OM N° {m.Numero} · {m.Descripcion}";
        // Open orders show their stage name and others their state name, with the due date as
        // dd-MM-yyyy when there is one.
        FichaMzSub = m.Obra + " · " + (m.Abierta ? TerrenoService.NombreEtapaTaller(m.Etapa) : m.NombreEstado)
            + (m.Requerida is { } req ? $" · plazo de entrega {req:dd-MM-yyyy}" : "");
        // Collapsing double spaces covers an empty unit: quantity 2, unit "" and "placa" gives "2
        // placa", which becomes "2 placa".
        FichaMzPiezas = string.Join("\n", m.Piezas.Select(p => $"{Cant(p.Cantidad)} {p.Unidad} {p.Descripcion}".Replace("  ", " ")));
        // Editing needs permission and an order that is not "ANULADA"; QuitarAdjunto checks this
        // flag.
        FichaMzEditable = PuedeEditar && m.Estado != "ANULADA";
        if (conTextos)
        {
            FComplejidad = m.Complejidad;
            FAnalisis = m.Analisis;
        }
        // Las etapas del taller + las tres de la obra. En cualquier otro estado la ficha no marca ninguna.
        var pasos = TerrenoService.EtapasTaller.Select(e => (e.Nombre, e.EsRevision))
            .Concat(new[] { ("Despacho a la obra", false), ("Llegada a la obra", false), ("Armado en la obra", true) }).ToList();
        // Maps the state to the index of the current step in pasos: workshop orders use their
        // stage position, later states the fixed indices 12 to 15, and any other state -1.
        int actual = m.Estado switch
        {
            "ABIERTA" => TerrenoService.PosicionEtapa(m.Etapa),
            "TERMINADA" => 12,
            "DESPACHADA" => 13,
            "EN_OBRA" => 14,
            "ARMADA" => 15,
            _ => -1
        };
        // For actual = 13, steps 0–12 are marked HECHO, step 13 ACTUAL and the rest PENDIENTE; for
        // -1 every step is PENDIENTE.
        FPasos.Clear();
        for (int i = 0; i < pasos.Count; i++)
            FPasos.Add(new PasoFicha
            {
                Numero = i + 1, Nombre = pasos[i].Item1, EsRevision = pasos[i].Item2,
                Estado = actual < 0 ? "PENDIENTE" : i < actual ? "HECHO" : i == actual ? "ACTUAL" : "PENDIENTE"
            });
        // A temporary row is built so the sheet's next-step button follows the same rules as the
        // list rows.
        var fila = new OrdenMaestranzaRow { M = m, PuedeEditar = PuedeEditar, VerCostos = VerCostos };
        FHaySiguiente = fila.TieneSiguiente;
        FSiguiente = fila.SiguienteAccion;
        FAdjuntos.Clear();
        foreach (var adj in TerrenoService.AdjuntosTaller(cn, m.Id))
            FAdjuntos.Add(new AdjuntoTallerRow { A = adj });
        FRecorrido.Clear();
        // The history is shown in the reverse of the order the service returns it.
        foreach (var px in TerrenoService.RecorridoTaller(cn, m.Id).AsEnumerable().Reverse())
            FRecorrido.Add($"{px.Momento:dd-MM HH:mm} · {(px.Tipo == "NOTA" ? "Anotación: " : "")}{px.Texto}"
                + (px.Quien.Length > 0 ? " · " + px.Quien : ""));
    }

    [RelayCommand]
    private void CerrarFichaMz()
    {
        FichaMzAbierta = false;
        // The list is reloaded on close so changes made in the sheet show up there.
        Cargar();
    }

    // El botón de la ficha: hace el siguiente paso de la orden.
    [RelayCommand]
    private void FichaSiguiente()
    {
        // Primero se relee: el botón puede haberse apretado con la ficha abierta hace minutos.
        Cargar();
        // The order is found again in the freshly loaded list; if it is gone, nothing happens and
        // the sheet stays open.
        var m = Maestranza.FirstOrDefault(x => x.M.Id == _fichaMzId);
        if (m == null)
            return;
        FichaMzAbierta = false;
        SiguientePaso(m);
    }

    [RelayCommand]
    private void GuardarFichaMz()
    {
        // On error the typed texts stay as they are, so the user can correct and retry.
        string? error = TerrenoService.GuardarAnalisisMaestranza(_fichaMzId, FComplejidad, FAnalisis);
        if (error != null)
        {
            FichaMzError = error;
            return;
        }
        FichaMzError = "";
        FichaMzAviso = "Análisis guardado.";
        // The false argument keeps what the user is typing instead of overwriting it with the
        // saved values.
        RefrescarFichaMz(false);
    }

    [RelayCommand]
    private void AgregarNotaMz()
    {
        string? error = TerrenoService.AgregarNotaMaestranza(_fichaMzId, FzNota);
        if (error != null)
        {
            FichaMzError = error;
            return;
        }
        FzNota = "";
        FichaMzError = "";
        FichaMzAviso = "Anotación agregada.";
        RefrescarFichaMz(false);
    }

    // Adjunta planos y documentos a la orden abierta en la ficha.
    public void AdjuntarAFicha(IEnumerable<string> rutas)
    {
        // Files are attached one by one, and the loop stops at the first error. Earlier files stay
        // attached: with 3 files where the second fails, n is 1, the message is "Archivo
        // adjuntado." and the error shows too.
        int n = 0;
        var avisos = new List<string>();
        foreach (string ruta in rutas)
        {
            var (_, error, aviso) = TerrenoService.AdjuntarAMaestranza(_fichaMzId, ruta);
            if (error != null)
            {
                FichaMzError = error;
                break;
            }
            if (aviso.Length > 0)
                avisos.Add(aviso);
            n++;
        }
        if (n > 0)
            FichaMzAviso = (n == 1 ? "Archivo adjuntado." : $"{n} archivos adjuntados.")
                + (avisos.Count > 0 ? " " + string.Join(" ", avisos) : "");
        // The sheet is refreshed even if nothing was attached, so the error and the list stay in
        // step.
        RefrescarFichaMz(false);
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task AdjuntarArchivoMz()
    {
        try
        {
            FichaMzError = "";
            // Extensions are given comma-separated; nothing is attached unless at least one file
            // is chosen.
            var rutas = await ElegirArchivos("Planos y documentos de la orden",
                "pdf,dwg,dxf,jpg,jpeg,png,xlsx,xls,docx,doc,zip,step,stp,skp");
            if (rutas.Count > 0)
                AdjuntarAFicha(rutas);
        }
        catch (Exception ex)
        {
            FichaMzError = "No se pudo adjuntar: " + ex.Message;
        }
    }

    // Abre el documento: desde la nube si está allí, si no desde este computador.
    public void AbrirAdjunto(AdjuntoTallerRow a)
    {
        if (a.A.EnLaNube)
        {
            // A null result from opening becomes "", which clears any earlier error.
            FichaMzError = PrivoRix.Services.Adjuntos.Abrir(a.A.Id) ?? "";
            return;
        }
        // A file not in the cloud is opened only if it exists on this computer.
        if (!a.A.Existe)
        {
            FichaMzError = "Este archivo pesa demasiado para viajar y quedó en el computador donde se adjuntó.";
            return;
        }
        try
        {
            AbrirEnSistema(a.A.Ruta);
        }
        catch (Exception ex)
        {
            FichaMzError = "No se pudo abrir: " + ex.Message;
        }
    }

    public void QuitarAdjunto(AdjuntoTallerRow a)
    {
        // FichaMzEditable comes from the last refresh; without it the removal is ignored silently.
        if (!FichaMzEditable)
            return;
        string? error = TerrenoService.QuitarAdjuntoTaller(a.A.Id);
        FichaMzError = error ?? "";
        RefrescarFichaMz(false);
    }

    [RelayCommand]
    private void RetrocederEtapaMz()
    {
        // The typed reason is passed along, and the returned stage is the one the order went back
        // to.
        var (etapa, error) = TerrenoService.RetrocederEtapaMaestranza(_fichaMzId, FzMotivo);
        if (error != null)
        {
            FichaMzError = error;
            return;
        }
        FzMotivo = "";
        FichaMzError = "";
        FichaMzAviso = "La orden volvió a «" + TerrenoService.NombreEtapaTaller(etapa) + "».";
        RefrescarFichaMz(false);
    }

    [RelayCommand]
    private void InformeFichaMz()
    {
        // Unlike VerInformeMaestranza, the result is shown on the sheet; the success note is set
        // only when there is no error.
        string? error = TerrenoService.AbrirInformeMaestranza(_fichaMzId);
        FichaMzError = error ?? "";
        if (error == null)
            FichaMzAviso = "Informe técnico guardado en " + Carpetas.DescargasNombre + ".";
    }
}
