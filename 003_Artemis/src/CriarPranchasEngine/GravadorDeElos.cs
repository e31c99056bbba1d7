/*
 * Writes each edited sheet's associations into the sheet's mark and then moves the associated
 * items so they follow their targets again. It runs over every sheet that existed before the edit.
 * For each one it compares the snapshot links with the edited links, writes them through
 * ElosDaMarca when they differ, and recalculates whenever any links remain. _Recalcular builds
 * millimetre boxes for everything on the sheet, relative to the sheet origin. It hands those boxes
 * to MotorDeElos.Calcular and applies the returned offsets to viewports, schedules or plain
 * elements. Counts, warnings and errors all accumulate in the shared ResultadoAplicar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>
    /// Grava no Revit as associações da edição e recalcula as que andam numa
    /// mudança. Roda dentro da mesma transação do "Aplicar ao modelo".
    /// </summary>
    public static class GravadorDeElos
    {
        /// <summary>
        /// Multiplying feet by this gives millimetres, and dividing millimetres by it gives feet
        /// again.
        /// </summary>
        private const double MM = 304.8; // pés para milímetros

        /// <summary>A folha recalcula como se alguém a arrastasse.</summary>
        public static void Gravar(Document doc, EdicaoPranchas ed, ResultadoAplicar r)
        {
            foreach (PranchaTela p in ed.Pranchas)
            {
                // Sheets created or deleted in this edit are skipped here.
                if (p.Nova || p.Apagada)
                    continue;
                FolhaDoProjeto o = ed.Retrato.Folha(p.Chave);
                if (o == null)
                    continue;
                // Links count as changed when their serialized text differs ordinally, so a
                // different order also counts as a change.
                bool afetada = !string.Equals(EloDeFolha.SerializarLista(o.Elos),
                    EloDeFolha.SerializarLista(p.Elos), StringComparison.Ordinal);
                // Unchanged links with entries still fall through to the recalculation, because
                // their targets may have moved.
                if (!afetada && p.Elos.Count == 0)
                    continue;

                ViewSheet sheet = doc.GetElement(ElementIdCompat.DeId(o.Id)) as ViewSheet;
                if (sheet == null)
                    continue;
                try
                {
                    if (afetada)
                    {
                        // A sheet with no mark gets a fresh one with empty plan and line ids, so
                        // the links can still be stored.
                        MarcaPrancha m = MarcaPranchaRaltaTix.Ler(sheet)
                            ?? new MarcaPrancha { PlanoId = "", LinhaId = "" };
                        m.Extra = ElosDaMarca.Escrever(m.Extra, p.Elos);
                        MarcaPranchaRaltaTix.Marcar(sheet, m);
                        r.ElosGravados++;
                    }
                    if (p.Elos.Count > 0)
                        _Recalcular(doc, sheet, p, r);
                    // This is recorded even when only a recalculation happened and nothing was
                    // written.
                    r.ParametrosOk.Add(p.Chave + "|elos");
                }
                catch (Exception ex)
                {
                    // A failure is caught per sheet, so the remaining sheets are still processed.
                    r.Erros.Add("Associações de " + p.Numero + ": " + ex.Message);
                }
            }
        }

        private static void _Recalcular(Document doc, ViewSheet sheet, PranchaTela p, ResultadoAplicar r)
        {
            // Regenera antes: a folha criada no mesmo passo só mede depois.
            doc.Regenerate();
            // Caixa turns sheet feet into millimetres relative to this origin; for example, X = 1
            // ft with ox = 100 gives 204.8 mm.
            AplicadorDePranchas.OrigemDaFolha(doc, sheet.Id, out double ox, out double oy);

            // Keys by prefix: "p:" is the sheet, "v:" a viewport (by view id) or a schedule (by
            // schedule id), "t:" a viewport title, "i:" an image, "c:" a title block, "f:el:"
            // lines, text and filled regions, and "e:" anything else.
            Dictionary<string, CaixaDeElo> caixas =
                new Dictionary<string, CaixaDeElo>(StringComparer.Ordinal);
            CaixaDeElo Caixa(XYZ a, XYZ b, string nome) =>
                new CaixaDeElo(a.X * MM - ox, a.Y * MM - oy, b.X * MM - ox, b.Y * MM - oy, nome);

            // A própria folha é um alvo (9.2).
            caixas["p:"] = new CaixaDeElo(0, 0, p.FolhaWMm, p.FolhaHMm, "Folha");

            Dictionary<string, Viewport> vps =
                new Dictionary<string, Viewport>(StringComparer.Ordinal);
            Dictionary<string, ScheduleSheetInstance> tabs =
                new Dictionary<string, ScheduleSheetInstance>(StringComparer.Ordinal);

            foreach (Element e in new FilteredElementCollector(doc, sheet.Id).WhereElementIsNotElementType())
            {
                if (e is Viewport vp)
                {
                    Outline o = vp.GetBoxOutline();
                    // The key uses the placed view's id, not the viewport's own id, so links that
                    // name a view find its box.
                    string k = "v:" + ElementIdCompat.ValorId(vp.ViewId).ToString(CultureInfo.InvariantCulture);
                    caixas[k] = Caixa(o.MinimumPoint, o.MaximumPoint, (doc.GetElement(vp.ViewId) as View)?.Name);
                    vps[k] = vp;
                    try
                    {
                        // A missing label outline throws, and the catch just leaves out the "t:"
                        // box.
                        Outline t = vp.GetLabelOutline();
                        caixas["t:" + ElementIdCompat.ValorId(vp.ViewId).ToString(CultureInfo.InvariantCulture)] =
                            Caixa(t.MinimumPoint, t.MaximumPoint, "Título");
                    }
                    catch { /* o título pode não existir */ }
                }
                else if (e is ScheduleSheetInstance tab)
                {
                    // Items with no bounding box on the sheet get no box and cannot be moved.
                    BoundingBoxXYZ bb = tab.get_BoundingBox(sheet);
                    if (bb == null)
                        continue;
                    string k = "v:" + ElementIdCompat.ValorId(tab.ScheduleId).ToString(CultureInfo.InvariantCulture);
                    caixas[k] = Caixa(bb.Min, bb.Max, tab.Name);
                    tabs[k] = tab;
                }
                else
                {
                    BoundingBoxXYZ bb = e.get_BoundingBox(sheet);
                    if (bb == null)
                        continue;
                    string ek = ElementIdCompat.ValorId(e.Id).ToString(CultureInfo.InvariantCulture);
                    if (e is ImageInstance)
                        caixas["i:" + ek] = Caixa(bb.Min, bb.Max, e.Name);
                    else if (e.Category != null && ElementIdCompat.ValorId(e.Category.Id) == (long)BuiltInCategory.OST_TitleBlocks)
                        caixas["c:" + ek] = Caixa(bb.Min, bb.Max, e.Name);
                    else if (e is CurveElement || e is TextNote || e is FilledRegion)
                        caixas["f:el:" + ek] = Caixa(bb.Min, bb.Max, e.Name);
                    else
                        caixas["e:" + ek] = Caixa(bb.Min, bb.Max, e.Name);
                }
            }

            // Os encaixes da borda só são lidos se alguma regra mira numa linha.
            EncaixesDaFolha encaixes = null;
            // Encaixes stays null and tipo stays -1 unless some link targets a line ("l").
            long tipo = -1;
            if (p.Elos.Any(x => x.AlvoTipo == "l"))
            {
                encaixes = LeitorDeEncaixes.Ler(doc, ElementIdCompat.ValorId(sheet.Id));
                tipo = encaixes.TipoCarimboId;
            }

            // Deslocar maps a box key to a millimetre offset {dx, dy}.
            ResultadoDeElos r2 = MotorDeElos.Calcular(p.Elos, caixas, encaixes, tipo,
                p.FolhaWMm, p.FolhaHMm);
            r.Avisos.AddRange(r2.Avisos);

            foreach (KeyValuePair<string, double[]> dz in r2.Deslocar)
            {
                // Millimetres go back to feet with Z = 0, so 304.8 mm becomes 1 ft.
                XYZ d = new XYZ(dz.Value[0] / MM, dz.Value[1] / MM, 0);
                try
                {
                    Viewport vp;
                    if (vps.TryGetValue(dz.Key, out vp))
                    {
                        // Pinned viewports and schedules stay put and produce a warning instead.
                        if (vp.Pinned)
                        {
                            r.Avisos.Add(caixas[dz.Key].Nome + " está travada: não seguiu o alvo");
                            continue;
                        }
                        vp.SetBoxCenter(vp.GetBoxCenter() + d);
                    }
                    else if (tabs.TryGetValue(dz.Key, out ScheduleSheetInstance tab))
                    {
                        if (tab.Pinned)
                        {
                            r.Avisos.Add(tab.Name + " está travada: não seguiu o alvo");
                            continue;
                        }
                        tab.Point = tab.Point + d;
                    }
                    else
                    {
                        long idL;
                        // The id is the last colon-separated part, so "f:el:123" gives 123. For
                        // "p:" the part is empty, the parse fails, and the sheet itself is never
                        // moved.
                        string[] parte = dz.Key.Split(':');
                        if (!long.TryParse(parte[parte.Length - 1], out idL))
                            continue;
                        ElementId idE = ElementIdCompat.DeId(idL);
                        Element el = doc.GetElement(idE);
                        // Missing or pinned plain elements are skipped without a warning.
                        if (el == null || el.Pinned)
                            continue;
                        ElementTransformUtils.MoveElement(doc, idE, d);
                    }
                    // This counts only moves that did not throw.
                    r.ElosRecalculados++;
                }
                catch (Exception ex)
                {
                    // Each move failure is logged under its key, and the remaining moves continue.
                    r.Erros.Add("Associação de " + dz.Key + ": " + ex.Message);
                }
            }
        }
    }
}
