using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ListaMateriaisCore
{
    /// <summary>
    /// O <b>Compras do Meu Jeito</b> — versão 1.
    ///
    /// Pega o que já está agrupado na LM-01 (nome + unidade + quantidade) e monta
    /// a lista do JEITO QUE O ALMOXARIFADO PEDE, separando o que entra direto no
    /// carrinho do fornecedor do que precisa de um humano olhar antes.
    ///
    /// Nada aqui consulta o Revit. É um motor puro.
    ///
    /// Regras:
    ///  - tubo em metro é convertido em BARRA inteira, arredondada para cima
    ///    — comprar meio tamanho de 3 m e de 6 m não existe na prática;
    ///  - conexões e peças, 10% de sobra sobre o que o modelo pede;
    ///  - nada de melhora de orçamento embutida aqui.
    /// </summary>
    public static class MotorCompra
    {
        const double MARGEM_PECA = 0.10;

        const string BLOCO_OBRA  = "8. Não se compra no depósito (moldado em obra)";
        const string BLOCO_OUTRO = "9. Outros materiais";

        /// <summary>
        /// Entrada: o que o <c>ListaMateriaisCore</c> já apurou, no mesmo formato
        /// que ele joga no Excel (chave = disciplina, valor = linhas agrupadas).
        ///
        /// Usa a chave <c>TOTAL</c> (já consolidada entre disciplinas); se por
        /// algum motivo não existir, consolida o mapa inteiro.
        /// </summary>
        public static ResultadoCompra Montar(Dictionary<string, List<ResumoLM>> apurado)
        {
            var r = new ResultadoCompra
            {
                RegraDeSobra =
                    "As quantidades já incluem sobra: tubo arredondado para barra inteira; " +
                    "conexões e peças com 10% a mais."
            };
            if (apurado == null || apurado.Count == 0) return r;

            List<ResumoLM> itens;
            // The consolidated key is found by substring, case-insensitive, so any key containing
            // "TOTAL" counts. If several keys match, the first in the dictionary's enumeration
            // order wins.
            string chave = apurado.Keys.FirstOrDefault(
                k => k.IndexOf("TOTAL", StringComparison.OrdinalIgnoreCase) >= 0);
            if (chave != null) itens = apurado[chave];
            else itens = _Consolidar(apurado);

            foreach (var it in itens)
            {
                // Null rows and rows with a blank description go neither to the cart nor to
                // quarantine. They are simply dropped.
                if (it == null || string.IsNullOrWhiteSpace(it.Descricao)) continue;

                string motivo, pergunta;
                // Quarantine is checked before conversion. Any item it catches never reaches
                // _ParaCompra, so zero or negative quantities never get there.
                if (_EhDuvidoso(it, out motivo, out pergunta))
                {
                    r.Quarentena.Add(new LinhaQuarentena
                    {
                        Descricao = it.Descricao,
                        Unidade = it.Unidade,
                        Quantidade = Math.Round(it.Quantidade, 2),
                        Motivo = motivo,
                        Pergunta = pergunta
                    });
                    continue;
                }

                var cmp = _ParaCompra(it);
                r.Carrinho.Add(cmp);
            }

            // Block names start with their number ("1. Tubos" … "9. Outros"), so the ordinal sort
            // puts them in supplier order. Within a block, sorting on the description with the
            // gauge removed keeps sizes of the same piece together. The numeric gauge then puts 25
            // before 100, which a string sort would not.
            r.Carrinho = r.Carrinho
                .OrderBy(l => l.Bloco, StringComparer.Ordinal)
                .ThenBy(l => _SemBitola(l.Descricao), StringComparer.Ordinal)
                .ThenBy(l => l.BitolaMm)
                .ThenBy(l => l.Descricao, StringComparer.Ordinal)
                .ToList();

            // Quarantine is sorted only by description, ordinally, so upper and lower case sort
            // apart.
            r.Quarentena = r.Quarentena
                .OrderBy(q => q.Descricao, StringComparer.Ordinal)
                .ToList();

            return r;
        }

        /// <summary>
        /// Rows are merged when trimmed description and trimmed unit match exactly, case-sensitive.
        /// Category and angle come from the first row of each group. The bar size is the largest
        /// seen, and quantities are summed.
        /// </summary>
        static List<ResumoLM> _Consolidar(Dictionary<string, List<ResumoLM>> apurado)
        {
            return apurado.Values
                .Where(v => v != null)
                .SelectMany(v => v)
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Descricao))
                .GroupBy(x => (x.Descricao ?? "").Trim() + "||" + (x.Unidade ?? "").Trim())
                .Select(g => new ResumoLM
                {
                    Descricao = g.First().Descricao,
                    Unidade = g.First().Unidade,
                    Categoria = g.First().Categoria,
                    Angulo = g.First().Angulo,
                    TamanhoBarra = g.Max(x => x.TamanhoBarra),
                    Quantidade = g.Sum(x => x.Quantidade)
                })
                .ToList();
        }

        // =================================================================
        // Conversão — a régua do almoxarifado
        // =================================================================
        static LinhaCompra _ParaCompra(ResumoLM it)
        {
            var l = new LinhaCompra
            {
                Descricao = (it.Descricao ?? "").Trim(),
                Categoria = it.Categoria,
                Bloco = _Bloco(it),
                BitolaMm = _Bitola(it.Descricao),
                QuantidadeProjeto = Math.Round(it.Quantidade, 4)
            };

            string unid = (it.Unidade ?? "").Trim();

            if (string.Equals(unid, "m", StringComparison.OrdinalIgnoreCase))
            {
                double barra = it.TamanhoBarra;
                if (barra > 0.01)
                {
                    // Barra inteira, para cima. O epsilon evita que 6,0000001 vire 2 barras.
                    int barras = (int)Math.Ceiling(it.Quantidade / barra - 1e-9);
                    // Only a positive quantity reaches here, because quarantine already took zero
                    // and negatives. This sets a floor of one bar.
                    if (barras < 1) barras = 1;
                    l.Quantidade = barras;
                    // _Num formats in pt-BR, so a 2.5 m bar becomes "barra 2,5 m".
                    // EscritaUtil.Unidade parses that text back and must accept the comma.
                    l.Unidade = "barra " + _Num(barra) + " m";
                    l.UnidadeProjeto = "m";
                    l.Observacao = "= " + _Num(it.Quantidade) + " m no projeto";
                }
                else
                {
                    // Sem medida de barra declarada: mantém o metro linear e avisa.
                    l.Quantidade = Math.Round(it.Quantidade * (1 + MARGEM_PECA), 2);
                    l.Unidade = "m";
                    l.UnidadeProjeto = "m";
                    l.Observacao = "confirmar o comprimento da barra com o fornecedor";
                }
            }
            else if (string.Equals(unid, "m³", StringComparison.OrdinalIgnoreCase)
                  || string.Equals(unid, "m3", StringComparison.OrdinalIgnoreCase))
            {
                // Concreto, tijolo, esse tipo de coisa: quem compra é a obra.
                l.Quantidade = Math.Round(it.Quantidade, 2);
                l.Unidade = "m³";
                l.UnidadeProjeto = "m³";
                l.Observacao = "moldado em obra — não se compra pronto";
            }
            else
            {
                // un (e qualquer outra unidade contável): conexão, registro, ralo…
                int q = (int)Math.Ceiling(it.Quantidade * (1 + MARGEM_PECA) - 1e-9);
                // This guarantees at least one piece over the rounded-up design quantity. 1 un
                // gives ceil(1.1) = 2, which already passes. 0.5 un gives ceil(0.55) = 1, which is
                // not above ceil(0.5) = 1, so it becomes 2.
                if (q <= (int)Math.Ceiling(it.Quantidade - 1e-9)) q = (int)Math.Ceiling(it.Quantidade - 1e-9) + 1;
                l.Quantidade = q;
                l.Unidade = "un";
                l.UnidadeProjeto = "un";
                l.Observacao = "= " + _Num(it.Quantidade) + " no projeto";
            }

            return l;
        }

        // =================================================================
        // Quarentena — o que uma pessoa precisa confirmar antes do pedido
        // =================================================================
        /// <summary>
        /// Decide se um item não pode ir ao carrinho sem alguém olhar.
        /// Os critérios vêm do teste contra o projeto real 46m²: isso aqui
        /// foi o que antes apareceu como peça de centímetro comprada em barra
        /// inteira.
        /// </summary>
        static bool _EhDuvidoso(ResumoLM it, out string motivo, out string pergunta)
        {
            // The checks run in order and the first match decides the reason and the question.
            // Moving a check changes which message an item gets.
            motivo = null; pergunta = null;
            string d = (it.Descricao ?? "").Trim();
            string dmin = d.ToLowerInvariant();

            // Bracketed markers in the name mean the name lookup failed. These are tested first
            // because such names can also match the later patterns.
            if (d.IndexOf("[FALTA", StringComparison.OrdinalIgnoreCase) >= 0
                || d.IndexOf("[INEXISTENTE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                motivo = "O nome não foi resolvido pelo dicionário";
                pergunta = "Qual é o nome comercial desta peça?";
                return true;
            }

            if (Regex.IsMatch(dmin, @"^pe[çc]as?\s+hidrossanit[áa]ri[ao]s?\s*\d*$")
                || Regex.IsMatch(dmin, @"^(fam[íi]lia|modelo|gen[ée]ric[ao])\b"))
            {
                motivo = "Nome genérico — veio da família, não do produto";
                pergunta = "Qual peça é esta? O modelo não diz.";
                return true;
            }

            // Only names that begin with "ponto de" are caught. The pattern is anchored at the
            // start.
            if (Regex.IsMatch(dmin, @"^ponto\s+de\s"))
            {
                motivo = "É um ponto de utilização, não uma peça";
                pergunta = "Quais peças compõem este ponto? (registro, joelho, engate...) Elas é que entram na compra.";
                return true;
            }

            if (Regex.IsMatch(dmin, @"^(ar\s+condicionado|split\b|m[áa]quina\s+de\s+lavar|geladeira|lava[\s-]?lou[çc]as)"))
            {
                motivo = "Equipamento de outra disciplina";
                pergunta = "Isto entra na compra de material hidráulico ou já é fornecido por outro? (o modelo lista por causa do ponto de água / dreno)";
                return true;
            }

            if (dmin.Contains("moldad") || dmin.Contains("in loco") || dmin.Contains("in-loco"))
            {
                motivo = "Moldado em obra";
                pergunta = "Confirmar se entra na compra de material ou no serviço.";
                return true;
            }

            // The name is normalised first so every spelling of "caixa d'água" matches. The item
            // is held only when no digit is followed by a litre unit or "mil".
            if (Regex.IsMatch(_NormalizarAgua(dmin), @"^\s*(caixa\s*dagua|reservat|cisterna)")
                && !Regex.IsMatch(dmin, @"\d\s*(l\b|lts|litro|mil)"))
            {
                motivo = "Reservatório sem litragem";
                pergunta = "Quantos litros? A linha vai de 310 L a 5.000 L.";
                return true;
            }

            // The unit is compared untrimmed here, unlike in _ParaCompra. The check requires a
            // quantity above zero so that zero falls through to the next rule.
            if (string.Equals(it.Unidade, "m", StringComparison.OrdinalIgnoreCase)
                && it.Quantidade > 0 && it.Quantidade < 0.30)
            {
                motivo = "Trecho muito curto (" + _Num(it.Quantidade) + " m)";
                pergunta = "Isso é sobra de modelagem ou existe mesmo? Comprar uma barra inteira para isso não faz sentido.";
                return true;
            }

            // This also catches negative quantities.
            if (it.Quantidade <= 0)
            {
                motivo = "Quantidade zero";
                pergunta = "Conferir no modelo — a peça existe?";
                return true;
            }

            return false;
        }

        /// <summary>"caixa d'água", "caixa d água", "caixa dágua" → "caixa dagua".</summary>
        static string _NormalizarAgua(string d)
        {
            // Apostrophe, right quote, acute accent and backtick are all accepted between "d" and
            // "água".
            return Regex.Replace(d, @"d\s*['’´`]?\s*[áa]gua", "dagua", RegexOptions.IgnoreCase);
        }

        // =================================================================
        // Bloco — os nomes são os que o almoxarifado usa no PDF dele
        // =================================================================
        static readonly Tuple<string, string[]>[] BLOCOS = new[]
        {
            Tuple.Create("1. Tubos", new[] { "tubo", "cano" }),
            Tuple.Create("2. Conexões", new[] {
                "joelho", "cotovelo", "curva", "te ", "tê", "junção", "juncao", "luva",
                "bucha", "adaptador", "conector", "nipel", "niple", "cap", "plug", "bujão",
                "bujao", "tampão", "tampao", "espigão", "espigao", "prolongador", "terminal de ventila",
                "união", "uniao", "cruzeta", "redução", "reducao", "colar", "bolsa", "anel"
            }),
            Tuple.Create("3. Registros, válvulas e metais", new[] {
                "registro", "válvula", "valvula", "torneira", "misturador", "chuveiro",
                "ducha", "acabamento", "engate", "flexível", "flexivel", "hidrante",
                "hidrômetro", "hidrometro", "manômetro", "manometro", "cavalete"
            }),
            Tuple.Create("4. Caixas, ralos e grelhas", new[] {
                "caixa sifonada", "caixa de passagem", "caixa de gordura", "caixa de inspeção",
                "caixa de inspecao", "caixa de areia", "caixa de infiltra", "caixa sifonad",
                "ralo", "grelha", "sifão", "sifao", "porta grelha"
            }),
            Tuple.Create("5. Reservatórios e equipamentos", new[] {
                "reservatório", "reservatorio", "caixa dagua", "cisterna", "bomba",
                "pressurizador", "aquecedor", "filtro", "boia", "motobomba", "skimmer",
                "trocador", "coletor solar", "aspiração", "aspiracao", "bocal de retorno"
            }),
            Tuple.Create("6. Louças", new[] {
                "bacia", "vaso", "lavatório", "lavatorio", "cuba", "tanque", "mictório",
                "mictorio", "assento"
            }),
            Tuple.Create("7. Calhas e rufos (OUTRO FORNECEDOR — funilaria)", new[] {
                "calha", "rufo", "condutor", "algeroz"
            })
        };

        static string _Bloco(ResumoLM it)
        {
            // The m³ test and the on-site keywords come before any name matching. Concrete or
            // masonry whose name contains a catalogue word still goes to block 8.
            string d = _NormalizarAgua((it.Descricao ?? "").ToLowerInvariant());

            if (string.Equals(it.Unidade, "m³", StringComparison.OrdinalIgnoreCase)
             || string.Equals(it.Unidade, "m3", StringComparison.OrdinalIgnoreCase))
                return BLOCO_OBRA;

            if (d.Contains("sumidouro") || d.Contains("fossa") || d.Contains("camada de brita")
             || d.Contains("vala ") || d.Contains("solo de prote") || d.Contains("alvenaria")
             || d.Contains("argamassa"))
                return BLOCO_OBRA;

            // O tipo da peça vem antes do "-" ou da vírgula
            // ("Tubo cobre - Coletor do AC" é tubo, não bacia).
            int corta = d.IndexOfAny(new char[] { '-', ',', '(' });
            // The head is cut only when the separator is past position 2, so a name that starts
            // with "-" or "(" is not reduced to nothing.
            string cabeca = corta > 2 ? d.Substring(0, corta) : d;

            string hit = _PrimeiraPalavraQueCasa(cabeca);
            if (hit != null) return hit;

            // Fallback: se não achou no começo, procura no texto inteiro.
            hit = _PrimeiraPalavraQueCasa(d);
            if (hit != null) return hit;

            return BLOCO_OUTRO;
        }

        /// <summary>
        /// A primeira palavra que aparece no texto, e não o primeiro bloco da lista:
        /// senão "junção de tubo PVC" cairia em TUBO só por estar depois dele.
        /// </summary>
        static string _PrimeiraPalavraQueCasa(string texto)
        {
            // This keeps the block whose keyword appears earliest in the text. The strict "<"
            // means a tie at the same position goes to the block listed first in BLOCOS.
            string nome = null;
            int menor = int.MaxValue;
            foreach (var b in BLOCOS)
                foreach (var pal in b.Item2)
                {
                    int p = texto.IndexOf(pal, StringComparison.Ordinal);
                    if (p >= 0 && p < menor) { menor = p; nome = b.Item1; }
                }
            return nome;
        }

        // =================================================================
        // Bitola e números
        // =================================================================
        /// <summary>Diâmetro em mm, 0 se não tiver.</summary>
        static double _Bitola(string desc)
        {
            // Zero means "no gauge". The writers print an empty cell or null for it.
            if (string.IsNullOrEmpty(desc)) return 0;

            // Antes de tudo, tira o comprimento do tubo: "tubo PVC 40mm
            // comprimento 3000mm" é tubo de 40, não de 3000.
            string semComp = Regex.Replace(desc,
                @"(tubo\s+de|comprimento(\s+de)?|mostrador\s+de|flex[íi]vel|mangueira(\s+de)?)\s*\d+(?:[.,]\d+)?\s*mm",
                " ",
                RegexOptions.IgnoreCase);

            // 1) Conexão com redução: "40/25 mm".
            //    Vem ANTES de qualquer outro teste, porque um nome como
            //    "adaptador de dilatação no plano do passeio - joelho 75/50 mm" traz
            //    também "50 mm avulso" depois dele — e queria a redução.
            var red = Regex.Match(semComp, @"(\d+(?:[.,]\d+)?)\s*/\s*\d+(?:[.,]\d+)?\s*mm",
                                  RegexOptions.IgnoreCase);
            double nd;
            // Only the larger, first number of a reduction is returned: "75/50 mm" gives 75.
            if (red.Success && double.TryParse(red.Groups[1].Value.Replace(',', '.'),
                NumberStyles.Any, CultureInfo.InvariantCulture, out nd)) return nd;

            // 2) Tubo/conexão em milímetro.
            var mm = Regex.Match(semComp, @"(\d+(?:[.,]\d+)?)\s*mm", RegexOptions.IgnoreCase);
            double v;
            if (mm.Success && double.TryParse(mm.Groups[1].Value.Replace(',', '.'),
                NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v;

            // 3) Rosca NBR da conexão: DN 25 (3/4"), DN 32 (1"), DN 40, DN 50.
            var dn = Regex.Match(semComp, @"\bDN\s*(\d+)", RegexOptions.IgnoreCase);
            // DN is returned as the nominal number itself, not converted.
            double dnv;
            if (dn.Success && double.TryParse(dn.Groups[1].Value,
                NumberStyles.Any, CultureInfo.InvariantCulture, out dnv)) return dnv;

            // 4) Bitola em polegada fracionária: "1.1/4"", "1.1/2"", "3/4"".
            //    Se passar milímetro antes, já saiu acima.
            var pol = Regex.Match(semComp, @"(?:(\d+)\s*\.\s*)?(\d+)\s*/\s*(\d+)\s*""");
            // This runs only when no mm value was found. A name that has both mm and inches is
            // read as mm.
            if (pol.Success)
            {
                double comecta = 0; if (pol.Groups[1].Success) double.TryParse(pol.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out comecta);
                double n, dnm;
                if (double.TryParse(pol.Groups[2].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out n)
                    && double.TryParse(pol.Groups[3].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out dnm)
                    && dnm != 0)
                    return (comecta + n / dnm) * 25.4; // polegada → mm
            }

            // 5) Polegada inteira: "1"", "2"".
            var pu = Regex.Match(semComp, @"(?<![\d/.,])(\d+)\s*""");
            if (pu.Success && double.TryParse(pu.Groups[1].Value,
                NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v * 25.4;

            return 0;
        }

        /// <summary>
        /// This builds the sort key only. It strips mm sizes and fractional inches so sizes of one
        /// piece sort next to each other. Whole-inch marks like 1" are kept.
        /// </summary>
        static string _SemBitola(string desc)
        {
            if (string.IsNullOrEmpty(desc)) return "";
            string s = Regex.Replace(desc, @"\d+(?:[.,]\d+)?\s*mm", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\d+\s*/\s*\d+\s*""", "");
            return Regex.Replace(s, @"\s{2,}", " ").Trim();
        }

        static readonly CultureInfo BR = new CultureInfo("pt-BR");

        static string _Num(double v)
        {
            // Values within 0.005 of an integer print without decimals: 6.0000001 prints "6", and
            // 2.5 prints "2,5" with the pt-BR comma.
            if (Math.Abs(v - Math.Round(v)) < 0.005) return Math.Round(v).ToString("0", BR);
            return v.ToString("0.##", BR);
        }
    }
}
