using CommunityToolkit.Mvvm.ComponentModel;
using AvaloniaFontWeight = Avalonia.Media.FontWeight;

namespace PrivoRix.ViewModels;

/// <summary>Un ítem del checklist, tildable, con una marca suave que se enciende al hacerlo.</summary>
public partial class ChecklistItemRow : ObservableObject
{
    /// <summary>
    /// Callback to the owner for saving and repainting; with null, ticking updates only the row.
    /// </summary>
    private readonly System.Action<ChecklistItemRow>? _cambio;
    /// <summary>
    /// True only inside the constructor, so the initial load of Hecha does not count as a user
    /// change.
    /// </summary>
    private readonly bool _cargando;

    public PrivoRix.Services.PerfilesFabricaService.ItemCheck I { get; }
    public string Nombre => I.Nombre;

    /// <summary>Las subtareas se escalonan un tramo; la tarea de arriba va a la izquierda, en negrita.</summary>
    public Avalonia.Thickness Sangria => I.EsSubtarea ? new Avalonia.Thickness(26, 0, 0, 0) : new Avalonia.Thickness(0);
    /// <summary>
    /// Top-level tasks are semibold and subtasks normal, matching the indent above.
    /// </summary>
    public AvaloniaFontWeight Peso => I.EsSubtarea ? AvaloniaFontWeight.Normal : AvaloniaFontWeight.SemiBold;

    /// <summary>
    /// El rastro: cuándo se hizo (o el avance de las subtareas, «2/4»).
    /// </summary>
    public string Detalle
    {
        get
        {
            // A parent task shows its subtask count, e.g. 2 of 4 done gives «2/4», plus the time
            // it was finished if it has one.
            if (I.TieneSubtareas)
            {
                string avance = $"{I.SubHechas}/{I.SubTotal}";
                return avance + (I.Hecha && I.HechaEn is { } h2 ? $" · {h2:dd-MM HH:mm}" : "");
            }
            // A plain item shows the time and who did it only once it is done; while it is pending
            // the text is empty.
            return I.Hecha && I.HechaEn is { } h
                ? $"{h:dd-MM HH:mm}" + (I.Quien.Length > 0 ? " · " + I.Quien : "")
                : "";
        }
    }

    /// <summary>Tiene instrucción (o pauta de medición): se muestra con su ícono de info.</summary>
    public bool HayInstruccion { get; init; }

    /// <summary>
    /// The initial value is assigned with _cargando set, so OnHechaChanged does not call back while
    /// the row is being built.
    /// </summary>
    public ChecklistItemRow(PrivoRix.Services.PerfilesFabricaService.ItemCheck i,
                            System.Action<ChecklistItemRow> cambio)
    {
        I = i;
        _cambio = cambio;
        _cargando = true;
        Hecha = i.Hecha;
        _cargando = false;
    }

    /// <summary>Tildado/destildado: avisa a la planta para que guarde y repinte.</summary>
    [ObservableProperty] private bool _hecha;

    /// <summary>
    /// Generated hook; it runs only when the value actually changes.
    /// </summary>
    partial void OnHechaChanged(bool value)
    {
        if (!_cargando) _cambio?.Invoke(this);
    }
}
