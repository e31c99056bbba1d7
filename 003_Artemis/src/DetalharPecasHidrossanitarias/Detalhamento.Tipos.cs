/*
 * Value types shared by the partial Detalhamento command: a struct of tag routing coordinates with
 * an end point and a straight flag, two records each with a found flag, integer scores, millimetre
 * distances and a count, a three-coordinate sample point with an id, and enums for obstacle kinds
 * and connector verdicts.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        private struct RoteamentoTag
        {
            public double cotU;
            public double cotV;
            public double uFim;
            public double vFim;
            public bool reto;
            public XYZ pFim;
        }

        private struct MelhorPosPodada
        {
            public bool tem;
            public int nota;
            public double distMm;
            public long n;
        }
        private struct MelhorPossPodada
        {
            public bool tem;
            public int nota, faixa;
            public double leaderMm, distMm;
            public long n;
        }

        private struct PontoDensidadePeca
        {
            public double u, v, w;
            public long id;
        }

        private enum TipoObstaculo
        {
            ElementoFisico,
            Acessorio,
            PecaHidro,
            OutroFisico,
            ConectorPecaHidro
        }

        /// <summary>
        /// This is internal rather than private, so it is visible across the assembly; its three
        /// levels run from Valido through Utilizavel to Invalido.
        /// </summary>
        internal enum VereditoConn
        {
            Valido,
            Utilizavel,
            Invalido
        }
    }
}
