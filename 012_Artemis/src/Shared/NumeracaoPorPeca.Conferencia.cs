using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.Shared
{
    /// <summary>
    /// RaltaTix - regras puras da conferencia tag x hospedeiro (SeltaDex.AlvoParametroTag): o que e codigo do
    /// plugin, quando a tag mostra o valor, a escolha da amostra e a leitura da sonda de marcadores.
    /// </summary>
    public static partial class NumeracaoPorPeca
    {
        /// <summary>Os prefixos (a parte antes do primeiro digito) dos valores, sem repetir (sem caixa), na ordem.</summary>
        public static List<string> PrefixosDosValores(IEnumerable<string> valores)
        {
            var l = new List<string>();
            foreach (string v in valores ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(v)) continue;
                string t = v.Trim();
                int i = 0;
                while (i < t.Length && !char.IsDigit(t[i])) i++;
                string pf = t.Substring(0, i).Trim();
                if (pf.Length == 0 || l.Any(x => string.Equals(x, pf, StringComparison.OrdinalIgnoreCase))) continue;
                l.Add(pf);
            }
            return l;
        }

        /// <summary>Codigo do plugin: um dos prefixos (sem caixa) seguido so de digitos.</summary>
        public static bool EhCodigoDeAlgumPrefixo(string s, IEnumerable<string> prefixos)
        {
            if (string.IsNullOrWhiteSpace(s) || prefixos == null) return false;
            string t = s.Trim();
            foreach (string pf in prefixos)
            {
                if (string.IsNullOrWhiteSpace(pf)) continue;
                string p = pf.Trim();
                if (t.Length > p.Length && t.StartsWith(p, StringComparison.OrdinalIgnoreCase)
                    && t.Substring(p.Length).All(char.IsDigit))
                    return true;
            }
            return false;
        }

        /// <summary>Valor escrito pelo plugin: codigo de um dos prefixos (prefixos null = todo prefixo vale:
        /// letras seguidas de digitos), ou o que o teste extra aceitar.</summary>
        public static bool EhValorDoPlugin(string s, IList<string> prefixos, Func<string, bool> testeExtra)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            IEnumerable<string> pfs = prefixos ?? PrefixosDosValores(new[] { s });
            return EhCodigoDeAlgumPrefixo(s, pfs) || (testeExtra != null && testeExtra(s));
        }

        /// <summary>A tag mostra o VALOR INTEIRO: ele aparece no texto sem letra ou digito colado antes ou depois.</summary>
        public static bool TagMostraExato(string textoTag, string valor)
        {
            if (string.IsNullOrEmpty(textoTag) || string.IsNullOrWhiteSpace(valor)) return false;
            string v = valor.Trim();
            for (int i = textoTag.IndexOf(v, StringComparison.Ordinal); i >= 0; i = textoTag.IndexOf(v, i + 1, StringComparison.Ordinal))
            {
                bool antesLivre = i == 0 || !char.IsLetterOrDigit(textoTag[i - 1]);
                int fim = i + v.Length;
                bool depoisLivre = fim >= textoTag.Length || !char.IsLetterOrDigit(textoTag[fim]);
                if (antesLivre && depoisLivre) return true;
            }
            return false;
        }

        /// <summary>Depois de gravar, a tag passou a mostrar o valor (e o texto mudou com a gravacao).</summary>
        public static bool MostrouAposGravar(string textoAntes, string textoDepois, string valor)
        {
            return TagMostraExato(textoDepois, valor) && !string.Equals(textoAntes ?? "", textoDepois ?? "", StringComparison.Ordinal);
        }

        /// <summary>Substituiu texto do usuario: havia texto, diferente do novo, e nao era valor do plugin.</summary>
        public static bool TextoDoUsuarioSubstituido(string antes, string novo, IList<string> prefixosDoPlugin)
        {
            if (string.IsNullOrWhiteSpace(antes)) return false;
            if (string.Equals(antes.Trim(), (novo ?? "").Trim(), StringComparison.Ordinal)) return false;
            return !EhValorDoPlugin(antes, prefixosDoPlugin, null);
        }

        /// <summary>O campo (nome) cujo valor a tag mostra; null quando nenhum ou mais de um campo diferente.</summary>
        public static string CandidatoPorTexto(string textoTag, IList<KeyValuePair<string, string>> campos)
        {
            if (campos == null) return null;
            var achados = campos.Where(kv => TagMostraExato(textoTag, kv.Value)).Select(kv => kv.Key).Distinct().ToList();
            return achados.Count == 1 ? achados[0] : null;
        }

        /// <summary>Anota em semEsperado as tags que nao mostram o esperado e devolve a primeira delas que e
        /// candidata; -1 quando nenhuma e.</summary>
        public static int EscolherAmostra(int total, Func<int, bool> mostra, Func<int, bool> candidata, List<int> semEsperado)
        {
            int escolhida = -1;
            for (int i = 0; i < total; i++)
            {
                if (mostra(i)) continue;
                semEsperado?.Add(i);
                if (escolhida < 0 && candidata(i)) escolhida = i;
            }
            return escolhida;
        }

        /// <summary>0: todas mostram; com alvo aprendido, 1 prova na amostra e 2 nenhum hospedeiro o aceita;
        /// sem alvo, 3 segue a descoberta na amostra e 4 nenhum hospedeiro tem o que descobrir.</summary>
        public static int PassoDaProvaDoAlvo(bool alvoAprendido, int semEsperado, int amostra)
        {
            if (semEsperado == 0) return 0;
            if (alvoAprendido) return amostra < 0 ? 2 : 1;
            return amostra < 0 ? 4 : 3;
        }

        /// <summary>Marcador unico do campo i na sonda em uma tacada.</summary>
        public static string MarcadorDaSonda(int i) => "@@RTX" + i + "@@";

        /// <summary>Onde cada marcador aparece no texto da tag (-1 = nao aparece), na ordem dos marcadores.</summary>
        public static int[] PosicoesDosMarcadores(string textoTag, IList<string> marcadores)
        {
            var pos = new int[marcadores?.Count ?? 0];
            for (int i = 0; i < pos.Length; i++)
                pos[i] = string.IsNullOrEmpty(textoTag) || string.IsNullOrEmpty(marcadores[i]) ? -1 : textoTag.IndexOf(marcadores[i], StringComparison.Ordinal);
            return pos;
        }

        /// <summary>
        /// Le a sonda: 0 nenhum marcador apareceu; 1 a tag le um campo do proprio plugin (vazio, com o esperado
        /// ou com codigo do plugin); 5 so campos do plugin com outro dado; 4 ambiguo (2+ campos com texto do
        /// usuario, ou mais de um campo sem decisao); 3 um campo que ja tem texto (so identificado); 2 um unico
        /// campo vazio, a provar. posicao e o indice do campo escolhido (-1 sem escolha).
        /// </summary>
        public static int DecidirTacada(IList<int> posicoes, IList<bool> doPlugin, IList<bool> vazio, IList<bool> igualAmostra,
            IList<bool> valorDoPlugin, out int posicao)
        {
            posicao = -1;
            var vistos = Enumerable.Range(0, posicoes.Count).Where(i => posicoes[i] >= 0).ToList();
            if (vistos.Count == 0) return 0;
            var doPluginVistos = vistos.Where(i => doPlugin[i]).ToList();
            foreach (int i in doPluginVistos)
                if (vazio[i] || igualAmostra[i] || valorDoPlugin[i]) { posicao = i; return 1; }
            var doUsuario = vistos.Where(i => !doPlugin[i]).ToList();
            if (doUsuario.Count == 0) return 5;
            if (doUsuario.Count == 1) { posicao = doUsuario[0]; return vazio[posicao] ? 2 : 3; }
            int comTexto = doUsuario.Count(i => !vazio[i] && !igualAmostra[i] && !valorDoPlugin[i]);
            if (comTexto >= 2) return 4;
            foreach (int i in doUsuario)
                if (igualAmostra[i] || valorDoPlugin[i]) { posicao = i; return 3; }
            return 4;
        }

        /// <summary>Avisa o rotulo sem campo so quando a sonda nao achou campo nenhum.</summary>
        public static bool AvisaRotuloSemCampo(int tacada) => tacada == 0;
    }
}
