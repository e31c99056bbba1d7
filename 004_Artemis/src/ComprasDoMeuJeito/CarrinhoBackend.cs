/*
 * Builds a purchase list from the model elements of the given categories. Each element is placed
 * in a level band by the vertical midpoint of its bounding box. It gets a key made of family,
 * type, angle class and diameter, and a display name from a chain of parameter and naming
 * fallbacks. Keys not yet in the naming dictionary go to a mapping window whose choices are saved.
 * Items are then grouped per band with a safety margin and written as HTML and spreadsheet XML in
 * the temp folder. ColetarChavesDoProjeto and IsolarUmaAmostra rebuild the same key so a report
 * line can be found again in 3D, and diameter lookups share the per-type memo in CacheDiamTipo
 * only when a caller has set it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.CriarCarrinhoFE;

namespace ComprasDoMeuJeito
{
    public static class CarrinhoBackend
    {
        /// <summary>
        /// Length in metres of one stock bar. AgruparResumo divides metre purchase quantities by it
        /// to count bars, and both reports print it in their headers.
        /// </summary>
        public const double BARRA_PADRAO = 6.0;

        /// <summary>Memo instancia -> tipo, por documento.</summary>
        public static Dictionary<string, _DiamTipo> CacheDiamTipo = null;
        /// <summary>
        /// Per-type record of what the diameter lookups found, filled lazily by _GetDiametroMult.
        /// Each flag-and-value pair lets an empty result be remembered as already read, so it is
        /// not looked up again for later instances.
        /// </summary>
        public sealed class _DiamTipo
        {
            /// <summary>
            /// One flag per literal lookup index. False means the first probed instance of this
            /// type had no such parameter, so later instances skip that lookup. The array stays
            /// null until that first probe.
            /// </summary>
            public bool[] InstLiteralExiste;
            public bool TipoLiteralLido;
            public string TipoLiteral;
            /// <summary>
            /// Null while unknown. False means the instance name scan found no diameter-named
            /// parameter, so later instances of the type skip the scan. True means the scan still
            /// runs each time.
            /// </summary>
            public bool? InstTemCandidato;
            public bool TipoVarridoLido;
            public string TipoVarrido;
        }
        /// <summary>
        /// Count of literal diameter lookups. It must match the cases in _LiteralDiam, whose
        /// default branch serves index 11.
        /// </summary>
        private const int N_LITERAIS_DIAM = 12;

        /// <summary>
        /// Collects the parameter names of a category, sorted with the default string comparer. The
        /// set joins names from every element type with names from one instance per distinct type
        /// id, so each type's instance parameters are read only once and repeated names across
        /// types and instances appear once.
        /// </summary>
        public static List<string> ExtrairParametrosDaCategoria(Document doc, BuiltInCategory cat)
        {
            var paramNames = new HashSet<string>();

            var typesColl = new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsElementType().ToElements();
            foreach (var eType in typesColl)
                foreach (Parameter p in eType.Parameters) paramNames.Add(p.Definition.Name);
            
            var instColl = new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements();
            var usedTypes = new HashSet<ElementId>();
            foreach (var el in instColl)
            {
                ElementId tId = el.GetTypeId();
                if (usedTypes.Add(tId))
                {
                    foreach (Parameter p in el.Parameters) paramNames.Add(p.Definition.Name);
                }
            }

            var list = paramNames.ToList();
            list.Sort();
            return list;
        }

        /// <summary>
        /// Isolates in a 3D view every element of the given categories whose bounding-box midpoint
        /// lies inside any selected level band. It shows a dialog and stops when nothing falls
        /// inside.
        /// </summary>
        public static void IsolarNoRevit(UIApplication app, System.Windows.Controls.ListBox lstNiveis,
            BuiltInCategory[] cats, System.Windows.Threading.Dispatcher dispatcher)
        {
            var uidoc = app.ActiveUIDocument;
            var doc = uidoc.Document;

            var nodes = new List<NivelNode>();
            // The ListBox belongs to the dispatcher's thread, so the selection is copied there
            // into nodes. Checked items carry a NivelNode in their CheckBox Tag. A lone
            // SelectedItem is used only when the multi-selection yields none.
            dispatcher.Invoke(() =>
            {
                foreach (var item in lstNiveis.SelectedItems)
                    if (item is System.Windows.Controls.CheckBox cb && cb.Tag is NivelNode n) nodes.Add(n);
                if (nodes.Count == 0 && lstNiveis.SelectedItem is System.Windows.Controls.CheckBox chkUni && chkUni.Tag is NivelNode nodeUni)
                    nodes.Add(nodeUni);
            });

            if (nodes.Count == 0) return;

            var sectorBounds = new List<double[]>();
            foreach (var node in nodes)
            {
                // Offsets are divided by 0.3048 to turn metres into feet, Revit's internal length
                // unit, before being added to the band's Z values. Example: an OffsetTopo of 0.5
                // raises the top by about 1.64 ft above the last bound's ZMax.
                double offsetBase = node.OffsetBase / 0.3048;
                double offsetTopo = node.OffsetTopo / 0.3048;
                // The band runs from the first bound's ZMin to the last bound's ZMax, so Bounds is
                // read as ordered bottom to top.
                double zBot = node.Bounds.First().ZMin + offsetBase;
                double zTop = node.Bounds.Last().ZMax + offsetTopo;
                sectorBounds.Add(new[] { zBot, zTop });
            }

            var validIds = new List<ElementId>();
            foreach (var cat in cats)
            {
                var els = new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements();
                foreach (var el in els)
                {
                    // Elements without a model bounding box are skipped. Only the midpoint of
                    // Min.Z and Max.Z decides membership, so a riser crossing two bands is counted
                    // only where its centre lies.
                    var bb = el.get_BoundingBox(null);
                    if (bb == null) continue;
                    double midZ = (bb.Min.Z + bb.Max.Z) / 2.0;
                    bool isInside = false;
                    foreach (var b in sectorBounds)
                    {
                        // Half-open test: a midpoint exactly on zTop belongs to the next band up,
                        // never to both.
                        if (midZ >= b[0] && midZ < b[1])
                        {
                            isInside = true;
                            break;
                        }
                    }
                    if (isInside) validIds.Add(el.Id);
                }
            }

            if (validIds.Count == 0)
            {
                TaskDialog.Show("RaltaTix", "Nenhum elemento encontrado na zona de captura dos pavimentos selecionados.");
                return;
            }

            // When the active view is not 3D, an isometric view is created and committed in its
            // own transaction, then made active. Its name carries the time of day, so repeated
            // runs give distinct view names.
            var view = uidoc.ActiveView as View3D;
            if (view == null)
            {
                using (var tx = new Transaction(doc, "Criar 3D Artemis"))
                {
                    tx.Start();
                    var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                    view = View3D.CreateIsometric(doc, vft.Id);
                    view.Name = "RaltaTix 3D - " + DateTime.Now.ToString("HHmmss");
                    tx.Commit();
                }
                uidoc.ActiveView = view;
            }

            using (var tx = new Transaction(doc, "Isolar Pavimento"))
            {
                tx.Start();
                // Detail level and display style are best-effort; a failure in either does not
                // stop the isolation.
                try { view.DetailLevel = ViewDetailLevel.Fine; } catch { }
                try { view.DisplayStyle = DisplayStyle.Shading; } catch { }
                // Any active temporary hide/isolate is cleared first, so the new set replaces the
                // earlier one instead of being applied on top of it.
                if (view.IsTemporaryHideIsolateActive()) view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                view.IsolateElementsTemporary(validIds);
                tx.Commit();
            }
        }

        /// <summary>
        /// Finds the first element whose rebuilt key matches chaveAlvo, ignoring case, and shows it
        /// alone in a dedicated 3D view. Categories are searched in array order and elements in
        /// collector order, so when several elements share a key the earliest one wins.
        /// </summary>
        public static void IsolarUmaAmostra(UIApplication app, string chaveAlvo, BuiltInCategory[] cats,
            System.Windows.Threading.Dispatcher dispatcher)
        {
            var uidoc = app.ActiveUIDocument;
            var doc = uidoc.Document;
            string chaveLimpa = chaveAlvo ?? "";

            // Keys for items missing their configured parameter start with a '[FALTA NAME] ' tag.
            // Everything up to and including the first '] ' is removed because the keys rebuilt
            // below never carry that tag. Example: '[FALTA X] Tubo || PVC' becomes 'Tubo || PVC'.
            if (chaveLimpa.StartsWith("[FALTA"))
            {
                int idx = chaveLimpa.IndexOf("] ");
                if (idx >= 0) chaveLimpa = chaveLimpa.Substring(idx + 2);
            }

            Element targetEl = null;
            foreach (var cat in cats)
            {
                if (targetEl != null) break;
                var els = new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements();
                foreach (var el in els)
                {
                    var type = doc.GetElement(el.GetTypeId()) as ElementType;
                    string tipoFam = type?.FamilyName ?? "Desconhecido";
                    string tipoNome = type?.Name ?? "?";
                    string diam = _GetDiametroMult(el, type);
                    string ang = "";
                    // The angle slot is filled only for names that suggest a bend, tee or
                    // junction. These bands must stay identical to those in ColetarChavesDoProjeto
                    // and GerarLista, or the keys stop matching.
                    if (_NomePedeAngulo((tipoFam + " " + tipoNome).ToLower()))
                    {
                        var an = _GetNumericAngle(el, type);
                        if (an.HasValue)
                        {
                            double val = an.Value;
                            // Angles near 45 and its supplement 135 both count as 45. Examples:
                            // 135.2 gives '45', 90.4 gives '90', and 60 gives '[INEXISTENTE: 60]',
                            // so the unusual value stays visible in the key.
                            if ((val >= 43 && val <= 47) || (val >= 133 && val <= 137)) ang = "45";
                            else if (val >= 88 && val <= 92) ang = "90";
                            else ang = $"[INEXISTENTE: {Math.Round(val, 1)}]";
                        }
                    }
                    // Key layout: an empty angle collapses its slot, and TrimEnd drops a trailing
                    // empty diameter. Example: family 'Joelho', type 'PVC', no angle, diameter
                    // '50mm' gives 'Joelho || PVC || 50mm'. With no diameter either, the key is
                    // just 'Joelho || PVC'.
                    string chaveTeste = $"{tipoFam} || {tipoNome} || {ang} || {diam}".Replace(" ||  || ", " || ").TrimEnd('|', ' ');
                    if (chaveTeste.Equals(chaveLimpa, StringComparison.OrdinalIgnoreCase))
                    {
                        targetEl = el;
                        break;
                    }
                }
            }

            if (targetEl == null)
            {
                dispatcher.Invoke(() => TaskDialog.Show("RaltaTix - Encontrar no 3D", "Nao foi encontrada nenhuma amostra para a chave:\n\n" + chaveLimpa + "\n\nVerifique se o item ainda existe no modelo aberto."));
                return;
            }

            // The view is found by its exact name and reused across calls, so each search replaces
            // the previous isolation in that same view.
            var view = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate && v.Name == "RaltaTix - Encontrar Amostra");
            if (view == null)
            {
                using (var tx = new Transaction(doc, "Criar 3D Artemis - Encontrar Amostra"))
                {
                    tx.Start();
                    var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                    // If the document has no 3D view family type, no view is created; only the
                    // ShowElements call at the end still runs.
                    if (vft != null)
                    {
                        view = View3D.CreateIsometric(doc, vft.Id);
                        try { view.Name = "RaltaTix - Encontrar Amostra"; } catch { }
                    }
                    tx.Commit();
                }
            }

            if (view != null)
            {
                // The view is activated outside any transaction, and only when it is not already
                // active, before the isolation transaction starts.
                if (uidoc.ActiveView?.Id != view.Id) uidoc.ActiveView = view;
                using (var tx = new Transaction(doc, "Isolar Amostra"))
                {
                    tx.Start();
                    try { view.DetailLevel = ViewDetailLevel.Fine; } catch { }
                    // Realistic style is used here, unlike the Shading style used when isolating a
                    // whole level band.
                    try { view.DisplayStyle = DisplayStyle.Realistic; } catch { }
                    if (view.IsTemporaryHideIsolateActive()) view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                    view.IsolateElementsTemporary(new List<ElementId> { targetEl.Id });
                    tx.Commit();
                }
            }
            // ShowElements brings the element into view. Errors are ignored, so a failed zoom
            // leaves the isolation in place.
            try { uidoc.ShowElements(targetEl); } catch { }
        }

        /// <summary>
        /// Turns a key of the form family || type || angle || diameter into a readable name
        /// suggestion. It applies angle and diameter rewrites like those in GerarLista and returns
        /// an empty string for a blank key.
        /// </summary>
        public static string GerarSugestaoInteligente(string chave)
        {
            if (string.IsNullOrWhiteSpace(chave)) return "";
            var partes = chave.Split(new[] { " || " }, System.StringSplitOptions.None);
            string fam = partes.Length > 0 ? partes[0] : "";
            string tipo = partes.Length > 1 ? partes[1] : "";
            string ang = partes.Length > 2 ? partes[2] : "";
            string diam = partes.Length > 3 ? partes[3] : "";
            if (partes.Length == 3 && ang != "45" && ang != "90" && !ang.StartsWith("[INEXISTENTE")) { diam = ang; ang = ""; }

            // Splitting by " || " matches the key layout. When the angle slot was collapsed, the
            // diameter is moved back from the angle position.
            var nomeFam = string.IsNullOrEmpty(tipo) ? fam : ListaMateriaisCore.NomenclaturaInteligente.FallbackFamiliaTipo(fam, tipo, null);

            // A combined tee/junction family name is narrowed by the angle: 90 gives Te and 45
            // gives Juncao. Any other angle leaves it unchanged.
            if (nomeFam.IndexOf("Te_Juncao", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (ang == "90")
                    nomeFam = System.Text.RegularExpressions.Regex.Replace(nomeFam, "Te_Juncao", "Te", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                else if (ang == "45")
                    nomeFam = System.Text.RegularExpressions.Regex.Replace(nomeFam, "Te_Juncao", "Juncao", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            // This pass also rewrites spaced or slashed forms such as 'Te / Juncao'. For 90 a
            // standalone Juncao becomes Te, and for 45 a standalone Te becomes Juncao.
            var contemte = nomeFam.IndexOf("Te", System.StringComparison.OrdinalIgnoreCase) >= 0;
            if (contemte || nomeFam.IndexOf("Juncao", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (ang == "90")
                    nomeFam = System.Text.RegularExpressions.Regex.Replace(nomeFam, @"\bte\s*/\s*juncao\b|\bte_juncao\b|\bjuncao\b", "Te", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                else if (ang == "45")
                    nomeFam = System.Text.RegularExpressions.Regex.Replace(nomeFam, @"\bte\s*/\s*juncao\b|\bte_juncao\b|\bte\b", "Juncao", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            // Bends get their angle written in: a '45_90' or '45/90' placeholder is replaced by
            // it. Otherwise the angle is inserted after each Joelho or Curva, keeping the matched
            // case, unless the angle text is already present. Example: 'Joelho PVC' with angle 90
            // becomes 'Joelho 90 PVC'.
            if ((nomeFam.IndexOf("Joelho", System.StringComparison.OrdinalIgnoreCase) >= 0 || nomeFam.IndexOf("Curva", System.StringComparison.OrdinalIgnoreCase) >= 0) && !string.IsNullOrEmpty(ang) && !ang.Contains("INEXISTENTE"))
            {
                if (nomeFam.Contains("45_90") || nomeFam.Contains("45/90"))
                    nomeFam = System.Text.RegularExpressions.Regex.Replace(nomeFam, @"45_90|45/90", ang, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                else if (!nomeFam.Contains(ang))
                    nomeFam = System.Text.RegularExpressions.Regex.Replace(nomeFam, @"(Joelho|Curva)", "$1 " + ang, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            // The diameter is appended only when its digits are not already in the name. With diam
            // '50mm', 'Joelho 90 50' stays as it is, while 'Joelho 90' becomes 'Joelho 90 - 50mm'.
            if (!string.IsNullOrEmpty(diam) && !nomeFam.Contains(diam.Replace("mm", "")))
                nomeFam = nomeFam + " - " + diam;

            return System.Text.RegularExpressions.Regex.Replace(nomeFam, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Returns every key present in the active document for the given categories. There is no
        /// level filtering and no missing-parameter tag, and the set ignores case, so keys
        /// differing only in letter case count once.
        /// </summary>
        public static HashSet<string> ColetarChavesDoProjeto(UIApplication app, BuiltInCategory[] cats)
        {
            var doc = app.ActiveUIDocument.Document;
            var chavesEncontradas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cat in cats)
            {
                var els = new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements();
                foreach (var el in els)
                {
                    var type = doc.GetElement(el.GetTypeId()) as ElementType;
                    string tipoFam = type?.FamilyName ?? "Desconhecido";
                    string tipoNome = type?.Name ?? "?";
                    string diam = _GetDiametroMult(el, type);
                    string ang = "";
                    if (_NomePedeAngulo((tipoFam + " " + tipoNome).ToLower()))
                    {
                        var an = _GetNumericAngle(el, type);
                        if (an.HasValue)
                        {
                            double val = an.Value;
                            if ((val >= 43 && val <= 47) || (val >= 133 && val <= 137)) ang = "45";
                            else if (val >= 88 && val <= 92) ang = "90";
                            else ang = $"[INEXISTENTE: {Math.Round(val, 1)}]";
                        }
                    }
                    string chave = $"{tipoFam} || {tipoNome} || {ang} || {diam}".Replace(" ||  || ", " || ").TrimEnd('|', ' ');
                    if (!string.IsNullOrWhiteSpace(chave)) chavesEncontradas.Add(chave);
                }
            }
            return chavesEncontradas;
        }

        /// <summary>
        /// Runs the whole purchase-list flow: assigns elements to the active level bands, resolves
        /// a name and key for each, asks the user to map keys not yet known, then groups quantities
        /// and writes the chosen report files. It returns early when no element is in range or when
        /// the mapping window is cancelled, and lblStatus is updated through the owner window's
        /// dispatcher.
        /// </summary>
        public static void GerarLista(UIApplication app, List<NivelNode> nodesAtivos,
            BuiltInCategory[] cats, bool exportarHtml, bool exportarExcel, bool totalGeral,
            string margemStr, System.Windows.Window ownerWindow, System.Windows.Controls.TextBlock lblStatus)
        {
            var doc = app.ActiveUIDocument.Document;
            // The margin arrives as a percentage string: '15' gives 0.15. Text that does not parse
            // with the current culture leaves the default of 10 percent.
            double margemSeguranca = 0.10;
            if (double.TryParse(margemStr, out double mPerc)) margemSeguranca = mPerc / 100.0;

            // Maps a category name to the parameter the user chose as its name source. Categories
            // missing from the map use 'Automatico', the automatic naming chain below.
            var paraCarrinho = ParametrosManager.Carregar();
            // Seeding the dictionary is optional: a failure leaves the stored dictionary as it
            // was, and the run continues.
            try { SementeDicionario.Garantir(NomenclaturaManager.CarregarComStatus()); } catch { }
            var dicionarioApp = NomenclaturaManager.CarregarDicionario();
            // novosMapeamentos holds one suggestion per key absent from the dictionary. allTargets
            // keeps each in-range element with its level, key and computed name for the second
            // pass after the mapping window.
            var novosMapeamentos = new Dictionary<string, SugestaoNome>();
            var allTargets = new List<Tuple<Element, NivelNode, string, string>>();
            bool hasChanges = false;

            // Aprendizado de contexto por modelo.
            ListaMateriaisCore.ContextoProjeto contextoModelo;
            // If context learning throws, an empty context is used so naming still runs without
            // model-specific hints.
            try { contextoModelo = ListaMateriaisCore.ContextoProjeto.Aprender(doc, cats); }
            catch { contextoModelo = new ListaMateriaisCore.ContextoProjeto(); }

            foreach (var cat in cats)
            {
                string paramPref = paraCarrinho.ContainsKey(cat.ToString()) ? paraCarrinho[cat.ToString()] : "Automatico";
                var elementsInCat = new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements();

                foreach (var el in elementsInCat)
                {
                    var bb = el.get_BoundingBox(null);
                    if (bb == null) continue;
                    double midZ = (bb.Min.Z + bb.Max.Z) / 2.0;

                    NivelNode targetNode = null;
                    // Bands are tested in nodesAtivos order and the first one holding the midpoint
                    // wins, so overlapping bands never count an element twice. Elements outside
                    // every band are dropped.
                    foreach (var node in nodesAtivos)
                    {
                        double offsetBase = node.OffsetBase / 0.3048;
                        double offsetTopo = node.OffsetTopo / 0.3048;
                        double zBot = node.Bounds.First().ZMin + offsetBase;
                        double zTop = node.Bounds.Last().ZMax + offsetTopo;
                        if (midZ >= zBot && midZ < zTop) { targetNode = node; break; }
                    }
                    if (targetNode == null) continue;

                    var type = doc.GetElement(el.GetTypeId()) as ElementType;
                    string tipoFam = type?.FamilyName ?? "Desconhecido";
                    string tipoNome = type?.Name ?? "?";
                    string diam = _GetDiametroMult(el, type);
                    string ang = "";

                    if (_NomePedeAngulo((tipoFam + " " + tipoNome).ToLower()))
                    {
                        var an = _GetNumericAngle(el, type);
                        if (an.HasValue)
                        {
                            double val = an.Value;
                            if ((val >= 43 && val <= 47) || (val >= 133 && val <= 137)) ang = "45";
                            else if (val >= 88 && val <= 92) ang = "90";
                            else ang = $"[INEXISTENTE: {Math.Round(val, 1)}]";
                        }
                    }

                    string bruto = null;
                    bool usouParamEspecifico = false;
                    string prefixoFalta = "";

                    // With a configured source parameter, the instance is read first and then the
                    // type. A missing or blank value tags the item with '[FALTA PARAMNAME] ' in
                    // upper case and falls through to the automatic chain.
                    if (paramPref != "Automatico")
                    {
                        Parameter pInst = el.LookupParameter(paramPref);
                        if (pInst == null) pInst = type?.LookupParameter(paramPref);
                        if (pInst != null && pInst.HasValue && !string.IsNullOrWhiteSpace(pInst.AsString()))
                        {
                            bruto = pInst.AsString().Trim();
                            usouParamEspecifico = true;
                        }
                        else
                        {
                            prefixoFalta = $"[FALTA {paramPref.ToUpper()}] ";
                        }
                    }

                    // Automatic chain: first the naming resolver, then the shared words of
                    // description-like parameters, then a family/type fallback. Each step runs
                    // only while the name is still empty, and resolver names shorter than 3
                    // characters are rejected.
                    if (string.IsNullOrEmpty(bruto))
                    {
                        try
                        {
                            var res = ListaMateriaisCore.NomenclaturaInteligente.Resolver(el, type, contextoModelo);
                            if (res != null && !string.IsNullOrWhiteSpace(res.Nome) && res.Nome.Length >= 3)
                                bruto = res.Nome;
                        }
                        catch { }
                    }

                    if (string.IsNullOrEmpty(bruto))
                        bruto = _ExtrairNomePadrao(el, type);

                    if (string.IsNullOrEmpty(bruto) || bruto.Length < 3)
                    {
                        bruto = ListaMateriaisCore.NomenclaturaInteligente.FallbackFamiliaTipo(tipoFam, tipoNome, contextoModelo);
                    }

                    // Te_Juncao is narrowed by angle even for names read from the configured
                    // parameter, because this step sits outside the usouParamEspecifico check.
                    if (bruto.IndexOf("Te_Juncao", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (ang == "90")
                            bruto = System.Text.RegularExpressions.Regex.Replace(bruto, "Te_Juncao", "Te", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        else if (ang == "45")
                            bruto = System.Text.RegularExpressions.Regex.Replace(bruto, "Te_Juncao", "Juncao", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    }

                    string part1 = bruto;
                    // Names read from the configured parameter are kept as written. Only generated
                    // names get the tee/junction, bend-angle and diameter rewrites, and here a tee
                    // is recognised only as the whole word Te or Tê.
                    if (!usouParamEspecifico)
                    {
                        var contemte2 = System.Text.RegularExpressions.Regex.IsMatch(part1, @"\bt[eê]\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (contemte2 || part1.IndexOf("Juncao", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (ang == "90")
                                part1 = System.Text.RegularExpressions.Regex.Replace(part1, @"\bte\s*/\s*juncao\b|\bte_juncao\b|\bjuncao\b", "Te", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            else if (ang == "45")
                                part1 = System.Text.RegularExpressions.Regex.Replace(part1, @"\bte\s*/\s*juncao\b|\bte_juncao\b|\bte\b", "Juncao", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        }

                        if ((part1.IndexOf("Joelho", System.StringComparison.OrdinalIgnoreCase) >= 0 || part1.IndexOf("Curva", System.StringComparison.OrdinalIgnoreCase) >= 0) && !string.IsNullOrEmpty(ang) && !ang.Contains("INEXISTENTE"))
                        {
                            if (part1.Contains("45_90") || part1.Contains("45/90"))
                                part1 = System.Text.RegularExpressions.Regex.Replace(part1, @"45_90|45/90|45/90", ang ?? "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            else if (!part1.Contains(ang))
                                part1 = System.Text.RegularExpressions.Regex.Replace(part1, @"(Joelho|Curva)", "$1 " + ang, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        }

                        if (!string.IsNullOrEmpty(diam) && !part1.Contains(diam.Replace("mm", "")))
                            part1 = part1 + " - " + diam;
                    }

                    // The missing-parameter tag is prefixed after whitespace is collapsed, so the
                    // HTML report can detect it with StartsWith('[FALTA').
                    part1 = prefixoFalta + System.Text.RegularExpressions.Regex.Replace(part1, @"\s+", " ").Trim();

                    // Exclusion test: name, family and type are lowercased with spaces, hyphens
                    // and underscores removed, and ã/õ reduced to a/o. So 'Não Listar',
                    // 'nao_listar' and 'NÃO-UTILIZAR' all skip the element before it gets a key.
                    string textoCheck = $"{part1} {tipoFam} {tipoNome}".ToLower().Replace(" ", "").Replace("-", "").Replace("_", "").Replace("ã", "a").Replace("õ", "o");
                    if (textoCheck.Contains("naolistar") || textoCheck.Contains("naoutilizar")) continue;

                    // The key keeps the missing-parameter tag, so the same family and type get
                    // separate dictionary entries with and without their configured parameter.
                    string chaveApp = $"{prefixoFalta}{tipoFam} || {tipoNome} || {ang} || {diam}".Replace(" ||  || ", " || ").TrimEnd('|', ' ');

                    // Keys already in the dictionary are left alone. A name read directly from the
                    // configured parameter is stored at once. Any other name is queued only once
                    // per key, with the first element's computed name as the only suggestion.
                    if (!dicionarioApp.ContainsKey(chaveApp))
                    {
                        if (usouParamEspecifico && string.IsNullOrEmpty(prefixoFalta))
                        {
                            dicionarioApp[chaveApp] = part1;
                            hasChanges = true;
                        }
                        else if (!novosMapeamentos.ContainsKey(chaveApp))
                        {
                            novosMapeamentos[chaveApp] = new SugestaoNome
                            {
                                ChaveOriginal = chaveApp,
                                FamiliaOriginal = tipoFam,
                                TipoOriginal = tipoNome,
                                Diametro = diam,
                                Angulo = ang,
                                Sugestoes = new List<string> { part1 }
                            };
                        }
                    }

                    allTargets.Add(Tuple.Create(el, targetNode, chaveApp, part1));
                }
            }

            // The dictionary is saved before the mapping window opens, so names taken from
            // parameters persist even if the user cancels.
            if (hasChanges) NomenclaturaManager.SalvarDicionario(dicionarioApp);

            if (allTargets.Count == 0)
            {
                System.Windows.MessageBox.Show("Nenhum elemento válido encontrado nas faixas marcadas (ou todos foram excluídos).", "Artemis", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                ownerWindow?.Dispatcher.Invoke(() => { if (lblStatus != null) lblStatus.Text = ""; });
                return;
            }

            // Keys the user marks as not to be listed; their elements are left out of this run's
            // totals.
            var naoListarCarrinho = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (novosMapeamentos.Count > 0)
            {
                bool cancelou = false;
                // The mapping window is modal, built on the owner window's thread, and lists its
                // suggestions ordered by key.
                ownerWindow?.Dispatcher.Invoke(() =>
                {
                    var mapWin = new Artemis.FrontEnd.CriarCarrinhoFE.MapeamentoWindow(novosMapeamentos.Values.OrderBy(x => x.ChaveOriginal).ToList()) { Owner = ownerWindow };
                    try
                    {
                        var wih = new System.Windows.Interop.WindowInteropHelper(mapWin);
                        if (mapWin.Owner == null && wih.Owner == System.IntPtr.Zero)
                            wih.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                    }
                    catch { }
                    // On OK, keys marked NaoListar are excluded right away. Unless SemSalvar is
                    // set, entries the user touched, excluded or flagged FonteRica are written
                    // both to the dictionary used below and to the stored status map, with Incluir
                    // false for excluded keys.
                    if (mapWin.ShowDialog() == true)
                    {
                        var comStatus = NomenclaturaManager.CarregarComStatus();
                        foreach (var mw in mapWin.Resultados)
                        {
                            if (mw.NaoListar) naoListarCarrinho.Add(mw.ChaveOriginal);
                            if (!mapWin.SemSalvar) { if (mw.Tocada || mw.NaoListar || mw.FonteRica) { dicionarioApp[mw.ChaveOriginal] = mw.NomeEscolhido; comStatus[mw.ChaveOriginal] = new EntradaNomenclatura { Nome = mw.NomeEscolhido, Incluir = !mw.NaoListar }; } }
                        }
                        if (!mapWin.SemSalvar) NomenclaturaManager.SalvarComStatus(comStatus);
                    }
                    else cancelou = true;
                });

                // Cancelling discards the whole run: no items are built and no files are written.
                if (cancelou) { ownerWindow?.Dispatcher.Invoke(() => { if (lblStatus != null) lblStatus.Text = "Cancelado."; }); return; }
            }

            var allItems = new List<_Item>();
            foreach (var currentTarget in allTargets)
            {
                var el = currentTarget.Item1;
                var node = currentTarget.Item2;
                string chave = currentTarget.Item3;
                if (naoListarCarrinho.Contains(chave)) continue;

                // The dictionary takes priority over the computed name, so a mapping chosen in the
                // window or saved earlier replaces part1.
                string finalName = dicionarioApp.ContainsKey(chave) ? dicionarioApp[chave] : currentTarget.Item4;
                // Only pipe curves are measured by length. Revit gives feet, multiplied by 0.3048
                // to get metres, and a pipe without a length value counts as 0 m. Every other
                // element counts as one unit.
                bool isLinear = el.Category.Id.ValorId() == (long)BuiltInCategory.OST_PipeCurves;
                double qtd = 0.0;
                
                if (isLinear)
                {
                    var lenParam = el.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                    if (lenParam != null && lenParam.HasValue) qtd = lenParam.AsDouble() * 0.3048; 
                }

                allItems.Add(new _Item { Pavimento = node.Name, Descricao = finalName, Unidade = isLinear ? "m" : "un", Quantidade = isLinear ? qtd : 1.0 });
            }

            // Each level name gets its own grouped list; elements from two nodes sharing a Name
            // merge into one group.
            var breakdown = allItems.GroupBy(i => i.Pavimento).ToDictionary(g => g.Key, g => AgruparResumo(g, margemSeguranca));
            
            // The overall total is grouped from all items, not summed from the level lists, and it
            // comes ahead of the level entries in the sequence that builds the new dictionary.
            if (totalGeral)
            {
                var resObra = AgruparResumo(allItems, margemSeguranca);
                breakdown = new Dictionary<string, List<ResumoItem>> { { "TOTAL GERAL", resObra } }.Concat(breakdown).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }

            string nomeModelo = doc.Title ?? "Modelo";
            // A timestamp to the second in the file names keeps successive runs from overwriting
            // each other in the temp folder.
            string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string dir = Path.GetTempPath();

            if (exportarHtml)
            {
                string htmlPath = Path.Combine(dir, $"Artemis_Carrinho_{ts}.html");
                GerarHtml(htmlPath, nomeModelo, breakdown, margemSeguranca, totalGeral);
                // The file is opened through the shell, so the program associated with its
                // extension shows it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(htmlPath) { UseShellExecute = true });
            }

            if (exportarExcel)
            {
                string xmlPath = Path.Combine(dir, $"Artemis_Carrinho_{ts}.xls");
                GerarXmlExcel(xmlPath, nomeModelo, breakdown);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(xmlPath) { UseShellExecute = true });
            }

            ownerWindow?.Dispatcher.Invoke(() => { if (lblStatus != null) lblStatus.Text = "Relatorios gerados!"; });
        }

        /// <summary>
        /// Builds a name from description-like string parameters, matched lowercase against
        /// marcadores. It reads the type first, then the instance, and keeps values longer than 2
        /// characters. A single candidate is returned as it is. With several, only words found in
        /// more than one candidate are kept, in first-seen order and without repeats. Example:
        /// 'Tubo PVC 50' and 'Tubo PVC soldavel' give 'Tubo PVC'. Returns null when there is no
        /// candidate or no shared word.
        /// </summary>
        public static string _ExtrairNomePadrao(Element el, ElementType type)
        {
            string[] marcadores = new[] { "descricao", "description", "descricao do produto", "nome do produto", "keynote" };
            var candidatos = new List<string>();
            if (type != null)
                foreach (Parameter p in type.Parameters)
                    if (p.HasValue && p.StorageType == StorageType.String && marcadores.Contains(p.Definition.Name.ToLower()))
                    {
                        string v = p.AsString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(v) && v.Length > 2) candidatos.Add(v);
                    }
            foreach (Parameter p in el.Parameters)
                if (p.HasValue && p.StorageType == StorageType.String && marcadores.Contains(p.Definition.Name.ToLower()))
                {
                    string v = p.AsString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(v) && v.Length > 2) candidatos.Add(v);
                }

            if (candidatos.Count == 0) return null;
            if (candidatos.Count == 1) return candidatos[0];

            var freq = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            char[] delim = new[] { ' ', ',', ';', '.', '/', '\\', '|', '-', '_' };
            foreach (var desc in candidatos)
            {
                // Tokens are made distinct per candidate, so a word repeated inside one
                // description counts once. Only agreement across candidates lifts a count above 1,
                // and identical type and instance texts therefore keep every word.
                var tokens = new HashSet<string>(desc.Split(delim, System.StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
                foreach (var t in tokens)
                {
                    if (!freq.ContainsKey(t)) freq[t] = 0;
                    freq[t]++;
                }
            }

            var res = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var desc in candidatos)
            {
                var partes = desc.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                foreach (var pt in partes)
                {
                    // Words are split on spaces only and then trimmed of the delimiter characters,
                    // so that they match the keys counted above.
                    string wTrim = pt.Trim(delim);
                    if (!string.IsNullOrWhiteSpace(wTrim) && freq.TryGetValue(wTrim, out int f))
                    {
                        if (f > 1 && seen.Add(wTrim)) res.Add(pt.Trim(delim));
                    }
                }
            }

            if (res.Count > 0) return string.Join(" ", res);
            return null;
        }
        /// <summary>
        /// Accent-free, lowercase parameter names accepted by the name scan; their order sets the
        /// priority between matches.
        /// </summary>
        private static readonly string[] _NOMES_DIAM_NORM = { "diametro nominal", "diametro", "dn", "bitola" };
        /// <summary>
        /// Shared cache for _SemAcentoMinusculoMemo, keyed by the exact input string.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _semAcentoMemo
            = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Returns the parameter for literal diameter lookup i. Indices 0–2 and 5–11 look up named
        /// parameters, and 3 and 4 read built-in parameters by id. The index order is the priority
        /// used by _LiteraisDiam.
        /// </summary>
        private static Parameter _LiteralDiam(Element e, int i)
        {
            switch (i)
            {
                case 0: return ListaMateriaisCore.NomenclaturaInteligente.LookupRapido(e, "Tamanho");
                case 1: return ListaMateriaisCore.NomenclaturaInteligente.LookupRapido(e, "Size");
                case 2: return ListaMateriaisCore.NomenclaturaInteligente.LookupRapido(e, "Tamanho Principal");
                case 3: return ListaMateriaisCore.NomenclaturaInteligente.BipRapido(e, (BuiltInParameter)(-1140225));
                case 4: return ListaMateriaisCore.NomenclaturaInteligente.BipRapido(e, (BuiltInParameter)(-1140283));
                case 5: return ListaMateriaisCore.NomenclaturaInteligente.LookupRapido(e, "Diametro");
                case 6: return ListaMateriaisCore.NomenclaturaInteligente.LookupRapido(e, "Diâmetro");
                case 7: return ListaMateriaisCore.NomenclaturaInteligente.LookupRapido(e, "Diametro Nominal");
                case 8: return ListaMateriaisCore.NomenclaturaInteligente.LookupRapido(e, "Diâmetro Nominal");
                case 9: return ListaMateriaisCore.NomenclaturaInteligente.LookupRapido(e, "Diâmetro nominal");
                case 10: return ListaMateriaisCore.NomenclaturaInteligente.LookupRapido(e, "DN");
                default: return ListaMateriaisCore.NomenclaturaInteligente.LookupRapido(e, "Bitola");
            }
        }

        /// <summary>
        /// Tries the literal lookups in index order and returns the first non-blank value,
        /// formatted by _FormatDiam. AsValueString is preferred so the value keeps its display
        /// units. When existe is given, indices marked false are skipped without calling the
        /// lookup.
        /// </summary>
        private static string _LiteraisDiam(Element e, bool[] existe)
        {
            for (int i = 0; i < N_LITERAIS_DIAM; i++)
            {
                if (existe != null && !existe[i]) continue;
                Parameter p = _LiteralDiam(e, i);
                if (p == null || !p.HasValue) continue;
                string s = p.AsValueString() ?? p.AsString();
                if (!string.IsNullOrWhiteSpace(s)) return _FormatDiam(s);
            }
            return "";
        }

        /// <summary>
        /// Returns the shared memo record for the element's type, creating it on first use. It
        /// returns null when caching is off, when the element or type is null, when no key can be
        /// formed, or on any error; callers then run the full lookups.
        /// </summary>
        private static _DiamTipo _DiamTipoDe(Element el, ElementType type)
        {
            var cache = CacheDiamTipo;
            if (cache == null || el == null || type == null) return null;
            try
            {
                string chave;
                // The naming library may supply the key. If it claims one but returns null, no
                // memo is used; otherwise the key joins document path, title, category id and type
                // id, keeping types of different open documents apart.
                if (ListaMateriaisCore.NomenclaturaInteligente.ChaveTipoDaPecaGeracao(el, out chave))
                {
                    if (chave == null) return null;
                }
                else
                {
                    ElementId idTipo = el.GetTypeId();
                    if (idTipo == null || idTipo == ElementId.InvalidElementId) return null;
                    long idCat = -1L;
                    try { if (el.Category != null) idCat = el.Category.Id.ValorId(); } catch { /* sem Category -> -1L */ }
                    Document doc = el.Document;
                    chave = doc.PathName + "|" + doc.Title + "|" + idCat + "|" + idTipo.ValorId();
                }
                _DiamTipo r;
                if (!cache.TryGetValue(chave, out r)) cache[chave] = r = new _DiamTipo();
                return r;
            }
            catch { return null; }
        }

        /// <summary>
        /// Finds a diameter text in four steps and stops at the first non-blank result: literal
        /// lookups on the instance, literal lookups on the type, the instance name scan, then the
        /// type name scan. Returns an empty string when all fail, and a memo lets the probing
        /// results of one instance be reused for the rest of its type.
        /// </summary>
        public static string _GetDiametroMult(Element el, ElementType type)
        {
            _DiamTipo memo = _DiamTipoDe(el, type);
            if (memo != null && memo.InstLiteralExiste == null)
            {
                var existe = new bool[N_LITERAIS_DIAM];
                for (int i = 0; i < N_LITERAIS_DIAM; i++)
                {
                    // Probing records which literal parameters exist on the first instance seen. A
                    // lookup that throws is marked true, so it is still tried later instead of
                    // being ruled out.
                    try { existe[i] = _LiteralDiam(el, i) != null; } catch { existe[i] = true; }
                }
                memo.InstLiteralExiste = existe;
            }
            string inst = _LiteraisDiam(el, memo != null ? memo.InstLiteralExiste : null);
            if (!string.IsNullOrWhiteSpace(inst)) return inst;

            if (type != null)
            {
                string tipo;
                // The type's values are the same for every instance, so its literal result is read
                // once and reused, empty results included.
                if (memo != null && memo.TipoLiteralLido) tipo = memo.TipoLiteral;
                else
                {
                    tipo = _LiteraisDiam(type, null);
                    if (memo != null) { memo.TipoLiteral = tipo; memo.TipoLiteralLido = true; }
                }
                if (!string.IsNullOrWhiteSpace(tipo)) return tipo;
            }

            string diam;
            // If the first instance had no diameter-named parameter at all, later instances skip
            // the scan. If it had one, the scan runs for each instance because instance values can
            // differ.
            if (memo != null && memo.InstTemCandidato.HasValue)
            {
                if (memo.InstTemCandidato == false) diam = "";
                else diam = _DiamPorNomeNormalizado(el, out _);
            }
            else
            {
                bool viuInst;
                diam = _DiamPorNomeNormalizado(el, out viuInst);
                if (memo != null && !memo.InstTemCandidato.HasValue) memo.InstTemCandidato = viuInst;
            }
            if (!string.IsNullOrWhiteSpace(diam)) return diam;

            // The type scan result is cached like the type literal result, including an empty
            // string.
            if (memo != null && memo.TipoVarridoLido)
                diam = memo.TipoVarrido;
            else
            {
                diam = _DiamPorNomeNormalizado(type, out _);
                if (memo != null) { memo.TipoVarrido = diam; memo.TipoVarridoLido = true; }
            }
            if (!string.IsNullOrWhiteSpace(diam)) return diam;

            return "";
        }

        /// <summary>
        /// Removes accents by decomposing to FormD and dropping non-spacing marks, then recomposes,
        /// trims and lowercases. Example: 'Diâmetro Nominal' becomes 'diametro nominal'.
        /// </summary>
        private static string _SemAcentoMinusculo(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string n = s.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(n.Length);
            foreach (char c in n)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                    != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Once 50,000 entries are stored, new inputs are still converted but no longer added to
        /// the cache.
        /// </summary>
        private static string _SemAcentoMinusculoMemo(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string r;
            if (_semAcentoMemo.TryGetValue(s, out r)) return r;
            r = _SemAcentoMinusculo(s);
            if (_semAcentoMemo.Count < 50000) _semAcentoMemo[s] = r;
            return r;
        }

        /// <summary>
        /// Scans parameter names, normalised without accents and case, for those in
        /// _NOMES_DIAM_NORM and keeps the first non-blank value per name slot. Slot order, not
        /// parameter order, picks the result: 'DN' = 50 and 'Diâmetro' = 48 give '48mm'. viu
        /// reports whether any matching name was present, even one without a value.
        /// </summary>
        private static string _DiamPorNomeNormalizado(Element e, out bool viu)
        {
            viu = false;
            if (e == null) return "";
            var achado = new string[_NOMES_DIAM_NORM.Length];
            // When the naming library gives a name snapshot, it is read through ParamDoRetrato
            // instead of the Parameters collection, and the collection is not tried afterwards. On
            // an error, either path returns only the highest-priority slot or an empty string.
            string[] nomesRetrato = ListaMateriaisCore.NomenclaturaInteligente.NomesDoRetrato(e);
            if (nomesRetrato != null)
            {
                try
                {
                    for (int i = 0; i < nomesRetrato.Length; i++)
                    {
                        string n = _SemAcentoMinusculoMemo(nomesRetrato[i]);
                        int k = System.Array.IndexOf(_NOMES_DIAM_NORM, n);
                        if (k < 0) continue;
                        Parameter p = ListaMateriaisCore.NomenclaturaInteligente.ParamDoRetrato(e, i);
                        if (p == null) continue;
                        viu = true;
                        if (achado[k] != null || !p.HasValue) continue;
                        string s = p.AsValueString() ?? p.AsString();
                        if (!string.IsNullOrWhiteSpace(s)) achado[k] = _FormatDiam(s);
                    }
                }
                catch { return achado[0] ?? ""; }
                for (int i = 0; i < achado.Length; i++)
                    if (achado[i] != null) return achado[i];
                return "";
            }
            try
            {
                foreach (Parameter p in e.Parameters)
                {
                    if (p == null) continue;
                    string nome = _SemAcentoMinusculoMemo(p.Definition == null ? null : p.Definition.Name);
                    int k = System.Array.IndexOf(_NOMES_DIAM_NORM, nome);
                    if (k < 0) continue;
                    viu = true;
                    if (achado[k] != null || !p.HasValue) continue;
                    string s = p.AsValueString() ?? p.AsString();
                    if (!string.IsNullOrWhiteSpace(s)) achado[k] = _FormatDiam(s);
                }
            }
            catch { return achado[0] ?? ""; }
            for (int i = 0; i < achado.Length; i++)
                if (achado[i] != null) return achado[i];
            return "";
        }

        /// <summary>
        /// Trims the value and appends 'mm' unless it already carries a unit: 'mm' in any case, a
        /// double or single quote, or 'pol'. Example: '50' gives '50mm', while '3/4"' stays as it
        /// is.
        /// </summary>
        public static string _FormatDiam(string val)
        {
            val = val.Trim();
            if (!val.ToLower().Contains("mm") && !val.Contains("\"") && !val.Contains("'") && !val.Contains("pol"))
                val += "mm";
            return val;
        }

        /// <summary>
        /// Expects lowercase input. Names containing curva, joelho, cotovelo or juncao/junção need
        /// an angle, and so does the whole word 'te' or 'tê'; 'tee' and 'teste' do not match the
        /// regex.
        /// </summary>
        public static bool _NomePedeAngulo(string nomeLower)
        {
            if (string.IsNullOrEmpty(nomeLower)) return false;
            if (nomeLower.Contains("curva") || nomeLower.Contains("joelho") || nomeLower.Contains("cotovelo")
                || nomeLower.Contains("juncao") || nomeLower.Contains("junção")) return true;
            return System.Text.RegularExpressions.Regex.IsMatch(nomeLower, @"\bt[eê]\b");
        }
        /// <summary>
        /// Returns an angle in degrees, or null. It tries a fixed list of names on the instance,
        /// then the same names on the type, then scans all angle-like names on the instance and
        /// then the type. Fixed names accept any value, even 0; only the scans enforce the
        /// 0.5–359.5 range.
        /// </summary>
        public static double? _GetNumericAngle(Element el, ElementType type)
        {
            string[] nomes = new[] { "Angulo", "Ângulo", "Angle", "Angulo Principal", "Ângulo Principal", "Angulo da Conexao", "Ângulo da Conexão", "Junction Angle", "Junction Angle 1", "Junction Angle 2", "Bend Angle", "Branch Angle", "Curve Angle" };
            foreach (var n in nomes)
            {
                var r = _ExtrairAngulo(ListaMateriaisCore.NomenclaturaInteligente.LookupRapido(el, n));
                if (r.HasValue) return r.Value;
            }
            if (type != null)
                foreach (var n in nomes)
                {
                    var r = _ExtrairAngulo(type.LookupParameter(n));
                    if (r.HasValue) return r.Value;
                }
            var viaVarredura = _BuscarAnguloEmTodos(el);
            if (viaVarredura.HasValue) return viaVarredura.Value;
            if (type != null)
            {
                viaVarredura = _BuscarAnguloEmTodos(type);
                if (viaVarredura.HasValue) return viaVarredura.Value;
            }
            return null;
        }

        /// <summary>
        /// Double parameters hold radians and are converted to degrees, so π/4 gives 45. Strings
        /// lose the degree sign and read a comma as the decimal point, so '45,0°' gives 45.
        /// Integers are returned as they are, and missing values, unparsable text or errors give
        /// null.
        /// </summary>
        private static double? _ExtrairAngulo(Parameter p)
        {
            if (p == null || !p.HasValue) return null;
            try
            {
                if (p.StorageType == StorageType.Double)
                    return p.AsDouble() * 180.0 / Math.PI;
                if (p.StorageType == StorageType.String)
                {
                    string t = (p.AsString() ?? "").Replace("°", "").Replace(",", ".").Trim();
                    double d;
                    if (double.TryParse(t, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out d)) return d;
                }
                if (p.StorageType == StorageType.Integer)
                    return p.AsInteger();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns the first parameter whose lowercase name contains angul, ângul or angle and
        /// whose value lies strictly between 0.5 and 359.5, so zero and full-turn values are
        /// ignored. An error on one parameter skips only that parameter.
        /// </summary>
        private static double? _BuscarAnguloEmTodos(Element el)
        {
            if (el == null) return null;
            string[] nomesRetrato = ListaMateriaisCore.NomenclaturaInteligente.NomesDoRetrato(el);
            if (nomesRetrato != null)
            {
                try
                {
                    for (int i = 0; i < nomesRetrato.Length; i++)
                    {
                        try
                        {
                            string n = (nomesRetrato[i] ?? "").ToLowerInvariant();
                            if (!n.Contains("angul") && !n.Contains("ângul") && !n.Contains("angle")) continue;
                            double? v = _ExtrairAngulo(ListaMateriaisCore.NomenclaturaInteligente.ParamDoRetrato(el, i));
                            if (v.HasValue && v.Value > 0.5 && v.Value < 359.5) return v.Value;
                        }
                        catch { }
                    }
                }
                catch { }
                return null;
            }
            try
            {
                foreach (Parameter p in el.Parameters)
                {
                    try
                    {
                        string n = (p.Definition?.Name ?? "").ToLowerInvariant();
                        if (!n.Contains("angul") && !n.Contains("ângul") && !n.Contains("angle")) continue;
                        double? v = _ExtrairAngulo(p);
                        if (v.HasValue && v.Value > 0.5 && v.Value < 359.5) return v.Value;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Groups items by description and unit, adds the margin, then rounds up. Example: 12 m
        /// with margin 0.25 gives 15 m to buy and ceil(15 / 6) = 3 bars. For units, 7 pieces with
        /// margin 0.10 give 7.7, rounded up to 8, with 0 bars. The result is ordered by trimmed
        /// description.
        /// </summary>
        public static List<ResumoItem> AgruparResumo(IEnumerable<_Item> itens, double margem)
        {
            return itens.GroupBy(i => new { i.Descricao, i.Unidade })
                .Select(g => {
                    double soma = g.Sum(x => x.Quantidade);
                    double compra = soma * (1.0 + margem);
                    int barras = 0;
                    // Metres round up to the next centimetre and bars use the unrounded purchase
                    // length; unit counts round up to whole pieces.
                    if (g.Key.Unidade == "m") { barras = (int)Math.Ceiling(compra / BARRA_PADRAO); compra = Math.Ceiling(compra * 100) / 100.0; }
                    else { compra = Math.Ceiling(compra); }
                    return new ResumoItem { Descricao = g.Key.Descricao, Unidade = g.Key.Unidade, QtdOriginal = soma, QtdCompra = compra, Barras = barras };
                }).OrderBy(r => r.Descricao.Trim()).ToList();
        }

        /// <summary>
        /// Writes a self-contained HTML report with one table per entry of dados, in enumeration
        /// order. Model text is passed through _Esc, and quantities use the current culture's
        /// number format.
        /// </summary>
        public static void GerarHtml(string path, string titulo, Dictionary<string, List<ResumoItem>> dados, double margem, bool totalGeral)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'>");
            sb.AppendLine($"<title>Carrinho de Compras - {_Esc(titulo)}</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body{font-family:'Segoe UI',sans-serif;margin:32px;color:#1E3A6A;background:#F0F2F8}");
            sb.AppendLine(".container{background:#fff;padding:24px;border-radius:12px;box-shadow:0 4px 12px rgba(0,0,0,0.1)}");
            sb.AppendLine("h1{font-size:22px;border-bottom:3px solid #00D9FF;padding-bottom:8px;color:#0D1B3E}");
            sb.AppendLine("h2{font-size:16px;color:#1E50A0;margin-top:32px;background:#E8F0FF;padding:8px;border-radius:4px}");
            sb.AppendLine(".h2-total{background:#1E50A0;color:white}");
            sb.AppendLine(".info{background:#F5F7FC;border:1px solid #C0C8DC;border-radius:8px;padding:12px;margin:16px 0;font-size:12px}");
            sb.AppendLine("table{table-layout:fixed;border-collapse:collapse;width:100%;margin-top:12px}");
            sb.AppendLine("th{background:#1E50A0;color:white;padding:8px;text-align:center;font-size:12px}");
            sb.AppendLine("td{padding:8px;border-bottom:1px solid #E0E4EC;font-size:11px;text-align:center}");
            sb.AppendLine("td:first-child,th:first-child{text-align:left}");
            sb.AppendLine("tr:nth-child(even){background:#F8FAFC}");
            sb.AppendLine(".total-row{background:#E8F5E8!important;font-weight:bold}");
            sb.AppendLine(".footer{margin-top:24px;font-size:10px;color:#9BA8C0;text-align:center}");
            sb.AppendLine("</style></head><body><div class='container'>");
            sb.AppendLine("<h1>Carrinho de Compras</h1>");
            sb.AppendLine($"<div class='info'><strong>Projeto:</strong> {_Esc(titulo)}<br/>");
            sb.AppendLine($"<strong>Margem de Seguranca:</strong> {margem * 100.0}% | <strong>Barra Padrao:</strong> {BARRA_PADRAO}m</div>");

            foreach (var kvp in dados)
            {
                // The overall-total section is told apart only by its exact key, which gives its
                // heading the darker style.
                string cssClass = kvp.Key == "TOTAL GERAL" ? "h2-total" : "";
                sb.AppendLine($"<h2 class='{cssClass}'>{kvp.Key}</h2>");
                sb.AppendLine("<table><colgroup><col style='width:40%'><col style='width:10%'><col style='width:15%'><col style='width:20%'><col style='width:15%'></colgroup>"); 
                sb.AppendLine("<tr><th>Material / Peca</th><th>Un.</th><th>Qtd Modelo</th><th>Qtd Compra (+margem)</th><th>Barras (6m)</th></tr>");

                double pecasM = 0; int pecasUn = 0; int barras = 0;
                foreach (var r in kvp.Value)
                {
                    string nomeHtml = _Esc(r.Descricao);
                    // Items tagged as missing their configured parameter are shown in bold red so
                    // they stand out for review.
                    if (r.Descricao.StartsWith("[FALTA")) nomeHtml = "<span style='color:#C83C3C;font-weight:bold;'>" + nomeHtml + "</span>";

                    sb.Append($"<tr><td>{nomeHtml}</td><td>{r.Unidade}</td>");
                    sb.Append($"<td>{(r.Unidade == "m" ? r.QtdOriginal.ToString("F2") : r.QtdOriginal.ToString("F0"))}</td>");
                    sb.Append($"<td>{(r.Unidade == "m" ? r.QtdCompra.ToString("F2") : r.QtdCompra.ToString("F0"))}</td>");
                    sb.Append($"<td>{(r.Barras > 0 ? r.Barras.ToString() : "-")}</td></tr>\n");
                    // The total row sums purchase quantities: whole-unit items as pieces and metre
                    // items as metres. Bars add up across metre items only, since other items
                    // carry 0 bars.
                    if (r.Unidade == "m") pecasM += r.QtdCompra; else pecasUn += (int)r.QtdCompra;
                    barras += r.Barras;
                }
                sb.AppendLine($"<tr class='total-row'><td>TOTAL: {kvp.Key}</td><td>-</td><td>-</td>");
                sb.AppendLine($"<td>{pecasUn} pecas<br/>{pecasM.ToString("F2")} m</td>");
                sb.AppendLine($"<td>{barras} barras</td></tr>");
                sb.AppendLine("</table>");
            }

            sb.AppendLine("<p class='footer'>Gerado por RaltaTix. (Ctrl+P para salvar como PDF)</p>");
            sb.AppendLine("</div></body></html>");
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Writes an XML spreadsheet workbook with one worksheet per entry of dados. Every cell is
        /// typed String, so quantities appear exactly as formatted here rather than as numbers.
        /// </summary>
        public static void GerarXmlExcel(string path, string titulo, Dictionary<string, List<ResumoItem>> dados)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
            sb.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\"");
            sb.AppendLine(" xmlns:o=\"urn:schemas-microsoft-com:office:office\"");
            sb.AppendLine(" xmlns:x=\"urn:schemas-microsoft-com:office:excel\"");
            sb.AppendLine(" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
            sb.AppendLine(" <Styles>");
            sb.AppendLine("  <Style ss:ID=\"Header\"><Alignment ss:Horizontal=\"Center\" ss:Vertical=\"Center\"/><Font ss:Bold=\"1\" ss:Color=\"#FFFFFF\"/><Interior ss:Color=\"#1E50A0\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine("  <Style ss:ID=\"Center\"><Alignment ss:Horizontal=\"Center\" ss:Vertical=\"Center\"/></Style>");
            sb.AppendLine("  <Style ss:ID=\"TotalRow\"><Alignment ss:Horizontal=\"Center\" ss:Vertical=\"Center\" ss:WrapText=\"1\"/><Font ss:Bold=\"1\"/><Interior ss:Color=\"#E8F5E8\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine("  <Style ss:ID=\"TotalRowLeft\"><Alignment ss:Horizontal=\"Left\" ss:Vertical=\"Center\"/><Font ss:Bold=\"1\"/><Interior ss:Color=\"#E8F5E8\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine(" </Styles>");

            foreach (var kvp in dados)
            {
                // Characters not allowed in worksheet names are removed, and the name is cut to
                // the 31-character limit. Two level names that become equal after this would give
                // duplicate sheet names.
                string sheetName = kvp.Key.Replace(":", "").Replace("/", "").Replace("\\", "").Replace("?", "").Replace("*", "").Replace("[", "").Replace("]", "");
                if (sheetName.Length > 31) sheetName = sheetName.Substring(0, 31);
                sb.AppendLine($" <Worksheet ss:Name=\"{_Esc(sheetName)}\"><Table>");
                sb.AppendLine("   <Column ss:Width=\"300\"/><Column ss:Width=\"60\"/><Column ss:Width=\"100\"/><Column ss:Width=\"150\"/><Column ss:Width=\"100\"/>");
                sb.AppendLine("   <Row ss:Height=\"20\">");
                sb.AppendLine("    <Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">Material / Peca</Data></Cell>");
                sb.AppendLine("    <Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">Unidade</Data></Cell>");
                sb.AppendLine("    <Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">Qtd Modelo</Data></Cell>");
                sb.AppendLine("    <Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">Qtd Compra (+margem)</Data></Cell>");
                sb.AppendLine("    <Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">Barras (6m)</Data></Cell>");
                sb.AppendLine("   </Row>");

                double pecasM = 0; int pecasUn = 0; int barras = 0;
                foreach (var r in kvp.Value)
                {
                    string qtdM = r.Unidade == "m" ? r.QtdOriginal.ToString("F2") : r.QtdOriginal.ToString("F0");
                    string compraM = r.Unidade == "m" ? r.QtdCompra.ToString("F2") : r.QtdCompra.ToString("F0");
                    string barrasStr = r.Barras > 0 ? r.Barras.ToString() : "-";

                    sb.AppendLine("   <Row>");
                    sb.AppendLine($"    <Cell><Data ss:Type=\"String\">{_Esc(r.Descricao)}</Data></Cell>");
                    sb.AppendLine($"    <Cell ss:StyleID=\"Center\"><Data ss:Type=\"String\">{r.Unidade}</Data></Cell>");
                    sb.AppendLine($"    <Cell ss:StyleID=\"Center\"><Data ss:Type=\"String\">{qtdM}</Data></Cell>");
                    sb.AppendLine($"    <Cell ss:StyleID=\"Center\"><Data ss:Type=\"String\">{compraM}</Data></Cell>");
                    sb.AppendLine($"    <Cell ss:StyleID=\"Center\"><Data ss:Type=\"String\">{barrasStr}</Data></Cell>");
                    sb.AppendLine("   </Row>");

                    // Totals follow the same rule as in GerarHtml: pieces from unit items, metres
                    // from metre items, and bars summed.
                    if (r.Unidade == "m") pecasM += r.QtdCompra; else pecasUn += (int)r.QtdCompra;
                    barras += r.Barras;
                }
                sb.AppendLine("   <Row ss:Height=\"30\">");
                sb.AppendLine($"    <Cell ss:StyleID=\"TotalRowLeft\"><Data ss:Type=\"String\">TOTAL: {_Esc(kvp.Key)}</Data></Cell>");
                sb.AppendLine($"    <Cell ss:StyleID=\"TotalRow\"><Data ss:Type=\"String\">-</Data></Cell>");
                sb.AppendLine($"    <Cell ss:StyleID=\"TotalRow\"><Data ss:Type=\"String\">-</Data></Cell>");
                // &#10; is a line break inside the cell, so pieces and metres show on two lines.
                sb.AppendLine($"    <Cell ss:StyleID=\"TotalRow\"><Data ss:Type=\"String\">{pecasUn} pecas&#10;{pecasM.ToString("F2")} m</Data></Cell>");
                sb.AppendLine($"    <Cell ss:StyleID=\"TotalRow\"><Data ss:Type=\"String\">{barras} barras</Data></Cell>");
                sb.AppendLine("   </Row>");
                sb.AppendLine("  </Table></Worksheet>");
            }
            sb.AppendLine("</Workbook>");
            // The file is written as UTF-8 with a byte-order mark, matching the encoding declared
            // in the XML header.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Escapes text for both reports: &amp;, &lt;, &gt; and " become entities, and every
        /// non-ASCII character becomes a numeric reference. A surrogate pair is merged into one
        /// code point and its second half skipped, so U+1F600 becomes &amp;#128512; and 'Tê'
        /// becomes 'T&amp;#234;'. Null or empty input returns an empty string.
        /// </summary>
        public static string _Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder();

            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsHighSurrogate(s[i]))
                {
                    int codePoint = char.ConvertToUtf32(s, i);
                    sb.Append($"&#{codePoint};");
                    i++;
                }
                else
                {
                    char c = s[i];
                    if (c == '&') sb.Append("&amp;");
                    else if (c == '<') sb.Append("&lt;");
                    else if (c == '>') sb.Append("&gt;");
                    else if (c == '"') sb.Append("&quot;");
                    else if (c > 127)
                    {
                        sb.Append($"&#{(int)c};");
                    }
                    else sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
