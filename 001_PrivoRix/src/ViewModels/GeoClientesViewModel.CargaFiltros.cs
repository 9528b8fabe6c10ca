using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using Avalonia;
using Avalonia.Media.Imaging;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// Mapa Geo / Comercial (Android <c>geo_clientes_page.dart</c>).
///
/// Los clientes no traen coordenadas propias en la tabla de clientes: la posición legacy está
/// en <c>clientes.ubicacion_mapas</c> (un solo punto por cliente) o, si hubo georreferencia
/// múltiple, en <c>clientes_ubicaciones</c>. Se listan ambas fuentes y NO se sobreescribe nunca
/// la base de datos.
/// </summary>
public partial class GeoClientesViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>Consume ClientePendiente: encuadra el cliente y lo deja seleccionado.</summary>
    public void CentrarEnPendiente()
    {
        if (ClientePendiente is not { } id) return;
        ClientePendiente = null;

        // Only clients with at least one active location that was loaded are centred. Anyone else
        // gets a notice, and the pending id is already used up.
        if (!_ubicaciones.Any(u => u.ClienteId == id))
        {
            MostrarAviso("Este cliente no tiene ubicación en el mapa (o no está vigente).", false, true);
            return;
        }

        // Un filtro puesto antes no debe esconderlo: se limpia por completo.
        if (!_pinesClientes.Any(p => p.Datos is UbicacionGeo u && u.ClienteId == id))
        {
            // The guard flag is on while name and district text are cleared, so their change
            // handlers do not filter on their own. _filtroComuna is reset by hand because the flag
            // may have kept it from following ComunaTexto.
            _sincronizandoFiltros = true;
            FiltroNombre = "";
            ComunaTexto = "";
            _sincronizandoFiltros = false;
            _filtroComuna = "";
            FiltroCategoria = "all";
            // No reframe is asked for here, because the client's own frame is set just below.
            AplicarFiltros(false);
        }

        var pines = _pinesClientes.Where(p => p.Datos is UbicacionGeo u && u.ClienteId == id).ToList();
        if (pines.Count == 0) return;
        // The caja value can be taken directly, because pines has at least one point at this
        // stage.
        var caja = GeoCaja.De(pines.Select(p => p.Punto));
        Encuadre = pines.Count == 1
            ? new EncuadreMapa(caja.Value, 17, 0.2)
            : new EncuadreMapa(caja.Value, 17, 0.3);
        SeleccionarPin(pines[0]);
    }

    public void Cargar(bool encuadrar)
    {
        // One connection serves every load. Categories load before locations, so ClaveEstado and
        // ColorDe can look up _categorias when AplicarFiltros runs.
        using var cn = Db.Open();
        CargarCategorias(cn);
        CargarComunas(cn);
        CargarClientesRapidos(cn);
        CargarVendedores(cn);
        // Territories load before filters are applied, and the chosen zone is kept across reloads.
        CargarTerritorios(cn);
        CargarUbicaciones(cn);
        AplicarFiltros(encuadrar);
    }

    // ------------------------------------------------------------------ carga de datos

    private static string S(object? v) => v is null or DBNull ? "" : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Null and DBNull read as 0. Because of that, a missing categoria_id or comuna_id matches no
    /// category and no district.
    /// </summary>
    private static long L(object? v)   => v is null or DBNull ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
    private static double D(object? v) => v is null or DBNull ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);

    private void CargarCategorias(SqliteConnection cn)
    {
        var filas = Db.Query(cn,
            "SELECT id, name, color FROM categories WHERE borrado = 0 ORDER BY name COLLATE NOCASE");
        _categorias = filas.Select(r => (L(r["id"]), S(r["name"]), NormalizarColor(S(r["color"])))).ToList();
        CategoriasCombo = new List<ComboItem> { InvComun.Vacio("–") };
        CategoriasCombo.AddRange(_categorias.Select(c => new ComboItem(c.Id, $"{Emoji(c.Color)} {c.Nombre}")));
        OnPropertyChanged(nameof(CategoriasCombo));
    }

    private void CargarComunas(SqliteConnection cn)
    {
        // El Android solo trae las activas; si el campo "activo" no está puesto así en todas
        // las filas, el combo salía vacío aunque la tabla tuviera datos.
        var filas = Db.Query(cn,
            "SELECT id, comuna FROM comunas WHERE activo = 1 AND borrado = 0 ORDER BY comuna COLLATE NOCASE");
        _comunas = filas.Select(r => (L(r["id"]), S(r["comuna"]))).ToList();
        if (_comunas.Count == 0)
        {
            // Sin ninguna marcada como activa se muestran todas, para no dejar el desplegable vacío.
            filas = Db.Query(cn, "SELECT id, comuna FROM comunas WHERE borrado = 0 ORDER BY comuna COLLATE NOCASE");
            _comunas = filas.Select(r => (L(r["id"]), S(r["comuna"]))).ToList();
        }
        ComunasNombres = _comunas.Select(c => c.Item2).ToList();
        OnPropertyChanged(nameof(ComunasNombres));
    }

    private void CargarClientesRapidos(SqliteConnection cn)
    {
        var filas = Db.Query(cn,
            "SELECT id, razon_social FROM clientes WHERE estado = 'Activo' AND borrado = 0 ORDER BY razon_social");
        _clientesRapidos = filas.Select(r => (L(r["id"]), S(r["razon_social"]))).ToList();
    }

    private void CargarVendedores(SqliteConnection cn)
    {
        var filas = Db.Query(cn, "SELECT id, usuario FROM usuarios WHERE estado = 'Activo' AND borrado = 0 ORDER BY usuario COLLATE NOCASE");
        // The same fallback applies to salespeople. When none is 'Activo', every one that is not
        // deleted is listed.
        if (filas.Count == 0) filas = Db.Query(cn, "SELECT id, usuario FROM usuarios WHERE borrado = 0 ORDER BY usuario COLLATE NOCASE");
        Vendedores = filas.Select(r => new ComboItem(L(r["id"]), S(r["usuario"]))).ToList();
        OnPropertyChanged(nameof(Vendedores));
    }

    private void CargarUbicaciones(SqliteConnection cn)
    {
        _ubicaciones.Clear();
        // Fuente principal: clientes_ubicaciones (georreferencia múltiple nueva).
        var geodatos = Db.Query(cn, @"
            SELECT cu.id AS loc_id, cu.lat, cu.lng, cu.alias,
                   COALESCE(NULLIF(cu.color,''), cat.color) AS color, 
        cli.id AS cliente_id, cli.razon_social AS nombre, cli.contacto, cli.telefono, cli.email,
        cat.name AS categoria, cli.categoria_id, co.id AS comuna_id, co.comuna AS ciudad,
        COALESCE(cli.notas,'') AS nota
              FROM clientes_ubicaciones cu
              JOIN clientes cli ON cli.id = cu.cliente_id AND cli.borrado = 0
              LEFT JOIN categories cat ON cat.id = cli.categoria_id AND cat.borrado = 0
              LEFT JOIN comunas co ON co.id = cli.comuna_id
             WHERE cu.estado = 1 AND cu.borrado = 0 AND cli.estado = 'Activo'
             ORDER BY cli.razon_social, cu.id");
        foreach (var r in geodatos)
            _ubicaciones.Add(Leer(r, L(r["loc_id"]), D(r["lat"]), D(r["lng"]), S(r["alias"])));

        // Respaldo: puntos de clientes que aún viven en el campo legacy clientes.ubicacion_mapas.
        var respaldo = Db.Query(cn, @"
            SELECT cli.ubicacion_mapas, cat.color AS color, 
        cli.id AS cliente_id, cli.razon_social AS nombre, cli.contacto, cli.telefono, cli.email,
        cat.name AS categoria, cli.categoria_id, co.id AS comuna_id, co.comuna AS ciudad,
        COALESCE(cli.notas,'') AS nota
              FROM clientes cli
              LEFT JOIN categories cat ON cat.id = cli.categoria_id AND cat.borrado = 0
              LEFT JOIN comunas co ON co.id = cli.comuna_id
             WHERE cli.estado = 'Activo' AND cli.borrado = 0 AND trim(cli.ubicacion_mapas) <> ''
               AND NOT EXISTS (SELECT 1 FROM clientes_ubicaciones cu WHERE cu.cliente_id = cli.id)
             ORDER BY cli.razon_social");
        foreach (var r in respaldo)
        {
            var p = GeoMat.LeerCoordenadas(S(r["ubicacion_mapas"]));
            // Legacy text that cannot be read as coordinates gives no pin and raises no error.
            if (p is null) continue;
            _ubicaciones.Add(Leer(r, null, p.Value.Lat, p.Value.Lng, "Principal"));
        }
    }

    private static UbicacionGeo Leer(Dictionary<string, object?> r, long? locId, double lat, double lng, string alias) => new()
    {
        LocId = locId, Lat = lat, Lng = lng, Alias = alias,
        Color = NormalizarColor(S(r["color"])),
        ClienteId = L(r["cliente_id"]), Nombre = S(r["nombre"]), Contacto = S(r["contacto"]),
        Telefono = S(r["telefono"]), Email = S(r["email"]), Categoria = S(r["categoria"]),
        CategoriaId = L(r["categoria_id"]), ComunaId = L(r["comuna_id"]), Ciudad = S(r["ciudad"]),
        Nota = S(r["nota"]),
    };

    /// <summary>Territorios de venta (mapa y resumen).</summary>
    private void CargarTerritorios(SqliteConnection cn)
    {
        _territorios = new();
        foreach (var r in Db.Query(cn, @"
            SELECT t.id, t.nombre, t.vendedor_id, t.color, t.poligono, t.notas, COALESCE(u.usuario,'') AS vendedor_nombre
              FROM territorios_venta t
              LEFT JOIN usuarios u ON u.id = t.vendedor_id
             WHERE t.estado = 1 AND t.borrado = 0
             ORDER BY t.nombre"))
        {
            // A polygon that cannot be read becomes an empty point list. That territory is still
            // listed, but IrAZona cannot frame it.
            var puntos = GeoMat.LeerPoligono(S(r["poligono"])) ?? new();
            var color = S(r["color"]);
            _territorios.Add((new TerritorioMapa
            {
                Id = L(r["id"]), Nombre = S(r["nombre"]), Vendedor = S(r["vendedor_nombre"]),
                Color = color.Length > 0 ? color : "#0a84ff",
                Puntos = puntos,
            }, L(r["vendedor_id"]), S(r["notas"]), S(r["poligono"])));
        }
        TerritoriosMapa = _territorios.Select(t => t.Mapa).ToList();

        // Zonas ordenadas por nombre (es-CL, sin distinguir mayúsculas).
        var antes = ZonaElegida?.Id;
        // Id 0 is the placeholder. When there are no territories, the extra item with Id -1 marks
        // that state.
        Zonas = new List<ComboItem> { new(0, "– Ir a zona –") };
        // Sorting uses Chilean Spanish rules and ignores case, so accented names sort as a user
        // expects. The SQL ORDER BY is plain.
        Zonas.AddRange(_territorios.Select(t => t.Mapa)
            .OrderBy(t => t.Nombre, StringComparer.Create(new System.Globalization.CultureInfo("es-CL"), true))
            .Select(t => new ComboItem(t.Id, $"{Emoji(t.Color)} {t.Etiqueta}")));
        if (_territorios.Count == 0) Zonas.Add(new ComboItem(-1, "(Sin zonas)"));
        OnPropertyChanged(nameof(Zonas));

        // The guard keeps the zone selection from acting as a user choice while it is restored
        // after the list is rebuilt. If the earlier zone is gone, the placeholder is chosen.
        _cambiandoZona = true;
        ZonaElegida = Zonas.FirstOrDefault(z => z.Id == antes) ?? Zonas[0];
        _cambiandoZona = false;
    }

    // ------------------------------------------------------------------ filtros

    /// <summary>
    /// Estados seleccionados (Set de Dart). Vacío = sin filtro de estado (equivale al Android "all").
    /// </summary>
    public IReadOnlyCollection<string> EstadosElegidos => _estadosElegidos;

    /// <summary>
    /// Clave compuesta de los estados elegidos (Ids separados por coma) o "all". Se conserva la
    /// propiedad porque el XAML ya la enlaza para marcar chip y fila.
    /// </summary>
    public string FiltroCategoria
    {
        get => _estadosElegidos.Count == 0 ? "all" : string.Join(",", _estadosElegidos);
        set
        {
            var nuevo = LeerEstados(value);
            // When the set is unchanged, no change is raised. Sets compare by content, so "5,3"
            // and "3,5" count as equal, and the getter always returns the ids in ordinal sorted
            // order.
            if (nuevo.SetEquals(_estadosElegidos)) return;
            _estadosElegidos.Clear();
            foreach (var c in nuevo) _estadosElegidos.Add(c);
            OnPropertyChanged(nameof(FiltroCategoria));
        }
    }

    /// <summary>
    /// Tolera el formato nuevo (Ids separados por coma) y el de Android (una sola categoría o
    /// "all"), para leer preferencias guardadas antes del cambio a selección múltiple.
    /// </summary>
    private static SortedSet<string> LeerEstados(string? texto)
    {
        var set = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var parte in (texto ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // An "all" anywhere in the text wins over every other part and gives an empty set,
            // which means no category filter. For example, "3,all,5" reads as no filter.
            if (parte == "all") return new SortedSet<string>(StringComparer.Ordinal);
            // Parts that are neither "sin" nor a whole number are dropped without error. A saved
            // value like "abc" therefore reads as no filter.
            if (parte == ClaveSinEstado || long.TryParse(parte, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                set.Add(parte);
        }
        return set;
    }

    /// <summary>Clave de estado del cliente: Id de la categoría, o "sin" si no tiene ninguna.</summary>
    private string ClaveEstado(UbicacionGeo u) =>
        u.CategoriaId > 0 && _categorias.Any(c => c.Id == u.CategoriaId)
            ? u.CategoriaId.ToString(CultureInfo.InvariantCulture)
            : ClaveSinEstado;

    [RelayCommand]
    private void LimpiarComuna() => ComunaTexto = "";

    public bool HayComuna => ComunaTexto.Length > 0;

    /// <summary>Aplica nombre+estado+comuna y repinta; reencuadra al marco visible si <paramref name="encuadrar"/>.</summary>
    public void AplicarFiltros(bool encuadrar)
    {
        OnPropertyChanged(nameof(HayComuna));
        var nom = FiltroNombre.ToLowerInvariant().Trim();
        // Referencia, no coordenadas: así también se reubica la tarjeta si se movió el pin.
        var seleccionAnterior = PinSeleccionado?.Datos as UbicacionGeo;
        _pinesClientes.Clear();
        var conteos = new Dictionary<string, int>(StringComparer.Ordinal);
        var total = 0;
        foreach (var u in _ubicaciones)
        {
            if (nom.Length > 0 && !u.Nombre.ToLowerInvariant().Contains(nom)) continue;
            // El filtro de comuna cuenta TODOS los que pasan nombre + comuna, incluidos los que
            // después caen fuera del estado: si no, los conteos de los chips muestran 0 y
            // parecen rotos cuando solo hay una comuna acotada.
            if (_filtroComuna.Length > 0 && u.ComunaId.ToString(CultureInfo.InvariantCulture) != _filtroComuna) continue;
            var clave = ClaveEstado(u);
            // Each key is counted once per location, not once per client. A client with three
            // active locations adds 3 to its category and to the total.
            conteos[clave] = conteos.TryGetValue(clave, out var n) ? n + 1 : 1;
            total++;
            // The count is taken before the category test. Every chip shows how many pins pass
            // name and district, even while that chip is switched off.
            if (_estadosElegidos.Count > 0 && !_estadosElegidos.Contains(clave)) continue;
            _pinesClientes.Add(new PinMapa
            {
                Tipo = TipoPin.Cliente, Lat = u.Lat, Lng = u.Lng, Color = ColorDe(u),
                Titulo = u.Nombre, Datos = u,
            });
        }
        // Lead, address and route pins are published again unchanged. This step only rebuilds the
        // client pins.
        PublicarPines();
        var n2 = _pinesClientes.Count;
        // The label counts visible pins, in singular or plural: "1 cliente", "4 clientes".
        ConteoTexto = $"{n2} cliente{(n2 == 1 ? "" : "s")}";
        ArmarChips(conteos, total);
        // Si el pin seleccionado sigue visible, se reubica en su nueva posición y se refresca
        // el detalle; solo se cierra la tarjeta si desapareció del filtro.
        if (seleccionAnterior is not null)
        {
            // Pins from the legacy field have no LocId, so they match on ClienteId; pins from
            // clientes_ubicaciones match on LocId alone, because one client can have several of
            // those.
            if (_pinesClientes.FirstOrDefault(p => p.Datos is UbicacionGeo a &&
                    (a.LocId is null ? a.LocId == seleccionAnterior.LocId && a.ClienteId == seleccionAnterior.ClienteId
                                     : a.LocId == seleccionAnterior.LocId)) is { } igual)
                SeleccionarPin(igual);
            else
                CerrarTarjeta();
        }
        if (encuadrar) EncuadrarVisibles();
    }

    /// <summary>
    /// Color del pin: el de la UBICACIÓN (campo <c>color</c> de clientes_ubicaciones) tiene
    /// prioridad porque permite marcar una sucursal de otro color distinto; si no lo tiene, se
    /// cae al de la categoría del cliente.
    /// </summary>
    private string ColorDe(UbicacionGeo u)
    {
        var propio = NormalizarColor(u.Color);
        if (propio.Length > 0) return propio;
        // When no category matches, FirstOrDefault on the tuple gives a default value with a null
        // Color. The check below then falls back to the fixed blue.
        var fallback = _categorias.FirstOrDefault(x => x.Id == u.CategoriaId).Color;
        return !string.IsNullOrEmpty(fallback) ? fallback : "#1e90ff";
    }

    /// <summary>Junta pines de clientes, leads, dirección y ruta en la colección que consume el mapa.</summary>
    private void PublicarPines()
    {
        var lista = new List<PinMapa>(_pinesClientes);
        lista.AddRange(_pinesLeads);
        if (_pinDireccion is not null) lista.Add(_pinDireccion);
        lista.AddRange(_pinesRuta);
        Pines = lista;
    }

    private void EncuadrarVisibles()
    {
        if (_pinesClientes.Count == 0) return;
        var caja = GeoCaja.De(_pinesClientes.Select(p => p.Punto));
        // Con un solo cliente el encuadre queda en zoom 15; con varios se ajusta al grupo.
        Encuadre = _pinesClientes.Count == 1
            ? new EncuadreMapa(caja!.Value, 15, 0.2)   // margen 20%
            : new EncuadreMapa(caja!.Value, 17, 0.2);  // grupo: el ajuste es al grupo completo, el margen solo separa del borde
    }

    /// <summary>Arma "Todos" + una píldora por cada estado (Android estadosFromCategorias + Sin estado).</summary>
    private void ArmarChips(Dictionary<string, int> conteos, int total)
    {
        _conteosEstado = conteos;
        _totalEstados = total;
        ChipsEstado = ListaEstados("Todos");
        OnPropertyChanged(nameof(ChipsEstado));
        // Relee el binding para que los chips refresquen resaltado y conteo.
        OnPropertyChanged(nameof(FiltroCategoria));
        OnPropertyChanged(nameof(HayFiltroEstado));
        // The category sheet is rebuilt only while it is open. Otherwise AbrirCategorias builds it
        // fresh when it opens.
        if (HojaCategoriasAbierta)
        {
            CategoriasHoja = ListaEstados("Ver todas");
            OnPropertyChanged(nameof(CategoriasHoja));
        }
    }

    private List<CategoriaGeo> ListaEstados(string textoTodos)
    {
        var lista = new List<CategoriaGeo>
        {
            new() { Clave = "all", Nombre = textoTodos, Color = "#0a84ff", Conteo = _totalEstados,
                    Activa = _estadosElegidos.Count == 0 },
        };
        lista.AddRange(_categorias.Select(c =>
        {
            var clave = c.Id.ToString(CultureInfo.InvariantCulture);
            return new CategoriaGeo
            {
                Clave = clave, Nombre = c.Nombre,
                Color = !string.IsNullOrEmpty(c.Color) ? c.Color : "#1e90ff",
                Conteo = _conteosEstado.TryGetValue(clave, out var k) ? k : 0,
                Activa = _estadosElegidos.Contains(clave),
            };
        }));
        var sinEstado = _conteosEstado.TryGetValue(ClaveSinEstado, out var s) ? s : 0;
        lista.Add(new CategoriaGeo
        {
            Clave = ClaveSinEstado, Nombre = "Sin estado", Color = "#8e8e93",
            Conteo = sinEstado, Activa = _estadosElegidos.Contains(ClaveSinEstado),
        });
        return lista;
    }

    /// <summary>true si hay al menos un estado elegido (resalta el botón "Estados").</summary>
    public bool HayFiltroEstado => _estadosElegidos.Count > 0;

    /// <summary>Recibe la clave del chip/fila tocada y alterna su selección.</summary>
    public void AlternarEstado(string clave)
    {
        // Picking "all" clears every choice. Any other key turns on or off only its own category,
        // so several can be active at once.
        if (clave == "all")
            _estadosElegidos.Clear();
        else if (!_estadosElegidos.Remove(clave))
            _estadosElegidos.Add(clave);
        // The backing set is changed directly, bypassing the FiltroCategoria setter, so the change
        // is raised here by hand.
        OnPropertyChanged(nameof(FiltroCategoria));
        AplicarFiltros(encuadrar: true);
    }

    [RelayCommand]
    private void AbrirCategorias()
    {
        CategoriasHoja = ListaEstados("Ver todas");
        OnPropertyChanged(nameof(CategoriasHoja));
        HojaCategoriasAbierta = true;
    }

    [RelayCommand]
    private void CerrarCategorias() => HojaCategoriasAbierta = false;

    public void FiltrarPorCategoria(string clave)
    {
        FiltroCategoria = clave;
        HojaCategoriasAbierta = false;
        AplicarFiltros(encuadrar: true);
    }

    // ------------------------------------------------------------------ acciones

    /// <summary>
    /// Zoom al territorio ELEGIDO: encuadra su caja y destella sus bordes 1,6 s.
    /// </summary>
    public void IrAZona(long id)
    {
        var fila = _territorios.FirstOrDefault(x => x.Mapa.Id == id);
        // When no territory matches, FirstOrDefault gives a default tuple whose Mapa is null. That
        // is caught on the next line.
        var t = fila.Mapa;
        if (t is null) return;
        var caja = GeoCaja.De(t.Puntos);
        if (caja is null) return;
        Encuadre = new EncuadreMapa(caja.Value, 14, 0.15);
        t.Resaltado = true;
        // A new list instance is assigned so the map sees a property change and redraws the
        // highlight. The same happens when the timer turns the highlight off.
        TerritoriosMapa = TerritoriosMapa.ToList();
        try
        {
            // Apaga el destello pasados 1,6 s.
            DispatcherTimer.RunOnce(() =>
            {
                t.Resaltado = false;
                TerritoriosMapa = TerritoriosMapa.ToList();
            }, TimeSpan.FromSeconds(1.6));
        }
        catch { t.Resaltado = false; }  // sin dispatcher no hay destello
    }

    // ------------------------------------------------------------------ tarjeta

    public UbicacionGeo? TarjetaCliente => PinSeleccionado?.Datos as UbicacionGeo;

    public LeadGeo? TarjetaLead => PinSeleccionado?.Datos as LeadGeo;

    public bool HayTarjetaCliente => TarjetaCliente is not null;

    public bool HayTarjetaLead => TarjetaLead is not null;

    public bool HayTarjetaDireccion => PinSeleccionado?.Tipo == TipoPin.Direccion;

    public bool VerTarjeta => HayTarjetaCliente && !EditandoTarjeta;

    public bool VerEdicion => HayTarjetaCliente && EditandoTarjeta;

    public string TarjetaColor => PinSeleccionado?.Color ?? "#1e90ff";

    public string TarjetaTitulo => TarjetaCliente?.Nombre ?? TarjetaLead?.Nombre ?? PinSeleccionado?.Titulo ?? "";

    public string TarjetaSubtitulo
    {
        get
        {
            if (TarjetaCliente is { } c)
                return $"{Emoji(TarjetaColor)} {(c.Categoria.Length > 0 ? c.Categoria : "Sin categoría")}{(c.Ciudad.Length > 0 ? " · " + c.Ciudad : "")}";
            if (TarjetaLead is { } l)
                return l.Categoria;
            return "";
        }
    }

    /// <summary>"Pin i de n" cuando el cliente tiene varias ubicaciones.</summary>
    public string PinDeTotal
    {
        get
        {
            var u = TarjetaCliente;
            // Legacy pins have no LocId and show no counter. So does a client with a single
            // location.
            if (u?.LocId is null) return "";
            var propias = _ubicaciones
                .Where(x => x.ClienteId == u.ClienteId && x.LocId.HasValue)
                .OrderBy(x => x.LocId)
                .ToList();
            if (propias.Count <= 1) return "";
            // Order is by LocId ascending, not by load order. That keeps "Pin i de n" stable
            // across reloads.
            var i = propias.FindIndex(x => x.LocId == u.LocId);
            return i >= 0 ? $"Pin {i + 1} de {propias.Count}" : "";
        }
    }

    private static string Guion(string s) => string.IsNullOrWhiteSpace(s) ? "—" : s;

    public string VAlias => Guion(TarjetaCliente?.Alias ?? "");

    public string VCategoria => Guion(TarjetaCliente?.Categoria ?? "");
}
