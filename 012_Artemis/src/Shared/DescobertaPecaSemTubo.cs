using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Artemis.Shared
{
    /// <summary>Resultado da descoberta de diametro/altura de uma peca SEM tubo acoplado: Diametro/Altura sao os VALORES ja formatados.</summary>
    public sealed class DescobertaSemTubo
    {
        public string Diametro;
        public string Altura;

        /// <summary>True se rodou porque as ligacoes nao tinham tubo (se ja havia com tubo, nao mexe).</summary>
        public bool Rodou;

        /// <summary>True se a tag final e diferente da inicial (troca automatica e so quando aplicou).</summary>
        public bool Aplicou;

        /// <summary>Origem do diametro final: "", "conector", "parametro '...'" ou "nome (descricao|tipo|familia)".</summary>
        public string FonteDiametro = "";

        /// <summary>Origem da altura final: "", "conector" ou "parametro '...'".</summary>
        public string FonteAltura = "";

        /// <summary>Aviso com o porque de nao preencher quando nao achou/ambiguo (vai na janelinha para a pessoa saber).</summary>
        public string Motivo = "";
    }

    /// <summary>
    /// Quando a peca nao tem nenhum tubo acoplado (caixa muito grande, tampao, ...), o tubo nao tem o que fornecer
    /// diametro/altura, mas a PECA conhece os proprios parametros e o proprio nome.<br/>
    /// ORDEM FIXA: CONECTOR quando tem ligacao -> PARAMETRO da peca -> NOME (fallback).<br/>
    /// NUNCA chuta: com mais de um valor diferente o resultado fica ambiguo e nao e preenchido.
    /// <list type="bullet">
    /// <item><description>PARAMETROS: so os de DIAMETRO (nome com "diam", "ø" ou "dn"), sem o externo; valores a menos de
    /// 0,05mm entre si contam como um so. Dois diametros diferentes -> ambiguo.</description></item>
    /// <item><description>NOME (so quando os parametros nao resolveram): descricao, tipo e familia, nessa ordem; o primeiro
    /// texto com algum diametro decide. Dois nominais diferentes nesse texto -> ambiguo.</description></item>
    /// <item><description>ALTURA: pelos parametros de altura de saida quando o conector nao deu. Mais de uma altura
    /// diferente -> ambiguo.</description></item>
    /// </list>
    /// O metodo so recebe os PARAMETROS LIDOS e os TEXTOS (descricao, tipo, familia) - PURO e testavel, nao toca na API do Revit.
    /// </summary>
    public static class DescobertaPecaSemTubo
    {
        /// <summary>Diferenca maxima entre dois valores de diametro para serem "o mesmo valor".</summary>
        public const double TOL_MESMO_DIAMETRO_MM = 0.05;

        /// <summary>Milimetros por pe, para converter o valor de um PARAMETRO (em pes, unidade interna do Revit) em milimetros.</summary>
        public const double PES_PARA_MM = 304.8;

        /// <summary>A peca precisa de descoberta? SO quando nenhuma ligacao tem tubo e falta o diametro ou a altura.
        /// Lista null nao entra.</summary>
        public static bool Precisa(IList<LigacaoMedida> ligacoes, string diametro, string altura)
        {
            if (ligacoes == null)
            {
                return false;
            }
            foreach (LigacaoMedida l in ligacoes)
            {
                if (l != null && l.TemTubo)
                {
                    return false;
                }
            }
            return string.IsNullOrEmpty(diametro) || string.IsNullOrEmpty(altura);
        }

        /// <summary>
        /// Descobre o que ficou faltando na tag de uma peca sem tubo: CONECTOR quando tem ligacao -> PARAMETRO da peca ->
        /// NOME (so para o diametro). ALTURA por parametro quando o conector nao deu, exigindo piso e Z da origem.
        /// Formata via DiametroAlturaTag.FormatarDiametro/FormatarAlturasCm. NUNCA grava chute: o que nao achou ou esta
        /// ambiguo fica como estava (e entra no "Motivo").
        /// </summary>
        public static DescobertaSemTubo Descobrir(string diametro, string altura, IList<LigacaoMedida> ligacoes, bool temNivel, double elevNivelFt, bool ehPassagem, IList<ParametroCaixa> parametros, string familia, string tipo, bool temZOrigem, double zOrigemFt)
        {
            DescobertaSemTubo r = new DescobertaSemTubo();
            r.Diametro = diametro;
            r.Altura = altura;
            if (!Precisa(ligacoes, diametro, altura))
            {
                return r;
            }
            r.Rodou = true;
            List<string> motivos = new List<string>();

            // 1o CONECTOR (so quando tem ALGUMA ligacao - sem ligacao nenhuma nao tem o que ler e cai no parametro).
            TextosTagPeca conector = null;
            try
            {
                // With an empty connection list the parser is never called and the connector stays
                // null, so both diameter and height fall through to the part's own parameters.
                if (ligacoes.Count > 0)
                {
                    conector = DiametroAlturaTag.MontarTextos(ligacoes, temNivel, elevNivelFt, ehPassagem, PoliticaSemTubo.IncluirConector, PoliticaPassagem.CentroDaPassagem, PoliticaLigacoes.TodasDiferentes);
                }
            }
            catch
            {
                // Any exception from the parser is swallowed on purpose; the connector result is
                // dropped entirely, including any diameter or height it might have partially
                // produced.
                conector = null; // parser com excecao NUNCA derruba nem grava valor errado - segue para o parametro
            }

            if (r.Diametro == null || r.Diametro.Length == 0)
            {
                if (conector != null && conector.Diametro != null && conector.Diametro.Length > 0)
                {
                    r.Diametro = conector.Diametro;
                    r.FonteDiametro = "conector";
                }
                else
                {
                    // 2o PARAMETRO da peca; 3o NOME, so quando o parametro nao resolveu.
                    string fonte; string aviso;
                    double mm = DiametroPorParametro(parametros, out fonte, out aviso);
                    if (aviso.Length > 0)
                    {
                        motivos.Add(aviso);
                    }
                    // The name is read only when parameters gave nothing usable; a parameter
                    // ambiguity leaves mm at 0, so the name can still settle it, and both warnings
                    // end up in Motivo.
                    if (mm <= 0)
                    {
                        mm = DiametroPorNome(_Descricao(parametros), tipo, familia, out fonte, out aviso);
                        if (aviso.Length > 0)
                        {
                            motivos.Add(aviso);
                        }
                    }
                    string texto = mm > 0 ? DiametroAlturaTag.FormatarDiametro(mm, 0, UnidadeDiametro.Milimetro) : null;
                    if (texto != null && texto.Length > 0)
                    {
                        r.Diametro = texto;
                        r.FonteDiametro = fonte;
                    }
                    else if (ligacoes.Count > 0)
                    {
                        motivos.Add("diametro: conector sem raio legivel"); // mesmo aviso do parser quando ha ligacao mas nao ha raio
                    }
                }
            }

            if (r.Altura == null || r.Altura.Length == 0)
            {
                if (conector != null && conector.Altura != null && conector.Altura.Length > 0)
                {
                    r.Altura = conector.Altura;
                    r.FonteAltura = "conector";
                }
                else if (!temNivel || !temZOrigem || double.IsNaN(zOrigemFt) || double.IsInfinity(zOrigemFt))
                {
                    motivos.Add(!temNivel ? "altura: sem piso" : "altura: sem Z da origem");
                }
                else
                {
                    string fonte; string aviso; long cm;
                    if (AlturaPorParametro(parametros, zOrigemFt, elevNivelFt, out cm, out fonte, out aviso))
                    {
                        List<long> cms = new List<long>();
                        cms.Add(cm);
                        r.Altura = DiametroAlturaTag.FormatarAlturasCm(cms);
                        r.FonteAltura = fonte;
                    }
                    // The warning is added even on success, but AlturaPorParametro fills it only
                    // when it returns false, so in practice it appears only on ambiguity.
                    if (aviso.Length > 0)
                    {
                        motivos.Add(aviso);
                    }
                }
            }

            // Aplicou = diametro e/ou altura diferentes dos iniciais (null e "" contam como iguais).
            r.Aplicou = !string.Equals(r.Diametro == null ? "" : r.Diametro, diametro == null ? "" : diametro, StringComparison.Ordinal)
                        || !string.Equals(r.Altura == null ? "" : r.Altura, altura == null ? "" : altura, StringComparison.Ordinal);

            r.Motivo = string.Join("; ", motivos.ToArray());
            return r;
        }

        /// <summary>
        /// O diametro de um PARAMETRO de COMPRIMENTO da peca, em milimetros - 0 quando nao achou OU quando achou medidas
        /// DIFERENTES (ambiguo, nao escolhe). So conta parametro de DIAMETRO que nao e do plugin e nao e o EXTERNO.
        /// Cada medida e arredondada a 1 casa; valores a menos de 0,05mm entre si contam como um so.
        /// </summary>
        public static double DiametroPorParametro(IList<ParametroCaixa> parametros, out string fonte, out string motivo)
        {
            fonte = "";
            motivo = "";
            if (parametros == null)
            {
                return 0;
            }
            List<double> medidas = new List<double>();
            List<string> nomes = new List<string>();
            string doExterno = null; // nome do primeiro parametro de DIAMETRO EXTERNO - NAO vira valor, so entra no aviso
            foreach (ParametroCaixa param in parametros)
            {
                // Zero, negative, NaN and infinite lengths are discarded before the name is even
                // examined, so an unset diameter parameter never counts toward ambiguity.
                if (param == null || param.Dado != DadoParametroCaixa.Comprimento || double.IsNaN(param.Valor) || double.IsInfinity(param.Valor) || param.Valor <= 0)
                {
                    continue;
                }
                if (CaixaTag.DoPlugin(param.Nome))
                {
                    continue; // parametro do proprio plugin
                }
                string nome = DiametroAlturaTag.Normalizar(param.Nome);
                if (!NomeDeDiametro(nome))
                {
                    continue; // os que NAO sao de diametro ficam FORA (a elevacao de saida e lida como ALTURA)
                }
                // Parameter values arrive in feet, so 0.328084 ft becomes 100.0 mm; rounding to
                // one decimal happens before the tolerance check, so 100.04 and 100.0 count as one
                // diameter.
                double mm = Math.Round(param.Valor * PES_PARA_MM, 1); // pes -> mm, uma casa
                // An external diameter is skipped but remembered; its name is reported only when
                // no nominal diameter was found at all.
                if (NomeDeExterno(nome))
                {
                    if (doExterno == null)
                    {
                        doExterno = param.Nome;
                    }
                    continue;
                }
                bool ehNovo = true;
                foreach (double atual in medidas)
                {
                    if (Math.Abs(atual - mm) <= TOL_MESMO_DIAMETRO_MM)
                    {
                        ehNovo = false;
                        break; // mesmo valor (tolerancia) = mesmo diametro aparecendo de novo
                    }
                }
                if (ehNovo)
                {
                    medidas.Add(mm);
                    nomes.Add(param.Nome);
                }
            }
            if (medidas.Count == 1)
            {
                fonte = "parametro '" + nomes[0] + "'";
                return medidas[0];
            }
            if (medidas.Count > 1)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder("diametro: parametros com valores diferentes (");
                for (int i = 0; i < medidas.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(", ");
                    }
                    sb.Append('\'').Append(nomes[i]).Append("'=").Append(medidas[i].ToString("0.#", CultureInfo.InvariantCulture));
                }
                motivo = sb.Append(") - ambiguo, nao escolhe").ToString();
                return 0;
            }
            // Reached only when there are zero nominal diameters; a found external one explains
            // why the result is empty instead of leaving Motivo blank.
            if (doExterno != null)
            {
                motivo = "diametro: so o EXTERNO ('" + doExterno + "') - o texto e o nominal, nao usa";
            }
            return 0;
        }

        /// <summary>
        /// Nome normalizado de um PARAMETRO de DIAMETRO: "diam" no texto, "ø", ou "dn" como PALAVRA (nao de dentro de outra palavra).
        /// </summary>
        public static bool NomeDeDiametro(string normalizado)
        {
            if (string.IsNullOrEmpty(normalizado))
            {
                return false;
            }
            if (normalizado.IndexOf("diam", StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            if (normalizado.IndexOf('ø') >= 0)
            {
                return true;
            }
            // "dn" must stand as its own word, so it matches "dn 100" or "saida-dn" but not a name
            // in which the letters sit inside another word.
            return Regex.IsMatch(normalizado, @"(^|[^a-z0-9])dn([^a-z0-9]|$)");
        }

        /// <summary>
        /// Nome EXTERNO de um parametro de diametro: "extern" no texto, ou "ext"/"d.e" como palavra.
        /// </summary>
        public static bool NomeDeExterno(string normalizado)
        {
            if (string.IsNullOrEmpty(normalizado))
            {
                return false;
            }
            // "ext" and "d.e" also count only as whole words, with an optional trailing dot;
            // "extern" matches anywhere, covering "externo" and "externa".
            return normalizado.IndexOf("extern", StringComparison.Ordinal) >= 0 || Regex.IsMatch(normalizado, @"(^|[^a-z0-9])(ext\.?|d\.e\.?)([^a-z0-9]|$)");
        }

        /// <summary>
        /// Diametro NOMINAL DO NOME da PECA, em milimetros: olha descricao, tipo e familia, nessa ordem, e o primeiro texto
        /// que traz algum diametro decide. Com um so valor, e ele; com valores DIFERENTES nesse texto, e AMBIGUO: devolve 0
        /// e explica no motivo. 0 tambem quando nenhum texto traz diametro.
        /// </summary>
        public static double DiametroPorNome(string descricao, string tipo, string familia, out string fonte, out string motivo)
        {
            fonte = "";
            motivo = "";
            string[] nomes = { "descricao", "tipo", "familia" };
            string[] textos = { descricao, tipo, familia };
            for (int i = 0; i < textos.Length; i++)
            {
                // The first text that yields any diameter decides, even an ambiguous one; a type
                // with two values stops the search before the family is consulted.
                List<double> achados = NumerosDeDiametro(textos[i]);
                if (achados.Count == 0)
                {
                    continue; // este texto nao traz diametro - segue para o proximo
                }
                if (achados.Count == 1)
                {
                    fonte = "nome (" + nomes[i] + ")";
                    return achados[0];
                }
                // dois ou mais nominais DIFERENTES nesse texto - AMBIGUO, nao escolhe o primeiro
                System.Text.StringBuilder sb = new System.Text.StringBuilder("diametro: o nome (" + nomes[i] + ") tem valores diferentes (");
                for (int k = 0; k < achados.Count; k++)
                {
                    if (k > 0)
                    {
                        sb.Append('/');
                    }
                    sb.Append(achados[k].ToString("0.#", CultureInfo.InvariantCulture));
                }
                motivo = sb.Append(") - ambiguo, nao escolhe").ToString();
                return 0;
            }
            return 0;
        }

        /// <summary>
        /// TODOS os diametros nominais que aparecem em um texto (padroes "ø80", "diam 80", "DN100" e "160mm", este ultimo
        /// ignorado quando vem logo depois de "NNx"), com tolerancia de 0,05mm - lista sem repetidos.
        /// </summary>
        public static List<double> NumerosDeDiametro(string texto)
        {
            List<double> r = new List<double>();
            string t = DiametroAlturaTag.Normalizar(texto);
            if (t.Length == 0)
            {
                return r;
            }
            // valor em polegadas, fracao ou seguido de outro digito nao conta.
            foreach (Match m in Regex.Matches(t, @"(\u00F8|diametro|diam\.?|(?<![a-z0-9])dn)\s*[:=]?\s*((?>\d+(?:[.,]\d+)?))(?!\s*(""|''|\u2033|\u201D|\u201C|pol|/|\d))"))
            {
                _Add(r, _Num(m.Groups[2].Value));
            }
            foreach (Match m in Regex.Matches(t, @"(\d+(?:[.,]\d+)?)\s*mm(?![a-z])"))
            {
                // "30x30x25mm" e dimensao do corpo, nao diametro - o "x" exige digito antes.
                if (Regex.IsMatch(t.Substring(0, m.Index), @"(^|[^0-9""'.,])\d+(?:[.,]\d+)?\s*x\s*$"))
                {
                    continue;
                }
                _Add(r, _Num(m.Groups[1].Value));
            }
            return r;
        }

        private static void _Add(List<double> l, double mm)
        {
            // The negated comparison rejects NaN as well as zero and negative values.
            if (!(mm > 0) || double.IsInfinity(mm))
            {
                return;
            }
            mm = Math.Round(mm, 1); // uma casa
            foreach (double atual in l)
            {
                if (Math.Abs(atual - mm) <= TOL_MESMO_DIAMETRO_MM)
                {
                    return; // mesmo diametro visto antes (tolerancia)
                }
            }
            l.Add(mm);
        }

        private static double _Num(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return 0;
            }
            double v;
            // A comma is turned into a point, so "2,5" and "2.5" both read as 2.5 regardless of
            // the machine culture.
            return double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// Descricao da peca entre os PARAMETROS lidos: o primeiro parametro de TEXTO cujo nome normalizado e "descricao";
        /// "" quando nao ha.
        /// </summary>
        private static string _Descricao(IList<ParametroCaixa> parametros)
        {
            if (parametros == null)
            {
                return "";
            }
            foreach (ParametroCaixa param in parametros)
            {
                if (param != null && param.Dado == DadoParametroCaixa.Texto && DiametroAlturaTag.Normalizar(param.Nome) == "descricao")
                {
                    return param.Texto ?? "";
                }
            }
            return "";
        }

        /// <summary>
        /// ALTURA pelos PARAMETROS de altura de saida da peca - so quando a ligacao nao deu. Converte por
        /// <see cref="DiametroAlturaTag.AlturaCm"/> a partir do Z da origem somado ao parametro, relativo ao piso.
        /// So conta parametro cujo NOME e de altura de saida (<see cref="NomeDeAlturaDeSaida"/>). AMBIGUO (alturas
        /// diferentes entre os parametros) -> false + aviso.
        /// </summary>
        public static bool AlturaPorParametro(IList<ParametroCaixa> parametros, double zOrigemFt, double elevPisoFt, out long cm, out string fonte, out string motivo)
        {
            cm = 0;
            fonte = "";
            motivo = "";
            if (parametros == null)
            {
                return false;
            }
            List<long> medidas = new List<long>();
            List<string> nomes = new List<string>();
            foreach (ParametroCaixa param in parametros)
            {
                // Unlike the diameter filter, zero and negative offsets are kept, because an
                // outlet can sit at or below the origin.
                if (param == null || param.Dado != DadoParametroCaixa.Comprimento || double.IsNaN(param.Valor) || double.IsInfinity(param.Valor))
                {
                    continue;
                }
                if (CaixaTag.DoPlugin(param.Nome))
                {
                    continue;
                }
                if (NomeDeAlturaDeSaida(DiametroAlturaTag.Normalizar(param.Nome)))
                {
                    // The outlet height is the part's origin Z plus the parameter offset, measured
                    // from the floor elevation; comparison happens after conversion to whole
                    // centimetres, so offsets that round to the same cm are one height.
                    long cv = DiametroAlturaTag.AlturaCm(zOrigemFt + param.Valor, elevPisoFt);
                    // Distinct heights are matched exactly in whole centimetres, with no tolerance
                    // band.
                    if (!medidas.Contains(cv))
                    {
                        medidas.Add(cv);
                        nomes.Add(param.Nome);
                    }
                }
            }
            if (medidas.Count == 1)
            {
                cm = medidas[0];
                fonte = "parametro '" + nomes[0] + "'";
                return true;
            }
            if (medidas.Count > 1)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder("altura: parametros de saida com valores diferentes (");
                for (int i = 0; i < medidas.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(", ");
                    }
                    sb.Append('\'').Append(nomes[i]).Append("' h=").Append(medidas[i].ToString(CultureInfo.InvariantCulture));
                }
                motivo = sb.Append(") - ambiguo, nao escolhe").ToString();
            }
            return false;
        }

        /// <summary>
        /// Nome normalizado de um parametro de ALTURA DE SAIDA: tem "elevacao", "altura" ou "cota" E tem "saida"
        /// (ex.: "Elevacao Saida 2").
        /// </summary>
        public static bool NomeDeAlturaDeSaida(string normalizado)
        {
            if (string.IsNullOrEmpty(normalizado))
            {
                return false;
            }
            // The name needs both a height word and "saida", so a bare "Altura" or "Elevacao"
            // parameter is ignored.
            return ((normalizado.IndexOf("elevacao", StringComparison.Ordinal) >= 0 || normalizado.IndexOf("altura", StringComparison.Ordinal) >= 0
                || normalizado.IndexOf("cota", StringComparison.Ordinal) >= 0)
                   && normalizado.IndexOf("saida", StringComparison.Ordinal) >= 0);
        }
    }
}
