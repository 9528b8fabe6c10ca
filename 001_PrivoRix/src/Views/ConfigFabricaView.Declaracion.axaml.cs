using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.Services;

namespace PrivoRix.Views;

public partial class ConfigFabricaView : UserControl
{
}
