using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Gescom.Tests.AppPruebas))]

namespace Gescom.Tests;

/// <summary>La aplicación de las pruebas con vistas: la misma App del programa (recursos, estilos,
/// ViewLocator) sobre la plataforma sin pantalla; sin escritorio, App no abre ventanas solas.</summary>
public class AppPruebas
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<PrivoRix.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
