using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    /// <summary>
    /// O motor de cotas. Le a cena (Cena.Carregar), junta as ancoras de cada categoria e eixo em
    /// pontos e cadeias, cada cadeia na sua referencia (o nivel no corte, a face de parede na
    /// planta; sem referencia, os elementos se cotam entre si), e escolhe para cada cota a posicao
    /// da linha de menor custo (Pontuacao), contando as cotas ja escolhidas e as existentes. A cota
    /// que so acha posicao com conflito duro fica de fora, no relatorio.
    /// </summary>
    public static class MotorCotas
    {
        /// <summary>Ancoras a menos que isto (cm de modelo) uma da outra sao o mesmo ponto.</summary>
        private const double TOL_PONTO_CM = 0.5;

        /// <summary>O nivel de processamento (0 a 100%) decide quantas posicoes de linha cada cota
        /// experimenta: de 2 a 8 afastamentos de cada lado.</summary>
        public static ResultadoCotas Resolver(CenaCotas cena, CancellationToken cancelar, int nivel)
        {
            var sw = Stopwatch.StartNew();
            var res = new ResultadoCotas();
            var P = new ParametrosCotas();
            Cena c = Cena.Carregar(cena.Dados, cena.Escala, P, cena.IncluirRepetidas, cena.SobreporCategorias);
            c.Cancelar = cancelar;
            c.NivelProc = nivel;
            c.Relogio = sw;
            res.MmPorCm = c.F;
            res.Log.AddRange(cena.LogConversor);
            foreach (var (id, motivo) in c.RelatorioPre) res.Eliminadas.Add(new CotaEliminada { Quem = id, Motivo = motivo });
            double tCena = sw.Elapsed.TotalSeconds;

            // Pontos ja medidos por uma cota existente (ou por uma cadeia anterior) no mesmo eixo:
            // sem as repetidas, saem da cadeia.
            var medidos = new HashSet<string>(StringComparer.Ordinal);
            foreach (Cota ex in c.Existentes) medidos.UnionWith(_Chaves(ex.Eixo, ex.Pontos[0]));
            var cotas = new List<Cota>();
            int nCadeias = 0;
            foreach (string eixo in c.EixosAncoras())
                foreach (var grupo in c.Ancoras[eixo].GroupBy(a => a.Cat))
                {
                    var pontos = new List<Ponto>();
                    foreach (Ancora an in grupo.OrderBy(a => a.ACm))
                    {
                        Ponto ult = pontos.Count > 0 ? pontos[pontos.Count - 1] : null;
                        if (ult != null && an.ACm - ult.Ancoras[0].ACm < TOL_PONTO_CM) ult.Ancoras.Add(an);
                        else pontos.Add(new Ponto(new[] { an }));
                    }
                    res.Pontos += pontos.Count;
                    if (!c.IncluirRepetidas)
                        pontos = pontos.Where(pt =>
                        {
                            var ch = _Chaves(eixo, pt);
                            bool repetido = ch.All(medidos.Contains);
                            medidos.UnionWith(ch);
                            if (repetido) c.RepetidasCadeia.Add(eixo + " " + string.Join("/", pt.Ids()));
                            return !repetido;
                        }).ToList();
                    if (pontos.Count == 0) continue;
                    var cad = new Cadeia { Cat = grupo.Key, Eixo = eixo, Ref = _Referencia(c, eixo, pontos), Ancoras = pontos.SelectMany(pt => pt.Ancoras).ToList() };
                    if (cad.Ref == null && pontos.Count < 2)
                    {
                        foreach (string id in pontos[0].Ids())
                            res.Eliminadas.Add(new CotaEliminada { Quem = id, Motivo = "ponto sozinho no eixo " + eixo + " sem referencia para cotar" });
                        continue;
                    }
                    nCadeias++;
                    CategoriaCfg cfg;
                    string pref = c.Cats.TryGetValue(cad.Cat, out cfg) ? cfg.Preferencia : "agrupada";
                    string origem = "cadeia " + cad.Cat + " " + eixo + (cad.Ref == null ? " entre si" : " de " + cad.Ref.Nome);
                    // Isolada so com referencia: sem ela, um ponto nao tem de onde ser medido.
                    if (pref == "isolada" && cad.Ref != null)
                        foreach (Ponto pt in pontos) cotas.Add(new Cota(c, eixo, cad.Ref, new[] { pt }, "isolada", origem));
                    else
                        cotas.Add(new Cota(c, eixo, cad.Ref, pontos, "agrupada", origem));
                }
            double tCadeias = sw.Elapsed.TotalSeconds;

            // Posicao da linha: as maiores cadeias escolhem primeiro; cada uma paga o que cruza
            // nas ja escolhidas e nas cotas feitas a mao.
            var fixas = c.Existentes.Where(e => e.FixaP != null).Select(e => _Geo(c, e, e.FixaP.Value)).ToList();
            var escolhidas = new List<Escolha>();
            int nCand = Math.Max(2, (int)Math.Round(8 * Math.Max(0, Math.Min(100, nivel)) / 100.0));
            foreach (Cota cota in cotas.OrderByDescending(k => k.Pontos.Count))
            {
                cancelar.ThrowIfCancellationRequested();
                HashSet<string> proprios = cota.Elems();
                Escolha melhor = null;
                foreach (double p in _Posicoes(c, cota, nCand))
                {
                    GeoCota g = _Geo(c, cota, p);
                    Vet k = Pontuacao.CustoBase(c, g, proprios);
                    foreach (var (b, _, _) in g.Textos) k.Somar(Pontuacao.CustoTexto(c, b, proprios));
                    foreach (GeoCota o in fixas.Concat(escolhidas.Select(e => e.G))) k.Somar(Pontuacao.CustoPar(P, g, o));
                    if (melhor == null || k.CompareTo(melhor.K) < 0) melhor = new Escolha { Cota = cota, G = g, K = k };
                }
                if (melhor.Duro)
                {
                    var duros = Pontuacao.DetalheEstatico(c, cota, melhor.G).Keys.Where(Pontuacao.DUROS_NOMES.Contains).ToList();
                    if (melhor.K.Iv[Vet.F] > 0) duros.Insert(0, "fora da vista");
                    res.Eliminadas.Add(new CotaEliminada { Quem = cota.Id, Motivo = "sem posicao livre (" + cota.Rotulo() + "): "
                        + (duros.Count > 0 ? string.Join(", ", duros) : "conflito com outra cota") });
                    continue;
                }
                escolhidas.Add(melhor);
            }
            foreach (Escolha e in escolhidas.OrderBy(e => e.Cota.Num))
                res.Cotas.Add(_Lancada(c, e.Cota, e.G));
            double tFim = sw.Elapsed.TotalSeconds;

            res.Fases.Add(("cena", tCena));
            res.Fases.Add(("cadeias", tCadeias - tCena));
            res.Fases.Add(("posicoes", tFim - tCadeias));
            res.Log.Add(string.Format(CultureInfo.InvariantCulture,
                "[MOTOR] {0} ({1}, 1:{2}, nivel {3}%): {4} pontos, {5} cadeias, {6} cotas, {7} sem posicao livre, {8} repetidas fora",
                c.Nome, c.Tipo, c.Escala, nivel, res.Pontos, nCadeias, res.Cotas.Count, cotas.Count - escolhidas.Count, c.RepetidasCadeia.Count));
            return res;
        }

        private static List<string> _Chaves(string eixo, Ponto pt)
            => pt.Ancoras.Select(a => eixo + "|" + a.Elem + "|" + Py.RoundInt(a.ACm).ToString(CultureInfo.InvariantCulture)).ToList();

        /// <summary>A referencia da cadeia no eixo: no corte, o nivel logo abaixo do ponto mais baixo;
        /// senao a mais proxima dos pontos. Null quando o eixo nao tem referencia.</summary>
        private static Ref _Referencia(Cena c, string eixo, List<Ponto> pontos)
        {
            var refs = c.Refs.Where(r => r.Eixo == eixo).ToList();
            if (refs.Count == 0) return null;
            double lo = pontos[0].Ancoras[0].ACm, hi = pontos[pontos.Count - 1].Ancoras[0].ACm;
            if (c.Tipo == "corte")
            {
                Ref abaixo = refs.Where(r => r.ACm <= lo + TOL_PONTO_CM).OrderByDescending(r => r.ACm).FirstOrDefault();
                if (abaixo != null) return abaixo;
            }
            return refs.OrderBy(r => Math.Min(Math.Abs(r.ACm - lo), Math.Abs(r.ACm - hi))).First();
        }

        /// <summary>Posicoes da linha (mm de papel, na outra coordenada): atravessando os trechos
        /// quando todos os pontos sao trechos paralelos que se sobrepoem, e n afastamentos de cada
        /// lado dos pontos.</summary>
        private static IEnumerable<double> _Posicoes(Cena c, Cota cota, int n)
        {
            var ancs = cota.Pontos.Select(pt => pt.Ancoras[0]).ToList();
            if (ancs.All(a => a.Tipo == "seg"))
            {
                double ini = ancs.Max(a => a.B0), fim = ancs.Min(a => a.B1);
                if (fim > ini) yield return (ini + fim) / 2;
            }
            double lo = ancs.Min(a => a.B0), hi = ancs.Max(a => a.Tipo == "seg" ? a.B1 : a.B0);
            double passo = Math.Max(c.P.SEP_LINHAS_MM, Pontuacao.AlvoAfastMm(c) / 2);
            for (int k = 1; k <= n; k++)
            {
                yield return hi + k * passo;
                yield return lo - k * passo;
            }
        }

        /// <summary>A geometria da cota com a linha em p: linha, chamadas de cada ponto ate ela e o
        /// texto de cada trecho (acima da linha horizontal, a esquerda da vertical).</summary>
        private static GeoCota _Geo(Cena c, Cota cota, double p)
        {
            string e = cota.Eixo;
            Seg S(double a0, double b0, double a1, double b1)
                => e == "x" ? new Seg(a0, b0, a1, b1) : new Seg(b0, a0, b1, a1);
            var g = new GeoCota { Eixo = e, P = p, RefIdx = cota.Ref?.Idx ?? -1 };
            var seq = new List<(double a, double cm)>();
            if (cota.Ref != null)
            {
                seq.Add((cota.Ref.A, cota.Ref.ACm));
                // A face de parede tem um ponto; o nivel atravessa a vista e nao pede chamada.
                if (cota.Ref.P != null)
                {
                    double b = e == "x" ? cota.Ref.P[1] : cota.Ref.P[0];
                    if (Math.Abs(b - p) > 1e-6) g.Chamadas.Add((S(cota.Ref.A, b, cota.Ref.A, p), cota.Ref.Nome));
                }
            }
            double soma = 0, somaB = 0;
            foreach (Ponto pt in cota.Pontos)
            {
                Ancora an = pt.Ancoras[0];
                seq.Add((an.A, an.ACm));
                // Um trecho e alcancado no ponto dele mais perto da linha.
                double b = an.Tipo == "seg" ? Math.Min(Math.Max(p, an.B0), an.B1) : an.B0;
                if (Math.Abs(p - b) > 1e-6) g.Chamadas.Add((S(an.A, b, an.A, p), an.Elem));
                else if (an.Tipo != "seg") g.Perto++;
                soma += Math.Abs(p - b);
                somaB += b;
                foreach (Ancora x in pt.Ancoras) if (!g.Elems.Contains(x.Elem)) g.Elems.Add(x.Elem);
            }
            seq.Sort((x, y) => x.a.CompareTo(y.a));
            g.RefA = cota.Ref?.A ?? seq[0].a;
            g.DistMedia = soma / cota.Pontos.Count;
            g.PElem = somaB / cota.Pontos.Count;
            g.Seq = seq.Select(s => s.a).ToList();
            g.Linha = S(seq[0].a, p, seq[seq.Count - 1].a, p);
            TipoCota tc = c.TipoCota;
            double lado = e == "x" ? 1 : -1;
            var centros = new List<double>();
            for (int i = 0; i + 1 < seq.Count; i++)
            {
                double a0 = seq[i].a, a1 = seq[i + 1].a, m = (a0 + a1) / 2;
                g.Trechos.Add((a0, a1));
                string txt = tc.Prefixo + Py.RoundInt(Math.Abs(seq[i + 1].cm - seq[i].cm)).ToString(CultureInfo.InvariantCulture);
                double w = txt.Length * tc.H * tc.Wf * c.P.FATOR_CHAR_TAG;
                if (w > a1 - a0) g.NaoCabe++;
                double b0 = p + lado * tc.OffsetTextoMm, b1 = b0 + lado * tc.H;
                Seg diag = S(m - w / 2, b0, m + w / 2, b1);
                g.Textos.Add((Caixa.De(diag.X0, diag.Y0, diag.X1, diag.Y1), txt, i));
                centros.Add(m);
            }
            g.Centros = centros.ToArray();
            g.Alts = new int[cota.Pontos.Count];
            return g;
        }

        private static CotaLancada _Lancada(Cena c, Cota cota, GeoCota g)
        {
            return new CotaLancada
            {
                Id = cota.Id, Eixo = cota.Eixo, Forma = cota.Forma, Origem = cota.Origem, Categorias = cota.Cats,
                LinhaMm = g.Linha, LinhaPCm = g.P / c.F,
                Base = cota.Ref == null ? null : new ReferenciaCota
                {
                    Tipo = J.Str(cota.Ref.Origem, "tipo", cota.Ref.Kind), ElemId = cota.Ref.Nome, ACm = cota.Ref.ACm, Origem = cota.Ref.Origem
                },
                Pontos = cota.Pontos.Select(pt =>
                {
                    ReferenciaCota r = _Ref(pt.Ancoras[0]);
                    r.Alternativas.AddRange(pt.Ancoras.Skip(1).Select(_Ref));
                    return r;
                }).ToList(),
                Textos = g.Textos.Select(t => new CotaLancada.Texto { Valor = t.Item2, CentroCm = g.Centros[t.Item3] / c.F }).ToList()
            };
        }

        /// <summary>O id vem da cena como numero ("100001.0"); o lancador le o id inteiro.</summary>
        private static ReferenciaCota _Ref(Ancora a)
            => new ReferenciaCota
            {
                Tipo = J.Str(a.Origem, "tipo", "ponto"), ACm = a.ACm, Origem = a.Origem,
                ElemId = double.TryParse(a.Elem, NumberStyles.Float, CultureInfo.InvariantCulture, out double id) && id == Math.Floor(id)
                    ? ((long)id).ToString(CultureInfo.InvariantCulture) : a.Elem
            };
    }
}
