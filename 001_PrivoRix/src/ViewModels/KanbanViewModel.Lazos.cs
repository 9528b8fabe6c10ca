/*
 * Runs a kanban screen. Cargar fetches every loop from KanbanService, sorts them into Lazos and
 * recomputes the KPI strings. Each action (scan, empty, replenish, print) calls the service,
 * reloads on success and reports through Aviso. A separate form ("ficha") edits one loop: it
 * offers product search, a proposed lead time and a card-count calculation, then saves or deletes
 * the loop. The field _id tells a new loop (null) from an existing one. FichaAbierta also turns
 * off automatic refresh while the form is open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels
{
    public partial class KanbanViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        /// <summary>
        /// Names the four tables this view reports to IEnVivo as the ones it watches.
        /// </summary>
        public IReadOnlyCollection<string> TablasQueMira { get; } =
            new[] { "fabrica_kanban", "fabrica_kanban_senales", "produccion_ordenes", "fabrica_oc" };

        public ObservableCollection<LazoKanbanRow> Lazos { get; } = new();

        [ObservableProperty] private string _kpiLazos = "0", _kpiVacias = "0", _kpiReponiendo = "0", _kpiCriticos = "0";
        [ObservableProperty] private bool _sinLazos;
        [ObservableProperty] private string _escaneo = "", _estado = "";
        [ObservableProperty] private bool _estadoEsError;

        /// <summary>
        /// Loads right away, so the list and the KPIs are filled as soon as the view model exists.
        /// </summary>
        public KanbanViewModel() => Cargar();

        /// <summary>
        /// Reports false while the form is open, so automatic refreshes are held off during
        /// editing.
        /// </summary>
        public bool PuedeRefrescarSolo => !FichaAbierta;
        public void Refrescar() => Cargar();
        /// <summary>
        /// Sets the message and its error flag together; every action ends by calling it.
        /// </summary>
        private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

        [RelayCommand]
        private void Cargar()
        {
            // Inactive loops are fetched too, so they appear in the list and count toward the
            // other KPIs.
            var todos = KanbanService.Lazos(soloActivos: false);
            Lazos.Clear();
            // Critical loops come first, then the loops with the most empty cards, then by name.
            // For example, critical loops with 3 and 1 empty cards show in that order, ahead of
            // every non-critical loop.
            foreach (var l in todos.OrderByDescending(x => x.Critico).ThenByDescending(x => x.Vacias).ThenBy(x => x.Nombre))
                Lazos.Add(new LazoKanbanRow { L = l });

            // Only active loops count here, while KpiVacias, KpiReponiendo and KpiCriticos add up
            // every loop fetched.
            KpiLazos      = todos.Count(x => x.Activo).ToString();
            KpiVacias     = todos.Sum(x => x.Vacias).ToString();
            KpiReponiendo = todos.Sum(x => x.EnCurso).ToString();
            KpiCriticos   = todos.Count(x => x.Critico).ToString();
            // True only when the service returns no loops at all, inactive ones included.
            SinLazos      = todos.Count == 0;
        }

        [RelayCommand]
        private void Escanear()
        {
            // The typed code is captured and the box is cleared before the service call, so the
            // box is empty for the next scan even when the scan fails.
            var codigo = Escaneo;
            Escaneo = "";
            var (lazo, numero, error) = KanbanService.Escaneo(codigo);
            // On error nothing is reloaded and the list keeps its previous state.
            if (error != null) { Aviso(error, true); return; }
            Cargar();
            // If lazo is null, the name interpolates as empty text.
            Aviso($"Tarjeta {numero} de {lazo?.Nombre} vacía: queda por reponer.", false);
        }

        public void Vaciar(LazoKanbanRow r)
        {
            // The count that the service returns is shown as the number of the card that was
            // emptied.
            var (vacias, error) = KanbanService.Vaciar(r.L.Id);
            if (error != null) { Aviso(error, true); return; }
            Cargar();
            Aviso($"Tarjeta {vacias} de {r.Nombre} vacía: queda por reponer.", false);
        }

        public void Reponer(LazoKanbanRow r)
        {
            var (orden, error) = KanbanService.Reponer(r.L.Id);
            if (error != null) { Aviso(error, true); return; }
            Cargar();
            // Only "FABRICAR" gives the production-order message; any other origin is reported as
            // a draft purchase order.
            Aviso(r.L.Origen == "FABRICAR"
                    ? $"Orden de producción N° {orden} creada para {r.Nombre}: al terminarla, las tarjetas vuelven a «llenas»."
                    : $"Orden de compra N° {orden} (borrador) creada para {r.Nombre}: revísala y envíala en Órdenes de compra. Al recibirla, las tarjetas vuelven a «llenas».", false);
        }

        public void ImprimirTarjetas(LazoKanbanRow r)
        {
            var abierto = KanbanService.Tarjetas(r.L.Id, Carpetas.Descargas);
            // A null result means no file was generated, so nothing is opened.
            if (abierto == null) { Aviso("No se pudieron generar las tarjetas.", true); return; }
            PrivoRix.Services.Plataforma.AbrirEnSistema(abierto);
            Aviso($"Tarjetas de {r.Nombre} en Descargas (6 por hoja): una por contenedor, con su código para escanear.", false);
        }

        // ---------------- la ficha ----------------

        [ObservableProperty] private bool _fichaAbierta;
        [ObservableProperty] private string _fichaTitulo = "";
        [ObservableProperty] private string _buscarProducto = "";
        [ObservableProperty] private SugerenciaMov? _producto;
        [ObservableProperty] private string _cantidadTxt = "", _tarjetasTxt = "3", _ubicacion = "";
        [ObservableProperty] private bool _esCompra;
        [ObservableProperty] private string _plazoTxt = "2", _seguridadTxt = "20";
        [ObservableProperty] private bool _activo = true;
        [ObservableProperty] private string _sugerencia = "";
        [ObservableProperty] private string _fichaError = "";
        public ObservableCollection<SugerenciaMov> Sugerencias { get; } = new();
        /// <summary>
        /// Derived from _id and not raised automatically, so Nuevo and Editar notify it by hand
        /// after they change _id.
        /// </summary>
        public bool Existe => _id != null;
        public string ProductoTxt => Producto != null ? Producto.Texto : "Ningún producto elegido";
        /// <summary>
        /// Null while creating a loop; Editar sets it to the loop's id. GuardarFicha passes it to
        /// the service, and EliminarFicha needs it.
        /// </summary>
        private long? _id;

        partial void OnBuscarProductoChanged(string value)
        {
            // Every keystroke replaces the suggestions; text that is blank after trimming leaves
            // the list empty without querying.
            Sugerencias.Clear();
            var t = value.Trim();
            if (t.Length == 0) return;
            using var con = Db.Open();
            // Matches active products that track inventory by code or name substring. An exact
            // code match is ranked first, then results sort by name, up to 8. The unit is the
            // abbreviation if it isn't empty, else the unit name, else ''.
            foreach (var r in Db.Query(con,
                "SELECT p.id, p.codigo, p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad\n" +
                "  FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id\n" +
                " WHERE p.activo = 1 AND p.manejainventario = 1 AND (p.codigo LIKE '%' || $t || '%' OR p.nombre LIKE '%' || $t || '%')\n" +
                " ORDER BY (p.codigo = $t) DESC, p.nombre LIMIT 8", ("$t", t)))
                Sugerencias.Add(new SugerenciaMov
                {
                    Id = Convert.ToInt64(r["id"]), Codigo = Convert.ToString(r["codigo"]) ?? "",
                    Nombre = Convert.ToString(r["nombre"]) ?? "", Unidad = Convert.ToString(r["unidad"]) ?? "",
                });
        }

        /// <summary>
        /// ProductoTxt is computed from Producto, so it needs a manual change notice.
        /// </summary>
        partial void OnProductoChanged(SugerenciaMov? value) => OnPropertyChanged(nameof(ProductoTxt));

        /// <summary>
        /// Switching to a purchase kanban proposes a lead time for the chosen product.
        /// </summary>
        partial void OnEsCompraChanged(bool value) => ProponerPlazo();

        public void ElegirProducto(SugerenciaMov s)
        {
            Producto = s;
            BuscarProducto = "";
            Sugerencias.Clear();
            ProponerPlazo();
        }

        /// <summary>Propone como plazo los días que tarda en entregar el último proveedor del producto,
        /// según sus órdenes de compra. Solo aplica a los kanban de compra.</summary>
        private void ProponerPlazo()
        {
            // Nothing is done for production kanbans or before a product is chosen.
            if (!EsCompra || Producto == null) return;
            using var con = Db.Open();
            var prov = AbastecimientoService.UltimoProveedor(con, Producto.Id);
            // When no day count is available, PlazoTxt and Sugerencia keep their current values.
            if (AbastecimientoService.DiasDe(prov) is double dias)
            {
                // Rounds up: 4.2 days gives a lead time of "5", while the message shows 4.2.
                PlazoTxt = Math.Ceiling(dias).ToString();
                Sugerencia = $"{prov} demora {dias:0.#} días en entregar (según sus órdenes de compra).";
            }
        }

        [RelayCommand]
        private void Nuevo()
        {
            _id = null;
            FichaTitulo = "Nuevo kanban";
            Producto = null; BuscarProducto = "";
            // EsCompra is reset after Producto is cleared, so its change handler finds no product
            // and proposes nothing.
            CantidadTxt = ""; TarjetasTxt = "3"; EsCompra = false; Ubicacion = "";
            PlazoTxt = "2"; SeguridadTxt = "20"; Activo = true;
            Sugerencia = ""; FichaError = "";
            OnPropertyChanged(nameof(Existe));
            FichaAbierta = true;
        }

        public void Editar(LazoKanbanRow r)
        {
            _id = r.L.Id;
            FichaTitulo = "Kanban de " + r.Nombre;
            // The form is built from the row's data, so the product shows without a search.
            Producto = new SugerenciaMov
            {
                Id = r.L.ProductoId, Codigo = r.L.Codigo, Nombre = r.L.Nombre, Unidad = r.L.Unidad,
            };
            CantidadTxt = r.L.Cantidad.ToString("0.###", InvComun.Cl);
            TarjetasTxt = r.L.Tarjetas.ToString();
            EsCompra = r.L.Origen == "COMPRAR";
            Ubicacion = r.L.Ubicacion;
            PlazoTxt = r.L.PlazoDias.ToString();
            // The safety margin isn't read from the row; it always restarts at 20.
            SeguridadTxt = "20";
            Activo = r.L.Activo;
            Sugerencia = ""; FichaError = "";
            OnPropertyChanged(nameof(Existe));
            FichaAbierta = true;
        }

        [RelayCommand]
        private void CerrarFicha() => FichaAbierta = false;

        [RelayCommand]
        private void Calcular()
        {
            if (Producto == null) { FichaError = "Elige primero el producto."; return; }
            // The quantity per container must parse and be above zero.
            if (!InvComun.LeerNumero(CantidadTxt, out var cant) || cant <= 0) { FichaError = "Indica cuánto trae cada contenedor."; return; }
            // A lead time that doesn't parse becomes 0; the message then shows it as 1 day through
            // Math.Max.
            int.TryParse(PlazoTxt.Trim(), out var plazo);
            InvComun.LeerNumero(SeguridadTxt, out var seguro);
            var (diario, sugeridas) = KanbanService.Sugerir(Producto.Id, cant, plazo, seguro);
            FichaError = "";
            Sugerencia = diario <= 0
                ? "No hubo consumo en los últimos 30 días: parte con 2 tarjetas y ajusta con el uso."
                : $"Se consumen {diario.ToString("#,##0.##", InvComun.Cl)} {Producto.Unidad} por día. " +
                  $"Para {Math.Max(1, plazo)} días de reposición con {seguro:0} % de margen: {sugeridas} tarjetas (contando la que está en uso).";
            // The service's card count is applied even when there was no consumption and the
            // message recommends 2.
            TarjetasTxt = sugeridas.ToString();
        }

        [RelayCommand]
        private void GuardarFicha()
        {
            if (Producto == null) { FichaError = "Elige el producto."; return; }
            // Only the number format is checked here, with no positivity test like the one in
            // Calcular; any other rejection arrives as the service's error text.
            if (!InvComun.LeerNumero(CantidadTxt, out var cant)) { FichaError = "La cantidad por tarjeta debe ser un número."; return; }
            if (!int.TryParse(TarjetasTxt.Trim(), out var tarj)) { FichaError = "El número de tarjetas debe ser entero."; return; }
            if (!int.TryParse(PlazoTxt.Trim(), out var plazo)) { FichaError = "El plazo debe ser un número de días."; return; }

            // A null _id creates a new loop and a set one updates it; EsCompra picks the origin
            // string.
            var (_, error) = KanbanService.Guardar(_id, Producto.Id, cant, tarj,
                EsCompra ? "COMPRAR" : "FABRICAR", Ubicacion, plazo, Activo);
            // On error the form stays open and shows the message.
            if (error != null) { FichaError = error; return; }

            FichaAbierta = false;
            Cargar();
            Aviso($"Kanban de {Producto.Nombre} guardado. Imprime sus tarjetas y ponle una a cada contenedor.", false);
        }

        [RelayCommand]
        private void EliminarFicha()
        {
            // Does nothing for a loop that was never saved.
            if (_id is not { } id) return;
            var error = KanbanService.Eliminar(id);
            if (error != null) { FichaError = error; return; }
            FichaAbierta = false;
            Cargar();
            Aviso("Kanban eliminado.", false);
        }
    }
}
