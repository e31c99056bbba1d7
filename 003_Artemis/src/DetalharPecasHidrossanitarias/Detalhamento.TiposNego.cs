/*
 * Declares the state types used while piece tags negotiate positions, plus one cost floor used to
 * prune that search. HerancaNegociacaoPeca carries counters, memos and negotiated sets across
 * negotiations. Each parallel task writes into its own CtxTarefaNegoPeca, which points to a
 * SecaoNegoPeca and sits inside an EspeculadoNegoPeca alongside any error. FotoRodadaNegoPeca,
 * ReguaGuardadaPeca and the search statistics are plain records. PisoDoBlocoNegoPeca is built once
 * per window of live possibilities. It then answers, per tag and candidate, whether swapping in
 * that candidate could still beat the incumbent cost.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Artemis.BackEnd.Detalhamento;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento
    {
        // ---------------- estado da negociação entre tags de peça ----------------
        private sealed class HerancaNegociacaoPeca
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
            /// <summary>
            /// A two-level map keyed by long, with byte values; CtxTarefaNegoPeca.Camada has the
            /// same shape.
            /// </summary>
            public readonly Dictionary<long, Dictionary<long, byte>> Memo = new Dictionary<long, Dictionary<long, byte>>();
            // Pares (PackPar) já provados por um conjunto negociado antes: 1 = livres, 0 = chocam.
            public readonly Dictionary<long, byte> ParMemo = new Dictionary<long, byte>();
            public readonly List<MortosDoFiltroNegoPeca> Mortos = new List<MortosDoFiltroNegoPeca>();
            public readonly List<ConjuntoNegociadoPeca> Conjuntos = new List<ConjuntoNegociadoPeca>();
        }

        private sealed class MortosDoFiltroNegoPeca
        {
            public int[] Membros;
            public int[] Dominio;
            public int[] VersaoDe;
            public HashSet<int> Conjunto;
            public HashSet<int>[] Ids;
        }

        private sealed class ConjuntoNegociadoPeca
        {
            public int Id;
            public int Tags;
            public int Fronteira;
            public bool Livre;
        }

        private sealed class ConjuntoPendenteNegoPeca
        {
            public int Tags;
            public int Fronteira;
            public bool Livre;
            public int[] Comp;
        }

        private sealed class EstatisticaBuscaNegoPeca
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
        private sealed class CtxTarefaNegoPeca
        {
            public SecaoNegoPeca Secao;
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
            public ConjuntoPendenteNegoPeca Conj;
            public readonly Dictionary<long, Dictionary<long, byte>> Camada = new Dictionary<long, Dictionary<long, byte>>();
            public readonly List<MortosDoFiltroNegoPeca> MortosNovos = new List<MortosDoFiltroNegoPeca>();
            /// <summary>
            /// This is a HashSet of a class that does not override Equals, so membership is by
            /// object reference. The same instance must be used to test or remove an entry.
            /// </summary>
            public readonly HashSet<MortosDoFiltroNegoPeca> MortosTirados = new HashSet<MortosDoFiltroNegoPeca>();
            public readonly List<string> Log = new List<string>();
        }

        private sealed class SecaoNegoPeca
        {
            public long CelulasFoto;
            public long CelulasMax;
            public bool Unico;
            public RelogioMotor Sw;
            public CultureInfo Cultura;
            public CultureInfo CulturaUi;
            /// <summary>
            /// Aborto is volatile, so a value written by one thread is read fresh by tasks on other
            /// threads that check it.
            /// </summary>
            public volatile bool Aborto;
            // Teto de tempo de cada cluster da secao (ms): o absoluto, que a vista nao corta.
            public int tetoMs;
        }

        private sealed class EspeculadoNegoPeca
        {
            public int[] Comp;
            public int[] IdxMembros;
            public long Pares;
            public int Movimentos;
            public bool Terminal;
            public bool Esgotado;
            public bool Juntado;
            public ReguaGuardadaPeca Regua;
            public CtxTarefaNegoPeca Ctx;
            public Exception Erro;
            public string LinhaSolturaT5;
        }

        private sealed class FotoRodadaNegoPeca
        {
            public bool[] Congelado;
            public int Solturas;
        }

        private sealed class ReguaGuardadaPeca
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

        // Piso do bloco: soma dos mínimos de cada tag entre as possibilidades vivas da janela,
        // na ordem do custo da combinação (nota, giro, pior faixa, soma das faixas, distância).
        private sealed class PisoDoBlocoNegoPeca
        {
            private readonly Detalhamento _d;
            private readonly List<PossibilidadeTagPeca>[] _u;
            private readonly int[] _minNota;
            private readonly int[] _minPenal;
            private readonly int[] _minFx;
            private readonly double[] _minDist;
            /// <summary>
            /// The totals are long, so adding int minimums over many tags does not overflow int.
            /// </summary>
            private readonly long _sNota;
            private readonly long _sPenal;
            private readonly long _sFx;
            private readonly double _sDist;
            private readonly bool[] _semMono;
            /// <summary>
            /// _max1 and _max2 hold the largest and second-largest per-tag minimum band, and
            /// _argMax1 the tag holding the largest. Comparar uses them to get the largest band
            /// among the other tags without rescanning. A tie with the largest lands in _max2, so
            /// both then hold the same value.
            /// </summary>
            private readonly int _max1 = int.MinValue;
            private readonly int _max2 = int.MinValue;
            private readonly int _argMax1 = -1;

            /// <summary>
            /// Tag j is limited to the first win[j] entries of U[j], and viva[j][k] skips dead
            /// ones, so win[j] must not exceed the lengths of U[j] or viva[j]. Each criterion's
            /// minimum is taken separately, so the nota, penalty, band and distance minimums may
            /// come from different possibilities. The totals are a floor, not a reachable
            /// combination.
            /// </summary>
            public PisoDoBlocoNegoPeca(Detalhamento d, List<PossibilidadeTagPeca>[] U, bool[][] viva, int[] win, bool[] semMono = null)
            {
                int n = U.Length;
                _d = d;
                _u = U;
                _semMono = semMono;
                _minNota = new int[n];
                _minPenal = new int[n];
                _minFx = new int[n];
                _minDist = new double[n];
                for (int j = 0; j < n; j++)
                {
                    int minNota = int.MaxValue, minPenal = int.MaxValue, minFx = int.MaxValue;
                    double minDist = double.MaxValue;
                    for (int k = 0; k < win[j]; k++)
                    {
                        if (!viva[j][k]) continue;
                        PossibilidadeTagPeca p = U[j][k];
                        minNota = Math.Min(minNota, d.NotaComReguaPeca(p));
                        minPenal = Math.Min(minPenal, d.PenalNegoPeca(p));
                        minFx = Math.Min(minFx, FaixaLeaderPeca(p.leaderMm));
                        minDist = Math.Min(minDist, p.distMm);
                    }
                    // Sem possibilidade viva na janela: soma zero e não sobe o máximo.
                    if (minNota == int.MaxValue) { minNota = 0; minPenal = 0; minFx = 0; minDist = 0d; }
                    _minNota[j] = minNota; _minPenal[j] = minPenal; _minFx[j] = minFx; _minDist[j] = minDist;
                    _sNota += minNota; _sPenal += minPenal; _sFx += minFx; _sDist += minDist;
                    // Example: minimum bands 3, 5 and 4 for tags 0, 1 and 2. Tag 0 gives _max1 3.
                    // Tag 1 gives _max1 5 and _max2 3. Tag 4 raises only _max2, ending at _max1 5,
                    // _argMax1 1 and _max2 4.
                    if (minFx > _max1) { _max2 = _max1; _max1 = minFx; _argMax1 = j; }
                    else if (minFx > _max2) _max2 = minFx;
                }
            }

            // 0 = pode melhorar, 1 = nao melhora, 2 = nao melhora e a tag e monotona.
            public int Comparar(int j, int novo, int iNota, int iPenal, int iMaxFx, int iSomaFx, double iDist)
            {
                // Replaces tag j's minimums with possibility novo's values and keeps every other
                // tag at its minimum. Each total is then the best that any combination with novo
                // at j could reach.
                PossibilidadeTagPeca p = _u[j][novo];
                long nota = _d.NotaComReguaPeca(p) + _sNota - _minNota[j];
                long penal = _d.PenalNegoPeca(p) + _sPenal - _minPenal[j];
                int faixa = FaixaLeaderPeca(p.leaderMm);
                // If j holds the largest band, the largest among the others is _max2. With band 5
                // at tag 1 and 4 elsewhere, novo at tag 1 with band 2 gives max(2, 4) = 4.
                long maxFx = Math.Max(faixa, _argMax1 == j ? _max2 : _max1);
                long somaFx = faixa + _sFx - _minFx[j];
                double dist = p.distMm + _sDist - _minDist[j];
                // The comparison against the incumbent's totals is lexicographic: nota, then
                // penalty, then largest band, then band sum. A bound that is worse on the first
                // differing criterion cannot improve.
                int cmp = nota != iNota ? (nota < iNota ? -1 : 1)
                        : penal != iPenal ? (penal < iPenal ? -1 : 1)
                        : maxFx != iMaxFx ? (maxFx < iMaxFx ? -1 : 1)
                        : somaFx != iSomaFx ? (somaFx < iSomaFx ? -1 : 1)
                        : 0;
                // A null semMono counts every tag as monotone and returns 2; only a tag marked in
                // semMono gets 1.
                if (cmp > 0)
                    return _semMono == null || !_semMono[j] ? 2 : 1;
                if (cmp < 0)
                    return 0;
                // On a full tie, distance decides, with LEADER_SEG_MIN_FT as slack. The result is
                // 0 only when dist is below iDist by more than that slack; otherwise it is 1.
                return dist >= iDist - LEADER_SEG_MIN_FT ? 1 : 0;
            }
        }
    }
}
