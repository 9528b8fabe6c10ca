/*
 * Groups a titled, subtitled list of PasoOperacion steps; Pasos starts empty, not null.
 */
using System.Collections.Generic;

namespace PrivoRix.ViewModels;

public class SeccionOperacion
{
    public string Titulo { get; init; } = "";
    public string Subtitulo { get; init; } = "";
    public List<PasoOperacion> Pasos { get; init; } = new();
}
