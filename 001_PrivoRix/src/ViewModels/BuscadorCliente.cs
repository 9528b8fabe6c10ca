using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Threading;

namespace PrivoRix.ViewModels;

/// <summary>
/// Busca al cliente mientras se escribe: por nombre o por RUT contra Torrenex y,
/// con el RUT completo, avisa para buscarlo también en el SII.
///
/// No se consulta en cada tecla: espera a que el RUT esté completo y debounce.
/// Escribir nunca crea un cliente nuevo.
/// </summary>
public partial class BuscadorCliente : ObservableObject
{
    /// <summary>Se llama cuando el texto es un RUT válido y se ha dejado de escribir.</summary>
    public System.Action<string>? AlRutCompleto { get; init; }

    public System.Action<ClienteItem>? AlElegir { get; init; }

    [ObservableProperty] private string _texto = "";

    public ObservableCollection<ClienteItem> Resultados { get; } = [];

    /// <summary>Mensaje suelto bajo la búsqueda; por defecto calla.</summary>
    [ObservableProperty] private string _aviso = "";

    /// <summary>Lo que se dice cuando la búsqueda por nombre no halla ningún cliente.</summary>
    public string SinResultado { get; init; } =
        "Ningún cliente de Torrenex con ese nombre. Escribe su RUT para buscarlo en el SII.";

    private CancellationTokenSource? _cts;

    partial void OnTextoChanged(string value)
    {
        _cts?.Cancel();
        Resultados.Clear();
        Aviso = "";

        string q = (value ?? "").Trim();
        if (q.Length == 0) return;

        if (ClienteSii.RutValido(q))
            Esperar(300, () => AlRutCompleto?.Invoke(q), q);
        else if (Regex.IsMatch(q, @"^[\d.\-kK\s]+$"))
            Aviso = "Sigue escribiendo el RUT completo (con dígito verificador).";
        else
            Esperar(250, () => BuscarPorNombre(q), q);
    }

    /// <summary>Espera antes de consultar y solo si nadie ha seguido escribiendo.</summary>
    private void Esperar(int ms, System.Action accion, string q)
    {
        var cts = new CancellationTokenSource();
        _cts = cts;
        // The cancel check is repeated on the UI thread because a newer keystroke can cancel after
        // the delay has already ended.
        Task.Delay(ms, cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            Dispatcher.UIThread.Post(() =>
            {
                if (cts.IsCancellationRequested) return;
                // Skips the action if the trimmed text differs from the text that started the
                // wait.
                if (Texto.Trim() != q) return;
                accion();
            });
        }, TaskScheduler.Default);
    }

    /// <summary>Por nombre (o parte del RUT) y en local.</summary>
    private void BuscarPorNombre(string q)
    {
        using var cn = Data.Db.Open();
        var filas = Data.Db.Query(cn,
            @"
            SELECT id, rut, razon_social, direccion FROM clientes
             WHERE estado = 'Activo' AND (razon_social LIKE '%' || $q || '%' OR rut LIKE '%' || $q || '%')
             ORDER BY razon_social LIMIT 8",
            ("$q", q));
        foreach (var f in filas)
            Resultados.Add(new ClienteItem
            {
                Id = (long)f["id"], Rut = (string)f["rut"], RazonSocial = (string)f["razon_social"],
                Direccion = f["direccion"] as string ?? "",
            });

        // An empty result only sets the notice; a new client is never created here.
        if (Resultados.Count == 0) Aviso = SinResultado;
    }

    [RelayCommand]
    private void Elegir(ClienteItem? c)
    {
        if (c is not null) AlElegir?.Invoke(c);
    }

    public void Limpiar()
    {
        // Cancel first so a pending wait does not fire once the text is cleared.
        _cts?.Cancel();
        Texto = "";
        Resultados.Clear();
        Aviso = "";
    }
}
