/*
 * Corrects text from imported DWGs in a PDF that was already exported from Revit sheets, using
 * probe exports to find where that text appears. Corrigir first filters the sheets and confirms
 * that DWG content exists. It then runs a per-sheet probe inside a transaction group that is
 * always rolled back: viewports and schedules are removed for one export, and the DWG is also
 * hidden for a second export. Both PDFs go to PdfNegritoBahnschrift.CorrigirTextoDwgPorFolha. If
 * that probe fails or returns a non-empty set, a whole-project probe with only the DWG hidden runs
 * next. IniciarLote/EncerrarLote keep a per-document cache of sheet signatures known to have no
 * DWG text, which lets repeated sheets skip probing. Temporary folders are deleted and a journal
 * entry is written at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;

namespace ExportarPranchas
{
    public static class TextoDwgImportado
    {
        /// <summary>
        /// Versions below this value return before any export, with only a reason added. This is
        /// the first version in which a width factor was measured, per the reason text.
        /// </summary>
        public const int VersaoMinimaMedida = 2026;

        /// <summary>
        /// When true, the per-sheet probe and the batch cache are bypassed. corrigidasPelaSonda
        /// then stays null, so Corrigir always goes to the whole-project probe. This is static, so
        /// it affects every call until it is reset.
        /// </summary>
        internal static bool SoSondaCompleta;

        /// <summary>
        /// Batch cache: the signatures in _loteSemTextoDwg are used only while _loteDoc is the same
        /// reference as the doc given to Corrigir.
        /// </summary>
        static Document _loteDoc;
        static HashSet<string> _loteSemTextoDwg;

        /// <summary>
        /// Starts a new, empty cache bound to doc, replacing any earlier batch. Corrigir calls made
        /// between this and EncerrarLote can skip probing sheets whose signature is already known.
        /// </summary>
        public static void IniciarLote(Document doc)
        {
            _loteDoc = doc;
            _loteSemTextoDwg = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Drops the cache. After this, every Corrigir call probes its sheets again.
        /// </summary>
        public static void EncerrarLote()
        {
            _loteDoc = null;
            _loteSemTextoDwg = null;
        }

        /// <summary>
        /// Always returns a result; exceptions inside the main try end up in r.Erro. caminhoPdf is
        /// the already-exported PDF and is the file to be corrected. Each sheet's position in
        /// sheets is used as its index into that PDF. diario overrides the default journal path.
        /// </summary>
        public static ResultadoTextoDwgPdf Corrigir(Document doc, System.Collections.Generic.IList<ViewSheet> sheets, PDFExportOptions opcoesDoExport, string caminhoPdf, string diario = null)
        {
            var r = new ResultadoTextoDwgPdf { Arquivo = caminhoPdf };
            var pastas = new List<string>();

            try
            {
                int versao;
                // A null doc or an unparsable VersionNumber becomes 0, which always fails the
                // minimum check below. Example: "2025" parses to 2025, which is below 2026, so
                // nothing is done.
                if (doc == null || !int.TryParse(doc.Application.VersionNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out versao))
                    versao = 0;
                if (versao < VersaoMinimaMedida)
                {
                    // This branch returns without writing a journal entry, unlike the failures
                    // below.
                    r.Motivos.Add("Revit " + versao + ": fator nao medido nesta versao (nada feito)");
                    return r;
                }
                if (sheets == null || sheets.Count == 0 || string.IsNullOrEmpty(caminhoPdf) || !File.Exists(caminhoPdf))
                {
                    r.Erro = "sem pranchas ou PDF inexistente";
                    PdfNegritoBahnschrift.DiarioTextoDwg(diario ?? PdfNegritoBahnschrift.CaminhoDiario, r);
                    return r;
                }

                Category cat;
                List<ViewSheet> sondaveis;
                // On false, _Preparar has already put the reason in r.Motivos and counted the
                // excluded sheets.
                if (!_Preparar(doc, sheets, r, out cat, out sondaveis))
                {
                    PdfNegritoBahnschrift.DiarioTextoDwg(diario ?? PdfNegritoBahnschrift.CaminhoDiario, r);
                    return r;
                }

                // The same width factor is passed to both the per-sheet and the whole-project
                // correction.
                double fator = PdfNegritoBahnschrift.FatorLarguraTelaDwg(versao);

                // null means the per-sheet probe did not run or did not succeed. An empty set
                // skips the whole-project probe. A non-empty set lets it run and is handed on to
                // CorrigirTextoDwg.
                HashSet<int> corrigidasPelaSonda = null;

                if (!SoSondaCompleta)
                {
                    // The cache is used only when a batch is open for this exact document.
                    HashSet<string> lote = _loteSemTextoDwg != null && ReferenceEquals(_loteDoc, doc)
                        ? _loteSemTextoDwg : null;
                    // Holds one entry per probe-able sheet, in the same order as sondaveis. Every
                    // entry is null when there is no batch.
                    var assinaturas = new List<string>();
                    foreach (ViewSheet s in sondaveis)
                        assinaturas.Add(lote != null ? _AssinaturaDaFolha(doc, s, cat) : null);

                    // The probe is skipped only if every sheet has a non-null signature already in
                    // the cache. One new or unsignable sheet makes every sheet go through the
                    // probe.
                    if (lote != null && assinaturas.TrueForAll(a => a != null && lote.Contains(a)))
                    {
                        r.PaginasSemTextoDwg += sondaveis.Count;
                        r.PaginasSondaCompleta = 0;
                        // An empty set here makes the plan-B condition false, so no export happens
                        // at all.
                        corrigidasPelaSonda = new HashSet<int>();
                        r.Motivos.Add("sonda pulada: mesma assinatura de folha ja sondada neste lote, sem texto de DWG");
                    }
                    else
                    {
                        Stopwatch swFolha = Stopwatch.StartNew();
                        string pastaFolha, pdfComFolha, pdfSemFolha;
                        var candidatos = new List<HashSet<long>>();
                        var vistasPorFolha = new List<HashSet<long>>();
                        bool okFolha = _ExportarSondaFolha(doc, sondaveis, cat, opcoesDoExport, r,
                            out pdfComFolha, out pdfSemFolha, out pastaFolha, out candidatos, out vistasPorFolha);
                        // The folder is recorded even when the probe fails, so the finally block
                        // still removes it.
                        if (pastaFolha != null)
                            pastas.Add(pastaFolha);
                        r.SondaFolhaMs = swFolha.ElapsedMilliseconds;
                        if (okFolha)
                        {
                            // sondaveis was taken from sheets, so each lookup finds a position.
                            // These are the page indices passed on for correction.
                            var indicesFolhas = new List<int>();
                            var idsFolhas = new List<long>();
                            foreach (ViewSheet s in sondaveis)
                            {
                                indicesFolhas.Add(_IndiceDe(sheets, s));
                                idsFolhas.Add(ElementIdCompat.ValorId(s.Id));
                            }
                            // After the call, every index in this set marks a sheet whose
                            // signature may be cached as having no DWG text.
                            var semTextoDwg = new HashSet<int>();
                            corrigidasPelaSonda = PdfNegritoBahnschrift.CorrigirTextoDwgPorFolha(
                                caminhoPdf, pdfComFolha, pdfSemFolha, indicesFolhas, idsFolhas,
                                candidatos, vistasPorFolha, r, fator, semTextoDwg);
                            // Signatures are cached only on an error-free run. This keeps a failed
                            // correction from marking sheets as clean for the rest of the batch.
                            if (lote != null && corrigidasPelaSonda != null && r.Erro == null)
                            {
                                for (int i = 0; i < sondaveis.Count; i++)
                                    if (assinaturas[i] != null && semTextoDwg.Contains(indicesFolhas[i]))
                                        lote.Add(assinaturas[i]);
                            }
                        }
                        // If the per-sheet correction returned null, every probe-able sheet is
                        // counted as still needing the full probe.
                        r.PaginasSondaCompleta = corrigidasPelaSonda == null ? sondaveis.Count : corrigidasPelaSonda.Count;
                    }
                }

                // plano B: a sonda completa do projeto inteiro. So roda se a sonda
                // de folha falhou ou se ainda sobra pagina por corrigir
                if (r.Erro == null && (corrigidasPelaSonda == null || corrigidasPelaSonda.Count > 0))
                {
                    Stopwatch swProjeto = Stopwatch.StartNew();
                    string pastaSonda;
                    // This exports all of sheets, not only sondaveis, but hides DWG only on
                    // sondaveis. It returns null on any failure, and the correction below is then
                    // skipped.
                    string pdfCom = _ExportarSonda(doc, sheets, sondaveis, cat, opcoesDoExport, r, out pastaSonda);
                    if (pastaSonda != null) pastas.Add(pastaSonda);
                    r.SondaMs = swProjeto.ElapsedMilliseconds;
                    if (pdfCom != null)
                        PdfNegritoBahnschrift.CorrigirTextoDwg(caminhoPdf, pdfCom, r, fator, corrigidasPelaSonda);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the steps above is reduced to its type name and message. The
                // journal is still written below.
                r.Erro = ex.GetType().Name + ": " + ex.Message;
            }
            finally
            {
                // Temporary probe folders are removed recursively. A deletion error is swallowed
                // so cleanup cannot replace the real result.
                foreach (string p in pastas)
                {
                    try { if (Directory.Exists(p)) Directory.Delete(p, true); } catch { }
                }
            }

            PdfNegritoBahnschrift.DiarioTextoDwg(diario ?? PdfNegritoBahnschrift.CaminhoDiario, r);
            return r;
        }

        /// <summary>
        /// Builds a text key from the sheet state that decides what its probe would show. It has
        /// two parts: the import category and subcategory hidden flags, then one line per family
        /// instance owned by the sheet with its type, hidden flag, workset visibility and
        /// integer/ElementId parameters. Example: category shown, subcategory 123 visible and 456
        /// hidden gives "vg:0,123v,456h|fam:...". Returns null for a sheet with its own
        /// ImportInstance, or on any exception. A null key is never cached or matched.
        /// </summary>
        static string _AssinaturaDaFolha(Document doc, ViewSheet s, Category cat)
        {
            try
            {
                // A DWG imported directly on the sheet makes the sheet unsignable, so such sheets
                // are always probed.
                foreach (Element e in new FilteredElementCollector(doc, s.Id).OfClass(typeof(ImportInstance)))
                    if (e.OwnerViewId == s.Id)
                        return null;

                var sb = new StringBuilder();
                sb.Append("vg:").Append(s.GetCategoryHidden(cat.Id) ? '1' : '0');
                var subIds = new List<long>();
                foreach (Category sub in cat.SubCategories)
                    subIds.Add(ElementIdCompat.ValorId(sub.Id));
                // Ids are sorted so the key does not depend on the order in which SubCategories
                // enumerates.
                subIds.Sort();
                foreach (long id in subIds)
                    sb.Append(',').Append(id)
                      .Append(s.GetCategoryHidden(ElementIdCompat.DeId(id)) ? 'h' : 'v');

                var linhasFamilia = new List<string>();
                foreach (Element el in new FilteredElementCollector(doc, s.Id).OfClass(typeof(FamilyInstance)))
                {
                    if (el.OwnerViewId != s.Id) continue;
                    FamilyInstance fi = (FamilyInstance)el;
                    var sbFam = new StringBuilder();
                    sbFam.Append(ElementIdCompat.ValorId(fi.GetTypeId())).Append('|')
                         .Append(el.IsHidden(s) ? 'h' : 'v');
                    // If the workset query throws, '?' is recorded instead, so the key can still
                    // be built.
                    try { sbFam.Append(s.IsWorksetVisible(el.WorksetId) ? 'w' : 'x'); }
                    catch { sbFam.Append('?'); }
                    var parametros = new List<string>();
                    // Only Integer and ElementId parameters count. Double and String values never
                    // change the key.
                    foreach (Parameter p in el.Parameters)
                    {
                        if (p == null || !p.HasValue) continue;
                        if (p.StorageType == StorageType.Integer)
                            parametros.Add(ElementIdCompat.ValorId(p.Id) + "=" +
                                p.AsInteger().ToString(CultureInfo.InvariantCulture));
                        else if (p.StorageType == StorageType.ElementId)
                            parametros.Add(ElementIdCompat.ValorId(p.Id) + "=" +
                                ElementIdCompat.ValorId(p.AsElementId()).ToString(CultureInfo.InvariantCulture));
                    }
                    // Sorting parameters, and later the family lines, makes two sheets with the
                    // same content give the same key whatever the collector order.
                    parametros.Sort(StringComparer.Ordinal);
                    sbFam.Append('|').Append(string.Join(";", parametros.ToArray()));
                    linhasFamilia.Add(sbFam.ToString());
                }
                linhasFamilia.Sort(StringComparer.Ordinal);
                sb.Append("|fam:").Append(string.Join("#", linhasFamilia.ToArray()));

                return sb.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Linear search by element Id. It returns the first match, or -1 when the sheet is not in
        /// the list.
        /// </summary>
        static int _IndiceDe(System.Collections.Generic.IList<ViewSheet> sheets, ViewSheet s)
        {
            for (int i = 0; i < sheets.Count; i++)
                if (sheets[i].Id == s.Id)
                    return i;
            return -1;
        }

        /// <summary>
        /// Returns false, with a reason in r.Motivos, when the import category is missing, no sheet
        /// can be probed, or no DWG is found anywhere. cat and sondaveis are only meaningful when
        /// it returns true.
        /// </summary>
        static bool _Preparar(Document doc, System.Collections.Generic.IList<ViewSheet> sheets, ResultadoTextoDwgPdf r,
                              out Category cat, out List<ViewSheet> sondaveis)
        {
            cat = null;
            sondaveis = new List<ViewSheet>();

            try
            {
                // An exception here is treated the same as a missing category.
                cat = Category.GetCategory(doc, BuiltInCategory.OST_ImportObjectStyles);
            }
            catch { }
            if (cat == null)
            {
                r.Motivos.Add("categoria 'Importacoes nas familias' indisponivel");
                return false;
            }

            foreach (ViewSheet s in sheets)
            {
                string motivo = null;
                // A non-null reason, or the name of an exception thrown while reading, excludes
                // the sheet and increments FolhasSemSonda.
                try { motivo = MaiusculasCore.MotivoNoCentral(MaiusculasNoExport.LerSituacaoNoCentral(doc, s)); }
                catch (Exception ex) { motivo = ex.GetType().Name; }
                if (motivo != null)
                    r.FolhasSemSonda++;
                else
                    sondaveis.Add(s);
            }
            if (sondaveis.Count == 0)
            {
                r.Motivos.Add("nenhuma folha sondavel");
                return false;
            }

            if (!_HaDwgNasFolhas(doc, cat, sondaveis))
            {
                r.Motivos.Add("sonda pulada: nenhum DWG importado nas familias nem nas folhas");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the probe export options from the user's options, falling back to fixed defaults
        /// when o is null. AlwaysUseRaster is always false, whatever the user chose. Combine is
        /// forced on so each probe yields one PDF named after nome, which is the name _AcharPdf and
        /// _ExportarSonda look for.
        /// </summary>
        static PDFExportOptions _OpcoesSonda(PDFExportOptions o, string nome)
        {
            var s = new PDFExportOptions
            {
                AlwaysUseRaster = false,
                ColorDepth = o != null ? o.ColorDepth : ColorDepthType.Color,
                ZoomType = o != null ? o.ZoomType : ZoomType.FitToPage,
                PaperFormat = o != null ? o.PaperFormat : ExportPaperFormat.Default,
                HideScopeBoxes = o == null || o.HideScopeBoxes,
                HideReferencePlane = o == null || o.HideReferencePlane,
                HideCropBoundaries = o == null || o.HideCropBoundaries,
                HideUnreferencedViewTags = o != null && o.HideUnreferencedViewTags,
                ReplaceHalftoneWithThinLines = o != null && o.ReplaceHalftoneWithThinLines,
                MaskCoincidentLines = o != null && o.MaskCoincidentLines,
            };
            // Zoom% do usuario: respeitado na sonda tambem
            if (o != null && o.ZoomType == ZoomType.Zoom)
                s.ZoomPercentage = o.ZoomPercentage;
            s.FileName = nome;
            s.Combine = true;
            return s;
        }

        /// <summary>
        /// Must run inside an open transaction. antes must hold an entry for every sheet in
        /// sondaveis, which _CategoriaAntes provides for the same list. The category is hidden only
        /// where it was visible before, and only those sheets are counted in ocultas. Each
        /// ImportInstance owned by a sheet that can be hidden is also hidden, counted in imports.
        /// </summary>
        static void _OcultarDwg(Document doc, System.Collections.Generic.IList<ViewSheet> sondaveis, Category cat,
                                Dictionary<ElementId, bool> antes, ref int ocultas, ref int imports)
        {
            foreach (ViewSheet s in sondaveis)
            {
                if (!antes[s.Id])
                {
                    if (s.CanCategoryBeHidden(cat.Id))
                    {
                        s.SetCategoryHidden(cat.Id, true);
                        ocultas++;
                    }
                }
                var ids = new List<ElementId>();
                foreach (Element e in new FilteredElementCollector(doc, s.Id).OfClass(typeof(ImportInstance)))
                    if (e.OwnerViewId == s.Id && e.CanBeHidden(s))
                        ids.Add(e.Id);
                if (ids.Count > 0)
                {
                    s.HideElements(ids);
                    imports += ids.Count;
                }
            }
        }

        /// <summary>
        /// Snapshots each sheet's category-hidden flag before the probe changes anything. A read
        /// failure is stored as false.
        /// </summary>
        static Dictionary<ElementId, bool> _CategoriaAntes(System.Collections.Generic.IList<ViewSheet> sondaveis, Category cat)
        {
            var antes = new Dictionary<ElementId, bool>();
            foreach (ViewSheet s in sondaveis)
            {
                try { antes[s.Id] = s.GetCategoryHidden(cat.Id); }
                catch { antes[s.Id] = false; }
            }
            return antes;
        }

        /// <summary>
        /// Runs after the rollback. It compares each sheet's flag with the snapshot and skips
        /// sheets that cannot be read. On the first mismatch it sets r.Erro, telling the user to
        /// close without saving, and returns false. A set Erro also stops Corrigir from running the
        /// whole-project probe.
        /// </summary>
        static bool _CategoriaVoltou(System.Collections.Generic.IList<ViewSheet> sondaveis, Category cat,
                                     Dictionary<ElementId, bool> antes, ResultadoTextoDwgPdf r)
        {
            foreach (ViewSheet s in sondaveis)
            {
                bool agora;
                try { agora = s.GetCategoryHidden(cat.Id); }
                catch { continue; }
                if (agora != antes[s.Id])
                {
                    r.Erro = "o desfazer da sonda NAO devolveu a visibilidade da folha " + s.SheetNumber +
                             " (feche o projeto SEM salvar)";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Looks for the exact name first, then any file starting with nome. Example: with no
        /// "folha_com.pdf" and only "folha_com-1.pdf" present, the latter is returned; two prefix
        /// matches give null.
        /// </summary>
        static string _AcharPdf(string pasta, string nome)
        {
            string cand = Path.Combine(pasta, nome + ".pdf");
            if (File.Exists(cand)) return cand;
            string[] todos = Directory.GetFiles(pasta, nome + "*.pdf");
            return todos.Length == 1 ? todos[0] : null;
        }

        /// <summary>
        /// Produces two PDFs of only the probe-able sheets inside a transaction group that is
        /// always rolled back. "folha_com" has viewports and schedules removed, and "folha_sem"
        /// additionally has the DWG hidden. The out lists are parallel to sondaveis. candidatos
        /// holds ids of family and import instances owned by each sheet, and vistasPorFolha holds
        /// ids of removed viewports, their views, schedule instances and their schedules. It
        /// returns true only if both exports succeeded, the undo was verified and both files were
        /// found.
        /// </summary>
        static bool _ExportarSondaFolha(Document doc, System.Collections.Generic.IList<ViewSheet> sondaveis, Category cat,
                                        PDFExportOptions o, ResultadoTextoDwgPdf r,
                                        out string pdfCom, out string pdfSem, out string pasta,
                                        out List<HashSet<long>> candidatos, out List<HashSet<long>> vistasPorFolha)
        {
            pdfCom = pdfSem = null;
            candidatos = new List<HashSet<long>>();
            vistasPorFolha = new List<HashSet<long>>();
            // Eight hex characters from a new GUID give each probe its own temp folder.
            string pastaBase = Path.Combine(Path.GetTempPath(), "ArtemisPdfSondaFolha_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            pasta = pastaBase;
            Directory.CreateDirectory(pasta);

            var ids = new List<ElementId>();
            foreach (ViewSheet s in sondaveis)
                ids.Add(s.Id);

            var antes = _CategoriaAntes(sondaveis, cat);
            var componentesPorFolha = new Dictionary<ElementId, List<ElementId>>();
            foreach (ViewSheet s in sondaveis)
            {
                var cand = new HashSet<long>();
                foreach (Element el in new FilteredElementCollector(doc, s.Id).OfClass(typeof(FamilyInstance)))
                    if (el.OwnerViewId == s.Id)
                        cand.Add(ElementIdCompat.ValorId(el.Id));
                foreach (Element el in new FilteredElementCollector(doc, s.Id).OfClass(typeof(ImportInstance)))
                    if (el.OwnerViewId == s.Id)
                        cand.Add(ElementIdCompat.ValorId(el.Id));
                candidatos.Add(cand);
            }

            bool okCom = false, okSem = false;
            int vistasForaTotal = 0, folhasCategoriaOculta = 0, importsOcultosDiretos = 0;
            TransactionGroup tg = null;
            try
            {
                // The group is never assimilated; the finally block rolls it back, undoing both
                // inner transactions.
                tg = new TransactionGroup(doc, "RaltaTix — sonda da folha do texto de DWG (temp)");
                tg.Start();

                const string _txVistas = "RaltaTix — tirar vistas da folha (temp)";
                using (var tx = new Transaction(doc, _txVistas))
                {
                    FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                    // Warnings are deleted and errors force a rollback, so the probe raises no
                    // dialog. Failures are cleared after a rollback.
                    fho.SetFailuresPreprocessor(new _AvisosSemJanela());
                    fho.SetClearAfterRollback(true);
                    tx.SetFailureHandlingOptions(fho);
                    tx.Start();
                    try
                    {
                        foreach (ViewSheet s in sondaveis)
                        {
                            var vistasDestaFolha = new List<ElementId>();
                            var idsDestaFolha = new HashSet<long>();
                            foreach (ElementId vpId in s.GetAllViewports())
                            {
                                Viewport vp = doc.GetElement(vpId) as Viewport;
                                if (vp == null) continue;
                                idsDestaFolha.Add(ElementIdCompat.ValorId(vpId));
                                // If reading ViewId throws, only the viewport id is recorded.
                                try { idsDestaFolha.Add(ElementIdCompat.ValorId(vp.ViewId)); } catch { }
                                vistasDestaFolha.Add(vpId);
                            }
                            foreach (Element el in new FilteredElementCollector(doc, s.Id).OfClass(typeof(ScheduleSheetInstance)))
                            {
                                ScheduleSheetInstance ssi = el as ScheduleSheetInstance;
                                // Title-block revision schedules are skipped, so they stay on the
                                // sheet in both probe exports.
                                if (ssi == null || ssi.IsTitleblockRevisionSchedule) continue;
                                idsDestaFolha.Add(ElementIdCompat.ValorId(el.Id));
                                try { idsDestaFolha.Add(ElementIdCompat.ValorId(ssi.ScheduleId)); } catch { }
                                vistasDestaFolha.Add(el.Id);
                            }
                            if (vistasDestaFolha.Count > 0)
                            {
                                doc.Delete(vistasDestaFolha);
                                vistasForaTotal += vistasDestaFolha.Count;
                            }
                            componentesPorFolha[s.Id] = vistasDestaFolha;
                            vistasPorFolha.Add(idsDestaFolha);
                        }

                        // A commit that does not reach Committed is turned into an exception, so
                        // the outer catch records the reason.
                        if (tx.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("o Revit recusou tirar as vistas da folha");
                    }
                    catch
                    {
                        // Rolls back only a transaction that is still open, then rethrows so the
                        // group is abandoned as well.
                        if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                        throw;
                    }
                }

                // "Com DWG": so as vistas e tabelas sairam; o DWG segue na folha
                okCom = doc.Export(pasta, ids, _OpcoesSonda(o, "folha_com"));

                // The DWG is hidden only after the first export succeeded. Otherwise okSem stays
                // false and no second PDF is made.
                if (okCom)
                {
                    using (var tx = new Transaction(doc, "RaltaTix — ocultar DWG importado (temp)"))
                    {
                        FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                        fho.SetFailuresPreprocessor(new _AvisosSemJanela());
                        fho.SetClearAfterRollback(true);
                        tx.SetFailureHandlingOptions(fho);
                        tx.Start();
                        try
                        {
                            _OcultarDwg(doc, sondaveis, cat, antes, ref folhasCategoriaOculta, ref importsOcultosDiretos);
                            if (tx.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException("o Revit recusou ocultar o DWG da folha");
                        }
                        catch
                        {
                            if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                            throw;
                        }
                    }

                    // "Sem DWG": so o DWG importado some; o resto da folha segue
                    // como esta
                    okSem = doc.Export(pasta, ids, _OpcoesSonda(o, "folha_sem"));
                }

                r.Motivos.Add("sonda da folha: " + vistasForaTotal + " vista(s)/tabela(s) fora (temp), " +
                              folhasCategoriaOculta + " folha(s) com 'Importacoes nas familias' oculta, " +
                              importsOcultosDiretos + " import(s) direto(s) oculto(s)");
            }
            catch (Exception ex)
            {
                r.Motivos.Add("sonda da folha falhou: " + ex.GetType().Name + ": " + ex.Message);
                // Any exception invalidates both exports, even one that had already succeeded.
                okCom = okSem = false;
            }
            finally
            {
                // Rolling back the group restores the deleted views and the hidden DWG. Rollback
                // errors are ignored here because the checks below confirm the restore.
                try { if (tg != null && tg.HasStarted() && !tg.HasEnded()) tg.RollBack(); }
                catch { }
                if (tg != null) tg.Dispose();
            }

            // The undo is verified before export results are looked at, so a failed restore takes
            // priority over any other outcome.
            if (!_CategoriaVoltou(sondaveis, cat, antes, r)) return false;
            foreach (ViewSheet s in sondaveis)
            {
                List<ElementId> removidos;
                // Every deleted viewport or schedule instance must resolve again after the
                // rollback. The first one missing sets r.Erro and ends the probe.
                if (componentesPorFolha.TryGetValue(s.Id, out removidos))
                {
                    foreach (ElementId id in removidos)
                    {
                        Element e = null;
                        try { e = doc.GetElement(id); } catch { }
                        if (e == null)
                        {
                            r.Erro = "o desfazer da sonda NAO devolveu as vistas da folha " + s.SheetNumber +
                                     " (feche o projeto SEM salvar)";
                            return false;
                        }
                    }
                }
            }
            if (!okCom || !okSem)
            {
                // A generic reason is added only when no exception reason was recorded, so a
                // failure is not reported twice.
                if (!r.Motivos.Exists(delegate(string m) { return m.StartsWith("sonda da folha falhou"); }))
                    r.Motivos.Add("sonda da folha: doc.Export devolveu false");
                return false;
            }

            pdfCom = _AcharPdf(pasta, "folha_com");
            pdfSem = _AcharPdf(pasta, "folha_sem");
            if (pdfCom == null || pdfSem == null)
            {
                r.Motivos.Add("sonda da folha: PDF nao encontrado");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Whole-project probe: it hides DWG on sondaveis, exports every sheet in sheets as one PDF
        /// named "sonda", and rolls everything back. It returns the PDF path, or null on a failed
        /// export, a failed restore (with r.Erro set) or a missing file.
        /// </summary>
        static string _ExportarSonda(Document doc, System.Collections.Generic.IList<ViewSheet> sheets,
                                     System.Collections.Generic.IList<ViewSheet> sondaveis, Category cat,
                                     PDFExportOptions o, ResultadoTextoDwgPdf r, out string pasta)
        {
            string pastaBase = Path.Combine(Path.GetTempPath(), "ArtemisPdfSonda_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            pasta = pastaBase;
            Directory.CreateDirectory(pasta);

            var antes = _CategoriaAntes(sondaveis, cat);
            PDFExportOptions so = _OpcoesSonda(o, "sonda");

            var ids = new List<ElementId>();
            foreach (ViewSheet s in sheets)
                ids.Add(s.Id);

            bool ok = false;
            TransactionGroup tg = null;
            try
            {
                tg = new TransactionGroup(doc, "RaltaTix — sonda do texto de DWG (temp)");
                tg.Start();

                int ocultas = 0, imports = 0;
                using (var tx = new Transaction(doc, "RaltaTix — ocultar DWG importado (temp)"))
                {
                    // Unlike the per-sheet probe, this transaction does not set a failures
                    // preprocessor.
                    tx.Start();
                    try
                    {
                        _OcultarDwg(doc, sondaveis, cat, antes, ref ocultas, ref imports);
                        tx.Commit();
                    }
                    catch
                    {
                        if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                        throw;
                    }
                }
                r.Motivos.Add("sonda: " + ocultas + " folha(s) com 'Importacoes nas familias' oculta, " + imports + " import(s) direto(s) oculto(s)");

                ok = doc.Export(pasta, ids, so);
            }
            catch (Exception ex)
            {
                r.Motivos.Add("sonda falhou: " + ex.GetType().Name + ": " + ex.Message);
                ok = false;
            }
            finally
            {
                try { if (tg != null && tg.HasStarted() && !tg.HasEnded()) tg.RollBack(); }
                catch { }
                if (tg != null) tg.Dispose();
            }

            if (!_CategoriaVoltou(sondaveis, cat, antes, r)) return null;

            if (!ok)
            {
                if (!r.Motivos.Exists(delegate(string m) { return m.StartsWith("sonda falhou"); }))
                    r.Motivos.Add("sonda: doc.Export devolveu false");
                return null;
            }

            // If the expected name is absent, a single PDF in the folder is accepted. Zero files
            // or several files count as not found.
            string sonda = Path.Combine(pasta, "sonda.pdf");
            if (!File.Exists(sonda))
            {
                string[] todos = Directory.GetFiles(pasta, "*.pdf");
                if (todos.Length != 1)
                {
                    r.Motivos.Add("sonda: PDF nao encontrado");
                    return null;
                }
                sonda = todos[0];
            }
            return sonda;
        }

        /// <summary>
        /// Any subcategory of the import category counts as DWG in families, checked project-wide
        /// rather than per sheet. Otherwise only imports owned directly by one of the sheets count.
        /// An exception returns true, so a failed check never skips the probe.
        /// </summary>
        static bool _HaDwgNasFolhas(Document doc, Category catImportsFamilias, System.Collections.Generic.IList<ViewSheet> folhas)
        {
            try
            {
                if (catImportsFamilias.SubCategories != null && catImportsFamilias.SubCategories.Size > 0)
                    return true;

                foreach (ViewSheet s in folhas)
                    foreach (Element e in new FilteredElementCollector(doc, s.Id).OfClass(typeof(ImportInstance)))
                        if (e.OwnerViewId == s.Id)
                            return true;

                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Deletes every warning so none stops the transaction. Any Error or DocumentCorruption
        /// severity asks for a rollback; everything else continues. A severity that cannot be read
        /// stays None and is ignored, and errors while enumerating the messages are swallowed.
        /// </summary>
        sealed class _AvisosSemJanela : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                bool erroBloqueante = false;
                try
                {
                    foreach (FailureMessageAccessor fm in fa.GetFailureMessages())
                    {
                        FailureSeverity sev = FailureSeverity.None;
                        try { sev = fm.GetSeverity(); } catch { }
                        if (sev == FailureSeverity.Warning)
                        {
                            try { fa.DeleteWarning(fm); } catch { }
                        }
                        else if (sev == FailureSeverity.Error || sev == FailureSeverity.DocumentCorruption)
                        {
                            erroBloqueante = true;
                        }
                    }
                }
                catch { }
                return erroBloqueante
                    ? FailureProcessingResult.ProceedWithRollBack
                    : FailureProcessingResult.Continue;
            }
        }
    }
}
