namespace Artemis.BackEnd.Detalhamento;

using System;
using System.Linq;

// Plantas do PROJETO para os níveis cortados pelos cortes/3D do lote que não têm planta
// no próprio lote: filtradas por disciplina e por tubo oculto, ordenadas por elevação e
// limitadas por teto total e por nível. Função silenciosa: na falha devolve lista vazia.
public static class PreNomesDoProjeto
{
    // Chave de configuração do pré-nome pelas plantas do projeto.
    public const string CHAVE = "dv_coluna_prenomear_projeto";

    // TETO total de plantas devolvidas por chamada.
    public const string CHAVE_MAX = "dv_coluna_prenomear_projeto_max";

    // TETO POR NÍVEL: mantém a variedade de pavimentos até cobrir o teto total.
    public const string CHAVE_MAX_NIVEL = "dv_coluna_prenomear_projeto_por_nivel";

    // FOLGA da faixa do corte: 0,5 m (1,6404 ft) recortada de cada ponta finita da faixa.
    public const double FOLGA_FT = 1.6404199475065615d;

    /// <summary>
    /// Motor PURO: os NÍVEIS (índices em `elevacoes`, CRESCENTE) alcançados por alguma
    /// faixa Z. O nível i ocupa [cota_i, cota_(i+1)); o primeiro começa em −∞ e o último vai
    /// até +∞. Faixas [zMin,zMax] nas unidades das cotas (±∞ = sem caixa); faixas nulas,
    /// curtas, com NaN ou invertidas são ignoradas. A `folga` encolhe as pontas finitas; se
    /// a faixa inverter, adota-se o ponto médio. Cada nível aparece no máximo uma vez.
    /// </summary>
    public static System.Collections.Generic.List<int> NiveisDasFaixas(
        System.Collections.Generic.IList<double> elevacoes,
        System.Collections.Generic.IList<double[]> faixas, double folga = 0.0)
    {
        var nv = new System.Collections.Generic.List<int>();
        if (elevacoes == null || faixas == null) return nv;
        var faixas2 = new System.Collections.Generic.List<double[]>(faixas.Count);
        foreach (double[] f in faixas)
        {
            // Inverted ranges are dropped before the margin is applied; a range inverted only by
            // the margin is kept and collapsed below.
            if (f == null || f.Length < 2 || double.IsNaN(f[0]) || double.IsNaN(f[1])
                || f[0] > f[1]) continue;
            double a = double.IsInfinity(f[0]) ? f[0] : f[0] + folga;
            double b = double.IsInfinity(f[1]) ? f[1] : f[1] - folga;
            // Example: range [10, 11] with margin 1.64 gives a = 11.64 and b = 9.36, so both
            // become the midpoint 10.5 and the range still marks one level.
            if (a > b) { a = b = (f[0] + f[1]) / 2.0; }   // empate após o recorte: ponto médio
            faixas2.Add(new double[] { a, b });
        }
        for (int i = 0; i < elevacoes.Count; i++)
        {
            // The lowest level starts at minus infinity, so a range below every elevation is still
            // attributed to level 0 rather than dropped.
            double lo = i == 0 ? double.NegativeInfinity : elevacoes[i];
            double hi = i + 1 < elevacoes.Count ? elevacoes[i + 1] : double.PositiveInfinity;
            foreach (double[] f in faixas2)
            {
                // The upper bound is exclusive and the lower inclusive: with elevations 0 and 10,
                // a range touching exactly 10 belongs to level 1 only.
                if (f[0] < hi && f[1] >= lo) { nv.Add(i); break; }   // 1 por nível
            }
        }
        return nv;
    }

    /// <summary>
    /// Aplica o TETO sobre o nível de cada item: o mesmo nível entra até `porNivel` vezes
    /// (0 = sem teto por nível), o total para em `total` (0 = sem teto total). Devolve os
    /// ÍNDICES aprovados, em ordem. Silencioso: lista nula rende lista vazia.
    /// </summary>
    public static System.Collections.Generic.List<int> Teto(
        System.Collections.Generic.IList<long> nivelDeCada, int total, int porNivel)
    {
        var keep = new System.Collections.Generic.List<int>();
        if (nivelDeCada == null) return keep;
        var porN = new System.Collections.Generic.Dictionary<long, int>();
        for (int i = 0; i < nivelDeCada.Count; i++)
        {
            // The total cap is checked before the level cap, so items past the total are never
            // counted against their level.
            if (total > 0 && keep.Count >= total) break;
            // TryGetValue leaves c at 0 for a level not seen yet.
            int c; porN.TryGetValue(nivelDeCada[i], out c);
            // Example: levels [A, A, A, B], total 3, porNivel 2 keeps indices 0, 1 and 3; the
            // third A is skipped and B still fits.
            if (porNivel <= 0 || c < porNivel) { porN[nivelDeCada[i]] = c + 1; keep.Add(i); }
        }
        return keep;
    }

    // Planta INTEIRA: vista de projeto NÃO-template, type==FloorPlan, com GenLevel, não
    // dependente e com o parâmetro de fase vazio. Leituras blindadas: falha não exclui.
    private static bool PlantaInteira(Autodesk.Revit.DB.ViewPlan vp)
    {
        if (vp == null || vp.IsTemplate || vp.ViewType != Autodesk.Revit.DB.ViewType.FloorPlan
            || vp.GenLevel == null) return false;
        try
        {
            // A dependent view has a valid primary view id; if the read throws, the view is
            // treated as not dependent.
            if (vp.GetPrimaryViewId() != Autodesk.Revit.DB.ElementId.InvalidElementId) return false;
        }
        catch { }
        // Parâmetro ausente → string vazia.
        try
        {
            var prob = vp.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.VIEWER_PHASE);
            // Any non-blank phase value excludes the view; a missing parameter counts as blank.
            if (!string.IsNullOrWhiteSpace(prob != null ? prob.AsString() : null)) return false;
        }
        catch { }
        return true;
    }

    /// <summary>
    /// Devolve as plantas inteiras do PROJETO (fora do lote) dos níveis cortados pelos
    /// cortes/3D do lote e sem planta no lote, ordenadas por elevação e nome, dentro do
    /// teto. `resumo` = contagens da seleção.
    /// </summary>
    public static System.Collections.Generic.List<Autodesk.Revit.DB.View> Plantas(
        Autodesk.Revit.DB.Document doc, System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.View> lote,
        out string resumo)
    {
        var tM = System.Diagnostics.Stopwatch.StartNew();
        var saida = new System.Collections.Generic.List<Autodesk.Revit.DB.View>();
        resumo = "";
        if (doc == null || lote == null) return saida;
        // Ids do lote: vistas do próprio lote não entram na saída.
        var loteIds = new System.Collections.Generic.HashSet<long>();
        // Níveis já cobertos por plantas inteiras do lote.
        var cobertos = new System.Collections.Generic.HashSet<long>();
        var faixas = new System.Collections.Generic.List<double[]>();   // faixa Z de cada corte/3D
        int temCorte = 0;
        foreach (var ve in lote)
        {
            if (ve == null) continue;
            try
            {
                // Every view of the batch is recorded here, so no batch view can come back in the
                // output.
                loteIds.Add(Autodesk.Revit.DB.ElementIdCompat.ValorId(ve.Id));
                var vp2 = ve as Autodesk.Revit.DB.ViewPlan;
                if (vp2 != null)
                {
                    if (PlantaInteira(vp2))
                        cobertos.Add(Autodesk.Revit.DB.ElementIdCompat.ValorId(vp2.GenLevel.Id));
                    // Plan views never contribute a Z range, whether or not they count as whole
                    // plans.
                    continue;
                }
                // corte/3D/elevação do LOTE: a faixa Z da caixa (crop/sectionbox) diz o nível
                double[] fz = FaixaZ(ve);
                // Other view kinds get null from FaixaZ and add nothing, so a batch of only plans
                // ends at the check below.
                if (fz != null) { faixas.Add(fz); temCorte++; }
            }
            catch { }
        }
        if (faixas.Count == 0)
        {
            resumo = "o lote nao tem corte/3D/elevacao";
            return saida;
        }
        // Lote com planta: por padrão os nomes vêm dela.
        if (cobertos.Count > 0 && CfgLeitura.LerBoolCfg("dv_coluna_prenomear_projeto_so_sem_planta", true))
        {
            resumo = "o lote tem planta: os nomes vem dela (as plantas do projeto so entram em lote sem planta)";
            return saida;
        }
        var levels = new Autodesk.Revit.DB.FilteredElementCollector(doc)
            .OfClass(typeof(Autodesk.Revit.DB.Level))
            .Cast<Autodesk.Revit.DB.Level>().Where(l => l != null).OrderBy(l => l.ProjectElevation).ToList();
        var niveis = NiveisDasFaixas(levels.Select(l => l.ProjectElevation).ToList(), faixas, FOLGA_FT);
        var faltantes = new System.Collections.Generic.HashSet<long>();
        var nomesFaltantes = new System.Collections.Generic.List<string>();
        foreach (int k in niveis)
        {
            long vid = Autodesk.Revit.DB.ElementIdCompat.ValorId(levels[k].Id);
            // Indices from NiveisDasFaixas index the sorted levels list, so levels[k] is the level
            // that range reached.
            if (cobertos.Contains(vid)) continue;   // nível já com vista do lote
            faltantes.Add(vid);
            nomesFaltantes.Add(levels[k].Name);
        }
        if (faltantes.Count == 0)
        {
            resumo = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0} vista(s) corte/3D/elevacao: as plantas do lote ja cobrem os {1} nivel(is) delas",
                temCorte, niveis.Count);
            return saida;
        }
        // Plantas DO PROJETO dos níveis faltantes: só hidráulica, mecânica ou coordenação,
        // e sem tubos ocultos.
        var catTubos = new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves);
        int doNivel = 0, escondTubo = 0, outraDisciplina = 0;
        foreach (var vp0 in new Autodesk.Revit.DB.FilteredElementCollector(doc)
            .OfClass(typeof(Autodesk.Revit.DB.ViewPlan)).Cast<Autodesk.Revit.DB.ViewPlan>())
        {
            try
            {
                if (!PlantaInteira(vp0)) continue;
                if (!faltantes.Contains(Autodesk.Revit.DB.ElementIdCompat.ValorId(vp0.GenLevel.Id))
                    || loteIds.Contains(Autodesk.Revit.DB.ElementIdCompat.ValorId(vp0.Id))) continue;
                doNivel++;
                var disc = Autodesk.Revit.DB.ViewDiscipline.Coordination;
                // If the discipline cannot be read, Coordination is assumed, which keeps the view.
                try { disc = vp0.Discipline; }
                catch { }
                if (disc != Autodesk.Revit.DB.ViewDiscipline.Plumbing
                    && disc != Autodesk.Revit.DB.ViewDiscipline.Mechanical
                    && disc != Autodesk.Revit.DB.ViewDiscipline.Coordination)
                {
                    outraDisciplina++;
                    continue;
                }
                bool tuboOculto = false;
                // A read failure counts as pipes visible, so the view stays.
                try { tuboOculto = vp0.GetCategoryHidden(catTubos); }
                catch { }
                if (tuboOculto) { escondTubo++; continue; }
                saida.Add(vp0);
            }
            catch { }
        }
        var elevPorNivel = levels.ToDictionary(
            l => Autodesk.Revit.DB.ElementIdCompat.ValorId(l.Id), l => l.ProjectElevation);
        // GenLevel is non-null here because PlantaInteira rejected views without it, and every
        // such level is in elevPorNivel.
        saida = saida
            .OrderBy(v => elevPorNivel[Autodesk.Revit.DB.ElementIdCompat.ValorId(((Autodesk.Revit.DB.ViewPlan)v).GenLevel.Id)])
            .ThenBy(v => v.Name, StringComparer.Ordinal).ToList();
        // Teto total e por nível; 0 = sem limite.
        int teto = 30;
        int porNivel = 8;
        // Both reads share one try, so a failure in the second keeps the first value read with the
        // porNivel starting value of 8.
        try { teto = CfgLeitura.LerIntCfg(CHAVE_MAX, 12); porNivel = CfgLeitura.LerIntCfg(CHAVE_MAX_NIVEL, 3); }
        catch { }
        int pre = saida.Count;
        // Teto sees the plans already ordered by elevation and name, so the lowest levels and
        // first names are kept when a cap cuts.
        var keep = Teto(saida.Select(v =>
            Autodesk.Revit.DB.ElementIdCompat.ValorId(((Autodesk.Revit.DB.ViewPlan)v).GenLevel.Id)).ToList(), teto, porNivel);
        // Teto returns indices in ascending order, so the sorted order survives the cap.
        saida = keep.Select(i => saida[i]).ToList();
        resumo = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "{0} vista(s) corte/3D/elevacao sem a planta de {1} nivel(is) no lote ({2}): " +
            "{3} planta(s) do projeto ({4} do nivel; {5} de outra disciplina e {6} com tubo " +
            "oculto fora; teto {7}/{8} por nivel{9}){10} | {11} ms",
            temCorte, faltantes.Count,
            string.Join(", ", nomesFaltantes.Take(8)) + (nomesFaltantes.Count > 8 ? ", ..." : ""),
            saida.Count, doNivel, outraDisciplina, escondTubo, teto, porNivel,
            pre > saida.Count ? ": " + (pre - saida.Count) + " FORA pelo teto" : "",
            saida.Count > 0 ? ": " + string.Join(", ", saida.Take(6).Select(v => v.Name)) + (saida.Count > 6 ? ", ..." : "") : "",
            tM.ElapsedMilliseconds);
        return saida;
    }

    // Faixa Z da vista: 3D pela section box, corte pelo crop; sem caixa ativa = ±∞.
    private static double[] FaixaZ(Autodesk.Revit.DB.View v)
    {
        var sem = new double[] { double.NegativeInfinity, double.PositiveInfinity };
        var v3 = v as Autodesk.Revit.DB.View3D;
        if (v3 != null)
        {
            if (!v3.IsSectionBoxActive) return sem;   // 3D sem section box: ±∞
            // A box that yields no range falls back to the unbounded range, so the view still
            // counts as cutting every level.
            return _FaixaDaCaixa(v3.GetSectionBox()) ?? sem;
        }
        if (v as Autodesk.Revit.DB.ViewSection != null)
        {
            // A section without an active crop also counts as unbounded and reaches every level.
            if (!v.CropBoxActive) return sem;          // corte sem crop
            return _FaixaDaCaixa(v.CropBox) ?? sem;
        }
        // Demais vistas: sem faixa.
        return null;
    }

    // Faixa Z de uma caixa — 8 cantos pela transform.
    private static double[] _FaixaDaCaixa(Autodesk.Revit.DB.BoundingBoxXYZ bb)
    {
        if (bb == null) return null;
        // Transform nula = identidade.
        var tr = bb.Transform ?? Autodesk.Revit.DB.Transform.Identity;
        double zmin = double.PositiveInfinity, zmax = double.NegativeInfinity;
        // All 8 corners are transformed because a rotated box's extreme Z can lie at any corner,
        // not only at Min and Max.
        foreach (double x in new[] { bb.Min.X, bb.Max.X })
            foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                {
                    var gp = tr.OfPoint(new Autodesk.Revit.DB.XYZ(x, y, z));
                    zmin = Math.Min(zmin, gp.Z);
                    zmax = Math.Max(zmax, gp.Z);
                }
        // The infinity check only yields null if no finite corner Z was found.
        return double.IsInfinity(zmin) ? null : new double[] { zmin, zmax };
    }
}
