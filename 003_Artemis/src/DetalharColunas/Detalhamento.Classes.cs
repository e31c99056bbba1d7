/*
 * Supplies nested data types and small algorithms for choosing tag positions around vertical pipes
 * in a Revit view, as part of the partial Detalhamento class. DistribuirEmDuasLinhas writes final
 * (x, y) pairs into a caller-owned array by index. EhMelhor and PisoDoBlocoNego.Comparar both
 * treat distance differences within LEADER_SEG_MIN_FT as ties. GradeChoques buckets
 * PossibilidadeTag envelopes into square cells and marks each PossibilidadeTag through its
 * marcaVisita field so that a query reports it once. TuboEntry supports snapshot and restore via
 * Copia and VoltarPara, and CronoTrechos charges elapsed Stopwatch ticks to whichever section is
 * currently open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autodesk.Revit.DB;
using Artemis.BackEnd.Detalhamento;

namespace DetalharColunas
{
    public partial class Detalhamento
    {
        // Distribui as tags em duas linhas alternadas acima e abaixo, nos lados esquerdo e direito.
        private static void DistribuirEmDuasLinhas(List<int> esqSorted, List<int> dirSorted, int nEsqSup, int nDirSup, (double, double)[] outPos, ref ParametrosLinhas geo)
        {
            // The first nEsqSup sorted indices go to the upper side, and the rest go to the lower
            // side. For esqSorted [a,b,c,d,e] with nEsqSup=2, esqSup is [a,b] and esqInf is
            // [e,d,c].
            var esqSup = esqSorted.Take(nEsqSup).ToList();
            // The lower list is reversed, so it starts from the last sorted index; its placement
            // then begins nearest the base x, just as the upper list does.
            var esqInf = esqSorted.Skip(nEsqSup).Reverse().ToList();
            var dirSup = dirSorted.Take(nDirSup).ToList();
            var dirInf = dirSorted.Skip(nDirSup).Reverse().ToList();

            // Even positions become row 1 and odd positions become row 2. Neighbours in sorted
            // order therefore alternate rows, e.g. [a,b,c] splits into [a,c] and [b].
            SepararAlternados(esqSup, out var esqSup1, out var esqSup2);
            SepararAlternados(esqInf, out var esqInf1, out var esqInf2);
            SepararAlternados(dirSup, out var dirSup1, out var dirSup2);
            SepararAlternados(dirInf, out var dirInf1, out var dirInf2);

            // Each pair of rows shares one horizontal ladder: row-1 entry i sits (2i+1) steps out
            // and row-2 entry i sits (2i+2) steps out. For esqSup [a,b,c], a is at
            // xBaseEsq-1·passoX on yLin1Sup, b at -2·passoX on yLin2Sup, and c at -3·passoX on
            // yLin1Sup. The left side steps in negative x; the right side (below) mirrors this in
            // positive x. Indices not in any list keep their previous outPos value, and geo is
            // only read.
            for (int i = 0; i < esqSup1.Count; i++)
                outPos[esqSup1[i]] = (geo.xBaseEsq - (2 * i + 1) * geo.passoX, geo.yLin1Sup);
            for (int i = 0; i < esqSup2.Count; i++)
                outPos[esqSup2[i]] = (geo.xBaseEsq - (2 * i + 2) * geo.passoX, geo.yLin2Sup);
            for (int i = 0; i < esqInf1.Count; i++)
                outPos[esqInf1[i]] = (geo.xBaseEsq - (2 * i + 1) * geo.passoX, geo.yLin1Inf);
            for (int i = 0; i < esqInf2.Count; i++)
                outPos[esqInf2[i]] = (geo.xBaseEsq - (2 * i + 2) * geo.passoX, geo.yLin2Inf);
            for (int i = 0; i < dirSup1.Count; i++)
                outPos[dirSup1[i]] = (geo.xBaseDir + (2 * i + 1) * geo.passoX, geo.yLin1Sup);
            for (int i = 0; i < dirSup2.Count; i++)
                outPos[dirSup2[i]] = (geo.xBaseDir + (2 * i + 2) * geo.passoX, geo.yLin2Sup);
            for (int i = 0; i < dirInf1.Count; i++)
                outPos[dirInf1[i]] = (geo.xBaseDir + (2 * i + 1) * geo.passoX, geo.yLin1Inf);
            for (int i = 0; i < dirInf2.Count; i++)
                outPos[dirInf2[i]] = (geo.xBaseDir + (2 * i + 2) * geo.passoX, geo.yLin2Inf);

            // The helper is a local static function, so it cannot capture the enclosing method's
            // variables; it only splits by position parity.
            static void SepararAlternados(List<int> origem, out List<int> pares, out List<int> impares)
            {
                pares = new List<int>();
                impares = new List<int>();
                for (int i = 0; i < origem.Count; i++)
                    (i % 2 == 0 ? pares : impares).Add(origem[i]);
            }
        }

        // Menor nota vence; empate decidido pela menor distancia.
        internal static bool EhMelhor(int sA, double dA, int sB, double dB)
        {
            // Lower score wins outright. On equal scores, A wins only if its distance is smaller
            // than B's by more than LEADER_SEG_MIN_FT, so near-equal distances return false in
            // both directions. For example, with sA=sB=3 and dA just below dB but inside the
            // tolerance, the result is false.
            return sA < sB || (sA == sB && dA < dB - LEADER_SEG_MIN_FT);
        }

        private class PlanRegionInfo
        {
            public long Id;
            public IList<CurveLoop> Boundary;
            public double ZTop;
            public double ZBot;
            /// <summary>
            /// FaixaLida starts as true for every new instance; only code that explicitly clears it
            /// marks the region otherwise.
            /// </summary>
            public bool FaixaLida = true;
        }

        private sealed class LeituraFamiliaTag
        {
            /// <summary>
            /// Both lists are created with the instance and never reassigned, so readers can add to
            /// them without null checks.
            /// </summary>
            public readonly List<(Guid, string)> Params = new List<(Guid, string)>();
            public readonly List<Guid> Guids = new List<Guid>();
        }

        private class TuboEntry
        {
            /// <summary>
            /// _elId is a cache of el's numeric id, kept in step only through the el setter.
            /// </summary>
            private Element _el;
            private long _elId;
            public double cx;
            public double cy;
            public XYZ ptTopo;
            public XYZ ptBase;
            public double zTag;
            public string sentido;
            public string classif;
            public string sistema;
            public string familiaTubo;
            public string disciplina;
            public double uPipe;
            public double vPipe;
            public double vTop;
            public double vBot;
            public double raioFt;
            public string motivo;
            public double uTag;
            public double vTag;
            public int conflitos;
            public string lado;
            public bool leaderVertical;
            public ElementId tagId;
            /// <summary>
            /// vToque starts as NaN, and groupId and scoreAplicado start at -1, so these values can
            /// be told apart from any computed zero.
            /// </summary>
            public double vToque = double.NaN;
            public int groupId = -1;
            public int scoreAplicado = -1;
            public string faseStatus = "";

            public Element el
            {
                get { return _el; }
                set
                {
                    _el = value;
                    try
                    {
                        // A null element and an element whose id read throws both leave the cache
                        // at 0, so ElId 0 does not say which case occurred.
                        _elId = value != null ? ElementIdCompat.ValorId(value.Id) : 0L;
                    }
                    catch
                    {
                        _elId = 0L;
                    }
                }
            }

            public long ElId
            {
                get { return _elId; }
            }

            public TuboEntry Copia()
            {
                // MemberwiseClone is shallow: the copy shares el, the XYZ points, tagId and other
                // references with the source, and only value fields are independent.
                return (TuboEntry)MemberwiseClone();
            }

            public void VoltarPara(TuboEntry o)
            {
                // Every instance field, including the private _el and _elId, is copied by
                // reflection. This bypasses the el setter, so the cached id is restored exactly as
                // saved rather than re-read. Used with Copia, this gives snapshot and rollback,
                // and any field added to the class is included automatically.
                foreach (FieldInfo campo in typeof(TuboEntry).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    campo.SetValue(this, campo.GetValue(o));
            }
        }

        private sealed class ClsTag
        {
            public long Dono;
            public bool DeColuna;
            public long[] Tubos;
        }

        private sealed class SondaGuardadaColuna
        {
            public Dictionary<long, Tuple<bool?, bool?, string>> Resultado;
            public HashSet<long> Visivel;
            public Dictionary<long, SentidoColunaPorLimite.FaixaMedidaPR> Faixa;
            public Dictionary<long, Tuple<double, double, long>> ColInfo;
            public List<long> ElIds;
            public Dictionary<long, Tuple<double, double>> Z;
            public Dictionary<long, Tuple<double, double>> TolZ;
            public Dictionary<long, Tuple<bool?, bool?>> TolDaVista;
        }

        private sealed class GravacaoNomeColuna
        {
            public long Id;
            public Element El;
            public string Nome;
            public string Sigla;
            public bool NaVista;
        }

        /// <summary>
        /// The rectangle is stored as a centre (cU, cV), half-extents (hU, hV) and a precomputed
        /// rotation as cosine and sine.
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

            public static ObstaculoRect FromAABB(double uMin, double vMin, double uMax, double vMax, long id, TipoObstaculo tipo = TipoObstaculo.ElementoFisico)
            {
                // For example, uMin=0, uMax=4, vMin=1, vMax=3 gives centre (2, 2) and half-extents
                // (2, 1), with cosA=1 and sinA=0 meaning no rotation.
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
            /// Unlike FromAABB, the caller passes the centre and half-sizes directly. The angle is
            /// converted once to cosine and sine, and the raw angle is not kept.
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

        private sealed class CandidatoIndividual
        {
            public double u;
            public double v;
            public bool leaderVertical;
            public string dir;
            public ConflitoDetalhado boletim;
            public int sobreposIrmas;
            /// <summary>
            /// notaTotal is a long, unlike the int scores elsewhere, so summed penalties have more
            /// headroom.
            /// </summary>
            public long notaTotal;
            public double envUMin;
            public double envUMax;
            public double envVMin;
            public double envVMax;
        }

        private sealed class ArestaChoque
        {
            public long elemA;
            public int idxA;
            public long elemB;
            public int idxB;
            public bool corpoCorpo;
            public bool leaderLeader;
            public bool leaderCorpo;
        }

        private class OpcaoLayout
        {
            public string nome;
            public int score;
            public int scoreLegacy;
            public int densidade;
            public double distGrupoMm;
            public double compTotalMm;
            public int prioridade;
            public List<(double u, double v)> posicoes;
            public bool leaderVertical;
            public List<bool> lvPorTag;
        }

        private class GrupoLayout
        {
            public List<TuboEntry> grupo;
            public List<OpcaoLayout> opcoes;
            public HashSet<long> idsGrupo;
            public List<OpcaoLayout> topK;
        }

        private sealed class PossibilidadeTag
        {
            public double u;
            public double v;
            public string dir;
            public RoteamentoLeader rot;
            public int nota;
            public double leaderMm;
            public double distMm;
            public double densidade;
            public double uPipe;
            public double envUMin;
            public double envUMax;
            public double envVMin;
            public double envVMax;
            /// <summary>
            /// GradeChoques.Consultar writes its query counter here to avoid reporting the same
            /// possibility twice in one query; the field belongs to no other logic in this file.
            /// </summary>
            public int marcaVisita;
            public int foraCrop;
            public int idNego;
        }

        // Grade espacial para achar possibilidades cujos envelopes podem se tocar.
        private sealed class GradeChoques
        {
            /// <summary>
            /// _lado is the cell side length. Queries and insertions both map coordinates to cells
            /// through Idx, so both must use the same side.
            /// </summary>
            private readonly double _lado;
            private readonly double _infl;
            /// <summary>
            /// _marca increases once per query that has a valid envelope. It starts at 0, as new
            /// marcaVisita values do, so the first query uses 1 and can never match an untouched
            /// possibility.
            /// </summary>
            private int _marca;
            private readonly Dictionary<long, List<Morador>> _cel = new Dictionary<long, List<Morador>>();

            public GradeChoques(double ladoFt, double inflFt)
            {
                // A side not larger than LEADER_SEG_MIN_FT (including zero or negative) falls back
                // to 1. This keeps Idx from dividing by zero or flipping the cell order.
                _lado = ladoFt > LEADER_SEG_MIN_FT ? ladoFt : 1d;
                _infl = inflFt;
            }

            public double Infl
            {
                get { return _infl; }
            }

            private int Idx(double v)
            {
                // Floor, rather than truncation, keeps negative coordinates in the right cell.
                // With _lado=1, v=-0.5 maps to cell -1, not 0.
                return (int)Math.Floor(v / _lado);
            }

            private static long Chave(int cx, int cy)
            {
                // cx fills the high 32 bits, and cy's bits are taken as unsigned so a negative cy
                // does not sign-extend over cx. For example, cx=1 and cy=-1 give 0x1FFFFFFFF.
                return ((long)cx << 32) ^ (uint)cy;
            }

            private static bool EnvInvalida(PossibilidadeTag p)
            {
                // An envelope with any NaN bound is neither stored by Lancar nor searched by
                // Consultar, which then returns an empty list.
                return double.IsNaN(p.envUMin) || double.IsNaN(p.envUMax) || double.IsNaN(p.envVMin) || double.IsNaN(p.envVMax);
            }

            public void Consultar(PossibilidadeTag p, List<Morador> saida)
            {
                // The output list is cleared first, so a caller can reuse one list across queries.
                saida.Clear();
                if (EnvInvalida(p))
                    return;
                // A possibility registered in several cells is reported once per query, because
                // its mark is set to the current _marca on first sight. The mark lives on the
                // PossibilidadeTag object, so two residents sharing the same p also yield only the
                // first.
                _marca++;
                // Only the query is inflated by _infl, while stored envelopes are not, so anything
                // within roughly _infl of the envelope is found at cell granularity. With _lado=1,
                // _infl=0.2 and u from 0.9 to 1.5, cells 0 through 1 are scanned. Results are
                // nearby candidates, not confirmed overlaps.
                int uIni = Idx(p.envUMin - _infl);
                int uFim = Idx(p.envUMax + _infl);
                int vIni = Idx(p.envVMin - _infl);
                int vFim = Idx(p.envVMax + _infl);
                for (int cu = uIni; cu <= uFim; cu++)
                {
                    for (int cv = vIni; cv <= vFim; cv++)
                    {
                        if (!_cel.TryGetValue(Chave(cu, cv), out var moradores))
                            continue;
                        foreach (Morador morador in moradores)
                        {
                            if (morador.p.marcaVisita == _marca)
                                continue;
                            morador.p.marcaVisita = _marca;
                            saida.Add(morador);
                        }
                    }
                }
            }

            public void Lancar(long col, int idx, PossibilidadeTag p)
            {
                if (EnvInvalida(p))
                    return;
                // col and idx travel with the resident so callers can tell which column and which
                // possibility index a hit came from.
                var morador = new Morador { col = col, idx = idx, p = p };
                int uIni = Idx(p.envUMin);
                int uFim = Idx(p.envUMax);
                int vIni = Idx(p.envVMin);
                int vFim = Idx(p.envVMax);
                // The resident is added to every cell its raw envelope touches, and a missing cell
                // list is created on demand with a small initial capacity.
                for (int cu = uIni; cu <= uFim; cu++)
                {
                    for (int cv = vIni; cv <= vFim; cv++)
                    {
                        long chave = Chave(cu, cv);
                        if (!_cel.TryGetValue(chave, out var moradores))
                        {
                            moradores = new List<Morador>(4);
                            _cel[chave] = moradores;
                        }
                        moradores.Add(morador);
                    }
                }
            }

            /// <summary>
            /// Morador is a struct copied into each cell list, but p is a reference. Mark updates
            /// through any copy therefore reach the same PossibilidadeTag.
            /// </summary>
            public struct Morador
            {
                public long col;
                public int idx;
                public PossibilidadeTag p;
            }
        }

        private sealed partial class PosicaoCandidata
        {
            public double u;
            public double v;
            public string rot;
            public bool extremo;
            public double nota;
            public double distMm;
        }

        private sealed class ColunaPosicionada
        {
            public TuboEntry entry;
            public double uTag;
            public double vTag;
            public RoteamentoLeader rot;
            public int nota;
            public double leaderMm;
            public double distMm;
            public double densidade;
            public List<PossibilidadeTag> leque;
            public List<PossibilidadeTag> lequeAmplo;
            public int iaOrdem;
            public int iaPartida = -1;
            /// <summary>
            /// long.MinValue means nothing is cached. Once something else sets the field, Id
            /// returns it without touching entry, and the getter itself never fills it.
            /// </summary>
            internal long _idCache = long.MinValue;

            public long Id
            {
                get
                {
                    if (_idCache != long.MinValue)
                        return _idCache;
                    // When _tsCtxColuna is set, each uncached Id read atomically increments
                    // _apiNaTarefaColuna.
                    if (_tsCtxColuna != null)
                        Interlocked.Increment(ref _apiNaTarefaColuna);
                    // Any exception while reading entry.ElId, including a null entry, yields 0.
                    try
                    {
                        return entry.ElId;
                    }
                    catch
                    {
                        return 0L;
                    }
                }
            }
        }

        private sealed class ResultadoFase1
        {
            public List<ColunaPosicionada> posicionadas = new List<ColunaPosicionada>();
            public List<TuboEntry> semPosicao = new List<TuboEntry>();

            public int TotalColunas
            {
                get { return posicionadas.Count + semPosicao.Count; }
            }

            public int TotalPossibilidades
            {
                get
                {
                    int total = 0;
                    foreach (ColunaPosicionada coluna in posicionadas)
                        total += coluna.leque == null ? 0 : coluna.leque.Count;
                    return total;
                }
            }
        }

        private sealed class ConflitoDetalhado
        {
            public int corpoFisico;
            public int corpoTag;
            public int corpoLeader;
            public int corpoTexto;
            public int leaderFisico;
            public int leaderTag;
            public int leaderLeader;
            public int leaderTexto;
            public int notaCorpo;
            public int notaLeader;
            /// <summary>
            /// distMediaMm starts at -1, so a value not yet computed prints as -1.0 in ToString.
            /// </summary>
            public double distMediaMm = -1d;

            /// <summary>
            /// Each Global* total adds the tag-body count and the leader count for one obstacle
            /// kind. TotalCorpo and TotalLeader add across kinds for one part, and NotaFixa adds
            /// the two fixed notes.
            /// </summary>
            public int GlobalFisico { get { return corpoFisico + leaderFisico; } }
            public int GlobalTag { get { return corpoTag + leaderTag; } }
            public int GlobalLeader { get { return corpoLeader + leaderLeader; } }
            public int GlobalTexto { get { return corpoTexto + leaderTexto; } }
            public int TotalCorpo { get { return corpoFisico + corpoTag + corpoLeader + corpoTexto; } }
            public int TotalLeader { get { return leaderFisico + leaderTag + leaderLeader + leaderTexto; } }
            public int TotalGlobal { get { return TotalCorpo + TotalLeader; } }
            public int NotaFixa { get { return notaCorpo + notaLeader; } }

            public override string ToString()
            {
                return string.Format(
                    "tag[fis={0} tag={1} lead={2} txt={3} nota={4}] leader[fis={5} tag={6} lead={7} txt={8} nota={9}] relacao[fis={10} tag={11} lead={12} txt={13} notaFixa={14}] distMed={15:F1}mm",
                    corpoFisico, corpoTag, corpoLeader, corpoTexto, notaCorpo,
                    leaderFisico, leaderTag, leaderLeader, leaderTexto, notaLeader,
                    GlobalFisico, GlobalTag, GlobalLeader, GlobalTexto, NotaFixa,
                    distMediaMm);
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
            public readonly Dictionary<long, Dictionary<long, byte>> Memo = new Dictionary<long, Dictionary<long, byte>>();
            public readonly List<MortosDoFiltroNego> Mortos = new List<MortosDoFiltroNego>();
            public readonly List<ConjuntoNegociado> Conjuntos = new List<ConjuntoNegociado>();
        }

        private sealed class MortosDoFiltroNego
        {
            public int[] Membros;
            public int[] Dominio;
            public int[] VersaoDe;
            public HashSet<int> Conjunto;
            public HashSet<int>[] Ids;
        }

        private sealed class ConjuntoNegociado
        {
            public int Id;
            public int Tags;
            public int Fronteira;
            public bool Livre;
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
            public ParadaRendimentoNego T4;
            public bool UltimaPorT4;
        }

        // Piso do bloco: soma dos minimos de cada tag entre as possibilidades vivas da janela.
        private sealed class PisoDoBlocoNego
        {
            /// <summary>
            /// _u is kept only so Comparar can look up the replacement possibility. The per-tag
            /// minimums and their sums are fixed at construction.
            /// </summary>
            private readonly List<PossibilidadeTag>[] _u;
            private readonly int[] _minFc;
            private readonly int[] _minNota;
            private readonly int[] _minFx;
            private readonly double[] _minDist;
            private readonly long _sFc;
            private readonly long _sNota;
            private readonly long _sFx;
            private readonly double _sDist;
            private readonly bool[] _semMono;
            private readonly int _max1 = int.MinValue;
            private readonly int _max2 = int.MinValue;
            private readonly int _argMax1 = -1;

            public PisoDoBlocoNego(List<PossibilidadeTag>[] U, bool[][] viva, int[] win, bool[] semMono = null)
            {
                int n = U.Length;
                _u = U;
                _semMono = semMono;
                _minFc = new int[n];
                _minNota = new int[n];
                _minFx = new int[n];
                _minDist = new double[n];
                // For each tag j, only the first win[j] entries of U[j] that are still marked
                // alive are scanned. Each field's minimum is taken independently, so the four
                // minimums may come from different possibilities. The sums are then a lower bound,
                // not necessarily an achievable choice.
                for (int j = 0; j < n; j++)
                {
                    int minFc = int.MaxValue;
                    int minNota = int.MaxValue;
                    int minFx = int.MaxValue;
                    double minDist = double.MaxValue;
                    for (int k = 0; k < win[j]; k++)
                    {
                        if (!viva[j][k])
                            continue;
                        PossibilidadeTag p = U[j][k];
                        if (p.foraCrop < minFc)
                            minFc = p.foraCrop;
                        if (p.nota < minNota)
                            minNota = p.nota;
                        int faixa = FaixaLeader(p.leaderMm);
                        if (faixa < minFx)
                            minFx = faixa;
                        if (p.distMm < minDist)
                            minDist = p.distMm;
                    }
                    // If no possibility of tag j is alive, all its minimums become 0, so the tag
                    // adds nothing to the bound.
                    if (minFc == int.MaxValue)
                    {
                        minFc = 0;
                        minNota = 0;
                        minFx = 0;
                        minDist = 0d;
                    }
                    _minFc[j] = minFc;
                    _minNota[j] = minNota;
                    _minFx[j] = minFx;
                    _minDist[j] = minDist;
                    _sFc += minFc;
                    _sNota += minNota;
                    _sFx += minFx;
                    _sDist += minDist;
                    // The two largest minFx values and the index of the largest are kept so
                    // Comparar can get the maximum over all other tags in constant time. For minFx
                    // [3,5,2], _max1=5 at index 1 and _max2=3. With [5,5], both are 5, so
                    // replacing either tag still sees 5.
                    if (minFx > _max1)
                    {
                        _max2 = _max1;
                        _max1 = minFx;
                        _argMax1 = j;
                    }
                    else if (minFx > _max2)
                    {
                        _max2 = minFx;
                    }
                }
            }

            // 0 = pode melhorar, 1 = nao melhora, 2 = nao melhora e a tag e monotona.
            public int Comparar(int j, int novo, int iFc, int iNota, int iMaxFx, int iSomaFx, double iDist)
            {
                PossibilidadeTag p = _u[j][novo];
                // Tag j's minimum is swapped for possibility novo while every other tag keeps its
                // minimum. The resulting bound is compared lexicographically with the incumbent:
                // out-of-crop count first, then note, then the largest leader band, then the band
                // sum.
                long fc = p.foraCrop + _sFc - _minFc[j];
                long nota = p.nota + _sNota - _minNota[j];
                int faixa = FaixaLeader(p.leaderMm);
                int maxOutros = _argMax1 == j ? _max2 : _max1;
                long maxFx = Math.Max(faixa, maxOutros);
                long somaFx = faixa + _sFx - _minFx[j];
                double dist = p.distMm + _sDist - _minDist[j];
                int cmp = fc != iFc ? (fc < iFc ? -1 : 1)
                        : nota != iNota ? (nota < iNota ? -1 : 1)
                        : maxFx != iMaxFx ? (maxFx < iMaxFx ? -1 : 1)
                        : somaFx != iSomaFx ? (somaFx < iSomaFx ? -1 : 1)
                        : 0;
                // When the bound is already worse, the result is 2 unless semMono is given and
                // flags tag j, in which case it is 1.
                if (cmp > 0)
                    return _semMono == null || !_semMono[j] ? 2 : 1;
                if (cmp < 0)
                    return 0;
                // On a full tie, the possibility can improve only if its summed distance is lower
                // than iDist by more than LEADER_SEG_MIN_FT.
                return dist >= iDist - LEADER_SEG_MIN_FT ? 1 : 0;
            }
        }

        private sealed class PesadoDoTubo
        {
            public TuboEntry T;
            public string Pref;
        }

        private sealed class ColunasLeves
        {
            public string Estado;
            public int TubosEnumerados;
            public readonly List<TuboLeve> Leves = new List<TuboLeve>();
            public readonly List<Element> Els = new List<Element>();
            public readonly Dictionary<int, PesadoDoTubo> Pesados = new Dictionary<int, PesadoDoTubo>();
        }

        private sealed class ResumoFechoEt05
        {
            public bool DoCache;
            public bool Estourou;
            public int Tubos;
            public int Ids;
            public int K;
            public int M;
            public int Sementes;
            public int Candidatos;
            public int PesadosNovos;
            public int Teto;
            public CronoTrechos Relogio;
        }

        private sealed class CtxTarefaNegoColuna
        {
            public long CelulasNovas;
            public long NaoGuardadas;
            public List<MortosDoFiltroNego> Mortos;
            public int Clusters;
            public int SementesTentadas;
            public int SementesAdotadas;
            public int FusoesSemeadas;
            public long Consultas;
            public long Novas;
            public long MortosHerdados;
            public long MortosFiltro;
            public long ChqTestes;
            public long ChqConflitos;
            public long ChqSoCabeca;
            public long ChqComLeader;
            public bool TemConjunto;
            public bool ConjLivre;
            public int ConjTags;
            public int ConjFronteira;
            public int[] ConjMembros;
            public string Invalido;
            public RodadaCompartilhadaColuna Rodada;
            public long Combinacoes;
            public readonly Dictionary<long, Dictionary<long, byte>> Memo = new Dictionary<long, Dictionary<long, byte>>();
            public readonly List<KeyValuePair<List<MortosDoFiltroNego>, MortosDoFiltroNego>> OpsMortos = new List<KeyValuePair<List<MortosDoFiltroNego>, MortosDoFiltroNego>>();
            public readonly List<string> Log = new List<string>();
        }

        private sealed class RodadaCompartilhadaColuna
        {
            public long Celulas;
            public int Abortar;
            public string Motivo;
            public bool PorMemo;
        }

        private sealed class EspeculacaoAbortadaColuna : Exception
        {
            public EspeculacaoAbortadaColuna() : base("especulacao da rodada abortada")
            {
            }
        }

        private sealed class EspeculadoColuna
        {
            public List<int> Comp;
            public int[] Idx;
            public long ParesDelta;
            public int Movs;
            public bool Terminal;
            public bool Esgotado;
            public CtxTarefaNegoColuna Ctx;
            public Exception Erro;
        }

        private sealed class RodadaEspeculadaColuna
        {
            public int Usados;
            public readonly Dictionary<int, EspeculadoColuna> PorRaiz = new Dictionary<int, EspeculadoColuna>();
            public readonly List<int> Ordem = new List<int>();
        }

        private sealed class IndiceObstaculosColuna
        {
            public object Fonte;
            public int N;
            public double Cel;
            public double TagU;
            public double TagV;
            public Dictionary<long, List<int>> Grade = new Dictionary<long, List<int>>();
            public List<int> Grandes = new List<int>();
        }

        // Acumula o tempo gasto em cada trecho.
        private sealed class CronoTrechos
        {
            /// <summary>
            /// _ticks holds raw Stopwatch ticks per section, _atual is the open section, and _marca
            /// is the timestamp of the last switch.
            /// </summary>
            private readonly long[] _ticks;
            private int _atual;
            private long _marca;

            public CronoTrechos(int trechos, int primeiro)
            {
                _ticks = new long[trechos];
                _atual = primeiro;
                // Timing starts at construction, with section primeiro already open.
                _marca = Stopwatch.GetTimestamp();
            }

            public void Entra(int trecho)
            {
                // Elapsed time is charged to the section being left, not the one being entered.
                // Starting in 0 at t=100, Entra(2) at t=250 adds 150 to section 0; a later
                // Entra(0) at t=400 adds 150 to section 2. Time in the still-open section is
                // therefore missing from Ms until the next switch, and an index outside the array
                // throws.
                long agora = Stopwatch.GetTimestamp();
                _ticks[_atual] += agora - _marca;
                _marca = agora;
                _atual = trecho;
            }

            public long Ms(int trecho)
            {
                // Ticks are converted with Stopwatch.Frequency, and Math.Round uses
                // round-half-to-even. At 10,000,000 ticks per second, 25,000 ticks is 2.5 ms and
                // reports 2.
                return (long)Math.Round(_ticks[trecho] * 1000.0 / Stopwatch.Frequency);
            }
        }

        private sealed class CronoFrioEt05
        {
            public int Tubos;
            public int Verticais;
            public int ComEntrada;
            public int ComSigla;
            public string Chave;
            public long[] SemId;
            public double[] SemX;
            public double[] SemY;
            public double[] SemZb;
            public double[] SemZt;
            public double[] SemR;
            public bool[] SemComNome;
            public long MsSemSigla;
            /// <summary>
            /// The timer has six sections, so valid indices for Entra are 0 through 5, and section
            /// 0 is open from construction.
            /// </summary>
            public readonly CronoTrechos Tempo = new CronoTrechos(6, 0);
            public List<Element> SemSigla = new List<Element>();

            public void Entra(int trecho)
            {
                Tempo.Entra(trecho);
            }

            /// <summary>
            /// A vertical element without a code is remembered in SemSigla. Timing then always
            /// returns to section 0, charging the finished element's time to whichever section was
            /// open.
            /// </summary>
            public void FimDoTubo(Element el, bool vertical, bool comSigla)
            {
                if (vertical && !comSigla)
                    SemSigla.Add(el);
                Tempo.Entra(0);
            }
        }
    }
}
