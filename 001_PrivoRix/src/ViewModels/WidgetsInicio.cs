using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>Caja del día.</summary>
public sealed class WCaja : WidgetInicio { }

/// <summary>Vendedor destacado.</summary>
public sealed class WTopVendedor : WidgetInicio { }

/// <summary>Accesos directos.</summary>
public sealed class WAccesos : WidgetInicio { }

/// <summary>Últimas ventas.</summary>
public sealed class WUltimasVentas : WidgetInicio { }
