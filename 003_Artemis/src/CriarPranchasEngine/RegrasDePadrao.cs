using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/*
 * Regras de preenchimento automático de siglas e títulos das vistas.
 *
 * Uma regra DIZ: em que vistas entro (tipo, sistema, trecho do nome,
 * nível, ambiente) e qual texto sai. O texto é montado por blocos —
 * texto fixo ou número de sequência. Vale a primeira regra da lista
 * que casa com a vista.
 *
 * Estas classes só serializam as regras para uma linha de texto; quem
 * guarda a linha é outro lugar.
 */
namespace CriarPranchasEngine
{
    /// <summary>Um pedaço do texto: fixo, ou o número da sequência.</summary>
    public sealed class BlocoDePadrao
    {
        /// <summary>
        /// When Numero is true, Texto is ignored in both the sigla and the title output.
        /// </summary>
        public bool Numero;
        public string Texto = "";

        /// <summary>
        /// A shallow copy is enough because every field is a value or an immutable string.
        /// </summary>
        public BlocoDePadrao Copia() { return (BlocoDePadrao)MemberwiseClone(); }
    }

    public sealed class RegraDePadrao
    {
        // Tipos de vista, canônicos. O valor gravado é este mesmo.
        public const string PLANTA = "planta";
        public const string CORTE = "corte";
        public const string ELEVACAO = "elevacao";
        public const string V3D = "3d";
        public const string DESENHO = "desenho";
        public const string LEGENDA = "legenda";

        // Valores especiais de Ambiente (não são nomes de ambiente):
        // "qualquer" é "" em Tipo/Sistema/Nivel/Ambiente.
        public const string COM = "*com";   // vista com algum ambiente
        public const string SEM = "*sem";   // vista sem ambiente algum

        /// <summary>
        /// Tipo is compared exactly against the canonical constants; the other filters are
        /// normalized and compared case-insensitively.
        /// </summary>
        public string Tipo = "";      // "" = qualquer tipo
        public string Sistema = "";   // sistema da vista; "" = qualquer
        public string NomeContem = "";// trecho procurado no nome; "" = não olha o nome
        public string Nivel = "";     // "" = qualquer nível
        public string Ambiente = "";  // "" = qualquer; COM/SEM ou um nome = ambiente da vista
        public List<BlocoDePadrao> Blocos = new List<BlocoDePadrao>();
        public int Zeros;             // zeros à esquerda do número
        public int Inicio = 1;        // primeiro número da sequência
        /// <summary>
        /// With Continua the counter is shared across sheets; otherwise it restarts at Inicio on
        /// every sheet.
        /// </summary>
        public bool Continua;         // sequência corrida através das folhas
        /// <summary>
        /// Rules in the same non-blank group share one counter key, so their numbers never overlap
        /// within that series.
        /// </summary>
        public string Grupo = "";     // regras do mesmo grupo dividem o contador

        public RegraDePadrao Copia()
        {
            // Blocos is copied item by item so editing the copy leaves the original's list
            // untouched.
            RegraDePadrao r = (RegraDePadrao)MemberwiseClone();
            r.Blocos = Blocos.Select(b => b.Copia()).ToList();
            return r;
        }

        /* Rótulos dos tipos, para a tela. */
        public static string RotuloDoTipo(string t)
        {
            if (t == PLANTA) return "Planta";
            if (t == CORTE) return "Corte";
            if (t == ELEVACAO) return "Elevação";
            if (t == V3D) return "3D";
            if (t == DESENHO) return "Desenho";
            if (t == LEGENDA) return "Legenda";
            // Empty or unknown values both show as "Qualquer tipo".
            return "Qualquer tipo";
        }

        /* "Planta + AR + nível 1", ou "Qualquer vista" se vazia. */
        public string ResumoDaCondicao()
        {
            List<string> p = new List<string>();
            if (!string.IsNullOrEmpty(Tipo)) p.Add(RotuloDoTipo(Tipo));
            if (!string.IsNullOrEmpty(Sistema)) p.Add(Sistema);
            if (!string.IsNullOrWhiteSpace(NomeContem)) p.Add("nome contém " + NomeContem.Trim());
            if (!string.IsNullOrEmpty(Nivel)) p.Add("nível " + Nivel);
            if (Ambiente == COM) p.Add("com ambiente");
            else if (Ambiente == SEM) p.Add("sem ambiente");
            else if (!string.IsNullOrEmpty(Ambiente)) p.Add("ambiente " + Ambiente);
            return p.Count == 0 ? "Qualquer vista" : string.Join(" + ", p);
        }

        /* "C{n}": o molde da regra, com {n} no lugar do número. */
        public string ResumoDoResultado()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var b in Blocos) sb.Append(b.Numero ? "{n}" : b.Texto);
            return sb.ToString();
        }

        // ------------------------------------------------------------- linha
        /* Uma regra vira uma linha: campos separados por ",", blocos por "+".
         * Os textos vão escapados para não colidir com os separadores
         * ("," "+" e o ";" da lista). */
        private static string E(string s) { return Uri.EscapeDataString(s ?? ""); }
        /// <summary>
        /// Malformed escapes come back unchanged instead of throwing.
        /// </summary>
        private static string U(string s) { try { return Uri.UnescapeDataString(s ?? ""); } catch { return s ?? ""; } }

        public string Serializar()
        {
            // Each block becomes "n" for the number or "t" plus the escaped text; for example,
            // text "C" followed by the number gives "tC+n".
            string blo = string.Join("+", Blocos.Select(b => b.Numero ? "n" : "t" + E(b.Texto)));
            // Field order is fixed: Ler reads by position, so a reordering here must be mirrored
            // there.
            return string.Join(",", new string[] {
                E(Tipo), E(Sistema), E(NomeContem), E(Nivel), E(Ambiente), blo,
                Zeros.ToString(CultureInfo.InvariantCulture),
                Continua ? "1" : "0",
                Inicio.ToString(CultureInfo.InvariantCulture),
                E(Grupo)
            });
        }

        public static RegraDePadrao Ler(string linha)
        {
            string[] c = (linha ?? "").Split(',');
            // Lines with fewer than ten fields are dropped; extra fields are ignored.
            if (c.Length < 10) return null;
            RegraDePadrao r = new RegraDePadrao
            {
                Tipo = U(c[0]), Sistema = U(c[1]), NomeContem = U(c[2]), Nivel = U(c[3]), Ambiente = U(c[4]),
                Grupo = U(c[9]), Continua = c[7] == "1",
            };
            // An empty text block serializes as just "t", which still survives RemoveEmptyEntries.
            foreach (string b in c[5].Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
                r.Blocos.Add(b == "n" ? new BlocoDePadrao { Numero = true } : new BlocoDePadrao { Texto = U(b.Substring(1)) });
            // A bad Zeros falls back to 0, and a bad Inicio keeps the default of 1.
            int z; int.TryParse(c[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out z); r.Zeros = z;
            int ini;
            if (int.TryParse(c[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out ini)) r.Inicio = ini;
            return r;
        }

        public static string SerializarLista(IEnumerable<RegraDePadrao> l)
        {
            return string.Join(";", (l ?? Enumerable.Empty<RegraDePadrao>()).Select(r => r.Serializar()));
        }

        public static List<RegraDePadrao> LerLista(string s)
        {
            List<RegraDePadrao> lista = new List<RegraDePadrao>();
            foreach (string item in (s ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            { RegraDePadrao r = Ler(item); if (r != null) lista.Add(r); }
            return lista;
        }

        // ------------------------------------------------------------ fábrica
        /* Regras de fábrica: uma sigla por tipo de vista, seguida do número;
         * planta sem ambiente é PB, com ambiente é PA. O título de fábrica é o
         * nome da vista. */
        private static RegraDePadrao _Sig(string tipo, string ambiente, string texto)
        {
            return new RegraDePadrao { Tipo = tipo, Ambiente = ambiente,
                Blocos = { new BlocoDePadrao { Texto = texto }, new BlocoDePadrao { Numero = true } } };
        }

        public static List<RegraDePadrao> SiglasDeFabrica()
        {
            return new List<RegraDePadrao> {
                _Sig(PLANTA, SEM, "PB"), _Sig(PLANTA, COM, "PA"),
                _Sig(CORTE, "", "C"), _Sig(ELEVACAO, "", "E"), _Sig(V3D, "", "3D"), _Sig(DESENHO, "", "D"),
            };
        }

        public static List<RegraDePadrao> TitulosDeFabrica()
        {
            return new List<RegraDePadrao> {
                new RegraDePadrao { Blocos = { new BlocoDePadrao { Texto = "{nome}" } } },
            };
        }
    }

    public sealed class VistaDaRegra
    {
        public long VistaId;
        /// <summary>
        /// Vistas with a null Chave are grouped with those whose Chave is empty.
        /// </summary>
        public string Chave = "";       // agrupa as vistas por folha
        public string NumeroPrancha = "";
        public string Tipo = "";        // canônico: planta/corte/elevacao/3d/desenho/legenda
        public string Sistema = "";
        public string Nome = "";
        public string Nivel = "";
        public string Ambiente = "";
        public string Escala = "";
        public string Sigla = "";
        public string Titulo = "";
    }

    public sealed class ResultadoDeRegra
    {
        public VistaDaRegra Vista;
        public string Antes = "";
        public string Depois = "";
        public int IndiceRegra = -1;  // -1: nenhuma regra casou
        public string Aviso;          // repetiria, ou o resultado saiu vazio
        public bool Casou { get { return IndiceRegra >= 0; } }
        public bool Muda
        {
            // A match that changes only surrounding whitespace, or that carries a warning, counts
            // as no change.
            get { return Casou && Aviso == null
                    && !string.Equals((Antes ?? "").Trim(), (Depois ?? "").Trim(), StringComparison.Ordinal); }
        }
    }

    public static class MotorDeRegras
    {
        /// <summary>
        /// Must be the first line of an exported file, or Importar rejects the whole content.
        /// </summary>
        public const string ASSINATURA = "ARTEMIS-PADROES|1";

        // ------------------------------------------------------------ casar
        private static bool _Contem(string onde, string oque)
        { return MotorPlano.NormNome(onde ?? "").IndexOf(MotorPlano.NormNome(oque ?? "").Trim(), StringComparison.OrdinalIgnoreCase) >= 0; }

        private static bool _Igual(string a, string b)
        { return string.Equals(MotorPlano.NormNome(a ?? "").Trim(), MotorPlano.NormNome(b ?? "").Trim(), StringComparison.OrdinalIgnoreCase); }

        public static bool Casa(RegraDePadrao r, VistaDaRegra v)
        {
            if (r == null || v == null) return false;
            if (!string.IsNullOrEmpty(r.Tipo) && r.Tipo != v.Tipo) return false;
            if (!string.IsNullOrEmpty(r.Sistema) && !_Igual(r.Sistema, v.Sistema)) return false;
            // A blank NomeContem is ignored; the search text is trimmed, but the view name is not.
            if (!string.IsNullOrWhiteSpace(r.NomeContem) && !_Contem(v.Nome, r.NomeContem)) return false;
            if (!string.IsNullOrEmpty(r.Nivel) && !_Igual(r.Nivel, v.Nivel)) return false;
            // COM and SEM test only whether the view has an ambiente, using whitespace-blank as
            // none.
            if (r.Ambiente == RegraDePadrao.COM) { if (string.IsNullOrWhiteSpace(v.Ambiente)) return false; }
            else if (r.Ambiente == RegraDePadrao.SEM) { if (!string.IsNullOrWhiteSpace(v.Ambiente)) return false; }
            else if (!string.IsNullOrEmpty(r.Ambiente) && !_Igual(r.Ambiente, v.Ambiente)) return false;
            return true;
        }

        /* A PRIMEIRA regra da lista que casa — a ordem manda, sempre. */
        public static int Primeira(IList<RegraDePadrao> regras, VistaDaRegra v)
        {
            for (int i = 0; i < (regras != null ? regras.Count : 0); i++)
                if (Casa(regras[i], v)) return i;
            return -1;
        }

        // ------------------------------------------------------------- siglas
        /* Monta o texto de uma sigla: fixos e o número (zeros à esquerda). */
        public static string TextoDaSigla(RegraDePadrao r, int n)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var b in r.Blocos)
                sb.Append(b.Numero
                    ? (r.Zeros > 1 ? n.ToString(CultureInfo.InvariantCulture).PadLeft(r.Zeros, '0') : n.ToString(CultureInfo.InvariantCulture))
                    : b.Texto);
            // Trimming means a rule made only of spaces yields "", which Siglas flags as having no
            // result.
            return sb.ToString().Trim();
        }

        private static bool _TemNumero(RegraDePadrao r) { return r.Blocos.Any(b => b.Numero); }

        /* Calcula siglas para um conjunto de vistas, folha por folha.
         *  - a sigla com número pula os números já em uso na folha;
         *  - a sigla sem número que repetiria fica com aviso e não muda;
         *  - SEM regra nenhuma casar: a vista entra com a sigla atual inalterada.     */
        public static List<ResultadoDeRegra> Siglas(IList<RegraDePadrao> regras, IEnumerable<VistaDaRegra> vistas)
        {
            List<ResultadoDeRegra> saida = new List<ResultadoDeRegra>();
            // Contadores corridos através das folhas (regras com Continua)
            Dictionary<string, int> compart = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var ent in _PorFolha(vistas))
            {
                Dictionary<string, int> proxFolha = new Dictionary<string, int>(StringComparer.Ordinal);
                HashSet<string> usadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Primeiro passo: casa cada vista e reserva as siglas que NÃO mudam,
                //  para as mudanças não escolherem uma delas por acaso.
                List<ResultadoDeRegra> partes = ent.Select(v => new ResultadoDeRegra
                    { Vista = v, Antes = v.Sigla ?? "", IndiceRegra = Primeira(regras, v) }).ToList();
                // Views with no matching rule keep their sigla, so it is reserved first; siglas of
                // matched views are not reserved until they are assigned.
                foreach (var q in partes)
                    if (!q.Casou && !string.IsNullOrWhiteSpace(q.Antes)) usadas.Add(q.Antes.Trim());

                foreach (var q in partes)
                {
                    if (!q.Casou) { q.Depois = q.Antes; saida.Add(q); continue; }
                    RegraDePadrao r = regras[q.IndiceRegra];
                    // Prefixes "r" and "g" keep a group named "0" apart from the counter of rule
                    // 0.
                    string chave = string.IsNullOrWhiteSpace(r.Grupo) ? "r" + q.IndiceRegra : "g" + r.Grupo.Trim();
                    var serie = r.Continua ? compart : proxFolha;
                    int n;
                    if (!serie.TryGetValue(chave, out n)) n = r.Inicio;
                    string depois = TextoDaSigla(r, n);
                    if (_TemNumero(r))
                    {   // só sigla com número pula o repetido
                        // Example: with "C1" taken, a rule starting at 1 gives "C2", and the
                        // counter moves to 3.
                        while (usadas.Contains(depois)) { n++; depois = TextoDaSigla(r, n); }
                        serie[chave] = n + 1;
                    }
                    else if (usadas.Contains(depois)) q.Aviso = "A sigla " + depois + " repetiria nesta folha";
                    // When this fires, a numbered sigla has already advanced the counter.
                    if (depois.Length == 0) q.Aviso = "A regra não tem resultado";
                    q.Depois = q.Aviso == null ? depois : q.Antes;
                    if (q.Aviso == null) usadas.Add(depois);
                    saida.Add(q);
                }
            }
            return saida;
        }

        /* A primeira sigla livre de uma regra isolada, pulando as já usadas. */
        public static string SiglaLivre(RegraDePadrao r, ICollection<string> usadas)
        {
            int n = r.Inicio;
            string s = TextoDaSigla(r, n);
            if (_TemNumero(r))
            {
                while (usadas != null && usadas.Contains(s)) { n++; s = TextoDaSigla(r, n); }
            }
            return s;
        }

        // ------------------------------------------------------------ títulos
        private static List<List<VistaDaRegra>> _PorFolha(IEnumerable<VistaDaRegra> vistas)
        {
            List<List<VistaDaRegra>> saida = new List<List<VistaDaRegra>>();
            Dictionary<string, List<VistaDaRegra>> por = new Dictionary<string, List<VistaDaRegra>>(StringComparer.Ordinal);
            foreach (var v in vistas ?? Enumerable.Empty<VistaDaRegra>())
            {
                List<VistaDaRegra> e;
                // Sheets come out in the order of first appearance, which keeps Continua numbering
                // predictable.
                if (!por.TryGetValue(v.Chave ?? "", out e)) { e = new List<VistaDaRegra>(); por[v.Chave ?? ""] = e; saida.Add(e); }
                e.Add(v);
            }
            return saida;
        }

        /* O título novo de UMA vista: o molde da regra, expandido para ela. */
        public static string TextoDoTitulo(RegraDePadrao r, VistaDaRegra v)
        {
            // Number blocks add nothing to a title; only the text blocks form the template.
            string molde = string.Concat(r.Blocos.Select(b => b.Numero ? "" : b.Texto));
            return ModeloDeTitulo.Expandir(molde, v.Nome, v.Nivel, v.Ambiente, v.Sistema, v.Escala);
        }

        public static List<ResultadoDeRegra> Titulos(IList<RegraDePadrao> regras, IEnumerable<VistaDaRegra> vistas)
        {
            List<ResultadoDeRegra> saida = new List<ResultadoDeRegra>();
            foreach (var v in vistas ?? Enumerable.Empty<VistaDaRegra>())
            {
                ResultadoDeRegra q = new ResultadoDeRegra { Vista = v, Antes = v.Titulo ?? "",
                    IndiceRegra = Primeira(regras, v) };
                q.Depois = q.Casou ? TextoDoTitulo(regras[q.IndiceRegra], v) : q.Antes;
                if (q.Casou && string.IsNullOrWhiteSpace(q.Depois)) { q.Aviso = "A regra daria título vazio"; q.Depois = q.Antes; }
                saida.Add(q);
            }
            return saida;
        }

        // -------------------------------------------------- arquivo do padrão
        public static string Exportar(IEnumerable<RegraDePadrao> siglas, IEnumerable<RegraDePadrao> titulos)
        {
            return ASSINATURA + "\r\n" +
                "sigla|" + RegraDePadrao.SerializarLista(siglas) + "\r\n" +
                "titulo|" + RegraDePadrao.SerializarLista(titulos) + "\r\n";
        }

        public static bool Importar(string conteudo, out List<RegraDePadrao> siglas, out List<RegraDePadrao> titulos)
        {
            siglas = null; titulos = null;
            // Removing CR accepts both CRLF and LF files.
            string[] linhas = (conteudo ?? "").Replace("\r", "").Split('\n');
            if (linhas.Length == 0 || linhas[0].Trim() != ASSINATURA) return false;
            foreach (string linha in linhas)
            {
                // If a section is absent its out value stays null even though the method returns
                // true, so callers must check for null.
                if (linha.StartsWith("sigla|", StringComparison.Ordinal)) siglas = RegraDePadrao.LerLista(linha.Substring(6));
                else if (linha.StartsWith("titulo|", StringComparison.Ordinal)) titulos = RegraDePadrao.LerLista(linha.Substring(7));
            }
            return true;
        }
    }
}
