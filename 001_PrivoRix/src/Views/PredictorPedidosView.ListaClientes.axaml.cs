using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Vista del "Predictor de pedidos": una línea por cliente que compra regularmente, indicando
/// cuándo corresponde el próximo pedido. El listado lo resuelve <see cref="PredictorPedidosDb"/>
/// y este code-behind sólo lo muestra y conecta las acciones (abrir ficha, escribir por WhatsApp
/// o por correo). La búsqueda filtra en memoria sobre la lista ya cargada.
/// </summary>
public partial class PredictorPedidosView : UserControl
{
    private readonly List<PredLinea> _todas = new();
    private bool _inicializado;

    public PredictorPedidosView()
    {
        InitializeComponent();
        DataContext = new PredictorPedidosViewModel();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // OnLoaded can run again whenever the view is reattached. This guard stops the accounts
        // from being read and appended twice, while focus and refresh still run every time.
        if (!_inicializado)
        {
            _inicializado = true;
            // Pedimos los ~180 días anteriores para detectar quién dejó de comprar, quién retoma y
            // a quién le toca recontactar (ver LeerLineas). El listado se carga una sola vez.
            foreach (PredLinea l in PredictorPedidosDb.LeerLineas(PredictorPedidosDb.HistorialContextoDias))
                _todas.Add(l);
        }
        TxtBuscar.Focus();
        RefrescarLista();
    }

    private void RefrescarLista()
    {
        if (DataContext is not PredictorPedidosViewModel vm) return;
        string f = (TxtBuscar.Text ?? "").Trim();
        vm.Lineas.Clear();
        foreach (PredLinea l in _todas)
        {
            // An empty filter keeps every account. Otherwise a line stays when its name or its
            // code contains the text.
            if (f.Length > 0
                && !PredictorPedidosViewModel.Contiene(l.NombreCliente, f)
                && !PredictorPedidosViewModel.Contiene(l.CodigoCliente.ToString(), f))
                continue;
            vm.Lineas.Add(l);
        }
        // Only the filtered lines are counted, but the total is every loaded account, e.g. "12 de
        // 40 cuentas · 5 para mover hoy".
        int destacadas = vm.Lineas.CountOf(VisualEstado.Vencido) + vm.Lineas.CountOf(VisualEstado.Proximo);
        vm.SubtituloKpi = $"{vm.Lineas.Count} de {_todas.Count} cuentas · {destacadas} para mover hoy";
    }

    private void Buscar_Changed(object? sender, TextChangedEventArgs e) => RefrescarLista();

    /// <summary>Doble clic sobre la nombre: abre la ficha del cliente (gestiones + atención).</summary>
    private void Linea_DobleClic(object? sender, TappedEventArgs e)
    {
        if (DataContext is not PredictorPedidosViewModel vm) return;
        // The sender's DataContext is the account line from its item template.
        if ((sender as Control)?.DataContext is not PredLinea l) return;
        vm.AbrirFichaComando.Execute(l);
    }

    /// <summary>
    /// Abrir la ficha (ícono de usuarios): misma ficha que con el doble clic.
    /// </summary>
    private void Ficha_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PredictorPedidosViewModel vm) return;
        if (sender is Button b && b.DataContext is PredLinea l)
            vm.AbrirFichaComando.Execute(l);
    }
}
