using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>Ponte entre a vista do Revit e a disposicao em blocos: tipo da vista e parametros
    /// do motor de blocos.</summary>
    internal static class DisposicaoEmBlocosRevit
    {
        /// <summary>O tipo da vista para o motor: planta, corte, elevacao, 3d; qualquer outro
        /// tipo cai em "outra".</summary>
        internal static string TipoVista(View v)
        {
            if (v == null) return "outra";
            switch (v.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.EngineeringPlan:
                case ViewType.AreaPlan:
                    return "planta";
                case ViewType.Section:
                // Detail views take the section branch, so they map to the same block layout as
                // sections.
                case ViewType.Detail:
                    return "corte";
                case ViewType.Elevation:
                    return "elevacao";
                case ViewType.ThreeD:
                    return "3d";
                default:
                    return "outra";
            }
        }

    /// <summary>Os parametros do motor de blocos a partir da configuracao e da escala da vista.</summary>
    internal static ParamBlocos Param(
        ConfigBlocosValores cfg, int escala)
    {
        // Millimetres to feet at this scale: scale 100 gives 100/304.8 ≈ 0.328 ft per sheet mm. A
        // scale of 0 or less is treated as 1.
        double ftPorMm = (escala > 0 ? escala : 1)
            / 304.8;
        return new ParamBlocos
        {
            FtPorMm = ftPorMm,
            MsOrcamento = cfg.Ms,
            AfastamentoMm = cfg.AfastamentoMm,
            Familias = new List<string>(cfg.Familias)
        };
    }
    }
}
