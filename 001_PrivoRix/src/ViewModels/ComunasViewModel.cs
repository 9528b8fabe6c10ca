/*
 * Lists rows of the comunas table, filtered by a search text, and lets the user create, rename and
 * toggle each row's active flag through a modal editor. Each change to Buscar, and each successful
 * save or toggle, rebuilds the Comunas collection from the database through Cargar. The edit
 * fields and ModalAbierto hold the modal's state, and an EditId of 0 marks a new row.
 * PuedeRefrescarSolo is false while the modal is open, and TablasQueMira names the one table the
 * view watches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;

namespace PrivoRix.ViewModels
{
    public partial class ComunasViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        public bool PuedeRefrescarSolo => !ModalAbierto;
        public ObservableCollection<ComunaFila> Comunas { get; } = new();

        [ObservableProperty] private string _buscar = "";
        [ObservableProperty] private ComunaFila? _seleccionada;

        // Modal Crear / Editar (id = 0 → crear)
        [ObservableProperty] private long _editId;
        [ObservableProperty] private string _editComuna = "";
        [ObservableProperty] private string _estado = "";
        [ObservableProperty] private bool _estadoEsError;
        [ObservableProperty] private bool _modalAbierto;

        public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "comunas" };

        public ComunasViewModel()
        {
            Refrescar();
        }

        public void Refrescar()
        {
            Cargar();
        }

        partial void OnBuscarChanged(string value) => Cargar();

        private void Cargar()
        {
            using var conn = Db.Open();
            Comunas.Clear();
            // An empty trimmed search makes the WHERE true for every row; otherwise only names
            // containing the text are kept, so "sur" matches "Villa Sur". Results are ordered by
            // name, ignoring case.
            foreach (var r in Db.Query(conn, @"
            SELECT id, comuna, activo FROM comunas
             WHERE $f = '' OR comuna LIKE '%' || $f || '%'
             ORDER BY comuna COLLATE NOCASE", ("$f", Buscar.Trim())))
            {
                Comunas.Add(new ComunaFila
                {
                    Id = (long)r["id"],
                    Comuna = (string)r["comuna"],
                    Activo = Convert.ToInt64(r["activo"]) == 1,
                });
            }
        }

        [RelayCommand]
        private void Nueva()
        {
            Seleccionada = null;
            EditId = 0;
            EditComuna = "";
            Estado = "";
            ModalAbierto = true;
        }

        [RelayCommand]
        private void Editar(ComunaFila? fila)
        {
            if (fila == null) return;
            Seleccionada = fila;
            EditId = fila.Id;
            EditComuna = fila.Comuna;
            Estado = "";
            ModalAbierto = true;
        }

        [RelayCommand]
        private void CerrarModal()
        {
            ModalAbierto = false;
            Estado = "";
        }

        [RelayCommand]
        private void Guardar()
        {
            // Set to error first so that each early return below shows its message as an error; it
            // is cleared only after the write succeeds.
            EstadoEsError = true;
            var comuna = EditComuna.Trim();
            if (comuna.Length == 0) { Estado = "La comuna es obligatoria."; return; }

            using var conn = Db.Open();
            // The duplicate check ignores case and excludes the row being edited, so saving a row
            // under its own unchanged name passes.
            var dup = Db.Scalar<long>(conn,
                "SELECT COUNT(*) FROM comunas WHERE UPPER(comuna) = UPPER($c) AND id <> $id",
                ("$c", comuna), ("$id", EditId));
            if (dup > 0) { Estado = "Ya existe una comuna con ese nombre."; return; }

            if (EditId == 0)
            {
                Db.Execute(conn, "INSERT INTO comunas (comuna, activo) VALUES ($c, 1)", ("$c", comuna));
                // Stores the inserted row's id, so EditId now refers to the new comuna.
                EditId = Db.LastInsertId(conn);
            }
            else
            {
                Db.Execute(conn, "UPDATE comunas SET comuna = $c WHERE id = $id",
                    ("$c", comuna), ("$id", EditId));
            }

            EstadoEsError = false;
            Estado = "Guardado correctamente";
            ModalAbierto = false;
            Cargar();
        }

        [RelayCommand]
        private void Alternar(ComunaFila? fila)
        {
            if (fila == null) return;
            using var conn = Db.Open();
            // Writes the opposite of the row's current Activo value; the message below reads the
            // same unchanged fila, so "desactivada" is reported when the row was active.
            Db.Execute(conn, "UPDATE comunas SET activo = $a WHERE id = $id",
                ("$a", fila.Activo ? 0 : 1), ("$id", fila.Id));
            EstadoEsError = false;
            Estado = fila.Activo ? $"Comuna \"{fila.Comuna}\" desactivada." : $"Comuna \"{fila.Comuna}\" activada.";
            Cargar();
        }
    }
}
