using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.Views;

namespace PrivoRix.ViewModels
{
    // Presupuesto por Obra — módulo de Gestión (backend C# del scaffold InvComun).
    public partial class ObrasViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        // Corrección del libro de obra: no se "editan" las fotos sino que se *reemplazan*
        // (quito y adjunto).
        public void EditarGasto(GastoRow g)
        {
            if (!PuedeEditar) return;
            var x = g.G;
            _edGaId = x.Id;
            EdGaEsEnvio = x.ProductoId != null;
            EdGaTipo = ObrasService.NombreTipo(x.Tipo);
            EdGaDescripcion = x.Descripcion; EdGaProveedor = x.Proveedor; EdGaDocumento = x.Documento;
            EdGaMontoTxt = x.Monto.ToString("0.##", InvComun.Cl);
            EdGaFecha = x.Fecha;
            // A missing PartidaId is looked up as id 0, and an unmatched id falls back to the
            // first option; on save, any option with Id 0 or less is sent as no partida.
            EdGaPartida = PartidasComboOpcional.FirstOrDefault(c => c.Id == (x.PartidaId ?? 0)) ?? PartidasComboOpcional.FirstOrDefault();
            EdGaError = "";
            EdGaAbierto = true;
        }

        [RelayCommand] private void CerrarEdGa() => EdGaAbierto = false;
        [RelayCommand] private void GuardarEdGa()
        {
            double monto = 0;
            // Shipment-linked expenses (with a ProductoId) skip amount parsing and send 0 as the
            // amount.
            if (!EdGaEsEnvio && !InvComun.LeerNumero(EdGaMontoTxt, out monto)) { EdGaError = "El monto debe ser un número."; return; }
            // If the chosen type name matches no entry, the default tuple gives a null Codigo, so
            // the expense falls back to "OTRO".
            var codigo = ObrasService.Tipos.FirstOrDefault(t => t.Nombre == EdGaTipo).Codigo ?? "OTRO";
            var err = ObrasService.EditarGasto(_edGaId, EdGaPartida is { Id: > 0 } p ? p.Id : null, EdGaFecha ?? DateTime.Today,
                                               codigo, EdGaDescripcion, EdGaProveedor, EdGaDocumento, monto);
            if (err != null) { EdGaError = err; return; }
            EdGaAbierto = false;
            RecargarFicha();
            AvisoFicha("Gasto corregido.");
        }

        // El edit de anotación reemplaza fotos (máx 3 se mantiene: quito y adjunto).
        public bool EdNoPuedeAdjuntar => EdNoFotos.Count < 3;
        public bool EdNoHayFotos => EdNoFotos.Count > 0;
        private void AvisarFotosEdicion() { OnPropertyChanged(nameof(EdNoPuedeAdjuntar)); OnPropertyChanged(nameof(EdNoHayFotos)); }

        public void EditarNota(NotaRow n)
        {
            if (!PuedeEditar) return;
            _edNoId = n.N.Id;
            EdNoFecha = n.N.Fecha; EdNoTexto = n.N.Texto; EdNoTipo = n.N.Tipo;
            EdNoImportancia = ImportanciaItem.De(n.N.Importancia); EdNoError = "";
            EdNoFotos.Clear();
            foreach (var (idx, nombre) in n.N.Fotos)
            {
                // Photos the service returns null for are skipped, so the dialog can open with
                // fewer photos than the note lists.
                var b = ObrasService.Foto(n.N.Id, idx);
                if (b is not null) EdNoFotos.Add(new FotoAdjunta { Bytes = b, Nombre = nombre,
                    Mini = _minis.TryGetValue((n.N.Id, idx), out var mb) ? mb : Miniatura(b, 220) });
            }
            // The two derived flags read EdNoFotos.Count, so they must be raised after each change
            // to the list.
            AvisarFotosEdicion();
            EdNoAbierto = true;
        }

        /// <summary>Agrega fotos a la corrección (mismo picker compartido de 1–3, validación de imagen).</summary>
        public void AdjuntarFotosEdicion(IReadOnlyList<(byte[] Bytes, string Nombre)> elegidas)
        {
            // A null result from SumarFotos clears the error, and any message it returns is shown
            // instead.
            EdNoError = SumarFotos(EdNoFotos, elegidas) ?? "";
            AvisarFotosEdicion();
        }
        public void QuitarFotoEdicion(FotoAdjunta f) { EdNoFotos.Remove(f); AvisarFotosEdicion(); }

        [RelayCommand] private void CerrarEdNo() => EdNoAbierto = false;
        [RelayCommand] private void GuardarEdNo()
        {
            // El service reemplaza las fotos de la anotación.
            var err = ObrasService.EditarNota(_edNoId, EdNoFecha ?? DateTime.Today, EdNoTexto, EdNoTipo, EdNoImportancia.Nivel,
                EdNoFotos.Select(f => (f.Bytes, f.Nombre)).ToList());
            if (err != null) { EdNoError = err; return; }
            EdNoAbierto = false;
            // Drop every cached thumbnail keyed by this note's id, because the saved photos
            // replace the old ones and their indexes can now point to different images.
            foreach (var k in _minis.Keys.Where(k => k.Item1 == _edNoId).ToList()) _minis.Remove(k);
            CargarBitacora();
            AvisoFicha("Anotación corregida.");
        }

        // Los diálogos (editar obra, gasto, anotación) no deben cerrarse por un refresco en vivo.
        public bool PuedeRefrescarSolo => !FichaAbierta && !DatosAbierto;
        public void Refrescar() => Cargar();   // vía refresco en vivo (Sync)

        // Permiso por acción (rbac.py): obr_editar = corregir gastos/anotaciones; obr_ep = cobrar.
        public bool PuedeEditar => Services.Session.HasPerm("obr_editar");
        public bool PuedeCobrar => Services.Session.HasPerm("obr_ep");
    }
}
