/*
 * Declares the private data types that the partial Detalhamento class uses to place tags around
 * accessories. These are obstacle rectangles (axis-aligned or rotated) with their bounding
 * extents, layout options and groups, per-element target entries, a spatial hash grid for overlap
 * queries, candidate positions and tag possibilities, sampled silhouettes, and the bookkeeping for
 * a negotiation between tags that can run as parallel tasks. Real logic lives only in the
 * ObstaculoRect factories and extents, the AlvoEntry id caching and GradeEspacialAcessorio; the
 * other types are field holders filled and read elsewhere in the class. The grid is filled with
 * Lancar before Consultar reads it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

using Artemis.BackEnd.Detalhamento;

using Autodesk.Revit.DB;

namespace DetalharAcessorios
{
    public partial class Detalhamento
    {
        // Os tipos internos do motor de peças (DetalharPecasHidrossanitarias), com os nomes do acessório.
        private struct ObstaculoRect
        {
            /// <summary>
            /// cU and cV are the centre; hU and hV are half-extents along the box's own axes, which
            /// turn by the angle stored as cosA and sinA.
            /// </summary>
            public double cU;
            public double cV;
            public double hU;
            public double hV;
            public double cosA;
            public double sinA;
            public long id;
            public TipoObstaculo tipo;

            /// <summary>
            /// Axis-aligned box from its corners. For example, u 2..6 and v 1..3 give centre (4,
            /// 2), half-extents 2 and 1, cosA 1 and sinA 0. tipo keeps its default.
            /// </summary>
            public static ObstaculoRect FromAABB(double uMin, double vMin, double uMax, double vMax, long id)
            {
                return new ObstaculoRect
                {
                    cU   = (uMin + uMax) * 0.5,
                    cV   = (vMin + vMax) * 0.5,
                    hU   = (uMax - uMin) * 0.5,
                    hV   = (vMax - vMin) * 0.5,
                    cosA = 1,
                    sinA = 0,
                    id   = id
                };
            }

            /// <summary>
            /// Rotated box: hLen lies along the direction angRad and hWid across it. The factory
            /// stores the cosine and sine, not the angle.
            /// </summary>
            public static ObstaculoRect FromOBB(double cU, double cV, double hLen, double hWid, double angRad, long id)
            {
                return new ObstaculoRect
                {
                    cU   = cU,
                    cV   = cV,
                    hU   = hLen,
                    hV   = hWid,
                    cosA = Math.Cos(angRad),
                    sinA = Math.Sin(angRad),
                    id   = id
                };
            }

            /// <summary>
            /// Same as the factory above, with tipo set afterwards. The same pattern is used for
            /// the rotated overload.
            /// </summary>
            public static ObstaculoRect FromAABB(double uMin, double vMin, double uMax, double vMax, long id, TipoObstaculo tipo)
            {
                ObstaculoRect r = FromAABB(uMin, vMin, uMax, vMax, id);
                r.tipo = tipo;
                return r;
            }

            public static ObstaculoRect FromOBB(double cU, double cV, double hLen, double hWid, double angRad, long id, TipoObstaculo tipo)
            {
                ObstaculoRect r = FromOBB(cU, cV, hLen, hWid, angRad, id);
                r.tipo = tipo;
                return r;
            }

            /// <summary>
            /// Axis-aligned extents of a possibly rotated box: each half-extent is projected onto u
            /// and v, and the absolute values keep the sum right for any sign of the angle. With hU
            /// 2, hV 1 and a 90° angle (cos 0, sin 1), the box spans cU±1 in u and cV±2 in v.
            /// </summary>
            public double UMin => cU - Math.Abs(hU * cosA) - Math.Abs(hV * sinA);
            public double UMax => cU + Math.Abs(hU * cosA) + Math.Abs(hV * sinA);
            public double VMin => cV - Math.Abs(hU * sinA) - Math.Abs(hV * cosA);
            public double VMax => cV + Math.Abs(hU * sinA) + Math.Abs(hV * cosA);
        }

        /// <summary>
        /// One named arrangement of tag positions, with its score and priority.
        /// </summary>
        private class OpcaoLayout
        {
            public string nome;
            public int score;
            public int prioridade;
            public List<(double u, double v)> posicoes;
        }

        /// <summary>
        /// A group of targets laid out together, with its candidate options, the ids of its members
        /// and the option picked as best.
        /// </summary>
        private class GrupoLayout
        {
            public List<AlvoEntry> grupo;
            public List<OpcaoLayout> opcoes;
            public HashSet<long> idsGrupo;
            public OpcaoLayout melhor;
        }

        /// <summary>
        /// Per-element target. UToque, VToque, UCot and VCot start as NaN to mean "not set";
        /// ReguaPontaDesenhadaAcessorio falls back to uConn/vConn while UToque or VToque is NaN.
        /// </summary>
        private class AlvoEntry
        {
            private Element _el;
            private long _elId;
            public XYZ centro;
            public XYZ connPt;
            public double cx;
            public double cy;
            public XYZ PtConn;
            public double uEl;
            public double vEl;
            public double uConn;
            public double vConn;
            public double raioU;
            public double raioV;
            public double meiaU;
            public double meiaV;
            public double uTag;
            public double vTag;
            public int conflitos;
            public XYZ PtToqueRef;
            public double UToque = double.NaN;
            public double VToque = double.NaN;
            public double UCot   = double.NaN;
            public double VCot   = double.NaN;

            public Element el
            {
                get { return _el; }
                // The numeric id is cached whenever the element is assigned. A null element, or an
                // exception thrown by ElementIdCompat.ValorId, leaves it at 0.
                set
                {
                    _el = value;
                    try
                    {
                        _elId = value != null ? ElementIdCompat.ValorId(value.Id) : 0L;
                    }
                    catch
                    {
                        _elId = 0L;
                    }
                }
            }

            public long ElId => _elId;

            // Ordem estável do passe final (ResolverSobreposicaoFinal): cota do centro, depois o id.
            public double zOrg => centro != null ? centro.Z : 0.0;
            /// <summary>
            /// Returns the same cached id as ElId.
            /// </summary>
            public long ZpbeamID => _elId;
        }

        /// <summary>
        /// Uniform hash grid of square cells with side _lado. Items are indices that must be below
        /// the nItens given to the constructor, because they index the stamp array directly.
        /// </summary>
        private sealed class GradeEspacialAcessorio
        {
            private readonly double _lado;
            private int[] _carimbo;
            private int _marca;
            private ThreadLocal<CarimboDaThread> _tl;
            /// <summary>
            /// volatile so a switch made on one thread is seen by threads calling Consultar.
            /// </summary>
            public volatile bool PorThread;
            private readonly Dictionary<long, List<int>> _cel = new Dictionary<long, List<int>>();
            public readonly List<int> Grandes = new List<int>();

            public GradeEspacialAcessorio(double ladoFt, int nItens)
            {
                // A side at or below LEADER_SEG_MIN_FT becomes 1.0. This also keeps Idx from
                // dividing by zero or by a negative number.
                _lado = ladoFt > LEADER_SEG_MIN_FT ? ladoFt : 1.0;
                // The stamp array needs one slot per item; a count of zero still gets one slot.
                _carimbo = new int[nItens > 0 ? nItens : 1];
            }

            private int Idx(double v)
            {
                // Floor, not truncation, so negative coordinates land in the right cell: with side
                // 1, v = -0.5 gives cell -1, not 0.
                return (int)Math.Floor(v / _lado);
            }

            private static long Chave(int cx, int cy)
            {
                // cx fills the high 32 bits and cy the low 32 bits. The uint cast stops a negative
                // cy from sign-extending over cx; for example, cy = -1 only sets the low 32 bits.
                return ((long)cx << 32) ^ (uint)cy;
            }

            public void Lancar(int i, double uMin, double vMin, double uMax, double vMax)
            {
                int iu0 = Idx(uMin);
                int iu1 = Idx(uMax);
                int iv0 = Idx(vMin);
                int iv1 = Idx(vMax);
                // Counted as long so that wide spans don't overflow. With side 1, a box 0..9 by
                // 0..9 covers 10×10 = 100 cells, so it goes to Grandes. A non-positive count, from
                // an inverted box, also goes there.
                long celulas = (iu1 - iu0 + 1L) * (iv1 - iv0 + 1L);
                if (celulas > 64L || celulas <= 0L)
                {
                    Grandes.Add(i);
                    return;
                }
                for (int cx = iu0; cx <= iu1; cx++)
                {
                    for (int cy = iv0; cy <= iv1; cy++)
                    {
                        long chave = Chave(cx, cy);
                        if (!_cel.TryGetValue(chave, out List<int> lista))
                        {
                            lista = new List<int>(4);
                            _cel[chave] = lista;
                        }
                        // Launching the same index twice adds it twice to the cell lists;
                        // Consultar's stamps remove the repeats.
                        lista.Add(i);
                    }
                }
            }

            /// <summary>
            /// Creates the per-thread stamp arrays lazily, once, each sized like the shared one.
            /// Without this, concurrent Consultar calls would share _carimbo and _marca.
            /// </summary>
            public void PrepararPorThread()
            {
                if (_tl == null)
                {
                    int n = _carimbo.Length;
                    _tl = new ThreadLocal<CarimboDaThread>(() => new CarimboDaThread { C = new int[n] });
                }
                PorThread = true;
            }

            /// <summary>
            /// Each query gets a fresh mark, and an item is added only the first time it is stamped
            /// with that mark. So an item stored in several cells, or also held in Grandes, appears
            /// once. The output order is the cell scan first, then Grandes.
            /// </summary>
            public void Consultar(double uMin, double vMin, double uMax, double vMax, List<int> saida)
            {
                saida.Clear();
                int[] carimbo;
                int marca;
                ThreadLocal<CarimboDaThread> tl = PorThread ? _tl : null;
                if (tl != null)
                {
                    CarimboDaThread local = tl.Value;
                    local.M++;
                    // Stamps start at 0, so a mark of 0 would treat every item as already seen.
                    // When the counter wraps around to 0, the array is cleared and the mark
                    // restarts at 1.
                    if (local.M == 0)
                    {
                        Array.Clear(local.C, 0, local.C.Length);
                        local.M = 1;
                    }
                    carimbo = local.C;
                    marca = local.M;
                }
                else
                {
                    _marca++;
                    if (_marca == 0)
                    {
                        Array.Clear(_carimbo, 0, _carimbo.Length);
                        _marca = 1;
                    }
                    carimbo = _carimbo;
                    marca = _marca;
                }

                int iu0 = Idx(uMin);
                int iu1 = Idx(uMax);
                int iv0 = Idx(vMin);
                int iv1 = Idx(vMax);
                // An item is returned when it shares any cell with the query box, even if its own
                // box does not overlap the query box.
                for (int cx = iu0; cx <= iu1; cx++)
                {
                    for (int cy = iv0; cy <= iv1; cy++)
                    {
                        if (!_cel.TryGetValue(Chave(cx, cy), out List<int> lista)) continue;
                        for (int k = 0; k < lista.Count; k++)
                        {
                            int item = lista[k];
                            if (carimbo[item] != marca)
                            {
                                carimbo[item] = marca;
                                saida.Add(item);
                            }
                        }
                    }
                }
                // Items spanning too many cells come back from every query, wherever the query box
                // lies.
                for (int k = 0; k < Grandes.Count; k++)
                {
                    int item = Grandes[k];
                    if (carimbo[item] != marca)
                    {
                        carimbo[item] = marca;
                        saida.Add(item);
                    }
                }
            }

            /// <summary>
            /// A thread's own stamp array C and its current mark M, used the same way as _carimbo
            /// and _marca.
            /// </summary>
            private sealed class CarimboDaThread
            {
                public int[] C;
                public int M;
            }
        }

        private sealed class PosicaoCandidataAcessorio
        {
            public double u;
            public double v;
            public string rot;
            public int nota;
            public double distMm;
            public bool direta;
            public int ilha;
            /// <summary>
            /// Starts at int.MinValue until assigned.
            /// </summary>
            public int notaFunil = int.MinValue;
        }

        private sealed class PossibilidadeTagAcessorio
        {
            public double u;
            public double v;
            public double uFim;
            public double vFim;
            public RoteamentoTag rot;
            public int nota;
            public double leaderMm;
            public double distMm;
            public string rotulo;
            public int ilha;
            public int penalConn;
            public int notaRegua;
            public double densidade;
            public int idNego;
            public double envUMin;
            public double envUMax;
            public double envVMin;
            public double envVMax;
        }

        private sealed class EscolhaAcessorioNego
        {
            public AlvoEntry entry;
            public List<PossibilidadeTagAcessorio> leque;
            public int idx;
            public long id;
            public int iaOrdem;
            /// <summary>
            /// -1 until assigned.
            /// </summary>
            public int iaPartida = -1;
        }

        /// <summary>
        /// Sampled silhouette of an accessory in view (u, v). FxUMin/FxUMax give the u-range in
        /// each v-bin, indexed by (v - VMin) / BinTam. FxVMin/FxVMax give the v-range in each
        /// u-bin, indexed from UMin. A bin with Min &gt; Max is empty. Example: VMin 0 and BinTam
        /// 0.01 put vTag 0.037 in bin 3.
        /// </summary>
        private sealed class SilhuetaAcessorio
        {
            public bool Ok;
            public List<(double u, double v, XYZ p)> Pontos;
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
            public List<(double u, double v, XYZ p)> Cardapio;
        }

        // ---------------- estado da negociação entre tags de acessório ----------------
        private sealed class HerancaNegociacaoAcessorio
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
            public int Reordenacoes;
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
            // Pares (PackPar) já provados por um conjunto negociado antes: 1 = livres, 0 = chocam.
            public readonly Dictionary<long, byte> ParMemo = new Dictionary<long, byte>();
            public readonly List<MortosDoFiltroNegoAcessorio> Mortos = new List<MortosDoFiltroNegoAcessorio>();
            public readonly List<ConjuntoNegociadoAcessorio> Conjuntos = new List<ConjuntoNegociadoAcessorio>();
        }

        private sealed class MortosDoFiltroNegoAcessorio
        {
            public int[] Membros;
            public int[] Dominio;
            public int[] VersaoDe;
            public HashSet<int> Conjunto;
            public HashSet<int>[] Ids;
        }

        private sealed class ConjuntoNegociadoAcessorio
        {
            public int Id;
            public int Tags;
            public int Fronteira;
            public bool Livre;
        }

        private sealed class ConjuntoPendenteNegoAcessorio
        {
            public int Tags;
            public int Fronteira;
            public bool Livre;
            public int[] Comp;
        }

        private sealed class EstatisticaBuscaNegoAcessorio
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

        // Contexto de uma tarefa paralela: o que ela aprende fica aqui e só entra na herança
        // quando o especulado é juntado.
        private sealed class CtxTarefaNegoAcessorio
        {
            public SecaoNegoAcessorio Secao;
            public long CelulasNovas;
            public long ChqTestes;
            public long ChqConflitos;
            public long ChqSoCabeca;
            public long ChqComLeader;
            public long ChqAnuladas;
            public long Combinacoes;
            public int Reparos;
            public int ReparoMovs;
            public long Recusadas;
            public bool PulouReparoSemFixos;
            public int HClusters;
            public int HSementesTentadas;
            public int HSementesAdotadas;
            public int HFusoesSemeadas;
            public long HConsultas;
            public long HNovas;
            public long HMortosHerdados;
            public long HMortosFiltro;
            public int[] Exposto;
            public ConjuntoPendenteNegoAcessorio Conj;
            public readonly Dictionary<long, Dictionary<long, byte>> Camada = new Dictionary<long, Dictionary<long, byte>>();
            public readonly List<MortosDoFiltroNegoAcessorio> MortosNovos = new List<MortosDoFiltroNegoAcessorio>();
            public readonly HashSet<MortosDoFiltroNegoAcessorio> MortosTirados = new HashSet<MortosDoFiltroNegoAcessorio>();
            public readonly List<string> Log = new List<string>();
        }

        private sealed class SecaoNegoAcessorio
        {
            public long CelulasFoto;
            public long CelulasMax;
            public bool Unico;
            public RelogioMotor Sw;
            public CultureInfo Cultura;
            public CultureInfo CulturaUi;
            /// <summary>
            /// volatile so an abort flag set by one task is seen by the others.
            /// </summary>
            public volatile bool Aborto;
        }

        private sealed class EspeculadoNegoAcessorio
        {
            public int[] Comp;
            public int[] IdxMembros;
            public long Pares;
            public int Movimentos;
            public bool Terminal;
            public bool Esgotado;
            public bool Juntado;
            public ReguaGuardadaAcessorio Regua;
            public CtxTarefaNegoAcessorio Ctx;
            public Exception Erro;
            public string LinhaSolturaT5;
        }

        private sealed class FotoRodadaNegoAcessorio
        {
            public bool[] Congelado;
            public int Solturas;
        }

        private sealed class ReguaGuardadaAcessorio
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
    }
}
