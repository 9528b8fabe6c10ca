/*
 * Carries a message plus two flags that default to false; deriving from InvalidOperationException
 * lets handlers for that type catch it.
 */
namespace PrivoRix.Services;

public sealed class SiiRemotoException : InvalidOperationException
{
    public bool SinComputador { get; }

    public bool NoSeEjecuto { get; }

    public SiiRemotoException(string mensaje, bool sinComputador = false, bool noSeEjecuto = false) : base(mensaje)
    {
        SinComputador = sinComputador;
        NoSeEjecuto = noSeEjecuto;
    }
}
