namespace PrivoRix.Services;

/// <summary>
/// Memoria de un cálculo largo: mientras un ámbito está abierto (<see cref="Abrir"/>), las lecturas
/// que se piden con la misma clave se hacen una vez y se reusan; al cerrar el último ámbito se
/// olvida todo, así el siguiente cálculo lee la base al día. Los ámbitos se anidan (un cálculo que
/// llama a otro comparte la memoria) y son de cada hilo.
/// </summary>
public static class CacheCalculo
{
    [ThreadStatic] private static Dictionary<string, object?>? _valores;
    [ThreadStatic] private static int _abiertos;

    /// <summary>Hay un ámbito abierto en este hilo: lo que se memorice se reusa.</summary>
    public static bool Activo => _abiertos > 0;

    /// <summary>Abre un ámbito; se cierra con Dispose (using).</summary>
    public static IDisposable Abrir()
    {
        if (_abiertos++ == 0) _valores = new Dictionary<string, object?>(StringComparer.Ordinal);
        return new Ambito();
    }

    private sealed class Ambito : IDisposable
    {
        private bool _cerrado;

        public void Dispose()
        {
            if (_cerrado) return;
            _cerrado = true;
            if (--_abiertos == 0) _valores = null;
        }
    }

    /// <summary>El valor guardado con esa clave; si no lo hay, lo calcula (y lo guarda si hay un
    /// ámbito abierto). Sin ámbito siempre calcula.</summary>
    public static T Memo<T>(string clave, Func<T> calcular)
    {
        if (!Activo || _valores is null) return calcular();
        if (_valores.TryGetValue(clave, out var v)) return (T)v!;
        var nuevo = calcular();
        _valores[clave] = nuevo;
        return nuevo;
    }

    /// <summary>Ya hay un valor guardado con esa clave.</summary>
    public static bool Tiene(string clave) => Activo && _valores is not null && _valores.ContainsKey(clave);

    /// <summary>Guarda un valor leído por adelantado (solo con un ámbito abierto).</summary>
    public static void Poner(string clave, object? valor)
    {
        if (Activo && _valores is not null) _valores[clave] = valor;
    }
}
