using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Artemis.Shared
{
    /// <summary>
    /// RaltaTix - regras puras da numeracao das conexoes por peca (DetalharConexoes): a chave da peca,
    /// quais familias entram na coleta, quando numerar e a decisao do codigo de cada peca.
    /// </summary>
    public static partial class NumeracaoPorPeca
    {
        /// <summary>Chave da peca: item IFC · tipo IFC · diametros (mm, em ordem) · angulo entre conectores (graus).
        /// Sem gerenciador de conectores (lista null) a parte dos diametros nao entra.</summary>
        public static string ChaveDaPeca(string itemIfc, string tipoIfc, List<int> diametrosMm, double? angulo)
        {
            string chave = (itemIfc ?? "?") + " · " + (tipoIfc ?? "?");
            if (diametrosMm != null) chave += " · " + string.Join("x", diametrosMm.OrderBy(d => d));
            if (angulo.HasValue) chave += " · " + Math.Round(angulo.Value, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + "°";
            return chave;
        }

        /// <summary>A familia entra na coleta dos shared da tag: a escolhida ou uma das pedidas (sem caixa).</summary>
        public static bool FamiliaEntraNaColeta(string nomeFamilia, IEnumerable<string> pedidas, string nomeFamiliaEscolhida)
        {
            if (FamiliaLancaTag(nomeFamilia, nomeFamiliaEscolhida)) return true;
            return !string.IsNullOrWhiteSpace(nomeFamilia) && pedidas != null
                && pedidas.Any(p => p != null && string.Equals(p.Trim(), nomeFamilia.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Quem lanca a tag e a familia escolhida (sem caixa, aparada).</summary>
        public static bool FamiliaLancaTag(string nomeFamilia, string nomeFamiliaEscolhida)
        {
            return !string.IsNullOrWhiteSpace(nomeFamilia) && !string.IsNullOrWhiteSpace(nomeFamiliaEscolhida)
                && string.Equals(nomeFamilia.Trim(), nomeFamiliaEscolhida.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Sem o modo de regras numera pela nomenclatura; com ele, so se ha regra ativa.</summary>
        public static bool DeveNumerar(bool regrasEnumeracao, bool haRegraAtiva)
        {
            return !regrasEnumeracao || haRegraAtiva;
        }

        /// <summary>Ha regra ativa com prefixo (listas alinhadas por indice).</summary>
        public static bool HaRegraAtiva(IList<bool> ativas, IList<string> prefixos)
        {
            if (ativas == null || prefixos == null) return false;
            for (int i = 0; i < ativas.Count && i < prefixos.Count; i++)
                if (ativas[i] && !string.IsNullOrWhiteSpace(prefixos[i])) return true;
            return false;
        }

        /// <summary>O espelho e gravado por cima quando e campo nosso (shared da tag = 0, "Conexao" = 1);
        /// Comentarios (2) so quando a tag provou que o le; sem espelho (-1), nunca.</summary>
        public static bool EspelhoPorCima(int posEspelho, bool alvoProvado)
        {
            return posEspelho >= 0 && (posEspelho < 2 || alvoProvado);
        }

        /// <summary>
        /// Um codigo por peca (chave): a peca fica com o codigo que a maioria das suas conexoes ja tem (ou a
        /// semente do espelho); se outra peca com mais votos ja o tomou, e colisao e ela ganha numero novo.
        /// Numeros novos seguem o maior do prefixo, na ordem da vista (de cima para baixo, linhas de tolV, da
        /// esquerda para a direita); pecas fora da vista vem depois, pela chave.
        /// </summary>
        public static ResultadoNumeracao Numerar(IList<PecaSnapshot> pecas, bool numerar, double tolV,
            IDictionary<string, int> digitosPorPrefixo, IList<string> prefixosConhecidos, string prefixoResto)
        {
            var res = new ResultadoNumeracao();
            if (!numerar || pecas == null) return res;
            var grupos = new Dictionary<string, List<PecaSnapshot>>(StringComparer.Ordinal);
            var ordemChaves = new List<string>();
            foreach (PecaSnapshot p in pecas)
            {
                if (p == null) continue;
                string k = p.Chave ?? "";
                if (!grupos.TryGetValue(k, out var l)) { grupos[k] = l = new List<PecaSnapshot>(); ordemChaves.Add(k); }
                l.Add(p);
            }
            res.Chaves = grupos.Count;

            // Prefixo e voto de cada peca.
            var voto = new Dictionary<string, string>(StringComparer.Ordinal);
            var nVotos = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string k in ordemChaves)
            {
                var l = grupos[k];
                PecaSnapshot comRegra = l.FirstOrDefault(p => p.IndiceRegra >= 0 && !string.IsNullOrWhiteSpace(p.PrefixoRegra));
                string pf = comRegra != null ? comRegra.PrefixoRegra.Trim() : (prefixoResto ?? "").Trim();
                res.PrefixoPorChave[k] = pf;
                var cont = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (PecaSnapshot p in l)
                {
                    string v = EhCodigoDeAlgumPrefixo(p.ValorAtual, new[] { pf }) ? p.ValorAtual.Trim() : null;
                    if (v == null && string.IsNullOrWhiteSpace(p.ValorAtual) && EhCodigoDeAlgumPrefixo(p.ValorSemente, new[] { pf }))
                    {
                        v = p.ValorSemente.Trim();
                        res.Semeadas++;
                    }
                    if (v != null) cont[v] = cont.TryGetValue(v, out int n) ? n + 1 : 1;
                }
                if (cont.Count == 0) continue;
                var melhor = cont.OrderByDescending(kv => kv.Value).ThenBy(kv => _Numero(kv.Key, pf)).First();
                voto[k] = melhor.Key;
                nVotos[k] = melhor.Value;
            }

            // Pecas com mais votos tomam seu codigo primeiro.
            var tomados = new HashSet<string>(StringComparer.Ordinal);
            foreach (string k in voto.Keys.OrderByDescending(k => nVotos[k]).ThenBy(k => ordemChaves.IndexOf(k)).ToList())
            {
                string pf = res.PrefixoPorChave[k];
                if (!tomados.Add(pf + "#" + _Numero(voto[k], pf))) { res.Colisoes++; continue; }
                res.CodigoPorChave[k] = _Formatar(pf, _Numero(voto[k], pf), digitosPorPrefixo);
                res.MaxPorPrefixo[pf] = Math.Max(res.MaxPorPrefixo.TryGetValue(pf, out int m) ? m : 0, _Numero(voto[k], pf));
            }

            // Numeros novos, na ordem da vista.
            foreach (string k in _OrdemDaVista(grupos, ordemChaves, tolV))
            {
                if (res.CodigoPorChave.ContainsKey(k)) continue;
                string pf = res.PrefixoPorChave[k];
                int n = (res.MaxPorPrefixo.TryGetValue(pf, out int m) ? m : 0) + 1;
                res.MaxPorPrefixo[pf] = n;
                res.CodigoPorChave[k] = _Formatar(pf, n, digitosPorPrefixo);
                res.ChavesNovas++;
            }

            // O que escrever, o que foi trocado.
            foreach (string k in ordemChaves)
            {
                string codigo = res.CodigoPorChave[k];
                var transicoesDaPeca = new HashSet<string>(StringComparer.Ordinal);
                foreach (PecaSnapshot p in grupos[k])
                {
                    string atual = (p.ValorAtual ?? "").Trim();
                    if (string.Equals(atual, codigo, StringComparison.Ordinal)) continue;
                    if (p.Gravavel) res.Escrever[p.Id] = codigo; else res.PuladasNaoGravaveis.Add(p.Id);
                    if (!EhCodigoDeAlgumPrefixo(atual, prefixosConhecidos)) continue;
                    string t = atual + " -> " + codigo;
                    res.ConexoesTrocadas++;
                    res.Trocas.Add(p.Id + ": " + t + " (" + k + ")");
                    res.TransicoesConexoes[t] = res.TransicoesConexoes.TryGetValue(t, out int c) ? c + 1 : 1;
                    if (transicoesDaPeca.Add(t)) res.TransicoesPecas[t] = res.TransicoesPecas.TryGetValue(t, out int q) ? q + 1 : 1;
                }
                if (transicoesDaPeca.Count > 0) res.PecasTrocadas++;
            }
            res.Numerou = true;
            return res;
        }

        private static int _Numero(string codigo, string prefixo)
        {
            int n;
            return int.TryParse(codigo.Substring(prefixo.Length), NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        private static string _Formatar(string prefixo, int n, IDictionary<string, int> digitosPorPrefixo)
        {
            int dig = digitosPorPrefixo != null && digitosPorPrefixo.TryGetValue(prefixo, out int d) ? Math.Max(1, d) : 1;
            return prefixo + n.ToString("D" + dig, CultureInfo.InvariantCulture);
        }

        // Pecas na vista pela conexao mais alta (linhas de tolV, depois U); as de fora, pela chave.
        private static List<string> _OrdemDaVista(Dictionary<string, List<PecaSnapshot>> grupos, List<string> ordemChaves, double tolV)
        {
            var naVista = new List<KeyValuePair<string, PecaSnapshot>>();
            var fora = new List<string>();
            foreach (string k in ordemChaves)
            {
                PecaSnapshot topo = grupos[k].Where(p => p.NaVista).OrderByDescending(p => p.V).ThenBy(p => p.U).FirstOrDefault();
                if (topo != null) naVista.Add(new KeyValuePair<string, PecaSnapshot>(k, topo)); else fora.Add(k);
            }
            naVista.Sort((a, b) => b.Value.V.CompareTo(a.Value.V));
            var ordem = new List<string>();
            for (int i = 0; i < naVista.Count;)
            {
                int j = i;
                while (j < naVista.Count && naVista[i].Value.V - naVista[j].Value.V <= tolV) j++;
                ordem.AddRange(naVista.GetRange(i, j - i).OrderBy(kv => kv.Value.U).Select(kv => kv.Key));
                i = j;
            }
            fora.Sort(StringComparer.Ordinal);
            ordem.AddRange(fora);
            return ordem;
        }
    }
}
