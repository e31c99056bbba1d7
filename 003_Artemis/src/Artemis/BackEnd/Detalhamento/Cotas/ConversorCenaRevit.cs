/*
 * Turns one view export, given as JSON text or as an already parsed object, into a CenaCotas scene
 * of points to dimension. Converter first fixes the view kind (section or plan), the visible
 * window and the walls or levels. It then walks the elements and the tubes and collects draft
 * points, each with a record of where it came from. Draft points are deduplicated so pieces win
 * over accessories and both win over tubes; in sections they are also filtered by level. The
 * surviving points are written onto their registries through PorPonto, every exclusion is kept
 * with its reason, and tags and existing annotations are added as movable boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Artemis.BackEnd.Detalhamento.Cotas;

public static class ConversorCenaRevit
{
    /// <summary>
    /// A connector point within this distance, in cm, of a real tube end or of another element's
    /// connector counts as connected.
    /// </summary>
    public const double TOL_CONECTADO_CM = 1.0;
    /// <summary>
    /// Minimum width and height, in cm, of an element box before TemDesenho treats the element as
    /// drawn in the view.
    /// </summary>
    public const double CAIXA_MIN_CM = 0.5;
    /// <summary>
    /// A tube whose projected 2D length is under this many cm is seen end-on, so it is treated as
    /// crossing the view plane at a single point.
    /// </summary>
    public const double TUBO_ATRAVESSA_MAX_CM = 1.0;
    /// <summary>
    /// In a section, a nearly horizontal tube at least this long gets a dimension point on its
    /// axis.
    /// </summary>
    public const double TUBO_CORTE_LADO_MIN_CM = 10.0;
    /// <summary>
    /// In a plan, tubes at least this long become dimensionable "tubos" entries instead of
    /// obstacles.
    /// </summary>
    public const double TUBO_PLANTA_MIN_CM = 50.0;
    /// <summary>
    /// Fallback column rule: an end-on plan tube whose z range spans at least this many cm counts
    /// as a column.
    /// </summary>
    public const double COLUNA_DZ_MIN_CM = 50.0;
    /// <summary>
    /// Starting grid cell in paper mm for DesenhoEmRetangulos; it is converted to model cm by
    /// multiplying by the scale and dividing by 10.
    /// </summary>
    public const double DESENHO_CELULA_MM = 1.0;
    /// <summary>
    /// Largest number of rectangles allowed for one drawing; the grid is coarsened until the result
    /// fits.
    /// </summary>
    public const int DESENHO_MAX_RET = 80;
    /// <summary>
    /// Assumed text height on paper, in mm, used to estimate a tag head box when nothing better is
    /// known.
    /// </summary>
    public const double ALTURA_TAG_MM = 2.5;

    /// <summary>
    /// Builds a new dictionary on every call, so the scene can change its copy without touching the
    /// one any other caller holds.
    /// </summary>
    public static Dictionary<string, object?> CotaParelio() => new(StringComparer.Ordinal)
    {
        ["nome"] = "Cota - Parelio", ["fonte"] = "Bahnschrift", ["altura_texto_mm"] = 1.5,
        ["fator_largura"] = 1.0, ["cor_rgb"] = new List<object?> { 0.0, 128.0, 128.0 },
        ["marca"] = "ponto", ["offset_texto_mm"] = 0.5, ["ext_linha_mm"] = 1.5,
        ["chamada"] = "fixa", ["fixa_mm"] = 2.4, ["ext_chamada_mm"] = 1.5, ["gap_mm"] = 1.5
    };

    /// <summary>
    /// Returns true at the first point of lst that lies within tol of p. The per-axis box test is a
    /// cheap prefilter and the Euclidean test decides. For example, p=(0,0) and b=(0.8,0.8) pass
    /// the box test at tol 1.0, but their distance is about 1.13, so they are not near. An empty
    /// list gives false.
    /// </summary>
    private static bool Perto(double[] p, IEnumerable<double[]> lst, double tol)
    {
        foreach (double[] b in lst)
        {
            if (Math.Abs(p[0] - b[0]) <= tol
                && Math.Abs(p[1] - b[1]) <= tol
                && Math.Pow(Math.Pow(p[0] - b[0], 2) + Math.Pow(p[1] - b[1], 2), 0.5) <= tol)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Greedy clustering by input order: each point joins the first cluster whose first point is
    /// within tol on both axes (a square, not a circle), or else starts a new cluster. The first
    /// point stays the cluster's position, and every input index is kept, so callers can see all
    /// connectors merged into it.
    /// </summary>
    private static List<(double[] p, List<int> idx)> Dedupe(List<(double[] p, int i)> pts, double tol = 2.0)
    {
        var saida = new List<(double[] p, List<int> idx)>();
        foreach ((double[] p, int i) in pts)
        {
            (double[]? prim, var idxs) = saida.FirstOrDefault(q => Math.Abs(p[0] - q.p[0]) <= tol && Math.Abs(p[1] - q.p[1]) <= tol);
            if (prim == null) { saida.Add((p, new List<int> { i })); } else { idxs.Add(i); }
        }

        return saida;
    }

    /// <summary>
    /// Splits the connectors of element e into connected and unconnected ones. The reference set
    /// holds every point of every tube "seg" in the view plus the "uv" point of each connector on
    /// every other element. Each returned index is the connector's position in e's "conectores"
    /// list. Connectors whose "uv" fails J.Verdade land in neither list.
    /// </summary>
    public static (List<(double[] p, int i)> validos, List<(double[] p, int i)> invalidos) ConectoresValidos(
        Dictionary<string, object?> d, Dictionary<string, object?> e, List<double[]>? pontasCache = null)
    {
        var pontasReais = new List<double[]>();
        foreach (object? tube in J.Lista(d, "tubos"))
        {
            foreach (object? s in J.Lista(J.Obj(tube)["seg"]))
            {
                pontasReais.Add(J.Vet(s));
            }
        }

        object? selfId = J.Get(e, "id");
        foreach (object? o in J.Lista(d, "elementos"))
        {
            Dictionary<string, object?> other = J.Obj(o);
            // Skips e itself so its own connectors can never confirm each other.
            if (Igual(J.Get(other, "id"), selfId))
            {
                continue;
            }

            foreach (object? c in J.Lista(other, "conectores"))
            {
                Dictionary<string, object?> cn = J.Obj(c);
                if (J.Verdade(J.Get(cn, "uv")))
                {
                    pontasReais.Add(J.Vet(cn["uv"]));
                }
            }
        }

        var validos = new List<(double[], int)>();
        var invalidos = new List<(double[], int)>();
        List<object?> conectores = J.Lista(e, "conectores");
        for (int i = 0; i < conectores.Count; i++)
        {
            Dictionary<string, object?> c = J.Obj(conectores[i]);
            if (!J.Verdade(J.Get(c, "uv")))
            {
                continue;
            }

            var uv = J.Vet(c["uv"]);
            // A connector also counts if its "encaixe" point, when present, touches a real end,
            // even when its "uv" point does not.
            bool ok = Perto(uv, pontasReais, TOL_CONECTADO_CM)
                || (J.Verdade(J.Get(c, "encaixe")) && Perto(J.Vet(c["encaixe"]), pontasReais, TOL_CONECTADO_CM));
            if (ok)
            {
                validos.Add((uv, i));
            }
            else
            {
                invalidos.Add((uv, i));
            }
        }

        return (validos, invalidos);
    }

    /// <summary>
    /// Null equals only null. Boxed numbers go through J.Num because object.Equals on a boxed int
    /// and a boxed double is false even when the values match, so an id exported as 5 and as 5.0
    /// would otherwise differ.
    /// </summary>
    private static bool Igual(object? a, object? b)
    {
        if (a == null || b == null)
        {
            return a == b;
        }

        if (a is double or int or long && b is double or int or long)
        {
            return J.Num(a) == J.Num(b);
        }

        return Equals(a, b);
    }

    /// <summary>
    /// Collects the system names present in the view: every tube's "sistema" plus the connector
    /// systems of elements in the "conexoes" and "acessorios" categories. Pieces are deliberately
    /// left out. PontosPecaPlanta uses this set as its second fallback.
    /// </summary>
    public static HashSet<string> SistemasNaVista(Dictionary<string, object?> d)
    {
        var saida = new HashSet<string>(StringComparer.Ordinal);
        foreach (object? tube in J.Lista(d, "tubos"))
        {
            Dictionary<string, object?> tr = J.Obj(tube);
            if (J.Verdade(J.Get(tr, "sistema")))
            {
                saida.Add(Py.Str(tr["sistema"]));
            }
        }

        foreach (object? o in J.Lista(d, "elementos"))
        {
            Dictionary<string, object?> e = J.Obj(o);
            string cat = Py.Str(J.Get(e, "categoria", ""));
            if (cat != "conexoes" && cat != "acessorios")
            {
                continue;
            }

            foreach (object? c in J.Lista(e, "conectores"))
            {
                Dictionary<string, object?> cn = J.Obj(c);
                if (J.Verdade(J.Get(cn, "sistema")))
                {
                    saida.Add(Py.Str(cn["sistema"]));
                }
            }
        }

        return saida;
    }

    /// <summary>
    /// Same square-tolerance rule as Dedupe, but keeps only the first point of each group together
    /// with its own index and drops the rest.
    /// </summary>
    private static List<(double[] p, int i)> DedupeIdx(List<(double[] p, int i)> pts, double tol = 2.0)
    {
        var saida = new List<(double[] p, int i)>();
        foreach ((double[] p, int i) in pts)
        {
            if (saida.All(q => Math.Abs(p[0] - q.p[0]) > tol || Math.Abs(p[1] - q.p[1]) > tol))
            {
                saida.Add((p, i));
            }
        }

        return saida;
    }

    /// <summary>
    /// Chooses a piece's plan points through three rules tried in order, and the second value names
    /// the rule that succeeded. First come the connected connectors ("conector"). Next come
    /// connectors whose system appears in the view ("conector_sistema"). Last comes the element's
    /// "local" point, used only when "ref_eixo" is also set, with index -1 ("local"). When no rule
    /// applies, the result is empty with a null rule.
    /// </summary>
    public static (List<(double[] p, int i)> pontos, string? por)
        PontosPecaPlanta(Dictionary<string, object?> d, Dictionary<string, object?> e, HashSet<string> sisVista)
    {
        (List<(double[] p, int i)> val, List<(double[] p, int i)> _) = ConectoresValidos(d, e);
        if (val.Count > 0)
        {
            return (DedupeIdx(val.Select(v => (v.p, v.i)).ToList()), "conector");
        }

        if (sisVista.Count > 0)
        {
            var conSis = new List<(double[] p, int i)>();
            List<object?> conectores = J.Lista(e, "conectores");
            for (int idxIt = 0; idxIt < conectores.Count; idxIt++)
            {
                Dictionary<string, object?> c = J.Obj(conectores[idxIt]);
                if (J.Verdade(J.Get(c, "uv")) && J.Verdade(J.Get(c, "sistema"))
                    && sisVista.Contains(Py.Str(c["sistema"])))
                {
                    conSis.Add((J.Vet(c["uv"]), idxIt));
                }
            }

            if (conSis.Count > 0)
            {
                return (DedupeIdx(conSis), "conector_sistema");
            }
        }

        if (J.Verdade(J.Get(e, "local")) && J.Verdade(J.Get(e, "ref_eixo")))
        {
            return (new List<(double[] p, int i)> { (J.Vet(e["local"]), -1) }, "local");
        }

        return (new List<(double[] p, int i)>(), null);
    }

    /// <summary>
    /// The box is [x0, y0, x1, y1]; for example, a 0.3 cm by 2 cm box fails because one side is
    /// under CAIXA_MIN_CM.
    /// </summary>
    private static bool TemDesenho(double[] cx) => (cx[2] - cx[0]) >= CAIXA_MIN_CM && (cx[3] - cx[1]) >= CAIXA_MIN_CM;

    /// <summary>
    /// Inclusive containment with a default 0.5 cm margin on every side.
    /// </summary>
    private static bool DentroCx(double[] p, double[] cx, double tol = 0.5)
    {
        return cx[0] - tol <= p[0] && p[0] <= cx[2] + tol && cx[1] - tol <= p[1] && p[1] <= cx[3] + tol;
    }

    /// <summary>
    /// Approximates a line drawing with at most DESENHO_MAX_RET axis-aligned rectangles in model
    /// cm. It marks every grid cell a segment passes through, merges consecutive cells in a row
    /// into runs, and stacks runs with the same x span in adjacent rows into rectangles. When there
    /// are too many rectangles, the cell size doubles and the whole pass repeats. An empty or null
    /// input gives an empty list.
    /// </summary>
    public static List<object?> DesenhoEmRetangulos(List<object?>? segs, double escala)
    {
        if (segs == null || segs.Count == 0)
        {
            return new List<object?>();
        }

        var lines = segs.Select(J.Seg).ToList();
        // At scale 50 the first cell is 1 * 50 / 10 = 5 cm.
        double cel = DESENHO_CELULA_MM * escala / 10.0;
        while (true)
        {
            var cel2 = new HashSet<(long cx, long cy)>();
            foreach (double[] ln1 in lines)
            {
                double x1 = ln1[0];
                double y1 = ln1[1];
                double x2 = ln1[2];
                double y2 = ln1[3];
                // Samples every half cell so a segment cannot skip over a cell. For example, a 20
                // cm line with 5 cm cells gives n = 8 and 9 samples. n is at least 1, so a
                // zero-length segment still marks its own cell.
                int n = Math.Max(1, (int)(Math.Max(Math.Abs(x2 - x1), Math.Abs(y2 - y1)) / (cel / 2.0)));
                for (int k = 0; k <= n; k++)
                {
                    double t = (double)k / n;
                    // Each sample becomes an integer cell key (cx, cy); the set removes repeats.
                    cel2.Add(((long)Py.FloorDiv(x1 + ((x2 - x1) * t), cel), (long)Py.FloorDiv(y1 + ((y2 - y1) * t), cel)));
                }
            }

            var porLinha = new Dictionary<long, List<long>>();
            foreach ((long cx, long cy) in cel2)
            {
                if (!porLinha.TryGetValue(cy, out List<long>? l))
                {
                    l = new List<long>();
                    porLinha[cy] = l;
                }

                l.Add(cx);
            }

            // Rows are taken in ascending y, and each row's x indices are sorted and split
            // wherever they are not consecutive. For example, cells 2, 3, 4 and 7 give the runs
            // 2..4 and 7..7.
            var corridas = new List<(long cy, long x0, long x1)>();
            foreach (long cyKey in porLinha.Keys.OrderBy(x => x))
            {
                List<long> xs = porLinha[cyKey].OrderBy(x => x).ToList();
                long xIni = xs[0];
                long xPrev = xs[0];
                for (int i = 1; i < xs.Count; i++)
                {
                    long xAtual = xs[i];
                    if (xAtual != xPrev + 1)
                    {
                        corridas.Add((cyKey, xIni, xPrev));
                        xIni = xAtual;
                    }

                    xPrev = xAtual;
                }

                corridas.Add((cyKey, xIni, xPrev));
            }

            // Open rectangles are keyed by their exact x span, and the value holds the first and
            // last row. A run extends one only if the same span ended in the row just below; a gap
            // or a differing span closes the old rectangle and opens a new one.
            var abertos = new OrdDict<(long x0, long x1), long[]>();
            var fechados = new List<((long x0, long x1) chave, long[] faixa)>();
            foreach ((long cy, long x0, long x1) in corridas)
            {
                (long x0, long x1) chave = (x0, x1);
                // For example, span (2,4) in rows 5 and 6 becomes rows [5,6]; if the span appears
                // again in row 8, [5,6] is closed and [8,8] is opened.
                if (abertos.TryGetValue(chave, out long[]? ativa) && ativa[1] == cy - 1)
                {
                    ativa[1] = cy;
                    continue;
                }

                if (abertos.TryGetValue(chave, out _))
                {
                    fechados.Add((chave, abertos[chave]));
                }

                abertos[chave] = new[] { cy, cy };
            }

            // Rectangles still open after the last row are closed as well.
            foreach (KeyValuePair<(long x0, long x1), long[]> kv in abertos)
            {
                fechados.Add((kv.Key, kv.Value));
            }

            if (fechados.Count <= DESENHO_MAX_RET)
            {
                return fechados.Select(r => (object?)new List<object?>
                {
                    // Cell indices become coordinates. The upper edges use index + 1 because cell
                    // k covers k*cel up to (k+1)*cel.
                    r.chave.x0 * cel, r.faixa[0] * cel, (r.chave.x1 + 1) * cel, (r.faixa[1] + 1) * cel
                }).ToList();
            }

            // Doubling the cell halves the resolution and merges neighbours, which lowers the
            // rectangle count on the next pass.
            cel *= 2;
        }
    }

    /// <summary>
    /// Sorts a copy. An odd count takes the middle value and an even count averages the two
    /// middles; for example, 1, 3, 4, 10 gives 3.5. The list must not be empty, and the only caller
    /// checks that.
    /// </summary>
    private static double Mediana(List<double> xs)
    {
        List<double> o = xs.OrderBy(x => x).ToList();
        int n = o.Count;
        if (n % 2 == 1)
        {
            return o[n / 2];
        }

        return (o[(n / 2) - 1] + o[n / 2]) / 2.0;
    }

    /// <summary>
    /// Builds the scene's tag list in two passes. The first pass learns, for each "tipo_id", the
    /// box offsets around the head point from tags that have a box, a head and no leader. The
    /// second pass emits every tag that has a box. It uses "cabeca_caixa" when present; for leader
    /// tags it predicts a head box from the learned offsets, or estimates one from the text size,
    /// and then clips it to the tag's full box. "origem_caixa" records which route produced the
    /// box.
    /// </summary>
    public static List<object?> TagsCabecaELeader(Dictionary<string, object?> d)
    {
        var offsPorTipo = new Dictionary<string, List<double[]>>(StringComparer.Ordinal);
        foreach (object? ot in J.Lista(d, "tags"))
        {
            Dictionary<string, object?> t = J.Obj(ot);
            if (!J.Verdade(J.Get(t, "caixa")) || !J.Verdade(J.Get(t, "cabeca")))
            {
                continue;
            }

            if (J.Verdade(J.Get(t, "tem_leader")) || !t.ContainsKey("tipo_id"))
            {
                continue;
            }

            var cx = J.Vet(t["caixa"]);
            var cab = J.Vet(t["cabeca"]);
            string tipoId = Py.Str(t["tipo_id"]);
            if (!offsPorTipo.TryGetValue(tipoId, out List<double[]>? lst))
            {
                lst = new List<double[]>();
                offsPorTipo[tipoId] = lst;
            }

            // Stores the box corners relative to the head point, so a learned offset can be moved
            // to any other head of the same type.
            lst.Add(new[] { cx[0] - cab[0], cx[1] - cab[1], cx[2] - cab[0], cx[3] - cab[1] });
        }

        var tags = new List<object?>();
        // Reads the scale here because the text-size estimate must turn paper mm into model cm.
        double fator = J.Num(d["escala"]);
        foreach (object? ot in J.Lista(d, "tags"))
        {
            Dictionary<string, object?> t = J.Obj(ot);
            object? cxRaw = J.Get(t, "caixa");
            if (!J.Verdade(cxRaw))
            {
                continue;
            }

            var cx = J.Vet(cxRaw);
            var tag = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["caixa"] = cxRaw, ["texto"] = J.Get(t, "texto", ""), ["origem_caixa"] = "bbox"
            };
            if (J.Verdade(J.Get(t, "cabeca_caixa")))
            {
                tag["caixa"] = t["cabeca_caixa"];
                tag["origem_caixa"] = "cabeca";
            }
            else if (J.Verdade(J.Get(t, "tem_leader")) && J.Verdade(J.Get(t, "cabeca")) && t.ContainsKey("leader_segs"))
            {
                var cab = J.Vet(t["cabeca"]);
                double[]? nova = null;
                string? tipoId = t.ContainsKey("tipo_id") ? Py.Str(t["tipo_id"]) : null;
                if (tipoId != null && offsPorTipo.TryGetValue(tipoId, out List<double[]>? offs) && offs.Count > 0)
                {
                    // Takes the median of each of the four offsets separately, so one odd sample
                    // does not skew the box; the result need not match any single tag.
                    double[] off = Enumerable.Range(0, 4).Select(k => Mediana(offs.Select(a => a[k]).ToList())).ToArray();
                    nova = new[] { cab[0] + off[0], cab[1] + off[1], cab[0] + off[2], cab[1] + off[3] };
                    tag["origem_caixa"] = "cabeca pelo tipo";
                }
                else
                {
                    // Text-size estimate. At scale 50 the height is 2.5 * 50 / 10 = 12.5 cm. With
                    // "ABC" the longest line has 3 characters, so the width is (0.6 * 3 + 0.4) *
                    // 12.5 = 27.5 cm, centred on the head. Missing text is sized as six
                    // characters.
                    double alt = ALTURA_TAG_MM * fator / 10.0;
                    object? txtBruto = J.Get(t, "texto");
                    string txt = J.Verdade(txtBruto) ? Py.Str(txtBruto) : "XXXXXX";
                    int nMax = Math.Max(1, txt.Split('\n').Max(x => x.Length));
                    double largura = (0.6 * nMax + 0.4) * alt;
                    nova = new[] { cab[0] - (largura / 2.0), cab[1] - (alt / 2.0), cab[0] + (largura / 2.0), cab[1] + (alt / 2.0) };
                    tag["origem_caixa"] = "cabeca estimada pelo texto";
                }

                // Clips the predicted head box to the tag's overall box so the result never
                // reaches outside it.
                nova = new[]
                {
                    Math.Max(nova![0], cx[0]), Math.Max(nova[1], cx[1]), Math.Min(nova[2], cx[2]), Math.Min(nova[3], cx[3])
                };
                // Only a box with positive width and height replaces "caixa"; otherwise the tag
                // keeps its original box and is labelled "bbox" again.
                if (nova[2] > nova[0] && nova[3] > nova[1])
                {
                    tag["caixa"] = nova.Select(v => (object?)v).ToList();
                }
                else
                {
                    tag["origem_caixa"] = "bbox";
                }
            }

            if (J.Verdade(J.Get(t, "leader_segs")))
            {
                tag["leaders"] = t["leader_segs"];
            }

            if (t.ContainsKey("id"))
            {
                tag["tag_id"] = t["id"];
            }

            tags.Add(tag);
        }

        return tags;
    }

    /// <summary>
    /// Returns the explicit box when there is one. Otherwise it returns the bounding box of the
    /// dimension line points and the segment text positions, or null when neither exists, and the
    /// caller then skips that entry.
    /// </summary>
    private static List<object?>? CaixaCotaExistente(Dictionary<string, object?> x)
    {
        if (J.Verdade(J.Get(x, "caixa")))
        {
            return J.Lista(x["caixa"]);
        }

        var pontos = new List<double[]>();
        foreach (object? p in J.Lista(x, "linha"))
        {
            pontos.Add(J.Vet(p));
        }

        foreach (object? s in J.Lista(x, "segmentos"))
        {
            Dictionary<string, object?> o = J.Obj(s);
            if (J.Verdade(J.Get(o, "pos_texto")))
            {
                pontos.Add(J.Vet(o["pos_texto"]));
            }
        }

        if (pontos.Count == 0)
        {
            return null;
        }

        return new List<object?> { pontos.Min(q => q[0]), pontos.Min(q => q[1]), pontos.Max(q => q[0]), pontos.Max(q => q[1]) };
    }

    private static string Fmt(double v) => Py.Str(v);

    /// <summary>
    /// Used only to print the view window coordinates in the warning text, each formatted through
    /// Py.RoundInt.
    /// </summary>
    private static string ListaRedonda(double[] v) => "[" + string.Join(", ", v.Select(x => Py.RoundInt(x)))
        + "]";

    /// <summary>
    /// Keeps only the first two coordinates of a point.
    /// </summary>
    private static List<object?> L2(double[] p) => new() { p[0], p[1] };

    /// <summary>
    /// Checks that the exported view window really holds the elements. If fewer than half of the
    /// element box centres fall inside it, the window is replaced by the extent of all boxes padded
    /// by 100 on every side, and a warning is set. For example, 4 of 10 centres inside triggers the
    /// replacement, while 5 of 10 does not. With no boxes the window is kept.
    /// </summary>
    public static double[] JanelaDaPlanta(Dictionary<string, object?> d, out string? aviso)
    {
        aviso = null;
        double[] lv = J.Vet(d["limite_vista"]);
        // Keeps the original window for the warning message, since lv may be replaced.
        var limc = (double[])lv.Clone();
        var caixas = J.Lista(d, "elementos").Select(x => J.Obj(x)).Where(e => J.Verdade(J.Get(e, "caixa"))).Select(e => J.Vet(e["caixa"])).ToList();
        int nDentro = caixas.Count(b => lv[0] <= ((b[0] + b[2]) / 2) && ((b[0] + b[2]) / 2) <= lv[2] && lv[1] <= ((b[1] + b[3]) / 2) && ((b[1] + b[3]) / 2) <= lv[3]);
        if (caixas.Count > 0 && nDentro < (0.5 * caixas.Count))
        {
            lv = new[] { caixas.Min(b => b[0]) - 100, caixas.Min(b => b[1]) - 100, caixas.Max(b => b[2]) + 100, caixas.Max(b => b[3]) + 100 };
            aviso = "[VISTA] recorte exportado " + ListaRedonda(limc) + " nao contem " + (caixas.Count - nDentro)
                + " de " + caixas.Count + " elementos: usada a extensao deles " + ListaRedonda(lv);
        }

        return lv;
    }

    /// <summary>
    /// Main entry point. A string is parsed with JsonSimples; any other value goes straight to
    /// J.Obj. The optional DWG wall detector is only passed on to ParedesCena.FacesDwg. A root that
    /// comes back null raises ArgumentException.
    /// </summary>
    public static CenaCotas Converter(object? exportRevit, Func<IList<object?>, IList<Dictionary<string, object?>>>? detectorParedesDwg = null)
    {
        string? textoExport = exportRevit as string;
        Dictionary<string, object?>? raiz = textoExport != null ? J.Obj(JsonSimples.Parse(textoExport)) : J.Obj(exportRevit);
        if (raiz == null)
        {
            throw new ArgumentException("export do Revit: esperava um objeto JSON");
        }

        // Both "corte" and "elevacao" follow the section path; any other value, or none, follows
        // the plan path.
        string tipoVista = J.Get(raiz, "tipo_vista") as string is "corte" or "elevacao" ? "corte" : "planta";
        double escala = J.Num(raiz["escala"]);
        var elementos = J.Lista(raiz, "elementos");
        var excl = new List<object?>();
        string? avisoJanela = null;
        double[] lv = tipoVista == "planta" ? JanelaDaPlanta(raiz, out avisoJanela) : (double[])J.Vet(raiz["limite_vista"]).Clone();

        // Records [id, reason] in excl, the same list later stored as cena["excluidos"], so
        // exclusions added after that assignment still reach the scene. One element may appear
        // several times.
        void Pla(string id, string motivo) => excl.Add(new List<object?> { id, motivo });

        // Appends the point and its origin to the parallel lists "pontos" and "origens", creating
        // them on first use, so entry k of one matches entry k of the other. It also marks the
        // registry to be dimensioned.
        void PorPonto(Dictionary<string, object?> reg, double[] ponto, Dictionary<string, object?> origem)
        {
            if (!reg.TryGetValue("pontos", out object? pontos))
            {
                pontos = new List<object?>();
                reg["pontos"] = pontos;
            }

            ((List<object?>)pontos!).Add(L2(ponto));
            if (!reg.TryGetValue("origens", out object? origens))
            {
                origens = new List<object?>();
                reg["origens"] = origens;
            }

            ((List<object?>)origens!).Add(origem);
            reg["cotar"] = true;
        }

        var cena = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["nome"] = Py.Str(J.Get(raiz, "projeto")) + "__" + Py.Str(J.Get(raiz, "vista")),
            ["tipo_vista"] = tipoVista,
            ["tipo_cota"] = CotaParelio(),
            ["limite_vista"] = lv.Select(v => (object?)v).ToList(),
            ["elementos"] = new List<object?>(),
            ["tubos_obstaculo"] = new List<object?>(),
            ["tags"] = new List<object?>(),
            ["anotacoes"] = new List<object?>(),
            ["descricao"] = Py.Str(J.Get(raiz, "projeto")) + " | " + Py.Str(J.Get(raiz, "vista")) + " | 1:" + Fmt(escala)
        };
        // Both aliases point at lists stored inside cena, so adding to them fills the scene
        // directly.
        var out_ = (List<object?>)cena["elementos"]!;
        var tubosObs = (List<object?>)cena["tubos_obstaculo"]!;
        var log_ = new List<string>();
        if (tipoVista == "corte")
        {
            var lvc = lv;
            // Keeps only levels whose height "v" lies within the window's vertical range with 5 cm
            // of slack, and renames "v" to "y" for the scene.
            cena["niveis"] = J.Lista(raiz, "niveis").Select(x => J.Obj(x))
                .Where(n => lvc[1] - 5 <= J.Num(n["v"]) && J.Num(n["v"]) <= lvc[3] + 5)
                .Select(n => (object?)new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["nome"] = n["nome"], ["id"] = J.Get(n, "id"), ["y"] = n["v"], ["cabeca"] = "fora"
                }).ToList();
        }
        else
        {
            // Plan walls come from the Revit walls and, when the export has DWG lines, also from
            // faces detected in those lines inside the window.
            var faces = ParedesCena.FacesRevit(J.Verdade(J.Get(raiz, "paredes")) ? J.Lista(raiz, "paredes") : new List<object?>());
            var logParedesEx = new List<string>();
            if (J.Verdade(J.Get(raiz, "linhas_dwg")))
            {
                List<Dictionary<string, object?>> dxf = ParedesCena.FacesDwg(J.Lista(raiz, "linhas_dwg"), detectorParedesDwg, lv, logParedesEx);
                faces.AddRange(dxf);
            }

            // Log order is the window warning first, then the wall messages; the column summary is
            // appended later.
            if (avisoJanela != null)
            {
                log_.Add(avisoJanela);
            }

            log_.AddRange(logParedesEx);
            cena["log_paredes"] = log_.Select(x => (object?)x).ToList();
            if (faces.Count > 0)
            {
                (List<object?> refs, List<object?> caixas) = ParedesCena.ReferenciasECaixas(faces);
                cena["referencias"] = refs;
                cena["paredes"] = caixas;
                cena["faces_parede"] = faces.Select(f => (object?)f).ToList();
                cena["ref_por_cobertura"] = true;
                cena["origens_parede"] = faces.Select(f => Py.Str(f["origem"])).Distinct(StringComparer.Ordinal)
                    .OrderBy(x => x, StringComparer.Ordinal).Select(x => (object?)x).ToList();
            }

            // This flag is true exactly when no wall face was found.
            cena["entre_si"] = faces.Count == 0;
        }

        cena["excluidos"] = excl;
        var rascunho = new List<(Dictionary<string, object?> reg, double[] p, Dictionary<string, object?> origem)>();
        HashSet<string> sisVista = tipoVista == "planta" ? SistemasNaVista(raiz) : new HashSet<string>(StringComparer.Ordinal);
        var pontosPeca = new Dictionary<string, object?>(StringComparer.Ordinal);
        cena["pontos_peca"] = pontosPeca;
        // Elements without a box are skipped silently; they get no registry and no exclusion
        // entry.
        foreach (object? eRaw in elementos)
        {
            Dictionary<string, object?> e = J.Obj(eRaw);
            if (!J.Verdade(J.Get(e, "caixa")))
            {
                continue;
            }

            string cat = Py.Str(e["categoria"]);
            string eid = Py.Str(e["id"]);
            var caixa = J.Vet(e["caixa"]);
            // Unknown categories are stored as "conexoes", but the local cat keeps the exported
            // value, so such elements match none of the branches below and stay with cotar false.
            var reg = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["id"] = eid, ["categoria"] = cat == "pecas" || cat == "acessorios" || cat == "conexoes" ? cat : "conexoes",
                ["familia"] = J.Get(e, "familia", ""), ["sistema"] = J.Get(e, "sistema", ""),
                ["caixa"] = e["caixa"], ["cotar"] = false
            };
            out_.Add(reg);
            if (J.Verdade(J.Get(e, "desenho")))
            {
                reg["desenho"] = e["desenho"];
            }

            // True when the export carries the "desenho_linhas" key but its value fails J.Verdade;
            // pieces and accessories in that state are excluded further down.
            bool desenhoLin = e.ContainsKey("desenho_linhas") && !J.Verdade(e["desenho_linhas"]);
            if (J.Verdade(J.Get(e, "desenho_linhas")))
            {
                reg["desenho_linhas"] = e["desenho_linhas"];
                // A drawing rebuilt from lines replaces any "desenho" copied just above.
                reg["desenho"] = DesenhoEmRetangulos(J.Lista(e["desenho_linhas"]), escala);
            }

            if (J.Get(e, "nivel_id") != null)
            {
                reg["nivel_ref"] = e["nivel_id"];
            }
            else if (J.Verdade(J.Get(e, "nivel")))
            {
                reg["nivel_ref"] = e["nivel"];
            }

            // Plan gutters (family name containing "calha", any case) are dimensioned along both
            // long sides of their box. For example, box 0,0,100,20 is wider than tall, so the two
            // segments are y=0 and y=20 from x=0 to x=100.
            if (tipoVista == "planta" && cat == "pecas" && Py.Str(J.Get(e, "familia", "")).IndexOf("calha", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                reg["categoria"] = "calhas";
                double x0 = caixa[0], y0 = caixa[1], x1 = caixa[2], y1 = caixa[3];
                bool comprida = (x1 - x0) >= (y1 - y0);
                List<object?> s1 = comprida ? new() { J.Par(x0, y0), J.Par(x1, y0) } : new() { J.Par(x0, y0), J.Par(x0, y1) };
                List<object?> s2 = comprida ? new() { J.Par(x0, y1), J.Par(x1, y1) } : new() { J.Par(x1, y0), J.Par(x1, y1) };
                reg["segmento"] = s1;
                reg["cotar"] = true;
                // The second registry is a shallow copy made after the category and cotar were
                // set, so it shares them and differs only in "segmento".
                out_.Add(new Dictionary<string, object?>(reg, StringComparer.Ordinal) { ["segmento"] = s2 });
            }
            else if ((cat == "pecas" || cat == "acessorios") && desenhoLin)
            {
                // The registry already added to the output stays there with cotar false; only its
                // points are skipped.
                Pla(eid, "familia sem nenhuma curva desenhada nesta vista (export v2)");
                continue;
            }
            else if (cat == "pecas" && !TemDesenho(caixa))
            {
                Pla(eid, "peca sem desenho na vista (caixa < 0,5 cm)");
            }
            else if (cat == "pecas")
            {
                if (tipoVista == "corte")
                {
                    (List<(double[] p, int i)> val, List<(double[] p, int i)> invalidos) = ConectoresValidos(raiz, e);
                    foreach ((double[] p, List<int> idx) in Dedupe(val))
                    {
                        rascunho.Add((reg, p, new Dictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["elem"] = eid, ["tipo"] = "conector", ["conector"] = (double)idx[0],
                            ["conectores"] = idx.Select(i => (object?)(double)i).ToList()
                        }));
                    }

                    foreach (var _ in invalidos)
                    {
                        Pla(eid, "conector de outro sistema / sem elemento visivel (D-800)");
                    }

                    continue;
                }

                // Planta: tupla com Item2 = conector real ou marcador -1 (ponto gerado)
                (List<(double[] p, int i)> pontos, string? por) = PontosPecaPlanta(raiz, e, sisVista);
                // pontos_peca records, per piece id, which rule supplied its plan points; pieces
                // with no points get no entry.
                if (por != null)
                {
                    pontosPeca[eid] = por;
                }

                foreach ((double[] p, int idx) in pontos)
                {
                    var sourceReg = new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["elem"] = eid, ["tipo"] = "local"
                    };
                    // Index -1 marks the "local" rule, which keeps the plain "local" origin; real
                    // connector indices get a connector origin carrying the rule name.
                    if (idx >= 0)
                    {
                        sourceReg = new Dictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["elem"] = eid, ["tipo"] = "conector", ["conector"] = (double)idx,
                            ["conectores"] = new List<object?> { (double)idx }, ["por"] = por
                        };
                    }

                    rascunho.Add((reg, p, sourceReg));
                }
            }
            else if (cat == "acessorios" && !desenhoLin)
            {
                (List<(double[] p, int i)> val, List<(double[] p, int i)> _) = ConectoresValidos(raiz, e);
                // Accessory checks run in order: a tiny box, then no connected connector, then a
                // "local" point inside the box (with 0.5 cm margin). Failing all of these, the
                // centroid of the connected connectors is used, and an exclusion note is still
                // logged even though the point is kept.
                if (!TemDesenho(caixa))
                {
                    Pla(eid, "acessorio sem desenho na vista (caixa < 0,5 cm)");
                }
                else if (val.Count == 0)
                {
                    Pla(eid, "acessorio sem conector ligado a algo visivel (D-800)");
                }
                else if (J.Verdade(J.Get(e, "local")) && DentroCx(J.Vet(e["local"]), caixa))
                {
                    rascunho.Add((reg, J.Vet(e["local"]), new Dictionary<string, object?>(StringComparer.Ordinal) { ["elem"] = eid, ["tipo"] = "local" }));
                }
                else
                {
                    // Centroid example: connectors at (0,0), (10,0) and (10,10) give (6.67, 3.33).
                    double cx = 0, cy = 0;
                    foreach ((double[] p, int i) in val)
                    {
                        cx += p[0];
                    }

                    foreach ((double[] p, int i) in val)
                    {
                        cy += p[1];
                    }

                    rascunho.Add((
                        reg,
                        new[] { cx / val.Count, cy / val.Count },
                        new Dictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["elem"] = eid, ["tipo"] = "centro_conectores",
                            ["conectores"] = val.Select(v => (object?)(double)v.i).ToList()
                        }
                    ));
                    Pla(eid, "origem fora da caixa: medido no centro dos conectores validos");
                }
            }
        }

        // The presence of "colunas_fonte" switches column detection from the vertical-span rule to
        // each tube's own "coluna" flag.
        bool fonteCol = J.Get(raiz, "colunas_fonte") != null;
        int nColsSub = 0;
        foreach (object? tx in J.Lista(raiz, "tubos"))
        {
            Dictionary<string, object?> t = J.Obj(tx);
            double[] seg = J.Seg(t["seg"]);
            double x0 = seg[0], y0 = seg[1], x1 = seg[2], y1 = seg[3];
            // Length of the tube projected into the view; a vertical tube in plan has length close
            // to zero.
            double comp = Math.Pow(Math.Pow(x1 - x0, 2) + Math.Pow(y1 - y0, 2), 0.5);
            string tid = Py.Str(t["id"]);
            var reg = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["id"] = tid, ["sistema"] = J.Get(t, "sistema", ""), ["segmento"] = t["seg"],
                ["diam_mm"] = J.Get(t, "diam_mm", 25.0)
            };
            // Without "z_cm" the tube is treated as having no vertical span.
            var z = t.ContainsKey("z_cm") ? J.Vet(t["z_cm"]) : new[] { 0.0, 0.0 };
            // In a section every tube is an obstacle. An end-on tube with at most 2 cm of height
            // change gets a crossing point at its midpoint. A tube at least 10 cm long, with a
            // vertical drift under 0.5 and at most 2 cm of z change, gets an axis point. All other
            // tubes are obstacles only.
            if (tipoVista == "corte")
            {
                tubosObs.Add(reg);
                if (comp < TUBO_ATRAVESSA_MAX_CM && Math.Abs(z[1] - z[0]) <= 2.0)
                {
                    var reg2 = new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["id"] = tid, ["categoria"] = "tubos", ["sistema"] = J.Get(t, "sistema", ""), ["cotar"] = true
                    };
                    out_.Add(reg2);
                    rascunho.Add((reg2, new[] { (x0 + x1) / 2, (y0 + y1) / 2 }, new Dictionary<string, object?>(StringComparer.Ordinal) { ["elem"] = tid, ["tipo"] = "tubo_atravessa" }));
                }
                else if (comp >= TUBO_CORTE_LADO_MIN_CM && Math.Abs(y1 - y0) < 0.5 && Math.Abs(z[1] - z[0]) <= 2.0)
                {
                    var reg2 = new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["id"] = tid, ["categoria"] = "tubos", ["sistema"] = J.Get(t, "sistema", ""), ["cotar"] = true
                    };
                    out_.Add(reg2);
                    rascunho.Add((reg2, new[] { (x0 + x1) / 2, (y0 + y1) / 2 }, new Dictionary<string, object?>(StringComparer.Ordinal) { ["elem"] = tid, ["tipo"] = "eixo_tubo" }));
                }

                continue;
            }

            // Long plan tubes join the output as dimensionable tubes carrying their segment, get
            // no draft point, and are not obstacles.
            if (comp >= TUBO_PLANTA_MIN_CM)
            {
                reg["categoria"] = "tubos";
                out_.Add(reg);
                continue;
            }

            // Plan tubes from 1 cm up to 50 cm are obstacles only; shorter ones may still qualify
            // as columns below.
            tubosObs.Add(reg);
            if (comp >= TUBO_ATRAVESSA_MAX_CM)
            {
                continue;
            }

            // For example, under the fallback rule a 0.3 cm tube with z from 0 to 300 has a 300 cm
            // span, which is at least 50, so it counts as a column.
            bool coluna = fonteCol ? J.Verdade(J.Get(t, "coluna")) : Math.Abs(z[1] - z[0]) >= COLUNA_DZ_MIN_CM;
            if (!coluna)
            {
                continue;
            }

            nColsSub++;
            var regc = new Dictionary<string, object?>(StringComparer.Ordinal) { ["id"] = tid, ["categoria"] = "colunas", ["sistema"] = J.Get(t, "sistema", ""), ["cotar"] = true };
            out_.Add(regc);
            rascunho.Add((regc, new[] { (x0 + x1) / 2, (y0 + y1) / 2 }, new Dictionary<string, object?>(StringComparer.Ordinal) { ["elem"] = tid, ["tipo"] = "tubo_atravessa" }));
        }

        if (tipoVista == "planta")
        {
            log_.Add(fonteCol
                ? "[COLUNAS] vem do 05.1 (" + Py.Str(J.Get(raiz, "colunas_fonte")) + "): " + nColsSub + " coluna(s) vista(s) como ponto"
                : "[COLUNAS] SUBSTITUTA (cena sem as colunas do 05.1): regra antiga, tubo-ponto que sobe/desce >= "
                    + Py.F(COLUNA_DZ_MIN_CM, 0) + " cm: " + nColsSub);
        }

        // Removes duplicate points. Sorting on "not a piece" puts false first, so pieces come
        // before everything else and otherwise keep their order. A piece or accessory point within
        // 1 cm of an accepted point from a different id is dropped, so pieces win over accessories
        // at the same spot. Points from the same id never block each other.
        var aceitos = new List<(Dictionary<string, object?> reg, double[] p)>();
        var resto = new List<(Dictionary<string, object?> reg, double[] p, Dictionary<string, object?> origem)>();
        foreach ((Dictionary<string, object?> reg, double[] p, Dictionary<string, object?> origem) in rascunho.OrderBy(x => Py.Str(x.reg["categoria"]) != "pecas"))
        {
            string c = Py.Str(reg["categoria"]);
            if (c == "pecas" || c == "acessorios")
            {
                if (Perto(p, aceitos.Where(u => Py.Str(u.reg["id"]) != Py.Str(reg["id"])).Select(u => u.p), 1.0))
                {
                    Pla(Py.Str(reg["id"]), "mesmo ponto ja cotado por outra peca/acessorio");
                    continue;
                }

                aceitos.Add((reg, p));
            }

            resto.Add((reg, p, origem));
        }

        // Second pass: a tube or column point within 1 cm of any accepted piece or accessory point
        // is dropped, because that spot already belongs to the piece.
        rascunho = new List<(Dictionary<string, object?> reg, double[] p, Dictionary<string, object?> origem)>();
        foreach ((Dictionary<string, object?> reg, double[] p, Dictionary<string, object?> origem) in resto)
        {
            string c = Py.Str(reg["categoria"]);
            if ((c == "tubos" || c == "colunas") && Perto(p, aceitos.Select(u => u.p), 1.0))
            {
                Pla(Py.Str(reg["id"]), "tubo chega no ponto da peca/acessorio: o ponto e da peca");
                continue;
            }

            rascunho.Add((reg, p, origem));
        }

        if (tipoVista == "corte")
        {
            List<Dictionary<string, object?>> nvs = J.Lista(cena["niveis"]).Select(x => J.Obj(x))
                .OrderBy(n => J.Num(n["y"])).ToList();
            // Returns the highest level at or below v + 0.5, since nvs is sorted ascending and the
            // last match wins. For example, with levels at 0 and 300, v = 299.6 resolves to the
            // 300 level.
            Dictionary<string, object?>? PlanoDe(double v)
            {
                Dictionary<string, object?>? acima = null;
                foreach (Dictionary<string, object?> n in nvs)
                {
                    if (J.Num(n["y"]) <= v + 0.5)
                    {
                        acima = n;
                    }
                }

                return acima;
            }

            // Counts pieces and accessories per level by height; levels with at least one of them
            // become the expected levels.
            var conta = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach ((Dictionary<string, object?> reg, double[] p, Dictionary<string, object?> _) in rascunho)
            {
                Dictionary<string, object?>? piv = PlanoDe(p[1]);
                string cat = Py.Str(reg["categoria"]);
                if (piv != null && (cat == "pecas" || cat == "acessorios"))
                {
                    string pnome = Py.Str(piv["nome"]);
                    conta[pnome] = (conta.TryGetValue(pnome, out int pnVal) ? pnVal : 0) + 1;
                }
            }

            var esperados = nvs.Where(n => conta.TryGetValue(Py.Str(n["nome"]), out int v) && v > 0).ToList();
            // Resolves an explicit level reference by matching it against either the level name or
            // its id, taking the first match.
            Dictionary<string, object?>? PlanoDoIndice(Dictionary<string, object?> reg)
            {
                object? r = J.Get(reg, "nivel_ref");
                if (r == null)
                {
                    return null;
                }

                string rref = Py.Str(r);
                foreach (Dictionary<string, object?> n in nvs)
                {
                    if (rref == Py.Str(n["nome"]) || rref == Py.Str(J.Get(n, "id", "")))
                    {
                        return n;
                    }
                }

                return null;
            }

            // Rewrites each explicit reference to the level name and adds that level to the
            // expected set. Contains compares dictionary references, which works because every
            // level object comes from nvs.
            foreach ((Dictionary<string, object?> reg, double[] _, Dictionary<string, object?> _) in rascunho)
            {
                Dictionary<string, object?>? plano = PlanoDoIndice(reg);
                if (plano != null)
                {
                    reg["nivel_ref"] = plano["nome"];
                    if (!esperados.Contains(plano))
                    {
                        esperados.Add(plano);
                    }
                }
            }

            esperados = esperados.OrderBy(n => J.Num(n["y"])).ToList();

            // Keeps points inside the window, edges included. A point's level is its explicit
            // reference if that resolves, or else the level found by height. When expected levels
            // exist, points on any other level, or on none, are excluded. References that do not
            // resolve are removed from the registry.
            foreach ((Dictionary<string, object?> reg, double[] p, Dictionary<string, object?> origem) in rascunho)
            {
                if (lv[0] <= p[0] && p[0] <= lv[2] && lv[1] <= p[1] && p[1] <= lv[3])
                {
                    Dictionary<string, object?>? piv = PlanoDoIndice(reg);
                    Dictionary<string, object?>? planoExato = piv ?? PlanoDe(p[1]);
                    if (piv == null)
                    {
                        reg.Remove("nivel_ref");
                    }

                    if (esperados.Count > 0 && (planoExato == null || !esperados.Contains(planoExato)))
                    {
                        Pla(Py.Str(reg["id"]), "abaixo do piso de referencia da vista (enterrado sob o piso, nivel sem ponto de uso)");
                        continue;
                    }

                    PorPonto(reg, p, origem);
                }
                else
                {
                    Pla(Py.Str(reg["id"]), "fora do recorte visivel");
                }
            }

            // The scene keeps only the expected levels, but only when there are some; otherwise it
            // keeps all levels within the window.
            if (esperados.Count > 0)
            {
                cena["niveis"] = esperados.Select(n => (object?)n).ToList();
            }
        }
        else
        {
            foreach ((Dictionary<string, object?> reg, double[] p, Dictionary<string, object?> origem) in rascunho)
            {
                PorPonto(reg, p, origem);
            }
        }

        // Tube registries that have neither a segment nor any point, such as a section tube whose
        // point was dropped above, are switched off.
        foreach (object? oRaw in out_)
        {
            Dictionary<string, object?> reg = J.Obj(oRaw);
            if (reg.TryGetValue("categoria", out object? cat) && Py.Str(cat) == "tubos"
                && !reg.ContainsKey("segmento") && !J.Verdade(J.Get(reg, "pontos")))
            {
                reg["cotar"] = false;
            }
        }

        cena["tags"] = TagsCabecaELeader(raiz);
        // Existing dimensions and texts are passed on as boxes with a style label; entries without
        // a box are skipped.
        var moveis = new List<object?>();
        foreach (object? xr in J.Lista(raiz, "cotas_existentes"))
        {
            var caixaX = CaixaCotaExistente(J.Obj(xr));
            if (caixaX != null)
            {
                moveis.Add(new Dictionary<string, object?>(StringComparer.Ordinal) { ["caixa"] = caixaX, ["estilo"] = "cota_existente" });
            }
        }

        foreach (object? xr in J.Lista(raiz, "textos"))
        {
            Dictionary<string, object?> x = J.Obj(xr);
            if (J.Verdade(J.Get(x, "caixa")))
            {
                moveis.Add(new Dictionary<string, object?>(StringComparer.Ordinal) { ["caixa"] = x["caixa"], ["estilo"] = "texto_existente" });
            }
        }

        cena["moveis"] = moveis;
        // The scale is truncated to an integer for CenaCotas, for example 50.0 becomes 50. The
        // collected log is copied into the scene afterwards.
        var cenaFinal = new CenaCotas(cena, (int)escala);
        cenaFinal.LogConversor.AddRange(log_);
        return cenaFinal;
    }
}
