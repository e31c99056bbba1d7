using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    // Prévia de tag em tubo: imagem composta a partir das camadas, ou só um motivo em texto.
    public sealed class PreviaNoTubo
    {
        public System.Windows.Media.ImageSource Imagem;   // composta das camadas
        public string Motivo;                             // texto quando não há imagem
        /// <summary>
        /// Set for transient conditions so callers retry rather than keep this result.
        /// </summary>
        public bool Repetir;                              // transitório → não cachear
        // nome do tubo de origem; null fora do tubo.
        public string Tubo;
        // Camadas brutas, p/ recompor `Imagem`. null em imagem sem camadas.
        public CamadasTubo Camadas;
        public double OffsetMm;                           // offset já limitado (mm)
        /// <summary>
        /// Reason given when an image exists but layers are missing.
        /// </summary>
        public string MotivoSemCamadas;
        public bool SemCamadasPeloConteudo;
        public bool Provisoria;
        // Fábrica do estado definitivo.
        public System.Func<PreviaNoTubo> Definitiva;
        public static PreviaNoTubo ComMotivo(string motivo, bool repetir = false)
        { return new PreviaNoTubo { Motivo = motivo, Repetir = repetir }; }
        public static PreviaNoTubo DeCamadas(CamadasTubo c, double offsetMm, string tubo)
        {
            // The offset is clamped before composing, so the stored OffsetMm always matches the
            // drawn image.
            double off = Artemis.FrontEnd.Shared.PosicaoTagTubo.LimitarOffsetMm(offsetMm);
            return new PreviaNoTubo { Camadas = c, OffsetMm = off, Imagem = CamadasTubo.Compor(c, off), Tubo = tubo };
        }
    }
}
