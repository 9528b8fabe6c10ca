using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using System;

namespace PrivoRix.Views
{
    public partial class PostulantesModales : UserControl
    {
        public PostulantesModales()
        {
            InitializeComponent();
            BtnCopiarMensaje.Click += async (_, _) =>
            {
                if (DataContext is not PostulantesViewModel vm || vm.MensajeTexto.Trim().Length == 0) return;
                // The clipboard comes from the hosting top level; a detached control has none, so
                // the click does nothing.
                var cb = TopLevel.GetTopLevel(this)?.Clipboard;
                if (cb is null) return;
                // Confirmation runs only after the copy completes; a failure is only logged.
                try { await cb.SetTextAsync(vm.MensajeTexto); vm.AvisarCopiado(); }
                catch (Exception ex) { Bitacora.Escribir("Postulantes.CopiarMensaje", ex); }
            };
            BtnCopiarContrato.Click += async (_, _) =>
            {
                if (DataContext is not PostulantesViewModel vm || vm.GenPreview.Trim().Length == 0) return;
                var cb = TopLevel.GetTopLevel(this)?.Clipboard;
                if (cb is null) return;
                // Clearing the error flag makes the message show as success.
                try { await cb.SetTextAsync(vm.GenPreview); vm.GenEsError = false; vm.GenMsg = "Contrato copiado al portapapeles."; }
                catch (Exception ex) { Bitacora.Escribir("Postulantes.CopiarContrato", ex); }
            };
        }
    }
}
