using System.Collections.Generic;
using System.Linq;

namespace DetalharTubos
{
    // A negociacao entre as tags dos tubos: as escolhas que se chocam no START formam clusters
    // (uniao-busca), e cada cluster procura a melhor combinacao das suas possibilidades.
    public partial class Detalhamento
    {
        // o passo de negociacao e normalizacao: roda a negociacao sobre as colunas da fila
        private void NegociarENormalizarTubos()
        {
            var n = new NegociacaoTubo { dono = this, cols = _colsNegoTubo, entries = _entriesNegoTubo, fila = _filaNegoTubo };
            n.Negociar();
            _negociouTubo = n.negociou;
        }

        private void NegociarEntreTagsTubo(List<EscolhaTuboNego> cols)
        {
            int n = cols.Count;
            if (n < 2) return;
            int[] idx = cols.Select(c => c.idx).ToArray();
            int[] pai = Enumerable.Range(0, n).ToArray();
            int Raiz(int x) { while (pai[x] != x) x = pai[x] = pai[pai[x]]; return x; }
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    if (idx[i] >= 0 && idx[j] >= 0 && NegoChoqueTubo(cols[i].leque[idx[i]], cols[j].leque[idx[j]]))
                        pai[Raiz(i)] = Raiz(j);
            long pares = 0;
            long teto = NEGO_MS_VISTA_TUBO > 0 ? NEGO_MS_VISTA_TUBO : long.MaxValue;
            foreach (var grupo in Enumerable.Range(0, n).Where(i => idx[i] >= 0).GroupBy(Raiz))
            {
                List<int> comp = grupo.ToList();
                if (comp.Count < 2) continue;
                ResolverClusterIncrementalTubo(cols, comp, idx, ref pares, teto, out bool terminal, out bool esgotado);
            }
            for (int i = 0; i < n; i++) cols[i].idx = idx[i];
            SomarCombinacoesNegoTubo(pares);
        }

        // o nucleo do cluster: a busca da melhor combinacao do cluster (escada de janelas)
        private int ResolverClusterIncrementalTuboNucleo(List<EscolhaTuboNego> cols, List<int> comp, int[] idx,
            ref long paresTestados, long msRestanteVista, out bool terminal, out bool esgotado, bool emSerie)
        {
            return ResolverClusterNegociacaoTubo(cols, comp, idx, ref paresTestados, msRestanteVista, out terminal, out esgotado);
        }

        // o custo de uma combinacao do cluster, na ordem do juiz: soma das notas, das penalidades,
        // a maior faixa de leader e a soma delas; a distancia so desempata
        private static void CustoDaCombinacaoNegoTubo(List<PossibilidadeTagTubo>[] U, int[] escolha,
            out int nota, out int penal, out int maxFaixa, out int somaFaixa, out double distancia)
        {
            nota = penal = maxFaixa = somaFaixa = 0;
            distancia = 0d;
            for (int m = 0; m < U.Length; m++)
            {
                if (escolha[m] < 0) continue;
                PossibilidadeTagTubo p = U[m][escolha[m]];
                nota += NotaComReguaTubo(p);
                penal += PenalPrefNegoTubo(p);
                int f = FaixaLeaderTubo(p.leaderMm);
                if (f > maxFaixa) maxFaixa = f;
                somaFaixa += f;
                distancia += p.distMm;
            }
        }

        // o tipo irmao que e o espelho do tipo pai (mesmo nome com o lado trocado)
        private static bool PareiaComTipoDaFamiliaTubo(string tipo, string espelho)
        {
            return !string.IsNullOrEmpty(espelho) && string.Equals((tipo ?? "").Trim(), espelho.Trim(), System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
