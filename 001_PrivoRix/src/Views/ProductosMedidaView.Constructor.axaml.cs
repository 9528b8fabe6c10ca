/*
 * Constructor for the measure-products view, which only loads the control's markup through
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.Views;

public partial class ProductosMedidaView : UserControl
{
    public ProductosMedidaView()
    {
        InitializeComponent();
    }
}
