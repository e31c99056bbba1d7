using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Ajustes de configuracao aplicados vista a vista.
    /// </summary>
    public interface IAjustesPorVista
    {
        /// <summary>
        /// Returns true when the view has its own level, with that level in nivel; otherwise the
        /// general setting applies.
        /// </summary>
        bool NivelProprio(long viewId, out int nivel);

        bool LayoutProprio(long viewId, out string nome);

        /// <summary>
        /// Paired with SairCfg; the configuration entered for a view should be left before moving
        /// on to the next view.
        /// </summary>
        string EntrarCfg(long viewId);

        void SairCfg();

        /// <summary>
        /// Gives the reason a view is skipped during preparation.
        /// </summary>
        string MotivoPular(long viewId);

        IList<string> AvisosPreparo { get; }

        IList<string> LinhasLogPreparo { get; }
    }

    /// <summary>
    /// Acesso global as posicoes das tags (cabeca, cotovelo e ponta).
    /// </summary>
    public interface IPortaTagsGlobal
    {
        /// <summary>
        /// Each point comes back as a coordinate array; returns false when the tag cannot be read.
        /// </summary>
        bool Ler(long tagId, out double[] cabeca, out double[] cotovelo, out double[] ponta);

        bool MoverCabeca(long tagId, double[] nova);

        bool MoverCotovelo(long tagId, double[] novo);

        /// <summary>
        /// Tag moves may only show up in later reads after regeneration.
        /// </summary>
        void Regenerar();

        int ContarTags();
    }
}
