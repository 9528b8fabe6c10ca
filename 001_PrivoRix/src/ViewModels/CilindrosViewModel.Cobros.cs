/*
 * Handles cylinder billing from the UI: generating due charges, moving a client's pending charges
 * to a sale note, voiding charges, listing transferred charges, acting on deposits, editing the
 * general and per-client charging rules, creating gas types and registering clients. Most commands
 * follow the same path. They check the selection or input, call CilindrosService, and on an error
 * show Aviso with the error flag and stop. On success they reload the affected lists and show a
 * message. Dialogs are driven by boolean flags such as ConfirmarTraspasoAbierto, ImprimirAbierto,
 * ClienteAbierto and YaExisteAbierto. The fields _imprimirCliente and _yaExisteId carry the choice
 * from the command that opens a dialog to the command that confirms it.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

public partial class CilindrosViewModel : ViewModelBase
{
    [RelayCommand]
    private void CalcularCargos()
    {
        // The service returns how many charges it created. Both the billing list and the summary
        // are reloaded before the message so the screen already shows the new charges.
        var creados = CilindrosService.GenerarCargosAlDia();
        CargarFacturacion();
        CargarResumen();
        Aviso(creados > 0
            ? $"{creados} cargo(s) nuevos según la regla de cada cliente."
            : "Todo está al día: no hay cargos nuevos que generar hoy.");
    }

    /// <summary>Pide confirmación antes de traspasar.</summary>
    [RelayCommand]
    private void Traspasar()
    {
        // This only opens the confirmation. The transfer itself runs in TraspasarConfirmado. The
        // count shown is FactCargos.Count, the charges currently loaded for the selected client.
        if (FactSel is not { } g) { Aviso("Elige el cliente.", true); return; }
        ConfirmarTraspasoTexto = $"Vas a pasar a facturación {FactCargos.Count} cargo(s) de {g.Cliente} por {g.TotalTxt}. "
                                 + "Se crea una nota de venta para facturar y no hay forma de reversarlo desde aquí. ¿Estás seguro?";
        ConfirmarTraspasoAbierto = true;
    }

    [RelayCommand] private void CerrarConfirmarTraspaso() => ConfirmarTraspasoAbierto = false;

    [RelayCommand]
    private void TraspasarConfirmado()
    {
        // The dialog is closed first so it also closes when the checks below fail. FactSel is read
        // again here, so the transfer uses whichever client is selected at confirmation time.
        ConfirmarTraspasoAbierto = false;
        if (FactSel is not { } f) { Aviso("Elige el cliente.", true); return; }
        // The service returns the new sale note id or an error text. With an error nothing is
        // reloaded and the lists keep their previous state.
        var (id, error) = CilindrosService.Traspasar(f.ClienteId);
        if (error is not null) { Aviso(error, true); return; }
        CargarFacturacion();
        CargarResumen();
        Aviso($"Listo: nota de venta {id} para {f.Cliente} ({f.TotalTxt}). Se factura desde Ventas como cualquier nota de venta.");
    }

    [RelayCommand]
    private void AnularCargo()
    {
        if (CargoSel is not { } c) { Aviso("Elige el cargo a anular.", true); return; }
        // The charge is identified by the id of the record wrapped in the row (c.G), not by the
        // row itself.
        var error = CilindrosService.AnularCargo(c.G.Id);
        if (error is not null) { Aviso(error, true); return; }
        CargarFacturacion();
        CargarResumen();
        Aviso($"Cargo de {c.Codigo} ({c.Periodo}) anulado: no se cobrará.");
    }

    private void CargarTraspasados()
    {
        // The list is cleared even when the view is off, so hiding transferred charges leaves it
        // empty with a blank total.
        Traspasados.Clear();
        if (!VerTraspasados) { TraspasadosTotal = ""; return; }
        var todos = CilindrosService.Cargos("traspasado", null, FactDesde, FactHasta);
        foreach (var g in todos) Traspasados.Add(new CilCargoFila(g));
        // The note count uses distinct VentaId values. For example, three charges of 1000, 2000
        // and 500 with VentaId 7, 7 and 9 give "3 cargo(s)", the sum of 3500, and 2 sale notes.
        TraspasadosTotal = $"{todos.Count:N0} cargo(s) traspasados · {EnvioDocumento.Pesos(todos.Sum(g => g.Monto))} en {todos.Select(g => g.VentaId).Distinct().Count()} nota(s) de venta";
    }

    // --- Garantías (solo si tiene cil_garantias) ---
    public bool PuedeGarantias => Session.HasPerm("cil_garantias");

    private void MostrarGarantias()
    {
        GarantiasL.Clear();
        // "vigentes" is not a stored state. It groups por_cobrar, cobrada and por_devolver. Any
        // other filter value must equal Estado exactly, so "devuelta" shows only returned
        // deposits.
        foreach (var g in _garTodas.Where(g => _garEstado == "vigentes"
            ? g.Estado is "por_cobrar" or "cobrada" or "por_devolver" : g.Estado == _garEstado))
            GarantiasL.Add(new CilGarantiaFila(g));
    }

    /// <summary>El cambio de pastilla vive aquí, no en BD.</summary>
    public void GarFiltrar(string estado)
    {
        // _garEstado must be set before MostrarGarantias, which reads it. Only the pill whose Tipo
        // equals the new state stays selected. The selection then moves to the first visible row,
        // or to null when the filter leaves the list empty.
        _garEstado = estado;
        foreach (var p in GarPills) p.Sel = p.Tipo == estado;
        MostrarGarantias();
        GarantiaSel = GarantiasL.FirstOrDefault();
    }

    /// <summary>Acciones sobre la garantía elegida.</summary>
    private void AccionGarantia(Func<CilGarantiaFila, string?> accion, string listo)
    {
        // The action returns an error text or null. The row g is captured before CargarGarantias
        // reloads everything, so the {c} and {m} placeholders are filled from the row as it was
        // when the action ran.
        if (GarantiaSel is not { } g) { Aviso("Elige la garantía en la tabla.", true); return; }
        var error = accion(g);
        if (error is not null) { Aviso(error, true); return; }
        CargarGarantias();
        Aviso(listo.Replace("{c}", g.Codigo).Replace("{m}", g.Monto));
    }

    /// <summary>
    /// The deposit is charged with the payment choice currently in GarMedio.
    /// </summary>
    [RelayCommand]
    private void CobrarGarantia()
        => AccionGarantia(g => CilindrosService.CobrarGarantia(g.G.Id, GarMedio), "Garantía de {c} cobrada ({m}). Queda en custodia.");

    /// <summary>
    /// The return is recorded with the same GarMedio value used for charging.
    /// </summary>
    [RelayCommand]
    private void DevolverGarantia()
        => AccionGarantia(g => CilindrosService.DevolverGarantia(g.G.Id, GarMedio), "Garantía de {c} devuelta ({m}).");

    /// <summary>Comprobante de garantía, en el cuadro de impresión de siempre: se pide al cliente.</summary>
    [RelayCommand]
    private void ImprimirComprobanteGarantia()
    {
        if (GarantiaSel is not { } g) { Aviso("Elige la garantía en la tabla.", true); return; }
        // The deposit id is passed only when the state is "devuelta". Otherwise null is sent, so
        // the receipt covers the charge alone.
        var error = CilindrosGarantiaImpresa.Imprimir(g.G.ClienteId,
            g.G.Estado == "devuelta" ? g.G.Id : null); // cobro o cobro+devolución, según esté
        // A null error produces the success text with the error flag false. Any error text is
        // shown flagged.
        Aviso(error ?? $"Comprobante de {g.G.Cliente} en el cuadro de impresión: pide 2 copias, una para el cliente y otra para la empresa.",
            error != null);
    }

    /// <summary>Llenar el motivo es obligatorio.</summary>
    [RelayCommand]
    private void RetenerGarantia()
    {
        // A reason made only of spaces counts as empty and stops the retention before the service
        // is called.
        if (GarMotivo.Trim().Length == 0) { Aviso("Escribe por qué se retiene la garantía (el cilindro no volvió, volvió dañado…).", true); return; }
        AccionGarantia(g => CilindrosService.RetenerGarantia(g.G.Id, GarMotivo),
            "Garantía de {c} retenida ({m}). Deja de ser una garantía: pídele a tu contador cómo se documenta.");
        GarMotivo = "";
    }

    // --- Reglas de cobro ---
    public bool HayReglaCliente => ReglaCliente is not null;
    /// <summary>
    /// In the client mode an empty Valor means the client inherits the general mode. For example,
    /// CModo "" with GModo "mensual" gives true, while a null CModo gives false because null never
    /// equals "".
    /// </summary>
    public bool GModoMensual => GModo?.Valor == "mensual";
    /// <summary>La modalidad en que cobra el cliente (vacío = la del general).</summary>
    public bool CModoMensual => CModo?.Valor == "mensual" || (CModo?.Valor == "" && GModoMensual);

    /// <summary>Tras guardar una regla, ofrece imprimirla. En el cuadro de impresión (no directo):
    /// la regla se le da al cliente, y ahí siempre se pide la cantidad antes de imprimir.</summary>
    private void OfrecerImpresion(long? clienteId, string cliente)
    {
        // The client id is kept so that ImprimirRegla, run from the dialog, prints the same rule.
        // Null means the general rule.
        _imprimirCliente = clienteId;
        using var cn = Db.Open();
        // The query takes the trade name when it is not blank, otherwise the legal name, from the
        // config row with id 1. A missing row becomes "", and the text then falls back to "la
        // empresa".
        var empresa = (Db.Scalar<string>(cn, "SELECT CASE WHEN TRIM(IFNULL(nombre_fantasia,'')) <> '' THEN nombre_fantasia ELSE nombre END FROM config_empresa WHERE id = 1") ?? "").Trim();
        ImprimirTitulo = clienteId is null ? "Regla general guardada" : "Regla del cliente guardada";
        ImprimirTexto = clienteId is null
            ? "¿Quieres imprimir la regla general? Sirve para entregarla a todos los clientes: en el cuadro de impresión indica las copias que necesites."
            : $"¿Quieres imprimir la regla de {cliente}? En el cuadro de impresión indica 2 copias: una para el cliente y otra para {(empresa.Length > 0 ? empresa : "la empresa")}.";
        ImprimirAbierto = true;
    }

    [RelayCommand] private void ImprimirRegla()
    {
        ImprimirAbierto = false;
        // This prints the rule chosen in OfrecerImpresion, not the one currently on screen.
        var error = CilindrosReglaImpresa.Imprimir(_imprimirCliente);
        Aviso(error ?? "Se abrió el cuadro de impresión: revisa las copias antes de imprimir.", error != null);
    }
    [RelayCommand] private void CerrarImprimir() => ImprimirAbierto = false;

    [RelayCommand] private void ImprimirGeneral()
    {
        var error = CilindrosReglaImpresa.Imprimir(null);
        Aviso(error ?? "Se abrió el cuadro de impresión con la regla general guardada.", error != null);
    }

    [RelayCommand]
    private void ImprimirCliente()
    {
        if (ReglaCliente is not { } c) { Aviso("Elige el cliente.", true); return; }
        // ReglaClienteNueva is set by CargarReglaCliente. It blocks printing a rule that exists
        // only as general values copied into the form.
        if (ReglaClienteNueva) { Aviso("Este cliente todavía no tiene su regla guardada: guárdala primero.", true); return; }
        var error = CilindrosReglaImpresa.Imprimir(c.Id);
        Aviso(error ?? "Se abrió el cuadro de impresión: 2 copias, una para el cliente y otra para la empresa.", error != null);
    }

    /// <summary>
    /// A blank text is valid and yields null, meaning "not given". Text that does not parse or
    /// falls outside min..max is rejected. For example, " 30 " gives 30, and "0" with min 1 fails.
    /// </summary>
    private static bool Entero(string t, out int? v, int min, int max)
    {
        v = null;
        if (string.IsNullOrWhiteSpace(t)) return true;
        if (!int.TryParse(t.Trim(), out var n) || n < min || n > max) return false;
        v = n; return true;
    }

    /// <summary>
    /// A blank text is valid with null. Parsing is done by InvComun.LeerNumero, and negative
    /// amounts are rejected.
    /// </summary>
    private static bool Monto(string t, out double? v)
    {
        v = null;
        if (string.IsNullOrWhiteSpace(t)) return true;
        if (!InvComun.LeerNumero(t, out var n) || n < 0) return false;
        v = n; return true;
    }

    [RelayCommand] private void GuardarGeneral()
    {
        // The general term is required: blank passes Entero but is rejected by the null check. A
        // blank delay charge is saved as 0, and a blank billing day is saved as 1.
        if (!Entero(GPlazo, out var p, 1, 3650) || p is null) { Aviso("Plazo: escribe los días (por ejemplo 30).", true); return; }
        if (!Monto(GAtraso, out var a)) { Aviso("Cobro por día de atraso: escribe un monto.", true); return; }
        if (!Entero(GDia, out var d, 1, 28)) { Aviso("Día de facturación: de 1 a 28.", true); return; }

        // Todos los campos se validan antes de grabar nada: no puede quedar la regla a medias.
        foreach (var f in PreciosGeneral)
        if (!Monto(f.ValorTxt, out _) || !Monto(f.AtrasoTxt, out _)
            || !Monto(f.LlenadaTxt, out _) || !Monto(f.GarantiaTxt, out _)) { Aviso($"{f.Gas}: arriendo, llenada, atraso y garantía son montos (vacío = no se cobra; el atraso vacío = el de la regla).", true); return; }
        // The rule is saved before any per-gas value. If the rule fails, no row is written. The
        // mode defaults to "mensual" when none is chosen, and days of grace are sent as 0.
        var error = CilindrosService.GuardarRegla(null, new CilindrosService.ReglaGuardada(p, 0, a ?? 0,
            GModo?.Valor ?? "mensual", d ?? 1, null, GNotas));
        if (error is not null) { Aviso(error, true); return; }
        foreach (var f in PreciosGeneral.Where(f => f.Cambio))
        {
            // These parses cannot fail because every row was validated above. A blank field is
            // sent as null.
            Monto(f.ValorTxt, out var v); Monto(f.AtrasoTxt, out var at);
            Monto(f.LlenadaTxt, out var ll); Monto(f.GarantiaTxt, out var ga);
            CilindrosService.GuardarValores(null, f.ProductoId, new CilindrosService.ValoresGas(v, at, ll, ga));
        }
        // The rule is reloaded before the print offer, so the screen matches what was saved.
        Recargar();
        Aviso("Regla general guardada: vale para todos los clientes que no tengan la suya.");
        OfrecerImpresion(null, "");
    }

    [RelayCommand] private void GuardarCliente()
    {
        // For a client every field may be blank. A blank is sent as null so the general value
        // applies. Ranges are 1..3650 for the term, 0..365 for grace days and 1..28 for the
        // billing day.
        if (ReglaCliente is not { } cli) { Aviso("Elige el cliente.", true); return; }
        // Vacío = sigue la regla general (cliente nuevo, sin regla propia).
        if (!Entero(CPlazo, out var p, 1, 3650)) { Aviso("Plazo: días (o vacío = el general).", true); return; }
        if (!Entero(CGracia, out var g, 0, 365)) { Aviso("Días de gracia: de 0 a 365 (o vacío = el general).", true); return; }
        if (!Monto(CAtraso, out var a)) { Aviso("Cobro por día de atraso: un monto (o vacío = el general).", true); return; }
        if (!Entero(CDia, out var d, 1, 28)) { Aviso("Día de facturación: de 1 a 28 (o vacío = el general).", true); return; }
        if (!Monto(CCredito, out var cr)) { Aviso("Crédito autorizado: un monto (o vacío = sin crédito).", true); return; }

        foreach (var f in PreciosCliente)
        if (!Monto(f.ValorTxt, out _) || !Monto(f.AtrasoTxt, out _)
            || !Monto(f.LlenadaTxt, out _) || !Monto(f.GarantiaTxt, out _)) { Aviso($"{f.Gas}: arriendo, llenada, atraso y garantía son montos (vacío = el general).", true); return; }
        // An empty mode value becomes null (inherit the general mode). Any non-empty value is
        // kept.
        var modo = CModo?.Valor is { Length: > 0 } m ? m : null; // "" = el del general
        // The rule is saved first. Only rows marked Cambio are written afterwards, and only when
        // the rule save returned no error.
        var error = CilindrosService.GuardarRegla(cli.Id, new CilindrosService.ReglaGuardada(p, g, a, modo, d, cr, CNotas));
        if (error is not null) { Aviso(error, true); return; }
        foreach (var f in PreciosCliente.Where(f => f.Cambio))
        {
            Monto(f.ValorTxt, out var v); Monto(f.AtrasoTxt, out var at);
            Monto(f.LlenadaTxt, out var ll); Monto(f.GarantiaTxt, out var ga);
            CilindrosService.GuardarValores(cli.Id, f.ProductoId, new CilindrosService.ValoresGas(v, at, ll, ga));
        }
        // After saving, the client is marked as shared under "cilindros", the same call
        // UsarExistente makes.
        CilindrosService.CompartirCliente(cli.Id, "cilindros");
        Recargar();
        Aviso($"Regla de {cli.Nombre} guardada. Lo que quedó vacío sigue la regla general.");
        // Only the text before the first " · " is used as the name in the dialog. For example, "A
        // · B" gives "A".
        OfrecerImpresion(cli.Id, cli.Nombre.Split(" · ")[0]);
    }

    /// <summary>Monto mensual inicial: vacío = no se cobra (0).</summary>
    [RelayCommand] private void CrearGas()
    {
        // A blank value means 0. Text that is not a number, or that is negative, stops creation.
        double v = 0;
        if (GasValor.Trim().Length > 0 && (!InvComun.LeerNumero(GasValor, out v) || v < 0))
        { Aviso("Valor mensual: escribe un monto.", true); return; }
        // Item2 of the service result is the error text.
        var error = CilindrosService.CrearTipoGas(GasNombre, GasCodigo, v).Item2;
        if (error is not null) { Aviso(error, true); return; }
        // The trimmed name is kept before the fields are cleared, because the message and the
        // prefix are built from it.
        var creado = GasNombre.Trim();
        GasNombre = ""; GasCodigo = ""; GasValor = "";
        CargarCombos();
        Recargar(); // el tipo nuevo aparece como fila en Precios y valores cobrados
        Aviso($"Tipo de gas «{creado}» creado. Sus cilindros llevarán el código {CilindrosService.PrefijoDe(creado)}-000001, -000002…");
    }

    // --- Cliente nuevo ---
    [RelayCommand] private void NuevoClientePistola() => AbrirCliente(false);
    /// <summary>
    /// The flag chosen here is kept in _clienteParaReglas until the client is saved.
    /// </summary>
    [RelayCommand] private void NuevoClienteReglas() => AbrirCliente(true);

    /// <summary>Si lo escrito en la pistola es un RUT, llega al RUT; si no, llega al nombre.</summary>
    private void AbrirCliente(bool paraReglas, string escrito = "")
    {
        _clienteParaReglas = paraReglas;
        NcRut = NcNombre = NcGiro = NcDireccion = NcComuna = NcTelefono = NcEmail = NcContacto = NcError = "";
        // Text counts as a RUT when it has at least one digit and contains only digits, spaces,
        // hyphens, dots and K/k. For example, "1.234-5" goes to NcRut, while "Gas 5" goes to
        // NcNombre.
        escrito = (escrito ?? "").Trim();
        // RUT: lleva dígitos y solo caracteres de formato (punto, guion, espacio); si no, es un nombre.
        if (escrito.Any(char.IsDigit) && escrito.All(c => char.IsDigit(c) || c is ' ' or '-' or '.' or 'K' or 'k'))
            NcRut = escrito; else NcNombre = escrito;
        ClienteAbierto = true;
    }
    [RelayCommand] private void CerrarCliente() => ClienteAbierto = false;

    /// <summary>Guardar = crear si no existe, ofrecer el ya registrado si existe (por RUT).</summary>
    [RelayCommand] private void GuardarClienteNuevo()
    {
        // The RUT check runs only when a RUT was typed. Without one, the client is created
        // directly.
        if (NcRut.Trim().Length > 0)
        {
            var ya = CilindrosService.ClientePorRut(NcRut);
            if (ya is { } e)
            {
                // The found id is stored so UsarExistente can share that client. The method
                // returns without creating anything.
                _yaExisteId = e.Id;
                YaExisteTexto = $"El RUT {NcRut.Trim()} ya está registrado como «{e.Nombre}». Puedes usar la información ya grabada: "
                    + "el cliente queda compartido y lo ven Gescom y Gescom Cilindros, sin duplicarlo.";
                YaExisteAbierto = true;
                return;
            }
        }
        var (id, error) = CilindrosService.CrearCliente(NcRut, NcNombre, NcGiro, NcDireccion, NcComuna, NcTelefono, NcEmail, NcContacto);
        // Creation errors are shown inside the dialog through NcError, not through Aviso, so the
        // form stays open with what was typed.
        if (error is not null) { NcError = error; return; }
        ClienteListo(id, $"Cliente «{NcNombre.Trim()}» creado.");
    }

    [RelayCommand] private void UsarExistente()
    {
        // _yaExisteId is the id stored by GuardarClienteNuevo when the RUT was found.
        CilindrosService.CompartirCliente(_yaExisteId, "cilindros");
        YaExisteAbierto = false;
        ClienteListo(_yaExisteId, "Se usó el cliente ya registrado (queda compartido).");
    }
    [RelayCommand] private void CerrarYaExiste() => YaExisteAbierto = false;

    /// <summary>
    /// Formats with at most two decimals using Cl. For example, 2.5 gives "2.5", 3.0 gives "3", and
    /// null gives "".
    /// </summary>
    private static string N(double? v) => v is null ? "" : v.Value.ToString("0.##", Cl);
    private static string N(int? v) => v?.ToString() ?? "";

    private void CargarReglas()
    {
        using (var cn = Db.Open())
        {
            // The general rule may be missing. Each field then falls back to
            // CilindrosService.Inicial.
            var general = CilindrosService.LeerRegla(cn, "general");
            var ini = CilindrosService.Inicial;
            GPlazo = N(general?.PlazoDias ?? ini.PlazoDias);
            GGracia = N(general?.DiasGracia ?? ini.DiasGracia);
            GAtraso = N(general?.AtrasoDia ?? ini.AtrasoDia);
            // When no mode matches, the third entry of ModosFact is used, so that list needs at
            // least three entries.
            GModo = ModosFact.FirstOrDefault(m => m.Valor == (general?.Facturacion ?? ini.Facturacion)) ?? ModosFact[2];
            GDia = N(general?.DiaFacturacion ?? ini.DiaFacturacion);
            GNotas = general?.Notas ?? "";

            PreciosGeneral.Clear();
            foreach (var t in Gases)
            {
                // The general price falls back to the product's own price. The delay, filling and
                // deposit values stay blank when nothing is saved. Each text is loaded together
                // with an identical Original copy.
                var precio = CilindrosService.PrecioGuardado(cn, null, t.Id) ?? t.PrecioProducto;
                var atraso = CilindrosService.AtrasoGuardado(cn, null, t.Id);
                var llenada = CilindrosService.LlenadaGuardada(cn, null, t.Id);
                var garantia = CilindrosService.GarantiaGuardada(cn, null, t.Id);
                PreciosGeneral.Add(new CilPrecioFila
                {
                    ProductoId = t.Id, Gas = t.Nombre, Codigo = t.Codigo, Prefijo = t.Prefijo,
                    ValorTxt = N(precio), Original = N(precio),
                    AtrasoTxt = N(atraso), AtrasoOriginal = N(atraso),
                    LlenadaTxt = N(llenada), LlenadaOriginal = N(llenada),
                    GarantiaTxt = N(garantia), GarantiaOriginal = N(garantia),
                });
            }
            // The client rule is loaded last, after the general rows, inside the same block.
            CargarReglaCliente();
        }
    }

    /// <summary>Regla del cliente; los campos vacíos se muestran con lo que vale el general.</summary>
    private void CargarReglaCliente()
    {
        // The list is cleared before the client check, so having no client selected leaves it
        // empty.
        PreciosCliente.Clear();
        if (ReglaCliente is not { } cli) return;
        var r = CilindrosService.LeerReglaCliente(cli.Id);
        using var cn = Db.Open();
        // gen is the general rule as resolved by the service. It is used without a null check.
        var gen = CilindrosService.ReglaDe(cn, null);
        // Vacío = usa la del general. La modalidad también puede faltar (cliente recién creado).
        CPlazo = N(r?.PlazoDias ?? gen.PlazoDias);
        CGracia = N(r?.DiasGracia ?? gen.DiasGracia);
        // Unlike the term, grace and day, the delay charge is not filled from the general rule. It
        // stays blank when the client has none.
        CAtraso = N(r?.AtrasoDia); // vacío = sigue el atraso del general (la fila ofrece el suyo)
        CDia = N(r?.DiaFacturacion ?? gen.DiaFacturacion);
        CCredito = N(r?.Credito);
        CNotas = r?.Notas ?? "";
        CModo = ModosFact.FirstOrDefault(m => m.Valor == (r?.Facturacion ?? gen.Facturacion)) ?? ModosFact[2];

        // Cliente sin regla propia NI valores por gas: se abre con lo del general ya escrito y
        // se guarda como regla nueva. Con un solo valor guardado la ficha es del cliente.
        var tipos = Gases;
        // Only a saved price or delay charge makes the form belong to the client. Saved filling or
        // deposit values alone do not.
        var hayValores = tipos.Any(t => CilindrosService.PrecioGuardado(cn, cli.Id, t.Id) is not null
                                        || CilindrosService.AtrasoGuardado(cn, cli.Id, t.Id) is not null);
        // A rule counts as new only when there is no client rule and no saved price or delay
        // charge.
        var nueva = r is null && !hayValores;
        ReglaClienteNueva = nueva;
        foreach (var t in Gases)
        {
            var pGen = CilindrosService.PrecioMensual(cn, null, t.Id);
            var aGen = CilindrosService.AtrasoPorDia(cn, null, t.Id);
            var lGen = CilindrosService.ValorLlenada(cn, null, t.Id);
            var gGen = CilindrosService.ValorGarantia(cn, null, t.Id);
            var precio = nueva ? pGen : CilindrosService.PrecioGuardado(cn, cli.Id, t.Id);
            var atraso = nueva ? aGen : CilindrosService.AtrasoGuardado(cn, cli.Id, t.Id);
            // For a new rule, filling and deposit are copied from the general rule only when they
            // are above 0. Otherwise they stay blank.
            var llenada = nueva ? (lGen > 0 ? lGen : null) : CilindrosService.LlenadaGuardada(cn, cli.Id, t.Id);
            var garantia = nueva ? (gGen > 0 ? gGen : null) : CilindrosService.GarantiaGuardada(cn, cli.Id, t.Id);
            PreciosCliente.Add(new CilPrecioFila
            {
                ProductoId = t.Id, Gas = t.Nombre, Codigo = t.Codigo,
                ValorTxt = N(precio), Original = nueva ? "\0" : N(precio),
                AtrasoTxt = N(atraso), AtrasoOriginal = nueva ? "\0" : N(atraso),
                LlenadaTxt = N(llenada), LlenadaOriginal = nueva ? "\0" : N(llenada),
                GarantiaTxt = N(garantia), GarantiaOriginal = nueva ? "\0" : N(garantia),
                Ayuda = $"General: arriendo {EnvioDocumento.Pesos(pGen)} · llenada {EnvioDocumento.Pesos(lGen)} · atraso {EnvioDocumento.Pesos(aGen)} · garantía {EnvioDocumento.Pesos(gGen)}",
            });
        }
    }
}
