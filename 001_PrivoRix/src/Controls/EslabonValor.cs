/*
 * Immutable record holding a stage name, color string, process and wait minutes.
 */
namespace PrivoRix.Controls;

public sealed record EslabonValor(string Etapa, string Color, double MinProceso, double MinEspera);
