using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Gescom.Tests.AppPruebas))]
[assembly: Xunit.AssemblyFixture(typeof(Gescom.Tests.PaletaEnElHiloDeLasVistas))]

namespace Gescom.Tests;

/// <summary>La aplicación de las pruebas con vistas: la misma App del programa (recursos, estilos,
/// ViewLocator) sobre la plataforma sin pantalla; sin escritorio, App no abre ventanas solas.</summary>
public class AppPruebas
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<PrivoRix.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>Los pinceles de la Paleta (y los de ColorWidget y del papel del Etiquetador) son del hilo que los crea y App les cambia el color al abrir:
/// se crean en el hilo de las pruebas con vistas antes de que una prueba sin vista los toque desde
/// otro hilo.</summary>
public sealed class PaletaEnElHiloDeLasVistas : Xunit.IAsyncLifetime
{
    public async ValueTask InitializeAsync() =>
        await HeadlessUnitTestSession.GetOrStartForAssembly(typeof(AppPruebas).Assembly).Dispatch(
            () =>
            {
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(PrivoRix.ViewModels.Paleta).TypeHandle);
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(PrivoRix.ViewModels.ColorWidget).TypeHandle);
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(PrivoRix.Services.Etiquetador).TypeHandle);
            },
            CancellationToken.None);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
