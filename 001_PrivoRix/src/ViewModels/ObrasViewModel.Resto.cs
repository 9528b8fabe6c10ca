using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Models;
using PrivoRix.Services;
using static PrivoRix.Services.ObrasService;
using System;
using System.Linq;

namespace PrivoRix.ViewModels;

// Miembros propios de piezas que quedan fuera del build por repetir otros (ver Gescom.csproj).
public partial class ObrasViewModel
{
    // ── de ObrasViewModel.CambiosAvance.cs (pieza fuera del build: repite miembros de ObrasViewModel.Campos.cs, ObrasViewModel.cs) ──
        partial void OnEdAvCantidadTxtChanged(string value)
        {
            if (_edAvSinc) return;
            _edAvSinc = true;
            if (InvComun.LeerNumero(value, out double cantidad))
                EdAvValor = Math.Clamp(cantidad, 0d, Math.Max(EdAvMax, cantidad));
            _edAvSinc = false;
        }

        partial void OnEdAvValorChanged(double value)
        {
            // The value is clamped between the billed floor and the contract, but the floor never
            // exceeds the max, so Clamp cannot throw when the floor is above the max. Example:
            // floor 12, max 10 gives the range 10..10.
            double valor = Math.Round(Math.Clamp(value, Math.Min(EdAvPiso, EdAvMax), EdAvMax), 4);
            EdAvColor = ColorAvance(_edAvTotal > 0d ? (_edAvOtros + valor) / _edAvTotal : 0d);
            EdAvQueda = $"Este registro: {valor.ToString("#,##0.##", InvComun.Cl)} {_edAvUnidad} · la partida queda en {(_edAvOtros + valor).ToString("#,##0.##", InvComun.Cl)} de {_edAvTotal.ToString("#,##0.##", InvComun.Cl)} {_edAvUnidad}";
            // The colour and summary above refresh on every change, even while the text box is
            // driving the value; only the write-back to the text is skipped, so the two handlers
            // do not loop.
            if (_edAvSinc) return;
            _edAvSinc = true;
            EdAvCantidadTxt = valor.ToString("0.####", InvComun.Cl);
            _edAvSinc = false;
        }

        partial void OnEdGaEsEnvioChanged(bool value)
        {
            OnPropertyChanged("EdGaEditaMonto");
        }

        partial void OnEstadoFiltroChanged(string value)
        {
            Cargar();
        }

        partial void OnBuscarChanged(string value)
        {
            Cargar();
        }

        partial void OnDClienteChanged(ComboItem? value)
        {
            OnPropertyChanged("DClienteTexto");
            OnPropertyChanged("DHayCliente");
        }

        partial void OnObraChanged(Obra? value)
        {
            OnPropertyChanged("FichaTitulo");
            OnPropertyChanged("FichaSub");
        }

        partial void OnEstadoObraChanged(string value)
        {
            if (_cargandoFicha || Obra == null) return;
            // The status picker shows display names, so the code is looked up by name. A name with
            // no match gives a null code and nothing changes.
            string? codigo = ObrasService.Estados.FirstOrDefault(e => e.Item2 == value).Item1;
            if (codigo == null || codigo == Obra.Estado) return;
            string? error = PuedeEditar
                ? ObrasService.CambiarEstado(Obra.Id, codigo)
                : "Cambiar el estado pide el permiso «Presupuesto, avance y gastos».";
            if (error != null)
            {
                AvisoFicha(error, true);
                // The picker is put back to the stored status under the loading flag, so this
                // handler does not run again and retry the rejected change.
                _cargandoFicha = true;
                EstadoObra = ObrasService.NombreEstado(Obra.Estado);
                _cargandoFicha = false;
                return;
            }
            // The work is reloaded after a successful change so that its title and subtitle
            // reflect the new status.
            Obra = ObrasService.ObraPorId(Obra.Id);
            AvisoFicha("La obra quedó «" + value + "».", false);
            Cargar();
        }

        partial void OnAvPartidaChanged(ComboItem? value)
        {
            Partida? partida = Partidas.FirstOrDefault(x => x.P.Id == value?.Id)?.P;
            // The sync flag keeps the text box reset below from turning into a slider change while
            // the line's limits are still being set.
            _avSinc = true;
            AvUnidad = partida?.Unidad ?? "";
            // A line with zero or negative quantity gets a max of 1, so the percentages below
            // never divide by zero.
            AvMax = partida != null && partida.Cantidad > 0d ? partida.Cantidad : 1d;
            AvPaso = PasoAvance(partida?.Cantidad ?? 0d);
            AvAcumulado = partida == null ? 0d : Math.Min(partida.Avanzado, AvMax);
            // The floor is what was already billed, capped at the accumulated progress, so it can
            // never sit above the slider's starting value.
            AvPiso = partida == null ? 0d : Math.Min(ObrasService.CobradoPartida(partida.Id), AvAcumulado);
            _avPidioBajar = false;
            OnPropertyChanged("AvMaxTxt");
            AvCantidadTxt = "";
            _avSinc = false;
            AvValor = AvAcumulado;
            // The handler is called explicitly because setting the slider to the value it already
            // holds raises no change event, and the labels would stay stale.
            OnAvValorChanged(AvValor);
            AvAyuda = partida == null
                ? ""
                : $"Contrato {partida.Cantidad.ToString("#,##0.##", InvComun.Cl)} {partida.Unidad} · avanzado {partida.Avanzado.ToString("#,##0.##", InvComun.Cl)} ({partida.AvancePct.GetValueOrDefault():0} %) · falta {Math.Max(0d, partida.Cantidad - partida.Avanzado).ToString("#,##0.##", InvComun.Cl)} {partida.Unidad}";
        }

        partial void OnAvCantidadTxtChanged(string value)
        {
            if (_avSinc) return;
            _avSinc = true;
            // The text holds the change for this entry, not the total. Example: accumulated 5,
            // typed 3, slider 8. Unreadable text returns the slider to the accumulated value.
            AvValor = InvComun.LeerNumero(value, out double cantidad)
                ? Math.Clamp(AvAcumulado + cantidad, Math.Min(AvPiso, AvMax), AvMax)
                : AvAcumulado;
            _avSinc = false;
        }

        partial void OnAvValorChanged(double value)
        {
            double piso = Math.Min(AvPiso, AvMax);
            // A drag below the billed floor is pushed back to the floor, and the flag records the
            // attempt so the warning below explains why it stopped.
            if (!_avSinc && value < piso - 1e-9)
            {
                _avPidioBajar = true;
                AvValor = piso;
                DevolverDeslizador();
                return;
            }
            if (!_avSinc && value > AvMax + 1e-9)
            {
                _avPidioBajar = false;
                AvValor = AvMax;
                DevolverDeslizador();
                return;
            }
            double valor = Math.Round(Math.Clamp(value, piso, AvMax), 4);
            // Moving above the floor clears the earlier attempt, so the billed-floor warning only
            // shows while the slider rests on the floor.
            if (valor > piso + 1e-9) _avPidioBajar = false;
            // The billed-floor warning is only shown when the floor is above zero. A floor of zero
            // has nothing billed to explain.
            AvTope = _avPidioBajar && piso > 1e-9 && valor <= piso + 1e-9
                ? $"No baja de {piso.ToString("#,##0.##", InvComun.Cl)} {AvUnidad}: es lo que ya se cobró en estados de pago (para bajar más, anula primero el estado de pago)."
                : valor >= AvMax - 1e-9 && AvMax > 0d
                    ? "Llegó a lo contratado (" + AvMaxTxt + "). Si la obra creció, súbele la cantidad a la partida o agrega un adicional."
                    : "";
            if (AvPartida != null)
                PrevisualizarGantt(AvPartida.Id, AvMax > 0d ? valor / AvMax * 100d : 0d);
            // A positive change is shown as a new progress entry and a negative one as a
            // reduction. Values within 1e-9 count as no change, which disables the button.
            double cambio = Math.Round(valor - AvAcumulado, 4);
            AvColor = ColorAvance(AvMax > 0d ? valor / AvMax : 0d);
            AvPorcentaje = $"{(AvMax > 0d ? valor / AvMax * 100d : 0d):0.#} %";
            AvQueda = valor.ToString("#,##0.##", InvComun.Cl) + " de " + AvMaxTxt;
            AvHayCambio = Math.Abs(cambio) > 1e-9;
            AvBoton = !AvHayCambio
                ? "Mueve el deslizador"
                : cambio > 0d
                    ? "Registrar +" + cambio.ToString("#,##0.##", InvComun.Cl) + " " + AvUnidad
                    : "Bajar " + Math.Abs(cambio).ToString("#,##0.##", InvComun.Cl) + " " + AvUnidad;
            if (_avSinc) return;
            _avSinc = true;
            AvCantidadTxt = AvHayCambio ? cambio.ToString("0.####", InvComun.Cl) : "";
            _avSinc = false;
        }

        partial void OnEpFechaChanged(DateTime? value)
        {
            // Changing the date only rebuilds the payment statement while its form is open.
            if (EpAbierto) PrepararEp();
        }

        partial void OnEpSiiPendienteChanged(bool value)
        {
            OnPropertyChanged("MostrarEpSii");
        }

        partial void OnEpSiiEstadoChanged(string value)
        {
            OnPropertyChanged("MostrarEpSii");
        }

        partial void OnBuscarMaterialEnvioChanged(string value)
        {
            Sugerir(value, SugerenciasEnvio);
        }

        partial void OnMaterialEnvioChanged(SugerenciaMov? value)
        {
            OnPropertyChanged("MaterialEnvioTxt");
        }

        partial void OnLbBuscarChanged(string value)
        {
            FiltrarNotas();
        }

        partial void OnLbDesdeChanged(DateTime? value)
        {
            FiltrarNotas();
        }

        partial void OnLbHastaChanged(DateTime? value)
        {
            FiltrarNotas();
        }

    // ── Cargar: escrito desde sus llamadores (filtros, confirmaciones, refresco en vivo) ──
    /// <summary>Lista de obras según el estado y el texto buscados, con su contrato y avance.</summary>
    private void Cargar()
    {
        var estado = ObrasService.Estados.FirstOrDefault(e => e.Nombre == EstadoFiltro).Codigo ?? "";
        using var cn = PrivoRix.Data.Db.Open();
        var obras = ObrasService.Obras(cn, estado, (Buscar ?? "").Trim());
        Filas.Clear();
        double total = 0;
        foreach (var o in obras)
        {
            var r = ObrasService.Calcular(o.Id);
            total += r.Contrato;
            Filas.Add(new ObraRow { O = o, Contrato = r.Contrato, Avance = r.AvancePct });
        }
        Totales = obras.Count == 1 ? "1 obra" : $"{obras.Count} obras";
        if (total > 0) Totales += " · contratos por $" + InvComun.N0(total);
        Mensaje = obras.Count == 0 ? "No hay obras con este filtro." : "";
    }
}
