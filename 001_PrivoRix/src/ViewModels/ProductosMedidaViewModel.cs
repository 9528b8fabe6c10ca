/*
 * Wraps the product-by-measure models from ProductosMedidaService in rows that turn their data
 * into display text for lists, plus two editable rows. ValorMedidaRow calls AlCambiar on every
 * text change so its owner can recalculate. MedidaEdicionRow re-raises its derived properties when
 * the label or the type changes. Numbers are formatted with the es-CL culture or InvComun.N0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    // ---- filas -----------------------------------------------------------

    public sealed class ModeloMedidaRow
    {
        public ProductosMedidaService.Modelo M { get; init; } = null!;
        public string Nombre => M.Nombre;
        /// <summary>
        /// For example, measures "Ancho" and "Alto", 3 lines and 2 variants give "Ancho, Alto · 3
        /// material(es) · 2 variante(s)".
        /// </summary>
        public string Detalle => $"{string.Join(", ", M.Medidas.Select(x => x.Etiqueta))} · {M.Lineas.Count} material(es) · {M.Variantes} variante(s)";
        /// <summary>
        /// Inactive models are drawn at half opacity.
        /// </summary>
        public double Opacidad => M.Activo ? 1.0 : 0.5;
    }

    public partial class ValorMedidaRow : ObservableObject
    {
        public ProductosMedidaService.Medida M { get; init; } = null!;
        public Action? AlCambiar { get; init; }

        public string Etiqueta => M.Etiqueta;
        public bool EsNumero => M.EsNumero;
        public bool EsOpcion => !M.EsNumero;
        public IReadOnlyList<string> Opciones => M.Opciones;
        public string Rango
        {
            get
            {
                // Option measures, and numeric measures with neither bound, show no range.
                if (!M.EsNumero || (M.Minimo == null && M.Maximo == null)) return "";
                // With Minimo 1.5 and no Maximo this gives "desde 1,5"; with bounds 1 and 10 it
                // gives "desde 1 hasta 10", with the space added only when both exist.
                return (M.Minimo == null ? "" : "desde " + M.Minimo.Value.ToString("0.###", CultureInfo.GetCultureInfo("es-CL")))
                     + (M.Minimo == null || M.Maximo == null ? "" : " ")
                     + (M.Maximo == null ? "" : "hasta " + M.Maximo.Value.ToString("0.###", CultureInfo.GetCultureInfo("es-CL")));
            }
        }
        [ObservableProperty] private string _texto = "";
        /// <summary>
        /// Every edit, including each keystroke if the binding updates per key, notifies the owner.
        /// </summary>
        partial void OnTextoChanged(string value) => AlCambiar?.Invoke();
    }

    public sealed class LineaCalculadaRow
    {
        public ProductosMedidaService.LineaCalculada L { get; init; } = null!;
        public string Insumo => L.Insumo;
        /// <summary>
        /// A line with an error shows a dash as its quantity, and Costo shows the error text in
        /// place of the amount.
        /// </summary>
        public string Cantidad => L.Error == null ? $"{L.Cantidad.ToString("#,##0.###", CultureInfo.GetCultureInfo("es-CL"))} {L.Unidad}" : "—";
        public string Costo => L.Error == null ? "$" + InvComun.N0(L.Costo) : L.Error;
    }

    public sealed class VarianteRow
    {
        public ProductosMedidaService.Variante V { get; init; } = null!;
        public string Nombre => V.Nombre;
        public string Detalle => $"{V.Codigo} · precio ${InvComun.N0(V.Precio)} · creada el {V.Creada:dd-MM-yyyy}";
    }

    // Línea editable de una medida en el formulario de edición
    public partial class MedidaEdicionRow : ObservableObject
    {
        [ObservableProperty] private string _etiqueta = "";
        /// <summary>
        /// VariableTxt is derived from Etiqueta, so the view must be told it changed as well.
        /// </summary>
        partial void OnEtiquetaChanged(string value) => OnPropertyChanged(nameof(VariableTxt));
        // "" = se deriva de la etiqueta; si no, se usa este identificador tal cual
        public string Variable { get; set; } = "";
        /// <summary>
        /// A non-empty Variable is shown as it stands; otherwise the name is derived from the
        /// current label by FormulaMedidas.NombreVariable.
        /// </summary>
        public string VariableTxt => "en las fórmulas: " + (Variable.Length > 0 ? Variable : FormulaMedidas.NombreVariable(Etiqueta));
        [ObservableProperty] private int _tipo;             // 0 numérica · 1 lista de opciones
        /// <summary>
        /// EsNumero and EsOpcion both derive from Tipo, so both are re-raised to switch the visible
        /// editor.
        /// </summary>
        partial void OnTipoChanged(int value) { OnPropertyChanged(nameof(EsNumero)); OnPropertyChanged(nameof(EsOpcion)); }
        public bool EsNumero => Tipo == 0;
        public bool EsOpcion => Tipo == 1;
        [ObservableProperty] private string _minimoTxt = "";
        [ObservableProperty] private string _maximoTxt = "";
        [ObservableProperty] private string _opcionesTxt = "";
    }
}
