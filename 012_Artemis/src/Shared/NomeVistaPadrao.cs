using System;
using System.Text.RegularExpressions;

namespace Artemis.Shared
{
    /// <summary>
    /// Aplica o PADRÃO DE NOME de visões definido nas Preferências.
    /// Troca as chaves {area}, {subarea}, {ambiente} (o mesmo valor da subárea), {detalhe} e {n} pelos valores do detalhe;
    /// o resto do texto fica COMO ESTÁ, tirando os separadores " - " que sobram de campo vazio.
    /// <para>CARACTERES PROIBIDOS no nome da VISÃO: { } [ ] | ; &lt; &gt; ? ` ~ : \ - descartados do texto do fabricante
    /// em <see cref="PadraoDeDetalhe"/>. A barra "/" é permitida.</para>
    /// </summary>
    public static class NomeVistaPadrao
    {
        /// <summary>
        /// Sufixo ACRESCENTADO na VISÃO DE DETALHE DE ÁREA - é este que dá o nome ÚNICO dela no Revit:
        /// <c>" - Detalhes - Escala 1."</c> + a escala.
        /// </summary>
        public const string SUFIXO_MAE = " - Detalhes - Escala 1.";

        /// <summary>Caracteres que NÃO podem ir no NOME da VISÃO (ver a lista na classe). O "-" e o "/" NÃO estão aqui: separadores são permitidos.</summary>
        public const string CARACTERES_PROIBIDOS = "{}[]|;<>?`~:\\";

        /// <summary>Nome do termo de corte.</summary>
        public const string TERMO_CORTE = "Corte";

        /// <summary>Nome do termo de elevação.</summary>
        public const string TERMO_ELEVACAO = "Elevação";

        /// <summary>Nome do termo de 3D.</summary>
        public const string TERMO_3D = "3D";

        /// <summary>Termo 3D antigo, ainda reconhecido ao extrair o número do detalhe.</summary>
        private const string TERMO_3D_ANTIGO = "3D - Detalhe";

        /// <summary>Teto da busca de número livre.</summary>
        private const int LIMITE_NUMERO_LIVRE = 9999;

        /// <summary>Aplica as trocas no nome: o "{n}" pelo NÚMERO DO DETALHE, {area}, {subarea}/{ambiente} e {detalhe} pelos valores, e por fim tira os separadores que sobraram de campo vazio.</summary>
        public static string Aplicar(string padrao, string area, string sub, string det)
        {
            // {n} is replaced first, so the detail number is pulled from det before {detalhe} puts
            // the full detail text into the name.
            return _Colapsar(_TrocarN(padrao ?? "", det)
                .Replace("{area}", area ?? "").Replace("{subarea}", sub ?? "").Replace("{ambiente}", sub ?? "").Replace("{detalhe}", det ?? ""));
        }

        /// <summary>
        /// Remove os separadores (" - ") que SOBRARAM de campo vazio (ex.: o padrão "1. {ambiente} - {ambiente} - {detalhe}"
        /// com ambiente vazio saía "1. - - NOME DO DETALHE"), os espaços duplos e os "-" nas pontas.
        /// </summary>
        private static string _Colapsar(string texto)
        {
            if (string.IsNullOrEmpty(texto))
            {
                return "";
            }
            string s = texto;
            for (;;)
            {
                string antes = s;
                // The loop repeats until nothing changes, because each pass can expose a new
                // double separator or double space; "1.  -  - X" reduces to "1. - X".
                s = s.Replace("  -  - ", " - ").Replace(" -  - ", " - ").Replace("  ", " ");
                if (s == antes)
                {
                    break;
                }
            }
            s = s.Trim();
            // The leading and trailing dash loops run after Trim, so a name starting with "- "
            // left by an empty {area} loses the dash and the space together.
            while (s.StartsWith("- "))
            {
                s = s.Substring(2).Trim();
            }
            while (s.StartsWith("-"))
            {
                s = s.Substring(1).Trim();
            }
            while (s.EndsWith(" -"))
            {
                s = s.Substring(0, s.Length - 2).Trim();
            }
            while (s.EndsWith("-"))
            {
                s = s.Substring(0, s.Length - 1).Trim();
            }
            return s;
        }

        /// <summary>Nome da VISÃO DE DETALHE DE ÁREA: o padrão da planta, só com {area} trocado, + o sufixo e a ESCALA.</summary>
        public static string Mae(string padraoPlanta, string rotuloArea, int escala)
        {
            // Subarea and detail are passed empty, so their separators are collapsed away before
            // the scale suffix is added; scale 50 gives "... - Detalhes - Escala 1.50".
            return Aplicar(padraoPlanta, rotuloArea, "", "") + SUFIXO_MAE + escala.ToString();
        }

        /// <summary>
        /// O padrão de TÍTULO que TERMINA com "-" (ignorando espaços no fim) é um prefixo: o nome da vista completa o título.
        /// </summary>
        public static bool EhPrefixoDeTitulo(string padrao)
        {
            if (padrao == null)
            {
                return false;
            }
            string t = padrao.TrimEnd();
            return t.Length > 0 && t.EndsWith("-");
        }

        /// <summary>
        /// Título do DETALHE dentro da folha a partir do PADRÃO DE TÍTULO: troca {disciplina} e {n}; se o padrão não é um
        /// prefixo, aplica-o como nome completo; se é, troca os blocos e acrescenta o nome da vista depois de um espaço.
        /// Padrão vazio dá "".
        /// </summary>
        public static string Titulo(string padrao, string nomeDisciplina, string nomeVista, string area, string sub, string det)
        {
            if (padrao == null || padrao.Trim().Length == 0)
            {
                return "";
            }
            // {disciplina} and {n} are replaced before the prefix test, so a pattern ending in "-
            // {n}" counts as a prefix only if the number comes out empty.
            string p = _TrocarN(padrao.Replace("{disciplina}", nomeDisciplina ?? ""), det);
            if (!EhPrefixoDeTitulo(p))
            {
                return Aplicar(p, area, sub, det); // o padrão diz TUDO - nada se acrescenta fora dele
            }
            // In prefix mode separators are not collapsed, so the trailing "-" remains and the
            // view name follows it after a space.
            string nome = p.Replace("{area}", area ?? "").Replace("{subarea}", sub ?? "").Replace("{ambiente}", sub ?? "").Replace("{detalhe}", det ?? "").TrimEnd();
            string n = (nomeVista ?? "").Trim();
            return n.Length == 0 ? nome : nome + " " + n;
        }

        /// <summary>TERMO DO DETALHE a partir do TIPO: "3d" = 3D, "elevacao" = Elevação e todo o resto = Corte.</summary>
        public static string TermoDoTipo(string tipo)
        {
            if (tipo == "3d")
            {
                return TERMO_3D;
            }
            if (tipo == "elevacao")
            {
                return TERMO_ELEVACAO;
            }
            return TERMO_CORTE;
        }

        /// <summary>
        /// NÚMERO DO DETALHE: os dígitos do fim do nome quando o que vem antes é um dos termos (Corte, Elevação, 3D ou o
        /// termo 3D antigo, sem diferenciar maiúsculas) - "Corte 01" → "01". Sem dígitos no fim ou com outro texto antes,
        /// devolve o nome inteiro (sem espaços nas pontas).
        /// </summary>
        public static string NumeroDoDetalhe(string det)
        {
            string s = (det ?? "").Trim();
            int i = s.Length;
            // Only trailing digits are counted; "Corte 01" splits into "Corte" and "01", while
            // "Corte A" comes back whole.
            while (i > 0 && char.IsDigit(s[i - 1]))
            {
                i--;
            }
            if (i == s.Length)
            {
                return s;
            }
            string termo = s.Substring(0, i).TrimEnd();
            foreach (string t in new string[] { TERMO_CORTE, TERMO_ELEVACAO, TERMO_3D, TERMO_3D_ANTIGO })
            {
                if (string.Equals(termo, t, StringComparison.OrdinalIgnoreCase))
                {
                    return s.Substring(i);
                }
            }
            return s;
        }

        /// <summary>Troca o {n} do padrão (com espaços de folga) pelo número do detalhe.</summary>
        private static string _TrocarN(string padrao, string det)
        {
            if (padrao.IndexOf('{') < 0)
            {
                return padrao;
            }
            string numero = NumeroDoDetalhe(det);
            // The match is case-insensitive and allows inner spaces, so "{ N }" is replaced too;
            // the fast path skips any pattern that has no brace.
            return Regex.Replace(padrao, @"\{\s*n\s*\}", m => numero, RegexOptions.IgnoreCase);
        }

        /// <summary>Troca o bloco {detalhe} do padrão pelo TERMO do detalhe + espaço + "{n}". Padrão null dá null.</summary>
        public static string TrocarDetalhePeloTermo(string padrao, string termo)
        {
            return padrao?.Replace("{detalhe}", termo + " {n}");
        }

        /// <summary>PADRÃO DE TÍTULO INICIAL a partir do texto do fabricante: mantém só os blocos do NOME (descartando os
        /// caracteres proibidos), troca {detalhe} pelo TERMO + "{n}" e, sem "{n}", acrescenta " {n}" no fim. Quando não
        /// sobra nada, devolve o padrão de fábrica.</summary>
        public static string PadraoDeDetalhe(string padrao, string fabrica, string termo)
        {
            string p = _SoBlocosDoNome(padrao ?? "");
            if (p.Trim().Length == 0)
            {
                return fabrica;
            }
            p = TrocarDetalhePeloTermo(p, termo);
            // The check is for the literal "{n}"; after filtering, keys are already lowercase and
            // have no inner spaces, so a written "{ N }" counts as present.
            return p.IndexOf("{n}", StringComparison.Ordinal) >= 0 ? p : p.TrimEnd() + " {n}";
        }

        /// <summary>Blocos do NOME reconhecidos no texto do fabricante.</summary>
        private static readonly string[] BLOCOS_DO_NOME = { "area", "subarea", "ambiente", "detalhe", "n" };

        /// <summary>
        /// Filtra o texto do fabricante: MANTÉM os blocos do NOME (em minúsculas, sem espaços dentro das chaves) e o texto
        /// comum, e JOGA FORA todo caractere proibido (<see cref="CARACTERES_PROIBIDOS"/>), inclusive as chaves de blocos
        /// desconhecidos.
        /// </summary>
        private static string _SoBlocosDoNome(string padrao)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int i = 0;
            while (i < padrao.Length)
            {
                char c = padrao[i];
                if (c == '{')
                {
                    int fim = padrao.IndexOf('}', i + 1);
                    // A "{" without a closing "}", or with an unknown key, falls through to the
                    // forbidden-character filter, which drops the brace but keeps the text inside
                    // it.
                    if (fim > 0)
                    {
                        string chave = padrao.Substring(i + 1, fim - i - 1).Trim().ToLowerInvariant();
                        if (Array.IndexOf(BLOCOS_DO_NOME, chave) >= 0)
                        {
                            sb.Append('{').Append(chave).Append('}');
                            i = fim + 1;
                            continue;
                        }
                    }
                }
                if (CARACTERES_PROIBIDOS.IndexOf(c) < 0)
                {
                    sb.Append(c);
                }
                i++;
            }
            return sb.ToString();
        }

        /// <summary>"TERMO NN" com o primeiro número livre a partir do nº inicial (no mínimo 1); sem verificador, ou sem número livre até o teto, devolve o do nº inicial.</summary>
        public static string DetalheLivre(string termo, int nInicial, Func<string, bool> ocupado)
        {
            // Numbers below 1 are raised to 1, and "00" pads to two digits, so 3 gives "Corte 03"
            // while 100 gives "Corte 100".
            int n = nInicial < 1 ? 1 : nInicial;
            string r = termo + " " + n.ToString("00");
            if (ocupado == null)
            {
                return r;
            }
            // At most LIMITE_NUMERO_LIVRE + 1 candidates are checked; if all are taken, the
            // starting name is returned even though it is taken.
            for (int k = 0; k <= LIMITE_NUMERO_LIVRE; k++)
            {
                string nome = termo + " " + (n + k).ToString("00");
                if (!ocupado(nome))
                {
                    return nome;
                }
            }
            return r;
        }
    }
}
