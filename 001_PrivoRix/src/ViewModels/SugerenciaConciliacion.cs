/*
 * Holds one suggestion shown as "Nombre (Codigo)". Only Activa raises change notifications for a
 * bound view, and the other values are set only at initialization.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class SugerenciaConciliacion : ObservableObject
    {
        public long Id { get; init; }
        public string Codigo { get; init; } = "";
        public string Nombre { get; init; } = "";
        public string Texto => $"{Nombre} ({Codigo})";

        [ObservableProperty]
        private bool _activa;
    }
}
