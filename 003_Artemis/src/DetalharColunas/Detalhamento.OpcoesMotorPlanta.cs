/*
 * Generates candidate tag layouts for groups of pipe columns on a plan view and picks leader
 * routings that avoid already placed tags and cuts. GerarOpcoesMotorPlanta works out which axis
 * the group is spread along and calls ResolverEixo for it (or for both axes when the spreads are
 * about equal). ResolverEixo gives each column a bit that sends its tag to one of two sides, then
 * searches the bit patterns. Each pattern is refined and scored by BuscaCotasPlanta, and the best
 * layout plus one distinct runner-up are kept. EscolherRoteamento and TagCobreOutraColunaAlvo are
 * per-tag checks that use the shared tag half-sizes _meiaU/_meiaV and _margem.
 */
using Artemis.BackEnd;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;


namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        // --- ETAPA 2: ESCOLHA DINÂMICA DO ROTEAMENTO (nunca sai do tubo) ---
        // Retorna o roteamento menos ofensor (conta conflitos com tags/cortes já colocados).
        private RoteamentoLeader EscolherRoteamento(double uTag, double vTag, TuboEntry e, HashSet<long> ign)
        {
            var cands = RoteamentosValidos(uTag, vTag, e);
            if (cands.Count == 0)
                return new RoteamentoLeader { leaderVertical = false, vToque = e.vPipe, cotU = e.uPipe, cotV = vTag, reto = false };
            RoteamentoLeader melhor = cands[0];
            // Starting at int.MaxValue means the first candidate always replaces cands[0], so its
            // distance gets recorded.
            int   bestC = int.MaxValue;
            double bestD = double.MaxValue;
            foreach (var c in cands)
            {
                int    con  = ConflitoDoRoteamento(c, uTag, vTag, e, ign);
                // Manhattan length of the leader: tag to elbow (cotU, cotV), then elbow to the
                // pipe touch point (uPipe, vToque).
                double dist = Math.Abs(c.cotU - uTag) + Math.Abs(c.cotV - vTag) +
                              Math.Abs(e.uPipe - c.cotU) + Math.Abs(c.vToque - c.cotV);
                // Fewer conflicts wins first. On a tie, a straight route replaces a bent one.
                // Between routes of the same kind, the new one must be shorter by more than
                // LEADER_SEG_MIN_FT, so tiny gains keep the earlier candidate.
                if (con < bestC || (con == bestC && !melhor.reto && c.reto) ||
                    (con == bestC && melhor.reto == c.reto && dist < bestD - LEADER_SEG_MIN_FT))
                { bestC = con; bestD = dist; melhor = c; }
            }
            return melhor;
        }

        // A tag está literalmente sobreposta a uma COLUNA alvo diferente da atual?
        // Compara o retângulo da tag com o corpo visível do alvo.
        private bool TagCobreOutraColunaAlvo(double u, double v, TuboEntry atual,
                                             List<TuboEntry> todas)
        {
            if (todas == null || atual == null) return false;
            long aid;
            // If the current entry's id cannot be read, the tag is treated as overlapping nothing.
            try { aid = atual.ElId; } catch { return false; }
            // The tag rectangle is grown by _margem on every side, so near-misses inside the
            // margin count as overlaps.
            double tL = u - _meiaU - _margem, tR = u + _meiaU + _margem;
            double tB = v - _meiaV - _margem, tT = v + _meiaV + _margem;
            foreach (var o in todas)
            {
                if (o == null) continue;
                long oid;
                try { oid = o.ElId; } catch { continue; }
                if (oid == aid) continue;
                // Raises a zero or tiny radius to MmP(1), so a column still has a footprint.
                double r = Math.Max(o.raioFt, MmP(1));
                var (oT, oB) = CorpoVisivelV(o);                  // extremos do corpo visível
                // In plan the visible body is replaced by a square of side 2r centred on the pipe.
                if (_ehPlanta) { oT = o.vPipe + r; oB = o.vPipe - r; }
                double oL = o.uPipe - r, oR = o.uPipe + r;
                // The inequalities are strict, so rectangles that only share an edge do not count
                // as overlapping.
                if (tL < oR && tR > oL && tB < oT && tT > oB)
                    return true;                                   // tag sobre outra coluna
            }
            return false;
        }

        // Colunas simétricas (C/B e E/D) da Planta.
        // Resolve cada eixo aplicável com ResolverEixo e junta as opções.
        private List<OpcaoLayout> GerarOpcoesMotorPlanta(List<TuboEntry> grupo,
            double vTopo, double vBase, double uEsqBase, double uDirBase,
            Func<List<(double u, double v)>, int> scoreRapido)
        {
            var opcoes = new List<OpcaoLayout>();
            try
            {
                // A single column has no symmetric pair, so no options are produced.
                if (grupo.Count < 2) return opcoes;
                double rangeU = grupo.Max(e=>e.uPipe) - grupo.Min(e=>e.uPipe);
                double rangeV = grupo.Max(e=>e.vPipe) - grupo.Min(e=>e.vPipe);

                // The spreads count as equal when they differ by less than 5% of the larger one.
                // For example, rangeU 10 and rangeV 9.6 differ by 0.4, which is under 0.5, so both
                // axes are tried.
                bool retoU = Math.Max(rangeU, rangeV) > 0 && Math.Abs(rangeU - rangeV) < Math.Max(rangeU, rangeV) * 0.05;
                // If every pipe sits at the same point, both spreads are zero and both axes are
                // tried.
                bool simU = retoU || rangeU > rangeV || (Math.Max(rangeU, rangeV) <= 0);
                bool simV = retoU || rangeV > rangeU || (Math.Max(rangeU, rangeV) <= 0);

                if (simU) opcoes.AddRange(ResolverEixo(grupo, true, vTopo, vBase, uEsqBase, uDirBase, scoreRapido));
                if (simV) opcoes.AddRange(ResolverEixo(grupo, false, vTopo, vBase, uEsqBase, uDirBase, scoreRapido));
            }
            catch(Exception ex) { try { Artemis.BackEnd.Detalhamento.BatchLog.LogErro("GerarOpcoesMotorPlanta", ex); } catch {} }
            // After an exception, any options already added are still returned.
            return opcoes;
        }

        /// <summary>
        /// Searches top/bottom (eixoHorizontal) or left/right tag assignments and returns the best
        /// layout and, if found, a second layout with a different position set.
        /// </summary>
        private List<OpcaoLayout> ResolverEixo(List<TuboEntry> grupo, bool eixoHorizontal,
            double vTopo, double vBase, double uEsqBase, double uDirBase, Func<List<(double u,double v)>,int> scoreRapido)
        {
            int n = grupo.Count;
            double uCentro = grupo.Average(e=>e.uPipe), vCentro=(vTopo+vBase)/2;
            double vLado = (grupo.Max(e=>e.vPipe) + grupo.Min(e=>e.vPipe)) / 2;
            // Horizontal step between adjacent tags: the full tag width plus the spacing.
            double passoH = 2 * _meiaU + _espaco;
            int[] melhorBits = null;
            int melhorScore=int.MaxValue; double melhorDist=double.MaxValue;
            List<(double u,double v)> melhorPos=null; string melhorHash=null;
            int segScore=int.MaxValue; double segDist=double.MaxValue;
            List<(double u,double v)> segPos=null;

            // Avalia um padrão de bits: retorna (score, dist, posicoes).
            (int score, double dist, List<(double u,double v)> pos) Avaliar(int[] bits)
            {
                var posDraft = new List<(double u, double v)>();
                for (int k = 0; k < n; k++)
                {
                    // Bit 1 puts the tag at vTopo and bit 0 at vBase, keeping the pipe's u.
                    double posV = (bits[k]==1) ? vTopo : vBase;
                    if (eixoHorizontal)
                        posDraft.Add((grupo[k].uPipe, posV));
                    else
                    {
                        // On the E/D axis every tag shares the vertical mid-line vCentro and only
                        // the side changes.
                        double simU = (bits[k]==1) ? uDirBase : uEsqBase;
                        posDraft.Add((simU, vCentro));
                    }
                }
                return BuscaCotasPlanta(posDraft, vTopo, vBase, uEsqBase, uDirBase, scoreRapido, passoH);
            }

            // Aceita o padrao que vence o melhor (EhMelhor); o melhor anterior, se for outra formacao,
            // passa a segunda opcao.
            bool EAceitavel(int score, double dist, List<(double u, double v)> pos)
            {
                // Positions rounded to 4 decimals tell the formations apart, so patterns that give
                // the same layout are not kept as best and alternative.
                string hash = string.Join(";", pos.Select(p => p.u.ToString("F4") + "," + p.v.ToString("F4")));
                if (melhorPos == null || EhMelhor(score, dist, melhorScore, melhorDist))
                {
                    // Only a different formation is demoted to runner-up. Re-finding the same
                    // layout leaves the runner-up alone.
                    if (melhorPos != null && hash != melhorHash) { segScore = melhorScore; segDist = melhorDist; segPos = melhorPos; }
                    melhorScore = score; melhorDist = dist; melhorPos = pos; melhorHash = hash;
                    return true;
                }
                // A losing pattern can still become the runner-up if it differs from the best and
                // beats the current runner-up.
                if (hash != melhorHash && (segPos == null || EhMelhor(score, dist, segScore, segDist))) { segScore = score; segDist = dist; segPos = pos; }
                return false;
            }

            // Small groups are searched exhaustively. For example, n = 3 gives 1 << 3 = 8 masks,
            // and bit i of the mask is column i's side.
            if (n <= MOTOR_CORTE_PEQUENO)
            {
                int combinacoes = 1 << n;
                var bits = new int[n];
                for (int mask = 0; mask < combinacoes; mask++)
                {
                    for (int i = 0; i < n; i++) bits[i] = (mask >> i) & 1;
                    var (score, dist, pos) = Avaliar(bits);
                    if (EAceitavel(score, dist, pos))
                        melhorBits = (int[])bits.Clone();
                }
            }
            else
            {
                var bitsOrdenado = new int[n];
                for (int i = 0; i < n; i++)
                {
                    // The ordered seed gives bit 0 to columns at or above the v midpoint (C/B), or
                    // at or left of the mean u (E/D), and bit 1 to the rest.
                    bool positivo = eixoHorizontal ? grupo[i].vPipe >= vLado : grupo[i].uPipe <= uCentro;
                    bitsOrdenado[i] = positivo ? 0 : 1;
                }
                var bitsTodosMax = new int[n];         for (int i = 0; i < n; i++) bitsTodosMax[i] = 1;

                // Seeds are the ordered pattern, all zeros and all ones. The first seed is always
                // accepted, so melhorBits is non-null before the passes.
                int[][] semente = new[] { bitsOrdenado, new int[n], bitsTodosMax };

                foreach (var bits in semente)
                {
                    var (score, dist, pos) = Avaliar(bits);
                    if (EAceitavel(score, dist, pos)) melhorBits = (int[])bits.Clone();
                }

                // Greedy local search of at most 4 passes. It stops early when a full pass accepts
                // no flip.
                for (int passe = 0; passe < 4; passe++)
                {
                    bool melhorou = false;
                    for (int i = 0; i < n; i++)
                    {
                        // Flips one column in place and keeps the flip only if the result becomes
                        // the new best. Otherwise the bit is restored.
                        melhorBits[i] = 1 - melhorBits[i];
                        var (score, dist, pos) = Avaliar(melhorBits);
                        if (EAceitavel(score, dist, pos)) melhorou = true;
                        else melhorBits[i] = 1 - melhorBits[i];
                    }
                    if (!melhorou) break;
                }
            }

            var opcoesEixo = new List<OpcaoLayout>();
            if (melhorPos == null) return opcoesEixo;
            string nomeEixo = eixoHorizontal ? "MotorPlanta C/B" : "MotorPlanta E/D";
            // C/B layouts use vertical leaders, and E/D layouts use non-vertical ones.
            bool leaderV = eixoHorizontal;
            opcoesEixo.Add(new OpcaoLayout { nome = nomeEixo, prioridade = 0, posicoes = melhorPos, leaderVertical = leaderV });
            if (segPos != null)
                opcoesEixo.Add(new OpcaoLayout { nome = nomeEixo + " alt", prioridade = 0, posicoes = segPos, leaderVertical = leaderV });
            return opcoesEixo;
        }
    }
}
