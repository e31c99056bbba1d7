/*
 * Holds the shared records of the fitting-tagging command, the data the placement phases pass
 * around. An ElementEntry stands for one fitting. A ConexaoPosicionada points at it and keeps a
 * fan of PossibilidadeTag candidates, each with a RoteamentoLeader. When a candidate is adopted,
 * its position and routing are copied into both the ConexaoPosicionada and its ElementEntry.
 * ResultadoFase1 gathers the placed connections and the ones left without a position. EscopoFase1
 * carries that result, plus the lists and flags phase 1 fills, from PosicionarIndividualMotor into
 * PosicionarFase1. SilhuetaAlvo bundles a fitting's pixel mask with the flag that lets the mask
 * decide leader lines.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// One fitting of the view: the element, its centre in view UV, the measured body box and
        /// the tag/leader the engine settles on. IdCache starts at long.MinValue (not read yet).
        /// </summary>
        private sealed class ElementEntry
        {
            public Element El;
            public XYZ Center;
            public double UEl;
            public double VEl;
            public bool CorpoMedido;
            public double UCorpoMin;
            public double UCorpoMax;
            public double VCorpoMin;
            public double VCorpoMax;
            public bool CorpoCacheOk;
            public double CuMin;
            public double CuMax;
            public double CvMin;
            public double CvMax;
            public string SistemaConectado;
            public string TipoNome;
            public double Criticidade;
            /// <summary>
            /// When a D-466 fan is rebuilt, UTag/VTag take the new candidate's u and v. UToque,
            /// VToque, UCot, VCot and LeaderVertical take its routing, so these fields always
            /// follow the chosen candidate.
            /// </summary>
            public double UTag;
            public double VTag;
            public double UToque;
            public double VToque;
            public double UCot;
            public double VCot;
            public bool LeaderVertical;
            public string Lado;
            public int Conflitos;
            public long IdCache = long.MinValue;

            /// <summary>
            /// Recomputed through IdDoEntry on every read. Unlike ConexaoPosicionada.Id, any
            /// exception from that call reaches the caller.
            /// </summary>
            public long Id { get { return IdDoEntry(this); } }
        }

        private sealed class PossibilidadeTag
        {
            /// <summary>
            /// Candidate centre in view UV. GravidadeGraduadaConexao compares two candidates by the
            /// overlap of their heads, using _meiaU/_meiaV as half sizes. Example: with _meiaU 1
            /// and _meiaV 0.5, offsets 0.5 and 0.25 give an overlap of 1.5 by 0.75, a fraction of
            /// 1.125/2 = 0.5625.
            /// </summary>
            public double u;
            public double v;
            public string dir;
            public RoteamentoLeader rot;
            public int nota;
            public int notaExtra;
            public int notaRegua;
            public double leaderMm;
            public double distMm;
            public double densidade;
            public double uPipe;
            public double uEl;
            public double vEl;
            public double envUMin;
            public double envUMax;
            public double envVMin;
            public double envVMax;
            public int marcaVisita;
            public int foraCrop;
            public int idNego;
        }

        /// <summary>
        /// A struct, so assigning a candidate's rot to a placed connection copies every field.
        /// Later edits to one do not reach the other.
        /// </summary>
        private struct RoteamentoLeader
        {
            public bool leaderVertical;
            public double uToque;
            public double vToque;
            public double cotU;
            public double cotV;
            public bool reto;
            public bool doCentro;
        }

        private sealed class PosicaoCandidata
        {
            public double u;
            public double v;
            public string rot;
            public bool extremo;
            public int nota;
            public double distMm;
        }

        private sealed class ConexaoPosicionada
        {
            public ElementEntry entry;
            public double uTag;
            public double vTag;
            public RoteamentoLeader rot;
            public int nota;
            public double leaderMm;
            public double distMm;
            public double densidade;
            /// <summary>
            /// The fan of candidates. When the fan is rebuilt for D-466, only positions where
            /// ContarConflitos finds zero conflicts (ignoring this connection's own Id) are kept.
            /// If none are free, the old fan stays.
            /// </summary>
            public List<PossibilidadeTag> leque;
            public List<PossibilidadeTag> lequeAmplo;
            /// <summary>
            /// Index of the initial candidate inside lequeAmplo, or inside leque when lequeAmplo is
            /// null. A candidate not found there gives index 0, not -1.
            /// </summary>
            public int idxInicial;
            public int iaOrdem;
            public int iaPartida = -1;

            /// <summary>
            /// Any exception from IdDoEntry becomes 0L, so several connections can report the same
            /// Id of 0.
            /// </summary>
            public long Id
            {
                get
                {
                    try { return IdDoEntry(entry); }
                    catch { return 0L; }
                }
            }
        }

        private sealed class ResultadoFase1
        {
            /// <summary>
            /// Created with the object. The D-466 rebuild walks this list and skips null items and
            /// items with no entry.
            /// </summary>
            public List<ConexaoPosicionada> posicionadas = new List<ConexaoPosicionada>();
            public List<ElementEntry> semPosicao = new List<ElementEntry>();

            public int TotalConexoes
            {
                // Every fitting ends up either placed or without a position.
                get { return posicionadas.Count + semPosicao.Count; }
            }

            /// <summary>
            /// A null fan counts as zero. Example: fans of 3, null and 5 candidates total 8.
            /// </summary>
            public int TotalPossibilidades
            {
                get
                {
                    int total = 0;
                    foreach (ConexaoPosicionada conexao in posicionadas)
                        total += conexao.leque == null ? 0 : conexao.leque.Count;
                    return total;
                }
            }
        }

        /// <summary>
        /// A rectangle given by its centre, its half sizes along its own axes and the cosine and
        /// sine of its rotation. The element Id and obstacle type ride along with it.
        /// </summary>
        private struct ObstaculoRect
        {
            public double cU;
            public double cV;
            public double hU;
            public double hV;
            public double cosA;
            public double sinA;
            public long id;
            public TipoObstaculo tipo;

            /// <summary>
            /// These four bounds give the axis-aligned box around the rotated rectangle. Example:
            /// hU 2, hV 1 at 90 degrees (cos 0, sin 1) gives a U half extent of 0·2 + 1·1 = 1 and a
            /// V half extent of 2, so the box swaps its sides.
            /// </summary>
            public double UMin => cU - Math.Abs(hU * cosA) - Math.Abs(hV * sinA);
            public double UMax => cU + Math.Abs(hU * cosA) + Math.Abs(hV * sinA);
            public double VMin => cV - Math.Abs(hU * sinA) - Math.Abs(hV * cosA);
            public double VMax => cV + Math.Abs(hU * sinA) + Math.Abs(hV * cosA);

            /// <summary>
            /// Turns min/max corners into centre and half sizes with no rotation. Example: u from 0
            /// to 4 gives cU 2 and hU 2.
            /// </summary>
            public static ObstaculoRect FromAABB(double uMin, double vMin, double uMax, double vMax, long id, TipoObstaculo tipo = TipoObstaculo.ElementoFisico)
            {
                return new ObstaculoRect
                {
                    cU = (uMin + uMax) * 0.5,
                    cV = (vMin + vMax) * 0.5,
                    hU = (uMax - uMin) * 0.5,
                    hV = (vMax - vMin) * 0.5,
                    cosA = 1d,
                    sinA = 0d,
                    id = id,
                    tipo = tipo
                };
            }

            /// <summary>
            /// hLen lies along the direction angRad, in radians, and hWid lies across it. The
            /// cosine and sine are worked out once here and reused by every bound.
            /// </summary>
            public static ObstaculoRect FromOBB(double cU, double cV, double hLen, double hWid, double angRad, long id, TipoObstaculo tipo = TipoObstaculo.ElementoFisico)
            {
                return new ObstaculoRect
                {
                    cU = cU,
                    cV = cV,
                    hU = hLen,
                    hV = hWid,
                    cosA = Math.Cos(angRad),
                    sinA = Math.Sin(angRad),
                    id = id,
                    tipo = tipo
                };
            }
        }

        private sealed class HerancaNegociacao
        {
            public bool Persistente;
            public int N;
            public int[] Tamanho;
            public int[] Versao;
            public long Celulas;
            public long CelulasMax;
            public long NaoGuardadas;
            public long Soltas;
            public int Solturas;
            public int[] ConjuntoDe;
            public long Consultas;
            public long Novas;
            public int Clusters;
            public int SementesTentadas;
            public int SementesAdotadas;
            public int FusoesSemeadas;
            public long MortosHerdados;
            public long MortosFiltro;
            /// <summary>
            /// Readonly collections are created with the object and can never be replaced, only
            /// filled or cleared. Code holding a reference to them keeps seeing the same instance.
            /// </summary>
            public readonly Dictionary<long, Dictionary<long, byte>> Memo = new Dictionary<long, Dictionary<long, byte>>();
            public readonly List<MortosDoFiltroNego> Mortos = new List<MortosDoFiltroNego>();
            public readonly List<ConjuntoNegociado> Conjuntos = new List<ConjuntoNegociado>();
        }

        private sealed class ConjuntoNegociado
        {
            public int Id;
            public int Tags;
            public int Fronteira;
            public bool Livre;
        }

        private sealed class MortosDoFiltroNego
        {
            public int[] Membros;
            public int[] Dominio;
            public int[] VersaoDe;
            public HashSet<int> Conjunto;
            public HashSet<int>[] Ids;
        }

        private sealed class EstatisticaBuscaNego
        {
            public long Nos;
            public long Completas;
            public long PodaConflito;
            public long PodaCusto;
            public long PodaBeco;
            public int Chamadas;
            public int Vazias;
            public int Truncadas;
            public bool UltimaPorTempo;
            public Artemis.BackEnd.Detalhamento.ParadaRendimentoNego T4;
            public bool UltimaPorT4;
        }

        private sealed class CtxTarefaNego
        {
            public SecaoNego Secao;
            public int[] Exposto;
            public long CelulasNovas;
            public long NaoGuardadas;
            public List<MortosDoFiltroNego> Mortos;
            public long Consultas;
            public long Novas;
            public long MortosHerdados;
            public long MortosFiltro;
            public long ChqTestes;
            public long ChqConflitos;
            public long ChqSoCabeca;
            public long ChqComLeader;
            public int Reparos;
            public int ReparoMovs;
            public long Combinacoes;
            /// <summary>
            /// As in HerancaNegociacao, these per-task collections exist from construction and are
            /// never reassigned.
            /// </summary>
            public readonly Dictionary<long, Dictionary<long, byte>> Camada = new Dictionary<long, Dictionary<long, byte>>();
            public readonly List<MortosDoFiltroNego> MortosNovos = new List<MortosDoFiltroNego>();
            public readonly HashSet<MortosDoFiltroNego> MortosTirados = new HashSet<MortosDoFiltroNego>();
            public readonly Dictionary<long, Dictionary<long, byte>> Memo = new Dictionary<long, Dictionary<long, byte>>();
            public readonly List<KeyValuePair<List<MortosDoFiltroNego>, MortosDoFiltroNego>> OpsMortos = new List<KeyValuePair<List<MortosDoFiltroNego>, MortosDoFiltroNego>>();
            public readonly List<string> Log = new List<string>();
        }

        // A secao de uma tarefa paralela: relogio, culturas da thread do Revit e o aborto.
        private sealed class SecaoNego
        {
            public long CelulasFoto;
            public long CelulasMax;
            public bool Unico;
            public Artemis.BackEnd.Detalhamento.RelogioMotor Sw;
            public System.Globalization.CultureInfo Cultura;
            public System.Globalization.CultureInfo CulturaUi;
            /// <summary>
            /// Volatile, so a value written on one thread is seen by reads on another without
            /// caching. A parallel task polling it sees an abort request.
            /// </summary>
            public volatile bool Aborto;
        }

        private sealed class SilhuetaAlvo
        {
            public bool Ok;
            public List<(double u, double v)> Pontos;
            public double USemente;
            public double VSemente;
            public XYZ PSemente;
            public double BinTam;
            public double UMin;
            public double VMin;
            public double[] FxUMin;
            public double[] FxUMax;
            public double[] FxVMin;
            public double[] FxVMax;
            public List<(double u, double v)> Cardapio;
            /// <summary>
            /// RetaNaMascara uses this mask only when Ok and MascaraDecide are both set and the
            /// mask has at least one full cell. Otherwise it returns 0 and the caller falls back to
            /// the envelope band. EnvolventeDoDesenhoD107 sets MascaraDecide only when
            /// MASCARA_FACES is on and a mask was built.
            /// </summary>
            public MascaraUv Mascara;
            public bool MascaraDecide;
        }

        // Contas da ponta da linha de chamada de um elemento, somadas por posicao.
        private sealed class PontaDoElemento
        {
            /// <summary>
            /// TodasFora is false when Rotas is 0, so an element with no routes is never counted as
            /// having all its tips outside.
            /// </summary>
            public int Rotas;
            public int ComPontaOk;
            public int Vetadas;
            public int Posicoes;
            public int PosTodasFora;

            // Toda rota do elemento saiu com a ponta fora do desenho.
            public bool TodasFora { get { return Rotas > 0 && ComPontaOk == 0; } }
        }

        private sealed class EfeitoConexaoGuardado
        {
            public int Tamanho;
            public int IdxFinal = -1;
            public readonly Dictionary<int, double[]> Pos = new Dictionary<int, double[]>();
        }

        private sealed class ReguaGuardadaConexao
        {
            public bool Valida;
            public int K;
            public double Dim;
            public double Degrau;
            public double Limite;
            public int NotaMax;
            public int Pagaram;
            public bool PorTukey;
        }

        // Shared parameters de uma familia de tag, lidos uma vez por lote.
        private sealed class FamiliaTagLidaConexao
        {
            public readonly HashSet<Guid> Guids = new HashSet<Guid>();
            public readonly List<SpeLidoConexao> Spes = new List<SpeLidoConexao>();
        }

        private sealed class SpeLidoConexao
        {
            public Guid Guid;
            public bool TemDef;
            public string Nome;
            public ForgeTypeId Spec;
        }

        internal sealed partial class MascaraUv
        {
        }

        private sealed partial class GradeEspacial
        {
        }

        // Estado que FiltrarPosicoes recebe por ref: a conexao da vez.
        private struct ConexaoDaVez
        {
            public ElementEntry entry;
        }

        // Estado do motor individual (fase 1) que PosicionarFase1 e os escopos das fases leem: o comando (dono),
        // as conexoes a tagear, o resultado e as listas que a fase enche, o relogio e a degradacao
        // por tempo, e se a negociacao global e o voo estao ligados.
        private sealed partial class EscopoFase1
        {
            /// <summary>
            /// PosicionarIndividualMotor sets these fields in its object initializer before calling
            /// PosicionarFase1. It does not set swFase1, degradado or nDegradadas, so they start at
            /// null, false and 0.
            /// </summary>
            public Detalhamento dono;
            public List<ElementEntry> paraTagear;
            public List<(double, double, ElementEntry)> tagsPosicionadas;
            public ResultadoFase1 resultado;
            /// <summary>
            /// This list is separate from resultado.semPosicao, since both are created fresh. After
            /// PosicionarFase1, PosicionarIndividualMotor keeps this one in _semPosicaoDoMotor.
            /// </summary>
            public List<ElementEntry> semPosicao;
            public List<ElementEntry> degradadasJ0;
            public Artemis.BackEnd.Detalhamento.RelogioMotor swFase1;
            public Artemis.BackEnd.Detalhamento.TempoPorEtapa.Voltas vF3m;
            public bool degradado;
            public int nDegradadas;
            public bool negGlobalLigada;
            public bool emVoo;
        }
    }
}
