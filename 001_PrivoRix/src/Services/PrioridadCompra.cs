/*
 * Ranks purchase urgency with explicit values, from Urgente at zero to Ok at three.
 */
namespace PrivoRix.Services;

public enum PrioridadCompra
{
    Urgente = 0,
    Pronto = 1,
    Reponer = 2,
    Ok = 3
}
