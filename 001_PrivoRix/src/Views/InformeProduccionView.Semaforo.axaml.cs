/*
 * Shows a loading indicator (border, text and progress bar) when the view loads, then hides it
 * after a newly assigned InformeProduccionViewModel finishes LoadAsync. The constructor caches the
 * named controls, OnLoaded shows them, and OnPropertyChanged waits, loads, and pads the wait
 * before hiding them.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using PrivoRix.Data;

namespace PrivoRix.Views
{
    /// <summary>
    /// Informe de producción.
    /// Columnas de valor: TextBlock directos.
    /// </summary>
    public partial class InformeProduccionView : UserControl
    {
        private Grid? _resumen;
        private Border? _semaforoLinea;
        private TextBlock? _semaforoTxt;
        private ProgressBar? _semaforo;

        public InformeProduccionView()
        {
            InitializeComponent();
            _resumen = this.FindControl<Grid>("resumen");
            _semaforoLinea = this.FindControl<Border>("semaforoLinea");
            _semaforoTxt = this.FindControl<TextBlock>("semaforoTxt");
            _semaforo = this.FindControl<ProgressBar>("semaforo");
            Loaded += OnLoaded;
        }

        private void OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_semaforoLinea != null) _semaforoLinea.IsVisible = true;
            if (_semaforoTxt != null) _semaforoTxt.IsVisible = true;
            if (_semaforo != null) _semaforo.IsVisible = true;
        }

        protected override async void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property != DataContextProperty) return;
            if (_semaforoLinea is null || _semaforoTxt is null || _semaforo is null) return;
            if (change.NewValue is not PrivoRix.ViewModels.InformeProduccionViewModel vm) return;

            var inicio = DateTime.UtcNow;
            await Task.Delay(TimeSpan.FromSeconds(0.7));
            // Returns if DataContext was replaced during the delay, so an outdated view model is
            // not loaded.
            if (!ReferenceEquals(vm, DataContext)) return;

            var vm2 = (PrivoRix.ViewModels.InformeProduccionViewModel)vm;
            await vm2.LoadAsync();

            var elapsed = DateTime.UtcNow - inicio;
            // Keeps the indicator up for 1.4 s from inicio. For example, if the delay and load
            // took 0.9 s, it waits another 0.5 s; if they took 1.38 s, the 0.02 s remainder is
            // under 0.05 s and no wait happens.
            var remaining = TimeSpan.FromSeconds(1).Add(TimeSpan.FromSeconds(0.4)) - elapsed;
            if (remaining > TimeSpan.FromSeconds(0.05))
                await Task.Delay(remaining);
            // Checked again so an older load cannot hide the indicator shown for a newer view
            // model.
            if (!ReferenceEquals(vm, DataContext)) return;

            _semaforoLinea.IsVisible = false;
            _semaforoTxt.IsVisible = false;
            _semaforo.IsVisible = false;
        }
    }
}
