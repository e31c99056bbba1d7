/*
 * Declares private nested structs and enums for the Detalhamento Revit command class. Each type
 * only carries data and defines no behavior, so what the fields mean is set by the code that fills
 * and reads them.
 */
using Autodesk.Revit.UI;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Nothing here keeps the three bool flags exclusive, so more than one can be true at once.
        /// </summary>
        private struct ArestaChoqueMotor
        {
            public long elemA;
            public int idxA;
            public long elemB;
            public int idxB;
            public bool corpoCorpo;
            public bool leaderLeader;
            public bool leaderCorpo;
        }

        private struct CorteQuartil
        {
            public string rotulo;
            /// <summary>
            /// List is a reference type, so copying this struct copies the reference and both
            /// copies share one list.
            /// </summary>
            public System.Collections.Generic.List<double> distintos;
            public double q1;
            public int antes;
            public int depois;
            public string fmt;
            public string unid;
        }

        private struct LinhaDaNota
        {
            public int peso;
            public string tipo;
            public long id;
            public OrigemParcela origem;
            public int tagA;
            public int tagB;
        }

        /// <summary>
        /// The byte base type stores each value in one byte, and 0 through 4 are all it names.
        /// </summary>
        private enum OrigemParcela : byte
        {
            Corpo = 0,
            Leader = 1,
            Tags = 2,
            Intra = 3,
            Extra = 4,
        }

        private struct PontoDensidade
        {
            public double u;
            public double v;
            public double w;
            public long id;
        }

        private enum ResultadoPercurso
        {
            Gaveta = 0,
            Fixture = 1,
            Termina = 2,
            Continua = 3,
            Indefinido = 4,
        }

        /// <summary>
        /// A default instance has Ok false and every number zero.
        /// </summary>
        private struct RetColunaLeader
        {
            public bool Ok;
            public long Id;
            public double U;
            public double V;
            public ObstaculoRect Ob;
        }

        private struct RoteamentoLeader
        {
            public bool leaderVertical;
            public double vToque;
            public double cotU;
            public double cotV;
            public bool reto;
        }

        /// <summary>
        /// Explicit values keep integer casts stable if members are reordered.
        /// </summary>
        private enum TipoObstaculo
        {
            ElementoFisico = 0,
            HeadTag = 1,
            LinhaChamada = 2,
            TextoAnotacao = 3,
            Acessorio = 4,
            PecaHidro = 5,
            OutroFisico = 6,
            MarcadorDetalheCabeca = 7,
            MarcadorDetalheLinha = 8,
        }
    }
}
