/*
 * Drives three modal flows on top of the imported Contratos service. The first is the list of
 * saved contract templates, with a text filter and create, edit and two-step delete. The second is
 * the single contract of one worker, with save, printing the on-screen text as a draft PDF, and
 * attaching or opening the signed PDF. The third is a generator that fills a chosen template with
 * worker, company, branch and typed values to build a preview. Every write action first checks
 * PuedeEditar. Each flow reports through its own message and error-flag pair: the flag is set to
 * true before validation and set back to false only on success. The worker id from AbrirContrato
 * must be set before saving or opening the generator, and AbrirGenerador must run before the
 * selection handlers have any data to work with.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using static PrivoRix.Services.Contratos;

namespace PrivoRix.ViewModels
{
    /// <summary>
    /// Contratos de la pestaña de un trabajador: <c>Utils.php?c=Contratos</c> de Gescom web. Un trabajador tiene
    /// como mucho un contrato. Desde aquí se ve y edita el contrato (texto libre), se adjunta el PDF firmado y se
    /// imprime un borrador; las plantillas guardadas se gestionan en su propia sección del men&uacute;.
    /// </summary>
    public partial class ContratosViewModel : ViewModelBase
    {
        /// <summary>
        /// Permiso de mantenimiento de trabajadores: el mismo de las pestañas y de las herramientas de
        /// exportación/importación del servicio (todo ello pertenece a Recursos Humanos).
        /// </summary>
        public const string Permiso = "cfg_personal";

        /// <summary>
        /// Shared text for every write action refused because PuedeEditar is false.
        /// </summary>
        private const string SinPermiso = "No tienes permiso para administrar contratos (Recursos Humanos).";

        /// <summary>
        /// Asked of Session on each read and never cached. Saving, deleting, attaching and opening
        /// the generator all check it before calling the service. Printing the draft and viewing
        /// the PDF do not.
        /// </summary>
        public bool PuedeEditar => Session.HasPerm(Permiso);

        public ContratosViewModel()
        {
            // Loads templates synchronously when the object is built, so Plantillas is already
            // filled when the view first binds.
            CargarPlantillas();
        }

        // ------------------------------------------------------------------ Plantillas (sección del menú).

        public ObservableCollection<PlantillaContratoFila> Plantillas { get; } = [];

        /// <summary>
        /// Unfiltered copy of the templates. Plantillas is rebuilt from it on every filter change,
        /// so filtering never calls the service again.
        /// </summary>
        private readonly List<PlantillaContratoFila> _plantillasTodas = [];

        /// <summary>
        /// Every change runs OnFiltroPlantillasChanged, so the list filters as the user types.
        /// </summary>
        [ObservableProperty] private string _filtroPlantillas = "";
        /// <summary>
        /// Built once per instance from the static Marcadores list. GroupBy keeps categories in the
        /// order they first appear, and each entry is converted with Item.
        /// </summary>
        public List<GrupoMarcadores> GruposMarcadores { get; } = Marcadores
            .GroupBy(m => m.Categoria)
            .Select(g => new GrupoMarcadores { Categoria = g.Key, Items = g.Select(Item).ToList() })
            .ToList();
        /// <summary>
        /// The same marker items as a flat list, in source order, for a combo box.
        /// </summary>
        public List<MarcadorContratoItem> MarcadoresCombo { get; } = Marcadores.Select(Item).ToList();
        /// <summary>
        /// Each quick block is projected to a BloqueRapido with its code, label and text.
        /// </summary>
        public List<BloqueRapido> BloquesRapidos { get; } = Bloques
            .Select(b => new BloqueRapido(b.Codigo, b.Etiqueta, b.Texto)).ToList();
        public List<string> FormatosTexto { get; } = ["Normal", "MAYÚSCULAS", "minúsculas"];


        /// <summary>
        /// Message shown at list level, used by the save and delete results. PlantillaMsg is used
        /// instead for messages inside the template modal.
        /// </summary>
        [ObservableProperty] private string _plantillasMsg = "";

        [ObservableProperty] private bool _plantillasEsError;

        /// <summary>
        /// Converts a service marker into a display item. Its badge background comes from FondoDe,
        /// based on where the marker's value comes from.
        /// </summary>
        private static MarcadorContratoItem Item(Marcador m) => new()
        {
            Categoria = m.Categoria,
            Etiqueta = m.Etiqueta,
            Texto = m.Texto,
            Insignia = m.Insignia,
            FondoInsignia = FondoDe(m.Fuente)
        };

        /// <summary>
        /// Picks a badge brush from the marker's source: "manual" uses the amber palette brush,
        /// "empresa" and "sucursal" get a colour parsed on each call, and any other value falls
        /// back to grey.
        /// </summary>
        private static IBrush FondoDe(string fuente) => fuente switch
        {
            "manual" => Paleta.FondoAmbar,
            "empresa" => new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#330078D4")),
            "sucursal" => new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#3300A3B4")),
            _ => Paleta.FondoGris,
        };

        partial void OnFiltroPlantillasChanged(string value) => FiltrarPlantillas();

        // Ventana modal de plantilla (nueva o editar). PlantillaId = 0 significa "crear nueva".

        [ObservableProperty] private bool _modalPlantillaAbierto;
        /// <summary>
        /// PlantillaTitulo treats any value of 0 or less as a new template.
        /// </summary>
        [ObservableProperty] private long _plantillaId;   // 0 = nueva plantilla
        [ObservableProperty] private string _plantillaNombre = "";
        [ObservableProperty] private string _plantillaDescripcion = "";
        [ObservableProperty] private string _plantillaContenido = "";
        [ObservableProperty] private string _plantillaMsg = "";
        [ObservableProperty] private bool _plantillaEsError;

        /// <summary>
        /// Has no backing field. OnPlantillaIdChanged raises its change notification whenever the
        /// id changes.
        /// </summary>
        public string PlantillaTitulo => PlantillaId <= 0 ? "Nueva plantilla" : "Editar plantilla";

        partial void OnPlantillaIdChanged(long value) => OnPropertyChanged(nameof(PlantillaTitulo));

        /// <summary>
        /// Computed on each read from the three modal flags, so it is true while any modal is
        /// showing.
        /// </summary>
        public bool HayModalAbierto => ModalPlantillaAbierto || ModalContratoAbierto || ModalGeneradorAbierto;

        /// <summary>
        /// Cierra el modal superior: primero el del generador, luego el del contrato y, por último, el de la
        /// plantilla. Devuelve <c>false</c> si no había ninguno abierto. Lo usa la tecla Escape.
        /// </summary>
        public bool CerrarModalSuperior()
        {
            // The checks run from the top layer down, so one Escape press closes only one layer,
            // starting with the generator.
            if (ModalGeneradorAbierto) { ModalGeneradorAbierto = false; return true; }
            if (ModalContratoAbierto) { ModalContratoAbierto = false; return true; }
            if (ModalPlantillaAbierto) { ModalPlantillaAbierto = false; return true; }
            return false;
        }

        /// <summary>
        /// Copies every service template into a row and then reapplies the current filter, so after
        /// a save or delete the visible list still respects what the user typed.
        /// </summary>
        public void CargarPlantillas()
        {
            _plantillasTodas.Clear();
            foreach (var p in ListarPlantillas())
                _plantillasTodas.Add(new PlantillaContratoFila
                {
                    Id = p.Id,
                    Nombre = p.Nombre,
                    Descripcion = p.Descripcion,
                    Contenido = p.Contenido,
                    Actualizado = p.Actualizado,
                });
            FiltrarPlantillas();
        }

        /// <summary>
        /// Matches the trimmed filter, ignoring case, as a substring of either the name or the
        /// description. An empty filter shows every row. For example, " lab " becomes "lab" and
        /// matches a row named "Contrato laboral".
        /// </summary>
        private void FiltrarPlantillas()
        {
            var f = FiltroPlantillas.Trim();
            Plantillas.Clear();
            foreach (var p in _plantillasTodas)
                if (f.Length == 0 ||
                    p.Nombre.Contains(f, StringComparison.OrdinalIgnoreCase) ||
                    p.Descripcion.Contains(f, StringComparison.OrdinalIgnoreCase))
                    Plantillas.Add(p);
        }

        /// <summary>
        /// Resets the id to 0 before opening, so the next save creates a template instead of
        /// updating the last one edited.
        /// </summary>
        [RelayCommand]
        private void NuevaPlantilla()
        {
            LimpiarFormularioPlantilla();
            PlantillaMsg = "";
            ModalPlantillaAbierto = true;
        }

        /// <summary>
        /// Leaves the modal open but resets the id to 0. Saving after clearing creates a new
        /// template rather than overwriting the one that was being edited.
        /// </summary>
        [RelayCommand]
        private void LimpiarPlantilla()
        {
            LimpiarFormularioPlantilla();
            PlantillaMsg = "";
        }

        /// <summary>
        /// Touches only the four form fields. Callers set the message and the modal flag
        /// themselves.
        /// </summary>
        private void LimpiarFormularioPlantilla()
        {
            PlantillaId = 0;
            PlantillaNombre = "";
            PlantillaDescripcion = "";
            PlantillaContenido = "";
        }

        /// <summary>
        /// Cancels any pending delete confirmation. It copies the row into the form fields, so
        /// edits do not change the row until a save and a reload.
        /// </summary>
        public void EditarPlantilla(PlantillaContratoFila fila)
        {
            _eliminarPendiente = 0;
            PlantillaId = fila.Id;
            PlantillaNombre = fila.Nombre;
            PlantillaDescripcion = fila.Descripcion;
            PlantillaContenido = fila.Contenido;
            PlantillaMsg = "";
            ModalPlantillaAbierto = true;
        }

        /// <summary>
        /// Leaves the form values in place. NuevaPlantilla and EditarPlantilla overwrite them on
        /// the next opening.
        /// </summary>
        [RelayCommand]
        private void CerrarModalPlantilla()
        {
            ModalPlantillaAbierto = false;
        }

        [RelayCommand]
        private void GuardarPlantilla()
        {
            // Set to error before validating, so every early return shows its message as an error.
            // On success the modal message is just emptied.
            PlantillaEsError = true;
            if (!PuedeEditar) { PlantillaMsg = SinPermiso; return; }

            // Only the error in the returned tuple is used. PlantillaId is passed unchanged, so 0
            // goes to the service as a new template.
            var (_, error) = PrivoRix.Services.Contratos.GuardarPlantilla(PlantillaId, PlantillaNombre, PlantillaDescripcion, PlantillaContenido);
            if (error is not null) { PlantillaMsg = error; return; }

            // On success the order is: clear the form, close the modal, reload the list, then
            // report through the list-level message, because the modal is no longer visible.
            LimpiarFormularioPlantilla();
            PlantillaMsg = "";
            ModalPlantillaAbierto = false;
            CargarPlantillas();
            PlantillasEsError = false;
            PlantillasMsg = "Plantilla guardada correctamente.";
        }

        /// <summary>Id de la plantilla pendiente de confirmar su borrado (se confirma con una segunda pulsación).</summary>
        private long _eliminarPendiente;

        /// <summary>
        /// Delete needs two presses on the same row. The first press stores the row id and asks for
        /// confirmation, and the second deletes it. Example: pressing row 5 stores 5, pressing row
        /// 7 replaces it with 7, and only a second press on row 7 deletes row 7.
        /// </summary>
        public void EliminarPlantilla(PlantillaContratoFila fila)
        {
            PlantillasEsError = true;
            // Permission is checked before anything is stored, so a refused user never reaches the
            // confirmation step.
            if (!PuedeEditar) { PlantillasMsg = SinPermiso; return; }

            if (_eliminarPendiente != fila.Id)
            {
                _eliminarPendiente = fila.Id;
                PlantillasMsg = $"¿Eliminar esta plantilla ({fila.Nombre})? Esta acción no se puede deshacer. Vuelve a pulsar la papelera para confirmar.";
                return;
            }
            // The pending id is cleared before calling the service. If the delete fails, a new
            // attempt needs two presses again.
            _eliminarPendiente = 0;

            var error = BorrarPlantilla(fila.Id);
            // When the service reports an error the list is not reloaded and keeps its current
            // rows.
            if (error is not null) { PlantillasMsg = $"Error: {error}"; return; }
            CargarPlantillas();
            PlantillasEsError = false;
            PlantillasMsg = "Plantilla eliminada.";
        }

        // ------------------------------------------------------------------ Contrato del trabajador.

        [ObservableProperty] private bool _modalContratoAbierto;
        /// <summary>
        /// Id of the worker whose contract is open. Saving and opening the generator both require
        /// it to be greater than 0.
        /// </summary>
        [ObservableProperty] private long _contratoPersonalId;
        /// <summary>
        /// "—" is the placeholder for an unknown name. CargarContrato only replaces the name while
        /// it still holds this value.
        /// </summary>
        [ObservableProperty] private string _contratoTrabajador = "—";
        /// <summary>
        /// 0 means no saved contract. Saving then sends null so the service creates one, and
        /// attaching or viewing a PDF is refused.
        /// </summary>
        [ObservableProperty] private long _contratoId;
        [ObservableProperty] private string _contratoTitulo = "";
        [ObservableProperty] private string _contratoPlantilla = "";
        [ObservableProperty] private string _contratoSucursal = "";
        [ObservableProperty] private bool _contratoFirmado;
        [ObservableProperty] private string _contratoInfo = "";
        [ObservableProperty] private string _contratoContenido = "";
        [ObservableProperty] private string _contratoArchivoLabel = "";
        [ObservableProperty] private bool _contratoTienePdf;
        [ObservableProperty] private string _contratoActualizado = "";
        [ObservableProperty] private string _contratoMsg = "";
        [ObservableProperty] private bool _contratoEsError;

        /// <summary>Escritos por la carga: qu&eacute; plantilla gener&oacute; el borrador actual, de d&oacute;nde
        /// se obtuvo la sucursal y qu&eacute; PDF firmado hay guardado. Se conservan al guardar para que no se pierdan.</summary>
        private long? _contratoPlantillaId;
        private long? _contratoSucursalId;
        private string _contratoArchivoPdf = "";
        /// <summary>
        /// Manual values loaded with the contract and sent back unchanged on save, so edits made in
        /// this modal do not lose them.
        /// </summary>
        private Dictionary<string, string> _contratoManuales = [];

        /// <summary>
        /// Recomputed on each read. OnContratoTrabajadorChanged raises its notification whenever
        /// the name changes.
        /// </summary>
        public string ContratoEncabezado => "Contrato de " + ContratoTrabajador;

        partial void OnContratoTrabajadorChanged(string value) => OnPropertyChanged(nameof(ContratoEncabezado));

        /// <summary>
        /// Abre el contrato del trabajador indicado; sin un trabajador guardado solo muestra el aviso.
        /// </summary>
        public void AbrirContrato(long personalId, string nombre)
        {
            // An id of 0 or less only sets the warning. The modal stays closed and the fields from
            // any previous contract are not touched.
            ContratoMsg = "";
            if (personalId <= 0)
            {
                ContratoEsError = true;
                ContratoMsg = "Debes seleccionar un trabajador guardado para ver su contrato.";
                return;
            }
            ContratoPersonalId = personalId;
            // A blank name becomes "—", so CargarContrato can fill in the name stored in the
            // contract.
            ContratoTrabajador = string.IsNullOrWhiteSpace(nombre) ? "—" : nombre.Trim();

            // The contract is loaded before the modal opens, so the modal never shows stale data.
            CargarContrato();
            ModalContratoAbierto = true;
        }

        /// <summary>
        /// Recarga el contrato. Sin <c>contratoId</c> lista el del trabajador; con uno, ese mismo registro
        /// (lo usan el guardado y la adjunción del PDF para volver a pintar el estado actual).
        /// </summary>
        private void CargarContrato(long? contratoId = null)
        {
            // Without an id the service looks up the worker's contract, and with one it loads that
            // exact record.
            var c = ObtenerContrato(ContratoPersonalId, contratoId);
            // When there is no contract, every visible field and all hidden saved state are reset.
            // Otherwise the previous worker's template, branch, PDF name or manual values could be
            // sent with the next save.
            if (c is null)
            {
                ContratoId = 0;
                ContratoTitulo = "";
                ContratoPlantilla = "";
                ContratoSucursal = "";
                ContratoFirmado = false;
                ContratoContenido = "";
                ContratoInfo = "Aún no existe un contrato guardado. Puedes pegarlo aquí y presionar Guardar, o generarlo desde una plantilla.";
                ContratoActualizado = "Aún no hay un contrato guardado.";
                ContratoArchivoLabel = "Aún no se ha subido un PDF. Puedes adjuntarlo desde aquí una vez guardado el contrato.";
                ContratoTienePdf = false;
                _contratoPlantillaId = null;
                _contratoSucursalId = null;
                _contratoArchivoPdf = "";
                _contratoManuales = [];
                return;
            }

            // Only replaces the "—" placeholder, never a name given by the caller.
            if (c.TrabajadorNombre.Length > 0 && ContratoTrabajador == "—")
                ContratoTrabajador = c.TrabajadorNombre;

            ContratoId = c.Id;
            ContratoTitulo = c.Titulo;
            ContratoPlantilla = c.PlantillaNombre;
            ContratoSucursal = c.SucursalNombre;
            ContratoFirmado = c.EsFirmado;
            ContratoContenido = c.Contenido;
            ContratoInfo = "Si editas el texto recuerda guardar los cambios.";
            // An empty UpdatedAt gives an empty label. Any other value is formatted with
            // FechaHora.
            ContratoActualizado = c.UpdatedAt.Length > 0 ? "Última actualización: " + FechaHora(c.UpdatedAt) : "";
            ContratoTienePdf = c.TienePdf;
            // Three cases. TienePdf means the file is stored locally and can be opened. A file
            // name without TienePdf means the file was recorded elsewhere and is not on this
            // machine. No file name at all means nothing has been uploaded yet.
            ContratoArchivoLabel = c.TienePdf
                ? "Se ha cargado un archivo (" + c.ArchivoPdf + "). Pulsa «Ver PDF» para revisarlo."
                : c.ArchivoPdf.Length > 0
                    ? "El PDF firmado quedó en Gescom web (" + c.ArchivoPdf + ") y no está guardado en este equipo. Puedes adjuntarlo de nuevo."
                    : "Aún no se ha subido un PDF. Puedes adjuntarlo desde aquí.";
            // The hidden state is refreshed from the record, so the next save sends back exactly
            // what was stored.
            _contratoPlantillaId = c.PlantillaId;
            _contratoSucursalId = c.SucursalId;
            _contratoArchivoPdf = c.ArchivoPdf;
            _contratoManuales = c.ManualValues;
        }

        [RelayCommand]
        private void CerrarModalContrato()
        {
            ModalContratoAbierto = false;
        }

        [RelayCommand]
        private void GuardarContrato()
        {
            ContratoEsError = true;
            if (!PuedeEditar) { ContratoMsg = SinPermiso; return; }
            // Checks run in this order: permission, then worker, then content. Content that is
            // only whitespace is refused, but the content sent to the service is not trimmed.
            if (ContratoPersonalId <= 0) { ContratoMsg = "No hay trabajador seleccionado."; return; }
            if (ContratoContenido.Trim().Length == 0)
            {
                ContratoMsg = "El contenido del contrato no puede quedar vacío.";
                return;
            }

            // A ContratoId of 0 is sent as null, which creates a contract. Any other value updates
            // that record. The status sent is always either "firmado" or "borrador".
            var (id, error) = PrivoRix.Services.Contratos.GuardarContrato(ContratoPersonalId, ContratoId > 0 ? ContratoId : null, new DatosGuardar
            {
                Contenido = ContratoContenido,
                Titulo = ContratoTitulo,
                // Si hay un PDF firmado adjunto pasa a firmado, sea cual sea el check.
                Estado = ContratoFirmado || _contratoArchivoPdf.Length > 0 ? "firmado" : "borrador",
                PlantillaId = _contratoPlantillaId,
                SucursalId = _contratoSucursalId,
                ArchivoPdf = _contratoArchivoPdf,
                ManualValues = _contratoManuales,
            });
            if (error is not null) { ContratoMsg = error; return; }

            // Reloads the record by the id the service returned. A newly created contract then
            // gets its ContratoId, which is what lets AdjuntarPdf go ahead afterwards.
            CargarContrato(id);
            ContratoEsError = false;
            ContratoMsg = "Contrato guardado correctamente.";
        }

        [RelayCommand]
        private void ImprimirBorrador()
        {
            // No permission check and no need for a saved contract. Any text that is not blank can
            // be printed.
            ContratoEsError = true;
            if (ContratoContenido.Trim().Length == 0)
            {
                ContratoMsg = "No hay contenido para imprimir.";
                return;
            }
            try
            {
                // La rama local de Utils.php?c=Contratos&a=ajaxContratoImprimir: imprime el texto tal cual está en
                // pantalla (estando sin guardar, el actual) con la cabecera de la empresa y el nombre del trabajador.
                var empresa = Empresa();
                // The title is the trimmed ContratoTitulo when it has content. Otherwise it is
                // "Contrato " plus the worker name, for example "Contrato —" when the name is
                // unknown.
                var archivo = ContratoPdf.Generar(
                    ContratoTitulo.Trim().Length > 0 ? ContratoTitulo.Trim() : ("Contrato " + ContratoTrabajador).Trim(),
                    ContratoContenido,
                    empresa.Nombre,
                    empresa.Direccion,
                    ContratoTrabajador);
                // Opens the generated file with the system's default application, then reports
                // only the file name together with the name of the downloads folder.
                Plataforma.AbrirEnSistema(archivo);
                ContratoEsError = false;
                ContratoMsg = "PDF guardado en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(archivo);
            }
            catch (Exception ex)
            {
                // Every exception is written to Bitacora and its message is shown. ContratoEsError
                // stays true in this case.
                Bitacora.Escribir("ContratosViewModel.ImprimirBorrador", ex);
                ContratoMsg = "No se pudo generar el PDF: " + ex.Message;
            }
        }

        /// <summary>
        /// Equivale a Utils.php?c=Contratos&amp;a=ajaxContratoAdjuntarPdf: pide el PDF firmado y lo adjunta al
        /// contrato guardado.
        /// </summary>
        [RelayCommand]
        private async Task AdjuntarPdf()
        {
            ContratoEsError = true;
            // Permission and a saved contract are checked before the file dialog opens, so the
            // user is not asked for a file that would then be refused.
            if (!PuedeEditar) { ContratoMsg = SinPermiso; return; }
            if (ContratoId <= 0)
            {
                ContratoMsg = "Debes guardar el contrato antes de adjuntar un PDF.";
                return;
            }

            var ruta = await Plataforma.ElegirArchivo("Contrato firmado (PDF)", "pdf");
            // Cancelling the dialog returns an empty path. That clears the message instead of
            // showing an error.
            if (string.IsNullOrEmpty(ruta))
            {
                ContratoMsg = "";
                return;
            }
            AdjuntarPdfDesde(ruta);
        }

        /// <summary>
        /// Adjunta el PDF elegido (por el di&aacute;logo o arrastrado a la zona) al contrato guardado, igual que la
        /// opci&oacute;n «Subir PDF» de la web.
        /// </summary>
        public void AdjuntarPdfDesde(string ruta)
        {
            // The checks are repeated here because this public method is also called directly for
            // dropped files, without going through the command.
            ContratoEsError = true;
            if (!PuedeEditar) { ContratoMsg = SinPermiso; return; }
            if (ContratoId <= 0)
            {
                ContratoMsg = "Debes guardar el contrato antes de adjuntar un PDF.";
                return;
            }
            // The service receives the contract id and the file path. Any error it returns is
            // shown with an "Error: " prefix.
            var error = PrivoRix.Services.Contratos.AdjuntarPdf(ContratoId, ruta);
            if (error is not null) { ContratoMsg = "Error: " + error; return; }

            // Reloading updates TienePdf, the file label and the stored PDF name. The next save
            // then marks the contract as "firmado".
            CargarContrato(ContratoId);
            ContratoEsError = false;
            ContratoMsg = "PDF adjuntado correctamente.";
        }

        [RelayCommand]
        private void VerPdf()
        {
            ContratoEsError = true;
            // Needs both a saved contract and a PDF stored on this machine. Permission is not
            // checked here.
            if (ContratoId <= 0 || !ContratoTienePdf)
            {
                ContratoMsg = "Este contrato no tiene un PDF firmado guardado en este equipo.";
                return;
            }
            // The service writes a copy under the suggested name. A null file is handled like an
            // error, and gets a generic message if the service gave none.
            var (archivo, error) = DescargarPdf(ContratoId, ("Contrato firmado " + ContratoTrabajador).Trim());
            if (error is not null || archivo is null)
            {
                ContratoMsg = error ?? "No se pudo guardar el PDF.";
                return;
            }
            Plataforma.AbrirEnSistema(archivo);
            ContratoEsError = false;
            ContratoMsg = "PDF guardado en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(archivo);
        }

        // ------------------------------------------------------------------ Generador (ajaxContratosGenerador).

        [ObservableProperty] private bool _modalGeneradorAbierto;
        /// <summary>
        /// Changing this runs OnGenPlantillaSelChanged, which rebuilds the manual fields and the
        /// preview.
        /// </summary>
        [ObservableProperty] private ComboItem? _genPlantillaSel;
        [ObservableProperty] private ComboItem? _genSucursalSel;
        [ObservableProperty] private string _genPreview = "";
        /// <summary>
        /// Empty-list message for the detected markers. ActualizarGenerador empties it once a
        /// selected template has markers.
        /// </summary>
        [ObservableProperty] private string _genDetectadosVacio = "Selecciona una plantilla para ver los marcadores.";
        [ObservableProperty] private string _genManualesVacio = "Selecciona una plantilla para continuar.";
        [ObservableProperty] private string _genMsg = "";
        [ObservableProperty] private bool _genEsError;

        public ObservableCollection<ComboItem> GenPlantillas { get; } = [];
        public ObservableCollection<ComboItem> GenSucursales { get; } = [];
        public ObservableCollection<MarcadorDetectado> GenDetectados { get; } = [];
        public ObservableCollection<CampoManualContrato> GenManuales { get; } = [];

        /// <summary>
        /// Templates captured when the generator opens. Selections are looked up here by id, and
        /// the list is empty before the first opening.
        /// </summary>
        private List<Plantilla> _genCache = [];
        private List<DatosSucursal> _genSucursalesDatos = [];
        /// <summary>
        /// Stays null until AbrirGenerador fills it. It is read only after a template is found in
        /// _genCache, which AbrirGenerador is also the only one to fill.
        /// </summary>
        private DatosTrabajador _genTrabajador = null!;
        private DatosEmpresa _genEmpresa = null!;
        /// <summary>
        /// Marker keys taken from the selected template's content. OnGenPlantillaSelChanged
        /// replaces them on every template change.
        /// </summary>
        private List<string> _genMarcadores = [];

        /// <summary>
        /// Equivale a ajaxContratosGenerador: prepara el desplegable de plantillas y el de sucursales y abre el
        /// modal. El trabajador se toma del contrato cargado (el id mandatorio de la llamada original).
        /// </summary>
        [RelayCommand]
        private void AbrirGenerador()
        {
            ContratoEsError = true;
            if (!PuedeEditar) { ContratoMsg = SinPermiso; return; }
            if (ContratoPersonalId <= 0)
            {
                ContratoMsg = "Debes seleccionar un trabajador guardado para ver su contrato.";
                return;
            }

            // Templates are fetched again on each opening. With none saved the modal stays closed
            // and the message says why.
            _genCache = ListarPlantillas();
            if (_genCache.Count == 0)
            {
                ContratoMsg = "No hay plantillas de contrato guardadas. Crea una antes de generar contratos.";
                return;
            }
            ContratoMsg = "";

            // Worker, company and branch data are fetched once per opening. Changes made to that
            // data elsewhere only show after reopening.
            _genTrabajador = Trabajador(ContratoPersonalId);
            _genEmpresa = Empresa();
            _genSucursalesDatos = Sucursales();

            GenPlantillas.Clear();
            // The placeholder uses Id 0, the same value the lookups fall back to when there is no
            // selection.
            GenPlantillas.Add(new ComboItem(0, "Selecciona una plantilla..."));
            foreach (var p in _genCache) GenPlantillas.Add(new ComboItem(p.Id, p.Nombre));

            GenSucursales.Clear();
            GenSucursales.Add(new ComboItem(0, "Seleccione una sucursal..."));
            foreach (var s in _genSucursalesDatos) GenSucursales.Add(new ComboItem(s.Id, s.Nombre));

            // Clearing the manual fields first means OnGenPlantillaSelChanged finds no earlier
            // values, so nothing typed in a previous session carries over.
            _genMarcadores = [];
            GenManuales.Clear();
            GenDetectados.Clear();
            GenPreview = "";
            GenMsg = "";

            // Setting the selections raises their handlers only if the new value differs from the
            // old one. ActualizarGenerador is therefore called explicitly so the view is refreshed
            // in either case.
            GenPlantillaSel = GenPlantillas[0];
            GenSucursalSel = GenSucursales[0];
            ActualizarGenerador();
            ModalGeneradorAbierto = true;
        }

        [RelayCommand]
        private void CerrarGenerador() => ModalGeneradorAbierto = false;

        /// <summary>
        /// Keys are compared ignoring case, so ResolverValor finds a typed value whatever casing
        /// the marker uses.
        /// </summary>
        private Dictionary<string, string> ManualesGenerador() =>
            GenManuales.ToDictionary(c => c.Clave, c => c.Valor, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null when the placeholder or no branch is selected. ResolverValor and Reemplazar
        /// then receive no branch.
        /// </summary>
        private DatosSucursal? SucursalGenerador() =>
            _genSucursalesDatos.FirstOrDefault(s => s.Id == (GenSucursalSel?.Id ?? 0));

        /// <summary>
        /// Rehace los marcadores detectados y la previsualización con la plantilla, la sucursal y los campos
        /// manuales actuales.
        /// </summary>
        private void ActualizarGenerador()
        {
            // When no template matches, the preview is cleared and the lists show their
            // empty-state texts. Manual fields are not touched here.
            var plantilla = _genCache.FirstOrDefault(p => p.Id == (GenPlantillaSel?.Id ?? 0));
            GenDetectados.Clear();
            if (plantilla is null)
            {
                GenPreview = "";
                GenDetectadosVacio = "Selecciona una plantilla para ver los marcadores detectados.";
                GenManualesVacio = "Selecciona una plantilla para continuar.";
                return;
            }

            var manuales = ManualesGenerador();
            var sucursal = SucursalGenerador();

            foreach (var marcador in _genMarcadores)
            {
                // For each marker the code works out its source, resolves its value and builds a
                // badge. A marker is marked pending only when its value is empty and the user can
                // still supply it. Example: a branch marker with the placeholder branch selected
                // resolves to "", so it is pending.
                var fuente = FuenteDe(marcador);
                var valor = ResolverValor(marcador, _genTrabajador, _genEmpresa, sucursal, manuales);
                GenDetectados.Add(new MarcadorDetectado
                {
                    Clave = marcador,
                    Etiqueta = EtiquetaDe(marcador),
                    Insignia = InsigniaDe(fuente),
                    FondoInsignia = FondoDe(fuente),
                    Valor = valor,
                    Pendiente = valor.Length == 0 && (fuente == "manual" || fuente == "sucursal"),
                });
            }
            // Each empty-state text is cleared as soon as its list has content.
            GenDetectadosVacio = _genMarcadores.Count == 0 ? "La plantilla no tiene marcadores." : "";
            GenManualesVacio = GenManuales.Count == 0 ? "Todos los campos se completan automáticamente." : "";

            // The preview replaces the markers in the template text using the same worker,
            // company, branch and manual data used for the detected list.
            GenPreview = Reemplazar(plantilla.Contenido, _genTrabajador, _genEmpresa, sucursal, manuales);
        }

        /// <summary>Cambio de plantilla: rehace la lista de campos manuales (conservando lo ya escrito).</summary>
        partial void OnGenPlantillaSelChanged(ComboItem? value)
        {
            // Earlier values are saved by exact key before the fields are cleared. Switching to
            // another template that uses the same manual marker brings back what was typed for it.
            var manualesPrevios = GenManuales.ToDictionary(c => c.Clave, c => c.Valor);
            GenManuales.Clear();

            var plantilla = _genCache.FirstOrDefault(p => p.Id == (value?.Id ?? 0));
            // When the template is not found, for example the placeholder, there are no markers
            // and so no manual fields.
            _genMarcadores = plantilla is not null ? ExtraerMarcadores(plantilla.Contenido) : [];
            // Only markers whose source is "manual" get an input field. AlCambiar points at
            // ActualizarGenerador, so typing in a field refreshes the preview.
            foreach (var marcador in _genMarcadores.Where(m => FuenteDe(m) == "manual"))
                GenManuales.Add(new CampoManualContrato
                {
                    Clave = marcador,
                    Etiqueta = EtiquetaDe(marcador),
                    Valor = manualesPrevios.GetValueOrDefault(marcador, ""),
                    AlCambiar = ActualizarGenerador,
                });

            // Refreshes once after the fields are rebuilt, so the detected list and the preview
            // match the new template.
            ActualizarGenerador();
        }

        /// <summary>Cambio de sucursal: refresca los marcadores que vienen de ella (código, teléfonos…).</summary>
        partial void OnGenSucursalSelChanged(ComboItem? value) => ActualizarGenerador();
    }
}
