using Avalonia.Media;

using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;

using static PrivoRix.Services.CilindrosService;
using E = PrivoRix.Services.EtiquetasService;
using EI = PrivoRix.Services.EtiquetasImagen;

namespace PrivoRix.ViewModels;

/// <summary>
/// Cilindros retornables (trazabilidad + contabilidad de garantías). El escáner es como un
/// teclado: <see cref="Leer"/> recibe lo que se teclea y <see cref="Registrar"/> hace el
/// movimiento.
/// </summary>
public partial class CilindrosViewModel : ViewModelBase
{
    // ── Etiquetas de cilindros ─────────────────────────────────────────────────────
    [RelayCommand]
    private void MarcarTodos()
    {
        // Toggles: if every row is already marked, all are unmarked; otherwise all are marked. An
        // empty list counts as all marked, so the loop does nothing.
        bool marcar = !Lista.All(f => f.Etiqueta);
        foreach (CilFila f in Lista) f.Etiqueta = marcar;
    }

    /// <summary>Etiqueta de un cilindro con su código y su gas (plantilla de lote).</summary>
    private E.Etiqueta EtiquetaDe(string codigo, string gas)
        => new("LOTE", gas.Length > 0 ? gas : "Cilindro", codigo, "", "Cilindro " + codigo,
               E.Empresa(), null, "");

    [RelayCommand] private void ImprimirEtiquetas()
    {
        Imprimir(Lista.Where(f => f.Etiqueta).Select(f => (f.Codigo, f.Gas)).ToList());
    }

    /// <summary>Imprime cilindros por código. Con diseño propio lo dibuja con su plantilla;
    /// sin diseño usa el rollo/hoja del <see cref="E.Formato"/> elegido.</summary>
    private void Imprimir(List<(string Codigo, string Gas)> sel)
    {
        if (sel.Count == 0) { Aviso("Marca en la columna «Etiqueta» los cilindros a etiquetar.", true); return; }
        // A selected custom design wins over the chosen format; with neither, nothing is printed
        // and no message is shown.
        Etiquetador.Plantilla? z = DisenoSel?.P;
        if (z is not null)
        {
            (string msg, bool err) = Etiquetador.Imprimir(z,
                sel.Select(s => Etiquetador.DeCilindro(s.Codigo, s.Gas)), "Etiquetas de cilindros");
            Aviso(msg, err);
            return;
        }
        E.Formato? f = FormatoSel;
        if (f is null) return;
        List<E.Etiqueta> eti = sel.Select(s => EtiquetaDe(s.Codigo, s.Gas)).ToList();
        if (f.Hoja)
        {
            string pdf = E.HojaPdf(eti, f, Carpetas.Descargas, "Etiquetas de cilindros");
            Plataforma.AbrirEnSistema.Invoke(pdf);
            Aviso($"{eti.Count} etiqueta(s) en un PDF en Descargas ({f.Nombre}). Imprímelo al 100 % («tamaño real»).", false);
        }
        else
        {
            (string msg, bool err) = Etiquetador.ImprimirPngs(f.Ancho, f.Alto,
                eti.Select(e => EI.Png(e, f.Ancho, f.Alto)).ToList(), "Etiquetas de cilindros");
            Aviso(msg, err);
        }
    }

    // ── Ficha del cilindro ────────────────────────────────────────────────────────
    public void AbrirFicha(CilFila f)
    {
        Ficha = f;
        FichaNotas = f.C.Notas;
        FichaMovs.Clear();
        // MinValue to MaxValue loads the cylinder's whole history with no date filter.
        foreach (Movimiento m in Movimientos(DateTime.MinValue, DateTime.MaxValue, null, f.C.Id))
            FichaMovs.Add(new CilMovFila(m));
        // Cargos de este cilindro.
        FichaCargos.Clear();
        // Charges are matched by code, not by cylinder id.
        foreach (Cargo cg in Cargos().Where(g => g.Codigo == f.Codigo))
            FichaCargos.Add(new CilCargoFila(cg));
        FichaAbierta = true;
    }

    [RelayCommand] private void CerrarFicha() => FichaAbierta = false;

    [RelayCommand]
    private void GuardarNotasFicha()
    {
        CilFila? f = Ficha;
        if (f is null) return;
        using (SqliteConnection cn = Db.Open())
            Db.Execute(cn, "UPDATE cil_cilindros SET notas = $n WHERE id = $id",
                       ("$n", FichaNotas.Trim()), ("$id", f.C.Id));
        FichaAbierta = false;
        Recargar();
        Aviso("Notas de " + f.Codigo + " guardadas.", false);
    }

    /// <summary>Etiqueta del cilindro abierto en la ficha.</summary>
    [RelayCommand] private void EtiquetaFicha()
    {
        if (Ficha is { } f)
            Imprimir(new List<(string, string)> { (f.Codigo, f.Gas) });
    }

    /// <summary>Acciones de flujo (clave, nombre, para qué sirve) — fuente única de CilindrosService.</summary>
    public (string Clave, string Nombre, string Ayuda)[] Acciones => CilindrosService.Acciones;
    public bool PideRetira => AccionSel.Clave is "arriendo" or "retorno";
    public string RetiraRotulo => AccionSel.Clave == "retorno"
        ? "Quién lo trae (opcional)" : "Quién lo retira (opcional)";
    /// <summary>Lo que se cobrará al leer el cilindro en arriendo: la garantía por cilindro
    /// de cada gas.</summary>
    public string GarantiaInfoTxt
    {
        get
        {
            if (!PideCliente) return "";
            try
            {
                List<(string Gas, double Garantia)> gs = CilindrosService.GarantiasPorGas(ClienteSel?.Id);
                if (gs.Count == 0)
                    return "Ningún gas tiene garantía fijada: no se cobrará garantía. Se fija en Reglas y precios, columna «Garantía».";
                string txt = "Se pide por cilindro: " + string.Join(" · ",
                    gs.Select(x => x.Gas + " " + EnvioDocumento.Pesos(x.Garantia))) + ".";
                // The cash warning applies only when the deposit is charged now, in cash, and no
                // cash session is open.
                if (GarantiaMedio != GarantiaDespues && CilindrosService.EsEfectivo(GarantiaMedio)
                    && !CilindrosService.HayCajaAbierta())
                    txt += " No hay caja abierta: el efectivo no quedará anotado en caja.";
                return txt;
            }
            catch { return ""; }
        }
    }

    /// <summary>Comprobante de garantía del cliente elegido en la pestaña «Mover».</summary>
    [RelayCommand]
    private void ComprobanteGarantiaCliente()
    {
        ComboItem? c = ClienteSel;
        if (c is null || c.Id <= 0) { Aviso("Elige al cliente para imprimir su comprobante de garantía.", true);
            return; }
        string? err = CilindrosGarantiaImpresa.Imprimir(clienteId: c.Id);
        Aviso(err ?? "Comprobante de garantía de " + c.Nombre + " en el cuadro de impresión: "
              + "pide 2 copias, una para el cliente y otra para la empresa.", err != null);
    }
    public string AyudaAccion => AccionSel.Ayuda;
    public bool PideGas => AccionSel.Clave == "ingreso";
    public bool PideCliente => AccionSel.Clave == "arriendo";
    /// <summary>Lo que aplica la regla de ESTE cliente: plazo, atraso, facturación y crédito.</summary>
    public string ReglaClienteTxt
    {
        get
        {
            if (!PideCliente || ClienteSel is not { } c) return "";
            using SqliteConnection cn = Db.Open();
            Regla r = ReglaDe(cn, c.Id);
            string modo = ModosFacturacion.First(m => m.Clave == r.Facturacion).Nombre.ToLowerInvariant();
            return $"Plazo {r.PlazoDias} días"
                 + (r.DiasGracia > 0 ? $" + {r.DiasGracia} de gracia" : "")
                 + " · atraso por día según el gas (regla " + EnvioDocumento.Pesos(r.AtrasoDia)
                 + ") · se factura " + modo
                 + (r.Credito is double credito ? " · crédito autorizado " + EnvioDocumento.Pesos(credito) : "");
        }
    }

    public bool EsIngreso => AccionSel.Clave == "ingreso";
    public bool EsArriendo => AccionSel.Clave == "arriendo";
    public bool EsRetorno => AccionSel.Clave == "retorno";
    public bool EsReingreso => AccionSel.Clave == "reingreso";
    public bool EsBaja => AccionSel.Clave == "baja";

    /// <summary>Nombre de la acción elegida (Ingreso, Arriendo…).</summary>
    public string NombreAccion => AccionSel.Nombre;
    /// <summary>Elige la acción por su clave; una clave que no existe no cambia nada.</summary>
    [RelayCommand]
    private void ElegirAccion(string? clave)
    {
        // Matching uses the exact key, so a null or unknown key leaves the selected action as it
        // is.
        int i = Array.FindIndex(Acciones, a => a.Clave == clave);
        if (i >= 0) AccionIndice = i;
    }

    /// <summary>Lo que teclee o lea el escáner llega aquí; vacía el campo para el siguiente.</summary>
    [RelayCommand]
    private void Leer()
    {
        string codigo = CodigoLeido.Trim();
        // The field is cleared before registering, so the next scan starts on an empty field even
        // if this one is rejected.
        CodigoLeido = "";
        if (codigo.Length > 0) Registrar(codigo);
    }

    public ResultadoMov? Registrar(string codigo)
    {
        string cod = NormalizarCodigo(codigo);
        if (cod.Length == 0) return null;
        // Mismo cilindro y misma acción de vuelta en segundos: rebote del lector o del código
        // contado dos veces. Al revés (otro cilindro, u otra acción) es una lectura válida.
        if (cod == _recienCodigo && AccionSel.Clave == _recienAccion
            && (DateTime.Now - _recienEn).TotalSeconds < 3) return null;
        ResultadoMov r = Mover(cod, AccionSel.Clave, ClienteSel?.Id, GasSel?.Id, NotaMov,
            null, GarantiaMedio == GarantiaDespues ? null : GarantiaMedio,
            PideRetira ? RetiraTxt : null);
        (_recienCodigo, _recienAccion, _recienEn) = (cod, AccionSel.Clave, DateTime.Now);

        Leidos.Insert(0, new CilLeido(r.Codigo, r.Mensaje, r.Ok));
        while (Leidos.Count > 200) Leidos.RemoveAt(Leidos.Count - 1);
        (UltimoCodigo, UltimoTexto, UltimoOk, HayUltimo) = (r.Codigo, r.Mensaje, r.Ok, true);
        // Lists are reloaded only after a successful move; a rejected read changes no data.
        if (r.Ok) { Recargar(); CargarMovimientos(); CargarGarantias(); }
        Aviso(r.Codigo + ": " + r.Mensaje, !r.Ok);
        return r;
    }

    [RelayCommand] private void LimpiarLeidos() { Leidos.Clear(); HayUltimo = false; }

    // ── Códigos nuevos: cilindros comprados en bloque (Nuevos…) ──────────────────
    public string NuevosEjemplo
    {
        get
        {
            TipoGas? g = NuevoGas;
            if (g is null) return "";
            using SqliteConnection cn = Db.Open();
            return "El primero será " + CilindrosService.SiguienteCodigo(cn, g.Prefijo) + ".";
        }
    }

    [RelayCommand] private void AbrirNuevos()
    {
        (NuevosError, NuevosCantidadTxt) = ("", "1");
        NuevoGas ??= Gases.FirstOrDefault();
        OnPropertyChanged(nameof(NuevosEjemplo));
        NuevosAbierto = true;
    }

    [RelayCommand] private void CerrarNuevos() => NuevosAbierto = false;

    [RelayCommand]
    private void CrearNuevos()
    {
        TipoGas? g = NuevoGas;
        if (g is null) { NuevosError = "Elige el tipo de gas (o créalo en «Reglas y precios»)."; return; }
        // Quantity is limited to between 1 and 500 per batch.
        if (!int.TryParse(NuevosCantidadTxt.Trim(), out int n) || n < 1 || n > 500)
        { NuevosError = "Escribe cuántos (de 1 a 500)."; return; }
        var hechos = new List<(string Codigo, string Gas)>();
        // Each code is requested just before its own intake. SiguienteCodigo cannot see a code
        // that has not been recorded, so asking ahead would hand out the same code twice.
        for (int i = 0; i < n; i++)
        {
            string cod;
            using (SqliteConnection cn = Db.Open())
                cod = CilindrosService.SiguienteCodigo(cn, g.Prefijo);
            // El ingreso sólo crea el código y la entrada en bodega: nada de garantía
            // ni de quien lo retira (eso lo lleva el arriendo a un cliente).
            ResultadoMov r = Mover(cod, "ingreso", null, g.Id, "Código generado por Gescom");
            // Stops at the first failure; the cylinders already created stay created and are still
            // reported and printed below.
            if (!r.Ok) { NuevosError = cod + ": " + r.Mensaje; break; }
            hechos.Add((cod, g.Nombre));
            Leidos.Insert(0, new CilLeido(cod, "Ingreso registrado (código nuevo).", true));
        }
        // Nothing was created, so the dialog stays open showing NuevosError.
        if (hechos.Count == 0) return;

        NuevosAbierto = false;
        Recargar(); CargarMovimientos();
        Aviso($"{hechos.Count} cilindro(s) de {g.Nombre} ingresados: {hechos[0].Codigo}"
              + (hechos.Count > 1 ? " a " + hechos[hechos.Count - 1].Codigo : "") + ".", false);
        if (NuevosImprimir) Imprimir(hechos);
    }
    // ── Movimientos (historial) ──────────────────────────────────────────────────
    public bool AtajoHoy => MovAtajo == "hoy";
    public bool AtajoAyer => MovAtajo == "ayer";
    public bool AtajoMes => MovAtajo == "mes";
    public bool AtajoMesAnterior => MovAtajo == "ant";
    public bool Atajo3Meses => MovAtajo == "3m";

    /// <summary>Rango de un atajo (hoy, ayer, este mes, mes anterior, 3 meses). Los rangos
    /// que incluyen el mes en curso terminan hoy, no a fin de mes.</summary>
    private static (DateTime Desde, DateTime Hasta) RangoAtajo(string cual)
    {
        DateTime hoy = DateTime.Today;
        return cual switch
        {
            "hoy" => (hoy, hoy),
            "ayer" => (hoy.AddDays(-1), hoy.AddDays(-1)),
            "ant" => (new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-1), new DateTime(hoy.Year, hoy.Month, 1).AddDays(-1)),
            "3m" => (new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-2), hoy),
            _ => (new DateTime(hoy.Year, hoy.Month, 1), hoy) // mes
        };
    }

    /// <summary>Marca el atajo cuyo rango coincide con el de la grilla («» si ninguno).</summary>
    private void MarcarAtajo() => MovAtajo = new[] { "hoy", "ayer", "mes", "ant", "3m" }
        .FirstOrDefault(a => RangoAtajo(a) == (MovDesde?.Date ?? DateTime.MinValue,
                                               MovHasta?.Date ?? DateTime.MinValue)) ?? "";

    [RelayCommand] private void MovPeriodo(string cual)
    {
        (DateTime desde, DateTime hasta) = RangoAtajo(cual);
        // While _moviendoRango is true, setting MovDesde and MovHasta should not trigger their own
        // reload; the flag is cleared before MovAtajo is set and the single CargarMovimientos call
        // below runs.
        _moviendoRango = true;
        MovDesde = desde;
        MovHasta = hasta;
        _moviendoRango = false;
        MovAtajo = cual;
        CargarMovimientos();
    }

    private void CargarMovimientos()
    {
        if (_cargando) return;
        _movsRango = Movimientos(MovDesde ?? DateTime.Today, MovHasta ?? DateTime.Today, MovBuscar,
                                 cliente: MovCliente is { Id: > 0 } c ? c.Id : null);
        // A type filter that matches nothing in the new range is dropped, so the grid never shows
        // empty under a hidden pill.
        if (_movTipo.Length > 0 && _movsRango.All(m => m.Tipo != _movTipo)) _movTipo = "";
        MovPills.Clear();
        MovPills.Add(new CilPillMov { Tipo = "", Texto = $"{_movsRango.Count:N0} Todos", Fondo = ColorMov[""], Sel = _movTipo.Length == 0 });
        foreach ((string clave, string nombre, _) in CilindrosService.Acciones)
        {
            int cnt = _movsRango.Count(m => m.Tipo == clave);
            if (cnt > 0)
                MovPills.Add(new CilPillMov { Tipo = clave, Texto = $"{cnt:N0} {nombre}",
                                              Fondo = ColorMov[clave], Sel = _movTipo == clave });
        }
        MostrarMovimientos();
        MovTotal = $"{_movsRango.Count:N0} movimiento(s) · "
                 + string.Join(" · ", _movsRango.GroupBy(m => m.Tipo)
                       .Select(g => $"{NombreMovimiento(g.Key)} {g.Count()}"));
    }

    private void MostrarMovimientos()
    {
        Movs.Clear();
        foreach (Movimiento m in _movsRango.Where(m => _movTipo.Length == 0 || m.Tipo == _movTipo)) Movs.Add(new CilMovFila(m));
    }

    /// <summary>Filtra la grilla por tipo (pills de color); un tipo vacío los muestra todos.</summary>
    public void MovFiltrarTipo(string? tipo)
    {
        _movTipo = tipo ?? "";
        foreach (CilPillMov p in MovPills) p.Sel = p.Tipo == _movTipo;
        MostrarMovimientos();
    }

    // ── Facturación: los cargos pendientes agrupados por cliente ──
    private void CargarFacturacion()
    {
        // Keep the selected client by id so it stays selected after the list is rebuilt; if that
        // client no longer has pending charges, the first client is taken instead.
        long? sel = FactSel?.ClienteId;
        FactClientes.Clear();
        List<Cargo> pend = Cargos("pendiente");
        using (SqliteConnection cn = Db.Open())
            foreach (var g in pend.GroupBy(x => (x.ClienteId, x.Cliente)).OrderBy(g => g.Key.Cliente))
            {
                // Etiquetar según el modo de facturación de la regla del cliente.
                string modo = ReglaDe(cn, g.Key.ClienteId).Facturacion;
                FactClientes.Add(new CilFactCliente(g.Key.ClienteId, g.Key.Cliente,
                    ModosFacturacion.First(m => m.Clave == modo).Nombre,
                    g.Select(x => x.Codigo).Distinct().Count(),
                    g.Where(x => x.Tipo == "arriendo").Sum(x => x.Monto),
                    g.Where(x => x.Tipo == "atraso").Sum(x => x.Monto),
                    g.Where(x => x.Tipo == "llenada").Sum(x => x.Monto)));
            }
        FactTotal = FactClientes.Count == 0 ? "No hay cargos pendientes de facturar."
            : $"{FactClientes.Count} cliente(s) · pendiente {EnvioDocumento.Pesos(FactClientes.Sum(f => f.Total))}";
        FactSel = FactClientes.FirstOrDefault(f => f.ClienteId == sel) ?? FactClientes.FirstOrDefault();
        CargarCargosCliente();
        CargarTraspasados();
    }

    private void CargarCargosCliente()
    {
        FactCargos.Clear();
        if (FactSel is not { } c) return;
        foreach (Cargo x in Cargos("pendiente", c.ClienteId)) FactCargos.Add(new CilCargoFila(x));
    }
}
