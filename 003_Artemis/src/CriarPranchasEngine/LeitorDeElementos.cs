/*
 * Builds an ElementosDaFolha snapshot of one Revit sheet. The sheet itself comes first, then the
 * non-type elements owned by the sheet view. Each element is sorted into a display category,
 * linked to its group, given a box in millimetres measured from the sheet's origin, and given a
 * list of visible parameters with value, type and an editable flag plus a reason. Parameters are
 * identified by ChaveDo keys, and Achar turns such a key back into the Parameter on an element. A
 * failure while reading one element or parameter drops only that item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>
    /// Le os elementos do Revit que aparecem em uma prancha, com seus parametros.
    /// </summary>
    public static class LeitorDeElementos
    {
        /// <summary>
        /// Millimetres per foot: Revit coordinates are in feet, so positions are multiplied by this
        /// before the sheet origin, already in mm, is subtracted.
        /// </summary>
        private const double MM = 304.8;
        /// <summary>Folha cheia de carimbo e marcacao passa de sete mil elementos: varrer todos trava o modal</summary>
        public const int TETO_ELEMENTOS = 400;
        /// <summary>
        /// Built-in parameter ids that _Parametros skips even when they are visible, matched
        /// against the BuiltInParameter cast to long.
        /// </summary>
        public static readonly HashSet<long> FORA_DA_ABA = new HashSet<long>
        {
            -1007401L, -1007400L, -1140363L, -1140362L, -1139999L, -1139998L, -1139997L, -1012109L, -1012106L, -1002052L, -1002051L, -1002050L, -1002002L, -1002001L, -1002000L, -1013201L, -1005147L, -1005201L, -1006602L, -1005151L, -1005150L, -1005204L, -1005114L, -1005112L, -1005203L, -1005202L
        };
        /// <summary>Le a prancha, seus elementos e os parametros (valor, tipo e se pode mudar).</summary>
        public static ElementosDaFolha Ler(Document doc, long folhaId, string chaveFolha)
        {
            // A null key becomes empty; the result is still returned when the sheet is missing,
            // with Aviso set and no elements.
            ElementosDaFolha r = new ElementosDaFolha { ChaveFolha = chaveFolha ?? "" };
            // A null doc gives null here through ?. and falls into the not-found branch.
            ViewSheet fl = doc?.GetElement(ElementIdCompat.DeId(folhaId)) as ViewSheet;
            if (fl == null) { r.Aviso = "prancha não encontrada"; return r; }

            // The origin stays at 0,0 when measuring throws or reports no measured origin, so
            // boxes are then relative to the sheet's own zero.
            double ox = 0, oy = 0;
            try
            {
                FolhaMedida med = MedidorDeFolha.MedirInstancia(doc, fl.Id);
                if (med != null && med.OrigemMedida) { ox = med.OrigemXMm; oy = med.OrigemYMm; }
            }
            catch { }

            // The sheet is always the first entry and is read with no group name, so none of its
            // parameters are locked by the group rule.
            r.Elementos.Add(new ElementoNaFolha
            {
                Id = folhaId, Categoria = "Prancha", Nome = "Folha " + fl.SheetNumber,
                Parametros = _Parametros(doc, fl, null)
            });

            // varredura dos elementos que aparecem na folha:
            Dictionary<long, string> nomeGrupo = new Dictionary<long, string>();
            // Counts only elements that pass the filters above the cap; nomeGrupo caches group
            // names so each group element is fetched once.
            int lidos = 0;
            // The collector is scoped to the sheet view, so it yields elements owned by that view;
            // element types are excluded.
            foreach (Element e in new FilteredElementCollector(doc, fl.Id).WhereElementIsNotElementType())
            {
                try
                {
                    // The sheet itself is skipped here because it was already added as the first
                    // entry.
                    if (e == null || e.Category == null || e is ViewSheet) continue;
                    ScheduleSheetInstance ssi = e as ScheduleSheetInstance;
                    if (ssi != null && ssi.IsTitleblockRevisionSchedule) continue; // revisao da folha: nao e da aba
                    // Example: with 410 elements passing the filters, the first 400 are read and
                    // Omitidos ends at 10; elements later dropped for having nothing editable
                    // still use up the cap.
                    if (++lidos > TETO_ELEMENTOS) { r.Omitidos++; continue; }      // folha cheia de carimbo/marcacao nao trava o modal

                    ElementoNaFolha el = new ElementoNaFolha
                    {
                        Id = ElementIdCompat.ValorId(e.Id),
                        CategoriaRevit = e.Category.Name ?? "",
                        Nome = _NomeDe(e)
                    };

                    Viewport vp = e as Viewport;
                    // -1 marks an ungrouped element; later checks test for grupoId >= 0.
                    long grupoId = (e.GroupId != null && e.GroupId != ElementId.InvalidElementId)
                                   ? ElementIdCompat.ValorId(e.GroupId) : -1L;
                    // The first matching branch wins, in this order: viewport, schedule, group,
                    // title block, image, annotation. A grouped annotation therefore lands in
                    // Grupos.
                    if (vp != null)
                    {
                        el.Categoria = "Vistas";
                        el.VistaId = ElementIdCompat.ValorId(vp.ViewId);
                        // The view's name replaces the generic element name; if the view cannot be
                        // resolved, the _NomeDe name stays.
                        el.Nome = (doc.GetElement(vp.ViewId) as View)?.Name ?? el.Nome;
                    }
                    else if (ssi != null)
                    {
                        el.Categoria = "Tabelas";
                        el.VistaId = ElementIdCompat.ValorId(ssi.ScheduleId);
                        el.Nome = (doc.GetElement(ssi.ScheduleId) as View)?.Name ?? el.Nome;
                    }
                    else if (e is Group || grupoId >= 0)
                    {
                        el.Categoria = "Grupos";
                    }
                    else if (ElementIdCompat.ValorId(e.Category.Id) == (long)BuiltInCategory.OST_TitleBlocks)
                    {
                        el.Categoria = "Carimbos";
                    }
                    else if (e is ImageInstance) el.Categoria = "Imagens";
                    else if (e.Category.CategoryType == CategoryType.Annotation) el.Categoria = "Anotações";

                    // The group name is looked up once per group id and reused for later members
                    // of the same group.
                    if (grupoId >= 0)
                    {
                        el.GrupoId = grupoId;
                        if (!nomeGrupo.TryGetValue(grupoId, out string gn))
                            nomeGrupo[grupoId] = gn = doc.GetElement(e.GroupId)?.Name ?? "";
                        el.NomeGrupo = gn;
                    }

                    // Passing the group name makes parameters that are equal across all group
                    // instances read-only.
                    el.Parametros = _Parametros(doc, e, el.GrupoId >= 0 ? el.NomeGrupo : null);
                    // If reading Pinned throws, Travado keeps its default.
                    try { el.Travado = e.Pinned; } catch { }

                    // elemento sem nada editavel nao entra na lista (era so curiosidade)
                    // (tabela entra fora da aba PARAMETROS, que e onde fica o titulo dela; sem esta
                    // excecao a tabela era filtrada ao voltar da reescrita e sumia do plano)
                    bool soLeitura = el.Parametros.All(p => p.SomenteLeitura);
                    // All is also true for an empty list, so an element with no readable
                    // parameters counts as having nothing editable. Such elements are counted in
                    // SemEditaveis and get no box, unless they are viewports, groups, images,
                    // schedules or title blocks.
                    if (soLeitura && !(e is Viewport) && !(e is Group) && !(e is ImageInstance) && ssi == null && el.Categoria != "Carimbos")
                    { r.SemEditaveis++; continue; } 

                    // caixa de limite em mm (origem da folha):
                    try
                    {
                        // Viewports use their box outline; other elements use their bounding box
                        // in the sheet view. A null box leaves the element without TemCaixa being
                        // set.
                        if (vp != null)
                        {
                            Outline o = vp.GetBoxOutline();
                            _Caixa(el, o.MinimumPoint, o.MaximumPoint, ox, oy);
                        }
                        else
                        {
                            BoundingBoxXYZ bb = e.get_BoundingBox(fl);
                            if (bb != null) _Caixa(el, bb.Min, bb.Max, ox, oy);
                        }
                    }
                    catch { }
                    // Reached only if nothing above threw; the outer catch drops the element
                    // without counting it anywhere.
                    r.Elementos.Add(el);
                }
                catch { }
            }
            return r;
        }
        /// <summary>converte a caixa (pes, origem da folha) em centro e tamanho em mm (origem do bloco)</summary>
        private static void _Caixa(ElementoNaFolha el, XYZ a, XYZ b, double ox, double oy)
        {
            // Example: a = (0.5, 1.0) ft, b = (1.5, 2.0) ft, ox = 10, oy = 20 gives XMm =
            // 1.0·304.8 − 10 = 294.8, YMm = 1.5·304.8 − 20 = 437.2, WMm = HMm = 304.8. Abs makes
            // the size independent of corner order.
            el.TemCaixa = true;
            el.XMm = (a.X + b.X) / 2 * MM - ox;
            el.YMm = (a.Y + b.Y) / 2 * MM - oy;
            el.WMm = Math.Abs(b.X - a.X) * MM;
            el.HMm = Math.Abs(b.Y - a.Y) * MM;
        }
        /// <summary>
        /// Family instances show "Family : Type", text notes show their text, other elements show
        /// their name or else their category name. Any exception falls back to "Elemento
        /// &lt;id&gt;".
        /// </summary>
        private static string _NomeDe(Element e)
        {
            try
            {
                if (e is FamilyInstance fi && fi.Symbol != null)
                    return fi.Symbol.FamilyName + " : " + fi.Name;
                if (e is TextNote tn)
                {
                    // Carriage returns become spaces; text longer than 40 characters keeps its
                    // first 40 plus "...", so 50 characters become 43.
                    string t = (tn.Text ?? "").Replace("\r", " ").Trim();
                    return t.Length > 40 ? t.Substring(0, 40) + "..." : t;
                }
                return string.IsNullOrEmpty(e.Name) ? e.Category.Name : e.Name;
            }
            catch { return "Elemento " + ElementIdCompat.ValorId(e.Id); }
        }
        /// <summary>chave estavel do parametro (nome nao serve: mudou de idioma, quebrou a leitura das regras).</summary>
        public static string ChaveDo(Parameter p)
        {
            // Precedence: built-in id ("b:"), then the shared parameter GUID as 32 hex digits
            // ("g:"), then the parameter's element id ("i:"). A BuiltInParameter of -1 (INVALID)
            // means not built-in, and invariant formatting keeps keys independent of locale.
            if (p.Definition is InternalDefinition def && (long)def.BuiltInParameter != -1L)
                return "b:" + ((long)def.BuiltInParameter).ToString(CultureInfo.InvariantCulture);
            if (p.IsShared) return "g:" + p.GUID.ToString("N");
            return "i:" + ElementIdCompat.ValorId(p.Id).ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>acha o parametro do elemento pela chave</summary>
        public static Parameter Achar(Element e, string chave)
        {
            // Linear scan that returns the first parameter whose key matches, or null; a parameter
            // whose key throws is skipped.
            foreach (Parameter p in e.Parameters)
            {
                try { if (ChaveDo(p) == chave) return p; } catch { }
            }
            return null;
        }
        private static List<ParametroDeElemento> _Parametros(Document doc, Element e, string nomeGrupo)
        {
            List<ParametroDeElemento> lista = new List<ParametroDeElemento>();
            HashSet<string> ja = new HashSet<string>();
            // The ja set holds keys already added, so when two parameters share a key only the
            // first one met is listed.
            foreach (Parameter p in e.Parameters)
            {
                try
                {
                    Definition def = p.Definition;
                    if (def == null) continue;
                    if (def is InternalDefinition id)
                    {
                        // Hidden built-in parameters and those in FORA_DA_ABA are left out; shared
                        // and project parameters pass this check.
                        if (!id.Visible || FORA_DA_ABA.Contains((long)id.BuiltInParameter)) continue;
                    }
                    string chave = ChaveDo(p);
                    if (!ja.Add(chave)) continue;
                    ParametroDeElemento var = new ParametroDeElemento
                    {
                        Chave = chave,
                        Nome = def.Name ?? "",
                        SomenteLeitura = p.IsReadOnly
                    };
                    // Motivo records why the parameter is locked; later rules may overwrite it
                    // with their own reason.
                    if (p.IsReadOnly) var.Motivo = "Somente leitura no Revit";
                    switch (p.StorageType)
                    {
                        case StorageType.String:
                            var.Tipo = TipoDeParametro.Texto;
                            var.Valor = p.AsString() ?? "";
                            break;
                        case StorageType.Integer:
                            // Yes/No values are normalised to "1" or "0"; any nonzero integer
                            // counts as yes.
                            if (_EhSimNao(def))
                            { var.Tipo = TipoDeParametro.SimNao; var.Valor = p.AsInteger() != 0 ? "1" : "0"; }
                            else
                            {
                                string inteiro = p.AsInteger().ToString(CultureInfo.InvariantCulture);
                                string exibido = p.AsValueString();
                                // When the display text differs from the plain number, the value
                                // is treated as an enumerated list. Example: stored 2 shown as a
                                // word becomes Lista with the single option Id 2, and it is locked
                                // because no other options are known.
                                if (!string.IsNullOrEmpty(exibido) && exibido != inteiro)
                                {   // a exibicao nao e so o numero: lista enumerada do Revit
                                    var.Tipo = TipoDeParametro.Lista;
                                    var.Valor = inteiro;
                                    var.Opcoes.Add(new OpcaoDeParametro { Id = p.AsInteger(), Nome = exibido });
                                    if (!var.SomenteLeitura)
                                    { var.SomenteLeitura = true; var.Motivo = "O Revit não informa as opções deste parâmetro"; }
                                }
                                else
                                { var.Tipo = TipoDeParametro.Inteiro; var.Valor = inteiro; }
                            }
                            break;
                        case StorageType.Double:
                            var.Tipo = TipoDeParametro.Medida;
                            // Uses the display string with units; if that is null, the raw
                            // internal double is formatted with up to three decimals in invariant
                            // culture.
                            var.Valor = p.AsValueString() ?? p.AsDouble().ToString("0.###", CultureInfo.InvariantCulture);
                            break;
                        case StorageType.ElementId:
                            var.Tipo = TipoDeParametro.Lista;
                            _Opcoes(doc, p, var);
                            break;
                        default:
                            // This continue applies to the foreach, so parameters of any other
                            // storage type are not listed at all.
                            continue;
                    }
                    // parametro de instancia de grupo: o que e igual em todas as instancias so pode
                    // mudar no tipo do grupo, e o Revit recusa a alteracao numa instancia soh
                    if (nomeGrupo != null && !var.SomenteLeitura
                        && (!(def is InternalDefinition idg) || !idg.VariesAcrossGroups))
                    {
                        // Applies to non-built-in definitions and to built-in ones that do not
                        // vary across groups, and only to parameters still editable at this point.
                        var.SomenteLeitura = true;
                        var.Motivo = "Pertence ao grupo " + nomeGrupo + ": é igual em todas as instâncias do grupo";
                    }
                    lista.Add(var);
                }
                catch { }
            }
            // Editable parameters sort before read-only ones (false before true), then by name,
            // case-insensitive in the current culture.
            return lista.OrderBy(x => x.SomenteLeitura).ThenBy(x => x.Nome,
                                 StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        private static bool _EhSimNao(Definition d)
        {
            // Any exception while reading the data type counts as not Yes/No.
            try { return d.GetDataType() == SpecTypeId.Boolean.YesNo; }
            catch { return false; }
        }
        /// <summary>opcoes de um ElementId: tipo de familia da mesma categoria, ou o tipo unico</summary>
        private static void _Opcoes(Document doc, Parameter p, ParametroDeElemento var)
        {
            // Valor holds the current element id, or -1 when the parameter returns no id.
            ElementId atual = p.AsElementId();
            // An invalid id leaves tipo null, so no option source is found and the fallback below
            // shows "(nenhum)".
            Element tipo = atual != null && atual != ElementId.InvalidElementId
                           ? doc.GetElement(atual) : null;
            var.Valor = (atual != null ? ElementIdCompat.ValorId(atual) : -1L).ToString(CultureInfo.InvariantCulture);
            IEnumerable<Element> fonte = null;
            // Candidates are family types of the same category, all levels, or all materials; any
            // other kind of referenced element has no option source.
            if (tipo is FamilySymbol && tipo.Category != null)
                fonte = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategoryId(tipo.Category.Id);
            else if (tipo is Level)
                fonte = new FilteredElementCollector(doc).OfClass(typeof(Level));
            else if (tipo is Material)
                fonte = new FilteredElementCollector(doc).OfClass(typeof(Material));
            // Without a source, the only option is the current value, and the parameter is locked
            // with a reason.
            if (fonte == null)
            {
                var.Opcoes.Add(new OpcaoDeParametro
                { Id = atual != null ? ElementIdCompat.ValorId(atual) : -1L, Nome = tipo?.Name ?? "(nenhum)" });
                if (!var.SomenteLeitura)
                { var.SomenteLeitura = true; var.Motivo = "O Revit não informa as opções deste parâmetro"; }
                return;
            }
            // At most 300 candidates are taken in collector order before sorting, so the current
            // value may not be among the options.
            foreach (Element el in fonte.Take(300))
            {
                string nome = el is FamilySymbol fs ? fs.FamilyName + " : " + fs.Name : el.Name;
                var.Opcoes.Add(new OpcaoDeParametro { Id = ElementIdCompat.ValorId(el.Id), Nome = nome ?? "" });
            }
            var.Opcoes = var.Opcoes.OrderBy(o => o.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }
}
