/*
 * Declares private data holders nested in the Detalhamento command: a point of three doubles with
 * a long id, a routing record, and an enum of obstacle kinds.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharAcessorios
{
    public partial class Detalhamento : IExternalCommand
    {
        private struct PontoDensidadeAcessorio
        {
            public double u;
            public double v;
            public double w;
            public long   id;
        }

        private struct RoteamentoTag
        {
            public double cotU;
            public double cotV;
            public double uFim;
            public double vFim;
            public bool   reto;
            /// <summary>
            /// End point stored as a Revit XYZ, kept alongside the separate uFim and vFim doubles.
            /// </summary>
            public XYZ    pFim;
        }

        enum TipoObstaculo
        {
            ElementoFisico,
            Acessorio,
            PecaHidro,
            OutroFisico,
            ConectorPecaHidro,
        }
    }
}
