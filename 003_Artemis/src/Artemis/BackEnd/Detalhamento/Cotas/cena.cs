/*
 * Holds one scene's data and the working state of the dimensioning engine, and builds that state
 * from a JSON dictionary. Carregar scales every coordinate by F = 10 / escala and fills, in order,
 * the dimension style, the categories, the obstacles (walls, furniture, pieces, tubes), the tags,
 * the levels and references, the room box, the wall faces, the anchors and the existing
 * dimensions. Levels and wall references must exist before the existing dimensions are read,
 * because each of those looks up a reference on its axis. Avaliar, Folha and ComoArvore decide,
 * per element, whether a category's exceptions or conditions apply. CaixaTag and Leader size tag
 * boxes and draw their leaders.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Artemis.BackEnd.Detalhamento.Cotas;

/// <summary>
/// A Cena carrega os dados e o estado do motor.
/// </summary>
public class Cena
{
    public ParametrosCotas P = null!;
    public Dictionary<string, object> Dados = null!;
    public string Nome = null!;
    public string Tipo = null!;
    public int Escala;
    /// <summary>
    /// Scale factor applied to every input coordinate: 10 / Escala, so at scale 50 it is 0.2 and an
    /// input value of 250 becomes 50.
    /// </summary>
    public double F;
    public TipoCota TipoCota = null!;
    public bool IncluirRepetidas;
    public Caixa Crop;
    public OrdDict<string, CategoriaCfg> Cats = null!;
    /// <summary>
    /// Pairs of (element id, reason) for elements dropped while loading, before any dimension is
    /// placed.
    /// </summary>
    public List<(string id, string motivo)> RelatorioPre = null!;
    public List<Caixa> Paredes = null!;
    public List<Caixa> Moveis = null!;
    public List<string> MoveisEstilo = null!;
    public List<PecaObst> Pecas = null!;
    public List<TuboObst> Tubos = null!;
    public List<TagReg> Tags = null!;
    public List<TagReg> TagsNovas = null!;
    public List<Seg> LeadersExtra = null!;
    public List<NivelReg> Niveis = null!;
    /// <summary>
    /// First level of the level list, or null when the view is not a section or has no levels.
    /// </summary>
    public NivelReg? Nivel;
    public List<Ref> Refs = null!;
    /// <summary>
    /// Room box spanned by the outermost wall references in plan views; null in other cases.
    /// </summary>
    public Caixa? Comodo;
    public bool EntreSi;
    public bool RefPorCobertura;
    public List<(Seg seg, string origem)> FacesParede = null!;
    /// <summary>
    /// Anchor lists keyed by axis, "x" and "y"; in a section only "y" receives element anchors.
    /// </summary>
    public Dictionary<string, List<Ancora>> Ancoras = null!;
    public List<Cota> Existentes = null!;
    public int Contador;
    public Stopwatch Relogio = null!;
    public CancellationToken Cancelar;
    public List<Cadeia> CadeiasCache = null!;
    public List<(double x, double ux, double uy)> Dens = null!;
    public int CombCortadas;
    public List<TagReg> TagsNovasColocadas = new();
    public EstadoMotor Estado = new();
    public int NivelProc = 100;
    public List<string> Log = new();
    public List<string> RepetidasCadeia = new();
    public Dictionary<string, GeoCota[]> GeoPorChave = new(StringComparer.Ordinal);
    public Dictionary<(int, int), Vet> CtxCache = new();

    /// <summary>
    /// MemberwiseClone copies only the field values, so the copy shares every list and dictionary
    /// with this scene; changing a list in one changes it in both.
    /// </summary>
    public Cena CopiaRasa() => (Cena)MemberwiseClone();

    /// <summary>
    /// Yields "x" then "y", matching the two keys of Ancoras.
    /// </summary>
    public IEnumerable<string> EixosAncoras() { yield return "x"; yield return "y"; }

    public double AreaVista => (Crop.X2 - Crop.X1) * (Crop.Y2 - Crop.Y1);

    // ------------------------------------------------------ regras condicionais dos elementos

    private static bool Folha(Dictionary<string, object> cond, Dictionary<string, object> el)
    {
        var campo = Py.Str(J.Get(cond, "campo", null));
        var op = Py.Str(J.Get(cond, "op", null));
        // A field counts as present only if the key exists, its value is not null and it is not
        // the empty string; numbers, booleans and other objects always count as present.
        bool existe = el.ContainsKey(campo) && el[campo] is not null && el[campo] as string != "";
        if (op is "existe") return existe;
        if (op is "nao_existe") return !existe;
        // Comparisons are case-insensitive: with valor "Pia", op "contem" and a field "PIA_01",
        // "pia_01".Contains("pia") is true.
        var val = Py.Str(J.Get(el, campo, "")).ToLowerInvariant();
        var alvo = Py.Str(J.Get(cond, "valor", "")).ToLowerInvariant();
        // Any operator other than the six handled ones throws ArgumentException carrying the
        // operator text.
        return op switch
        {
            "contem" => val.Contains(alvo),
            "nao_contem" => !val.Contains(alvo),
            "igual" => val == alvo,
            "diferente" => val != alvo,
            _ => throw new ArgumentException(op)
        };
    }

    /// <summary>
    /// Evaluates a condition tree recursively: a node with a "grupo" key is a group, any other node
    /// is a leaf test handled by Folha.
    /// </summary>
    public static bool Avaliar(object? no, Dictionary<string, object> el)
    {
        var d = J.Obj(no);
        if (d.ContainsKey("grupo"))
        {
            var itens = J.Lista(d, "itens");
            // An empty group is false, whether it is "E" or not.
            if (itens.Count == 0) return false;
            // Every item is evaluated before combining, so there is no short-circuit and an
            // invalid leaf anywhere in the group still throws.
            var res = itens.Select(x => Avaliar(x, el)).ToList();
            // Group "E" (any letter case) needs all items true; any other group value needs only
            // one.
            return Py.Str(d["grupo"]).ToUpperInvariant() == "E" ? res.All(b => b) : res.Any(b => b);
        }
        return Folha(d, el);
    }

    /// <summary>Aceita a condição como árvore (dicionário) ou como lista, que vira um grupo "E".</summary>
    private static object? ComoArvore(object? cond)
    {
        // A dictionary is already a tree and passes through unchanged; null means no condition.
        if (cond is null || cond is Dictionary<string, object>) return cond;
        var itens = J.Lista(cond);
        // An empty list also yields null, which the anchor loop treats as "no conditions", so the
        // element passes.
        if (itens is null || itens.Count == 0) return null;
        return new Dictionary<string, object> { ["grupo"] = "E", ["itens"] = itens };
    }

    // ------------------------------------------------------ caixa da etiqueta em cm de modelo

    public static Caixa CaixaTag(ParametrosCotas P, double cx, double cy, string texto)
    {
        // Width grows with the character count, and the margin counts in full on each side. With 2
        // characters, height 2.5, character factor 0.8 and margin 1, w = 2·2.5·0.8 + 2 = 6 and h =
        // 2.5 + 1.5 = 4.
        double w = texto.Length * P.ALTURA_TAG_MM * P.FATOR_CHAR_TAG + 2.0 * P.CAIXA_TAG_FOLGA_MM;
        double h = P.ALTURA_TAG_MM + 2.0 * P.CAIXA_TAG_FOLGA_MM * 0.75;
        return Caixa.De(cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2);
    }

    /// <summary>
    /// Draws a leader from the anchor to the nearest point of the box, or returns null when that
    /// point is less than 1 unit away.
    /// </summary>
    public static Seg? Leader(double ax, double ay, Caixa b)
    {
        // Clamping the anchor into the box gives the closest box point: anchor (0,0) and box
        // (3,4)-(5,6) give (3,4), a distance of 5, so a segment is returned.
        double qx = Math.Min(Math.Max(ax, b.X1), b.X2);
        double qy = Math.Min(Math.Max(ay, b.Y1), b.Y2);
        if (Math.Pow(Math.Pow(qx - ax, 2) + Math.Pow(qy - ay, 2), 0.5) < 1.0) return null;
        return new Seg(ax, ay, qx, qy);
    }

    // ------------------------------------------------------ carregar (cm de modelo)

    private static Caixa CaixaCm(object? v, double f)
    {
        // Expects at least four numbers (x1, y1, x2, y2) and scales each one by f.
        var c = J.Vet(v);
        return Caixa.De(c[0] * f, c[1] * f, c[2] * f, c[3] * f);
    }

    /// <summary>Lê a cena do JSON: tudo sai em centímetros de modelo, grafado na escala da vista.</summary>
    public static Cena Carregar(Dictionary<string, object> dIn, int escala, ParametrosCotas P,
        bool? incluirRepetidas = null, Dictionary<string, object>? sobrepor = null)
    {
        var d = (Dictionary<string, object>)J.Profunda(dIn)!;
        var c = new Cena { P = P, Dados = d };
        c.Nome = J.Str(d, "nome", "");
        // tipo_vista and limite_vista are read with the dictionary indexer, so a scene without
        // either key throws KeyNotFoundException.
        c.Tipo = Py.Str(d["tipo_vista"]);
        c.Escala = escala;
        double f = c.F = 10.0 / escala;

        // Without tipo_cota the empty dictionary makes every style field fall back to its default.
        var tc = J.Obj(J.Get(d, "tipo_cota", null)) ?? new Dictionary<string, object>();
        c.TipoCota = new TipoCota
        {
            Nome = J.Str(tc, "nome", "Cota 2.5 - cm"),
            H = J.Num(tc, "altura_texto_mm", 2.5),
            Wf = J.Num(tc, "fator_largura", 1.0),
            Prefixo = J.Str(tc, "prefixo", ""),
            Chamada = J.Str(tc, "chamada", "gap"),
            GapMm = J.Num(tc, "gap_mm", P.GAP_CHAMADA_MM),
            FixaMm = J.Num(tc, "fixa_mm", 4.0),
            OffsetTextoMm = J.Num(tc, "offset_texto_mm", P.OFFSET_TEXTO_MM),
            ExtLinhaMm = J.Num(tc, "ext_linha_mm", P.EXT_LINHA_MM),
            ExtChamadaMm = J.Num(tc, "ext_chamada_mm", P.EXT_CHAMADA_MM),
            Fonte = J.Str(tc, "fonte", "Arial"),
            Cor = J.Get(tc, "cor_rgb", null),
            Marca = J.Str(tc, "marca", "diagonal"),
        };

        // Precedence: an explicit argument wins, then the scene's incluir_repetidas key, then the
        // parameter default.
        c.IncluirRepetidas = incluirRepetidas ?? P.INCLUIR_REPETIDAS;
        if (d.ContainsKey("incluir_repetidas") && incluirRepetidas is null)
            c.IncluirRepetidas = J.Verdade(d["incluir_repetidas"]);

        var lv = J.Vet(d["limite_vista"]);
        c.Crop = Caixa.De(lv[0] * f, lv[1] * f, lv[2] * f, lv[3] * f);

        // Starts from the defaults for the view type, then applies the scene's categorias, and
        // then the caller's sobrepor; later updates win on the same category.
        var cats = P.PadraoCategorias(c.Tipo);
        var cd = J.Obj(J.Get(d, "categorias", null)) ?? new Dictionary<string, object>();
        foreach (var kv in cd)
            cats[kv.Key].Atualizar(J.Obj(kv.Value));
        if (sobrepor is not null)
            foreach (var kv in sobrepor) cats[kv.Key].Atualizar(J.Obj(kv.Value));
        c.Cats = cats;

        c.RelatorioPre = new List<(string, string)>();
        // Each excluded entry is a list whose first two items are the id and the reason.
        foreach (var it in J.Lista(d, "excluidos"))
        {
            var pr = J.Lista(it);
            c.RelatorioPre.Add((Py.Str(pr[0]), Py.Str(pr[1])));
        }

        // geometria em cm de modelo
        c.Paredes = J.Lista(d, "paredes").Select(b => CaixaCm(b, f)).ToList();
        // Moveis and MoveisEstilo are parallel: the style at index i belongs to the box at index
        // i, and the default style is "movel".
        c.Moveis = new List<Caixa>();
        c.MoveisEstilo = new List<string>();
        foreach (var mv in J.Lista(d, "moveis"))
        {
            var m = J.Obj(mv);
            c.Moveis.Add(CaixaCm(m["caixa"], f));
            c.MoveisEstilo.Add(J.Str(m, "estilo", "movel"));
        }

        c.Pecas = new List<PecaObst>();
        c.Tubos = new List<TuboObst>();
        // Kept in a variable because the same elements are read again to build the anchors.
        var elementos = J.Lista(d, "elementos");
        foreach (var e in elementos)
        {
            var el = J.Obj(e);
            var desenho = J.Get(el, "desenho", null);
            // A non-empty desenho list of boxes is preferred; otherwise the single caixa is used,
            // and an element with neither adds no piece obstacle.
            List<object?> caixas = J.Verdade(desenho) ? J.Lista(desenho) : el.ContainsKey("caixa") ? new() { el["caixa"] } : new();
            foreach (var b in caixas)
                c.Pecas.Add(new PecaObst { B = CaixaCm(b, f), Elem = Py.Str(el["id"]), Cat = Py.Str(el["categoria"]) });
            if (el.ContainsKey("segmento"))
            {
                var v = J.Seg(el["segmento"]);
                // The tube radius is divided by the scale, not multiplied by F: diameter 100 at
                // scale 50 gives 100 / 2 / 50 = 1.
                double rr = J.Num(el, "diam_mm", P.DIAM_TUBO_PADRAO_MM) / 2.0 / escala;
                c.Tubos.Add(new TuboObst { S = new Seg(v[0] * f, v[1] * f, v[2] * f, v[3] * f), Elem = Py.Str(el["id"]), Sistema = J.Str(el, "sistema", ""), R = rr });
            }
        }
        // Obstacle-only tubes come from their own list; they add no anchors, and a missing id
        // becomes "-".
        foreach (var to_ in J.Lista(d, "tubos_obstaculo"))
        {
            var t = J.Obj(to_);
            var v = J.Seg(t["segmento"]);
            double rr = J.Num(t, "diam_mm", P.DIAM_TUBO_PADRAO_MM) / 2.0 / escala;
            c.Tubos.Add(new TuboObst { S = new Seg(v[0] * f, v[1] * f, v[2] * f, v[3] * f), Elem = J.Str(t, "id", "-"), Sistema = J.Str(t, "sistema", ""), R = rr });
        }

        // etiquetas pré-existentes e anotações
        c.Tags = new List<TagReg>();
        c.TagsNovas = new List<TagReg>();
        c.LeadersExtra = new List<Seg>();
        foreach (var tu in J.Lista(d, "tags"))
        {
            var t = J.Obj(tu);
            // A tag with a stored box is taken as already placed: its first leader stays on the
            // tag and any further leaders go to LeadersExtra.
            if (t.ContainsKey("caixa"))
            {
                Caixa xb = CaixaCm(t["caixa"], f);
                var ls = J.Lista(t, "leaders").Select(o => { var v = J.Seg(o); return new Seg(v[0] * f, v[1] * f, v[2] * f, v[3] * f); }).ToList();
                c.Tags.Add(new TagReg { Caixa = xb, Texto = J.Str(t, "texto", ""), Ancora = new Pt((xb.X1 + xb.X2) / 2, (xb.Y1 + xb.Y2) / 2), Leader = ls.Count > 0 ? ls[0] : null, Elem = "", Existente = true, Real = true });
                for (int i = 1; i < ls.Count; i++) c.LeadersExtra.Add(ls[i]);
                continue;
            }
            var an = J.Vet(t["ancora"]);
            double ax = an[0] * f, ay = an[1] * f;
            var eff = J.Copia(t);
            // Keys under escala_<scale> (for example escala_50) override the tag's own keys for
            // this scale only.
            if (J.Obj(J.Get(t, $"escala_{escala}", null)) is { } ov)
                foreach (var kv in ov) eff[kv.Key] = kv.Value;
            string? tx = Py.Str(eff["texto"]);
            // The box is centred on the anchor plus dx_mm and dy_mm, with these added to the
            // anchor as given; by default it sits 6 units above the anchor.
            Caixa xb2 = CaixaTag(P, ax + J.Num(eff, "dx_mm", 0.0), ay + J.Num(eff, "dy_mm", 6.0), tx);
            var tr = new TagReg
            {
                Caixa = xb2, Texto = tx, Ancora = new Pt(ax, ay), Leader = Leader(ax, ay, xb2),
                Elem = J.Str(eff, "elem", ""), Existente = J.Verdade(J.Get(eff, "existente", true))
            };
            (tr.Existente ? c.Tags : c.TagsNovas).Add(tr);
        }
        // Numbers the notes NOTA0, NOTA1 and so on, in input order.
        int au = 0;
        foreach (var an in J.Lista(d, "anotacoes"))
        {
            var t = J.Obj(an);
            Caixa xb = CaixaCm(t["caixa"], f);
            c.Tags.Add(new TagReg { Caixa = xb, Texto = J.Str(t, "texto", "NOTA"), Ancora = new Pt((xb.X1 + xb.X2) / 2, (xb.Y1 + xb.Y2) / 2), Leader = null, Elem = "NOTA" + au, Existente = true, Anotacao = true });
            au++;
        }

        // níveis e referências
        c.Nivel = null;
        c.Niveis = new List<NivelReg>();
        c.Refs = new List<Ref>();
        // Levels are read only for section views.
        if (c.Tipo == "corte")
        {
            // A non-empty niveis list is preferred; otherwise a single nivel is used.
            var lista = J.Verdade(J.Get(d, "niveis", null)) ? J.Lista(d, "niveis")
                      : J.Verdade(J.Get(d, "nivel", null)) ? new List<object?> { d["nivel"] }
                      : new List<object?>();
            foreach (var ni in lista)
            {
                var nd = J.Obj(ni);
                double ny = J.Num(nd["y"]) * f;
                string cabeca = J.Str(nd, "cabeca", "direita");
                // The head box goes 5 to 20 units right of the crop for "fora", inside the left
                // edge for "esquerda", and inside the right edge for any other value. Its height
                // always runs from 1.5 below to 4.5 above the level.
                Caixa cx = J.Get(nd, "cabeca", null) is "fora"
                    ? Caixa.De(c.Crop.X2 + 5, ny - 1.5, c.Crop.X2 + 20, ny + 4.5)
                    : (cabeca == "esquerda" ? Caixa.De(c.Crop.X1 + 1, ny - 1.5, c.Crop.X1 + 16, ny + 4.5)
                                            : Caixa.De(c.Crop.X2 - 16, ny - 1.5, c.Crop.X2 - 1, ny + 4.5));
                var nv = new NivelReg { Nome = J.Str(nd, "nome", "Nivel"), Y = ny, Seg = new Seg(c.Crop.X1, ny, c.Crop.X2, ny), Cabeca = cx };
                c.Niveis.Add(nv);
                // The Ref index is the current count, so it always equals the reference's position
                // in Refs.
                var r = new Ref("y", ny, J.Num(nd["y"]), "nivel", null, nv.Nome, c.Refs.Count);
                r.Origem = new Dictionary<string, object?> { ["tipo"] = "nivel", ["nivel_id"] = J.Get(nd, "id", null), ["nome"] = nv.Nome };
                c.Refs.Add(r);
            }
            c.Nivel = c.Niveis.Count > 0 ? c.Niveis[0] : null;
        }
        foreach (var rf in J.Lista(d, "referencias"))
        {
            var r = J.Obj(rf);
            var pp = J.Vet(r["p_cm"]);
            double aa = J.Num(r["a_cm"]);
            // Wall references keep both the scaled and the raw a_cm position, plus the scaled p_cm
            // point.
            var rr = new Ref(Py.Str(r["eixo"]), aa * f, aa, "parede", new[] { pp[0] * f, pp[1] * f }, J.Str(r, "nome", "Parede"), c.Refs.Count);
            rr.Origem = new Dictionary<string, object?> { ["tipo"] = "face_parede" };
            // Only these four keys are copied from the input into the reference's origin.
            foreach (var chv in new[] { "origem", "face_id", "par", "linhas" })
                if (r.ContainsKey(chv)) rr.Origem[chv] = r[chv];
            c.Refs.Add(rr);
        }

        c.Comodo = null;
        if (c.Tipo == "planta")
        {
            // The room spans the lowest to the highest wall reference on each axis; x values 0, 80
            // and 300 give an x range of 0 to 300. At least two references per axis are required.
            var xs = c.Refs.Where(r => r.Eixo == "x" && r.Kind == "parede").Select(r => r.A).OrderBy(_ => _).ToList();
            var ys = c.Refs.Where(r => r.Eixo == "y" && r.Kind == "parede").Select(r => r.A).OrderBy(_ => _).ToList();
            if (xs.Count >= 2 && ys.Count >= 2)
                c.Comodo = new Caixa(xs[0], ys[0], xs[xs.Count - 1], ys[ys.Count - 1]);
        }

        c.EntreSi = J.Verdade(J.Get(d, "entre_si", null));
        c.RefPorCobertura = J.Verdade(J.Get(d, "ref_por_cobertura", null));
        // Reference by coverage turns off the room box, even in plan views.
        if (c.RefPorCobertura) c.Comodo = null;
        c.FacesParede = J.Lista(d, "faces_parede").Select(o =>
        {
            var fp = J.Obj(o);
            var v = J.Seg(fp["seg"]);
            return (new Seg(v[0] * f, v[1] * f, v[2] * f, v[3] * f), Py.Str(fp["origem"]));
        }).ToList();

        // ancoras
        c.Ancoras = new Dictionary<string, List<Ancora>> { ["x"] = new(), ["y"] = new() };
        foreach (var el in elementos)
        {
            var dd = J.Obj(el);
            string cat = Py.Str(dd["categoria"]);
            string id = Py.Str(dd["id"]);
            // Only an explicit boolean false skips the element, and it skips it without a report
            // entry.
            if (dd.TryGetValue("cotar", out var cv) && cv is bool b && !b)
                continue;
            CategoriaCfg? cc; c.Cats.TryGetValue(cat, out cc);
            // An unknown or inactive category is reported and skipped.
            if (cc is null || !cc.Ativo) { c.RelatorioPre.Add((id, $"categoria {cat} desligada")); continue; }
            Dictionary<string, object>? exc = null;
            // The first active exception whose condition matches excludes the element; later
            // exceptions are not tested.
            foreach (var o in cc.Excecoes)
            {
                var x = J.Obj(o);
                if (J.Verdade(J.Get(x, "ativa", true)) && Avaliar(x["condicao"], dd)) { exc = x; break; }
            }
            if (exc is not null) { c.RelatorioPre.Add((id, $"excecao '{Py.Str(exc["nome"])}' (filtro_ignorar_cota_{cat})")); continue; }
            var cond = ComoArvore(cc.Condicoes);
            if (cond is not null && !Avaliar(cond, dd)) { c.RelatorioPre.Add((id, $"nao passou nas condicoes da categoria {cat}")); continue; }
            bool cpt = c.Tipo == "corte";
            string siRot = J.Str(dd, "rot", "");

            // An element with pontos gets point anchors only; the continue at the end means its
            // segmento is ignored.
            if (dd.ContainsKey("pontos"))
            {
                var pontos = J.Lista(dd, "pontos");
                var origens = J.Lista(J.Get(dd, "origens", null));
                for (int i = 0; i < pontos.Count; i++)
                {
                    var pt = J.Vet(pontos[i]);
                    double px = pt[0], py = pt[1];
                    // Origins are matched to points by index; a point without one gets
                    // {"tipo":"ponto","indice":i}.
                    var org = (origens is not null && i < origens.Count) ? J.Obj(origens[i])
                              : new Dictionary<string, object?> { ["tipo"] = "ponto", ["indice"] = (double)i };
                    foreach (string eix in cpt ? new[] { "y" } : new[] { "x", "y" })
                    {
                        if (eix == "y")
                            c.Ancoras["y"].Add(new Ancora(id, cat, py * f, py, "pt", px * f, 0, siRot) { NivelRef = J.Get(dd, "nivel_ref", null), Origem = Org(org, id) });
                        else
                            c.Ancoras["x"].Add(new Ancora(id, cat, px * f, px, "pt", py * f, 0, siRot) { Origem = Org(org, id) });
                    }
                }
                continue;
            }
            if (dd.ContainsKey("segmento"))
            {
                var v = J.Seg(dd["segmento"]);
                double ax = v[0], ay = v[1], bx = v[2], by = v[3];
                // Folds the segment's direction into 0–90 degrees: a run to (100,-3) gives
                // |-1.72°| = 1.72, and 170° gives min(170, 10) = 10.
                double ang = Py.Mod(Math.Abs(Math.Atan2(by - ay, bx - ax) * 57.29577951308232), 180);
                ang = Math.Min(ang, 180 - ang);
                bool horiz = ang <= P.TOL_ANG_GRAUS;
                bool vert = ang >= 90 - P.TOL_ANG_GRAUS;
                bool emPlanta = !cpt;
                if (horiz)
                {
                    // An end-to-end difference under 0.5 gives one segment anchor spanning the x
                    // range; otherwise each end becomes its own point anchor.
                    if (Math.Abs(ay - by) < 0.5)
                        c.Ancoras["y"].Add(new Ancora(id, cat, ay * f, ay, "seg", Math.Min(ax, bx) * f, Math.Max(ax, bx) * f, "") { Origem = OrgTubo(id, "eixo_tubo", -1) });
                    else
                    {
                        c.Ancoras["y"].Add(new Ancora(id, cat, ay * f, ay, "pt", ax * f, 0, "ponta") { Origem = OrgTubo(id, "ponta_tubo", 0) });
                        c.Ancoras["y"].Add(new Ancora(id, cat, by * f, by, "pt", bx * f, 0, "ponta") { Origem = OrgTubo(id, "ponta_tubo", 1) });
                    }
                }
                else if (vert && emPlanta)
                {
                    // Vertical tubes get x anchors only in plan views; in a section they are
                    // reported as risers left to the tag.
                    if (Math.Abs(ax - bx) < 0.5)
                        c.Ancoras["x"].Add(new Ancora(id, cat, ax * f, ax, "seg", Math.Min(ay, by) * f, Math.Max(ay, by) * f, "") { Origem = OrgTubo(id, "eixo_tubo", -1) });
                    else
                    {
                        c.Ancoras["x"].Add(new Ancora(id, cat, ax * f, ax, "pt", ay * f, 0, "ponta") { Origem = OrgTubo(id, "ponta_tubo", 0) });
                        c.Ancoras["x"].Add(new Ancora(id, cat, bx * f, bx, "pt", by * f, 0, "ponta") { Origem = OrgTubo(id, "ponta_tubo", 1) });
                    }
                }
                else if (vert)
                    c.RelatorioPre.Add((id, "tubo vertical sem ponto marcado nesta vista (prumada): fica para a tag"));
                else
                    c.RelatorioPre.Add((id, $"tubo a {Py.F(ang, 0)} graus (fora da tolerancia de {Py.F(P.TOL_ANG_GRAUS, 0)}): fica para a tag"));
            }
        }

        // cotas existentes (já cotadas no modelo)
        c.Existentes = new List<Cota>();
        int ce = 0;
        foreach (var x0 in J.Lista(d, "cotas_existentes"))
        {
            var e = J.Obj(x0);
            var pon = J.Vet(e["ponto"]);
            double px = pon[0], py = pon[1];
            string eix = J.Str(e, "eixo", "y");
            // Needs at least one reference on the dimension's axis; First throws
            // InvalidOperationException otherwise.
            Ref refc = c.Refs.First(r => r.Eixo == eix);
            // When elem is missing the id defaults to M0, M1 and so on, and the category is always
            // "manual".
            var es = new Ancora(J.Str(e, "elem", "M" + ce), "manual", (eix == "y" ? py : px) * f, eix == "y" ? py : px, "pt", (eix == "y" ? px : py) * f, 0, "");
            c.Existentes.Add(new Cota(c, eix, refc, new[] { new Ponto(new[] { es }) }, "isolada", "feita a mao", J.Num(e["p_linha_cm"]) * f));
            ce++;
        }
        return c;
    }

    private static Dictionary<string, object?> Org(Dictionary<string, object?> org, string id)
    {
        // Adds the element id only when the origin has no elem of its own.
        var o = J.Copia(org) ?? new();
        if (!o.ContainsKey("elem")) o["elem"] = id;
        return o;
    }

    private static Dictionary<string, object?> OrgTubo(string id, string tipo, int ponta)
    {
        var o = new Dictionary<string, object?> { ["elem"] = id, ["tipo"] = tipo };
        // A ponta of -1 marks a whole-axis anchor and leaves the key out; 0 and 1 name the tube
        // end.
        if (ponta >= 0) o["ponta"] = (double)ponta;
        return o;
    }
}
