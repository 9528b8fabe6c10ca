namespace PrivoRix.Services
{
    /// <summary>
    /// Modo en que la rueda del ratón interactúa con el MapaView.
    /// </summary>
    public enum ModoRuedaMapa
    {
        /// <summary>"Desplazar lista por datos geográficos" marcado, o resto de
        /// casos no contemplados — comportamiento histórico: la rueda solo
        /// desplaza la lista cuando pasas por encima de ella; sobre el mapa,
        /// la rueda normal hace zoom.</summary>
        Automatico = 0,
        /// <summary>"Manejar el zoom del mapa" — la rueda siempre hace zoom,
        /// incluso encima de la lista (se detiene la propagación para que la
        /// lista no se desplace a la vez).</summary>
        SiempreZoom = 1,
        /// <summary>"Manejar la lista de localidades" — la rueda siempre
        /// desplaza la lista, incluso con el cursor sobre el mapa (no se
        /// aplica zoom automático).</summary>
        DesplazarSinModificador = 2
    }

    /// <summary>
    /// Comportamiento de un gesto concreto en el mapa (Relatório Geográfico
    /// por Endereço y demás visores) — configurable en
    /// «Configuración por puesto» para que cada usuario decida qué hace cada
    /// gesto de la rueda, permitiendo incluso gestos simultáneos complementarios.
    /// </summary>
    public enum GestoRueda
    {
        /// <summary>El gesto no hace nada (útil cuando lo que importa es
        /// el otro sentido del mismo gesto, p. ej. ↑ = desplazar la lista y
        /// ↓ = "nada" deja el gesto libre para otra cosa).</summary>
        Nada = 0,
        /// <summary>Zoom por pasos (comportamiento histórico de la rueda).</summary>
        ZoomPasos = 1,
        /// <summary>Zoom continuo proporcional al tamaño del scroll.</summary>
        ZoomContinuo = 2,
        /// <summary>Desplazar la lista de datos geográficos (Rua/Bairro).</summary>
        Desplazar = 3
    }
}
