/*
 * Holds one day's date and name with a checkbox flag; the toolkit generates an observable Marcado
 * property from the field.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using System;
using System.IO.Compression;
using System.Security.Cryptography;

namespace PrivoRix.ViewModels;

public partial class DiaCheck : ObservableObject
{
    public DateTime Fecha { get; init; }
    public string Nombre { get; init; } = "";
    [ObservableProperty] private bool _marcado;
}
