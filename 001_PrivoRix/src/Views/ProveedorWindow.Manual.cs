/*
 * Collects a supplier's identifier and business name in a modal dialog, then either reuses a
 * matching non-deleted supplier row or inserts a new active one. Mostrar builds the window, shows
 * it over the desktop main window, and returns the _resultado field that Guardar sets before
 * closing. Cancelling leaves that field null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ProveedorWindow : Window
    {
        /// <summary>
        /// Stays null unless Guardar succeeds, so closing or cancelling makes Mostrar return null.
        /// </summary>
        private ProveedorItem? _resultado;

        public ProveedorWindow()
        {
            InitializeComponent();
            BtnCancelar.Click += (_, _) => Close();
            BtnGuardar.Click += (_, _) => Guardar();
        }

        private void Guardar()
        {
            var rut = (TxtRut.Text ?? "").Trim().ToUpperInvariant();
            var rutNorm = Rut.Normalizar(rut);
            var razon = (TxtRazon.Text ?? "").Trim();
            if (string.IsNullOrEmpty(rutNorm) || string.IsNullOrEmpty(razon))
            { MsgError.Text = "RUT y Razón Social son obligatorios"; return; }
            // The emptiness check above uses the normalized value, but validation receives the
            // uppercased raw text.
            if (!Rut.EsValido(rut))
            { MsgError.Text = "RUT inválido (revisa dígito verificador)"; return; }

            using var con = Db.Open();
            // COALESCE counts a null borrado as not deleted. Every such row is read and compared
            // through Rut.Normalizar, so differently formatted stored values still match.
            var ex = Db.Query(con, "SELECT rut, razon_social FROM proveedores WHERE COALESCE(borrado,0) = 0")
                .FirstOrDefault(r => Rut.Normalizar(r["rut"] as string) == rutNorm);
            if (ex != null)
            {
                // A match returns the stored rut and name, ignores the other typed fields, and
                // updates nothing.
                _resultado = new ProveedorItem { Rut = (string)ex["rut"], RazonSocial = (string)ex["razon_social"] };
                Close();
                return;
            }
            // The stored rut is the trimmed uppercased text, not the normalized form.
            Db.Execute(con, @"INSERT INTO proveedores
                         (rut, razon_social, direccion, giro, ubicacion_mapas, contacto, telefono, email, activo)
                         VALUES ($r, $n, $d, $g, '', $c, $t, $e, 1)",
                ("$r", rut), ("$n", razon),
                ("$d", (TxtDireccion.Text ?? "").Trim()),
                ("$g", (TxtGiro.Text ?? "").Trim()),
                ("$c", (TxtContacto.Text ?? "").Trim()),
                ("$t", (TxtTelefono.Text ?? "").Trim()),
                ("$e", (TxtEmail.Text ?? "").Trim()));
            _resultado = new ProveedorItem { Rut = rut, RazonSocial = razon };
            Close();
        }

        public static async Task<ProveedorItem?> Mostrar()
        {
            var win = new ProveedorWindow();
            // Without a classic desktop lifetime or main window, no dialog appears and null is
            // returned at once.
            if (Avalonia.Application.Current?.ApplicationLifetime is
                Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime cla
                && cla.MainWindow != null)
                await win.ShowDialog(cla.MainWindow);
            return win._resultado;
        }
    }
}
