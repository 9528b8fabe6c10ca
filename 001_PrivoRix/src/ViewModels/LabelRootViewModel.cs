using System;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    /// <summary>
    /// Raíz de GescomLabel. Si el equipo no tiene licencia vigente, lo primero que ve el usuario
    /// es la pantalla de activación (período de prueba o serial); si la tiene, el diseñador de
    /// etiquetas. Si la prueba se acaba o alguien copia la carpeta a otro PC, la aplicación vuelve
    /// a la pantalla de activación con un aviso.
    /// </summary>
    public partial class LabelRootViewModel : ViewModelBase
    {
        [ObservableProperty]
        private ViewModelBase _currentView;

        public LabelRootViewModel()
        {
            var lic = LicenciaLabel.Verificar();
            // The first screen is picked once, here; afterwards CurrentView only changes through
            // the callbacks passed to the activation and designer view models.
            _currentView = lic.Valida ? CrearDisenador() : CrearActivacion(AvisoDe(lic));
        }

        private static string AvisoDe(LicenciaLabel.Estado lic)
        {
            // Any reason other than "vencida" or "otro-equipo" yields an empty notice, which keeps
            // the activation screen's notice hidden.
            return lic.Motivo switch
            {
                "vencida" => $"Tu período de evaluación terminó el {lic.Vence:dd-MM-yyyy}. Para seguir usando GescomLabel, compra tu licencia y escribe aquí tu serial.",
                "otro-equipo" => "Esta licencia se activó en otro equipo. Escribe tu serial para activar este.",
                _ => "",
            };
        }

        private LabelActivacionViewModel CrearActivacion(string aviso)
        {
            // After a successful activation the designer is built fresh rather than reused.
            return new LabelActivacionViewModel(() => CurrentView = CrearDisenador(), aviso);
        }

        private LabelShellViewModel CrearDisenador()
        {
            // The designer reports with a flag: true means the trial ran out, false means the
            // licence stopped being valid for another reason.
            return new LabelShellViewModel(vencida =>
            {
                string aviso;
                if (vencida)
                {
                    var lic = LicenciaLabel.Verificar();
                    aviso = AvisoDe(lic is not null && lic.Motivo == "vencida" ? lic : new LicenciaLabel.Estado(false, "", "", "", "vencida", "evaluacion", DateTime.Today.AddDays(-1)));
                }
                else
                {
                    aviso = "La licencia de este equipo ya no está vigente. Escribe tu serial para volver a activarlo.";
                }
                CurrentView = CrearActivacion(aviso);
            });
        }
    }
}
