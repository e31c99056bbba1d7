/*
 * Gathers the remaining layout data from a chosen sheet in a Revit document and adds it to a
 * layout package. It fills in project terms, title-block fields, image names inside legends and
 * drafting views, schedule definitions, and loose sheet elements. `vistaDoItem` maps item keys to
 * element ids and is shared between steps. `_OutrosDaFolha` both reads it and extends it.
 * `Destino` separately collects what the target project already holds, encoding schedules the same
 * way as `_Definicao` does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using static CriarPranchasEngine.AplicadorDePranchas;

namespace CriarPranchasEngine {

  /// <summary>Lê o que falta ler da folha escolhida.</summary>
  public static class LeitorDoLayout {
    /// <summary>
    /// Each step has its own empty catch, so a failure in one step does not stop the later ones.
    /// `_OutrosDaFolha` runs last. The image and schedule steps only see items that existed before
    /// it ran, and they ignore the group and family kinds it adds anyway. `_ParametrosDoCarimbo`
    /// does nothing unless the package already holds a `Carimbo` item.
    /// </summary>
    public static void Completar(Document doc, PacoteDeLayout p, IDictionary<string, long> vistaDoItem, long folhaId, ICollection<string> termos) {
      if (doc == null || p == null) return;
      try { _Termos(doc, termos); } catch { }
      try { _ParametrosDoCarimbo(doc, p, folhaId); } catch { }
      try { _ImagensDentro(doc, p, vistaDoItem); } catch { }
      try { _Tabelas(doc, p, vistaDoItem); } catch { }
      try { _OutrosDaFolha(doc, p, vistaDoItem, folhaId); } catch { }
    }

    /// <summary>Tudo que estiver na própria folha, e não numa vista posta nela, entra como item, do jeito que a folha traz.</summary>
    static void _OutrosDaFolha(Document doc, PacoteDeLayout p, IDictionary<string, long> vistaDoItem, long folhaId) {
      // A negative sheet id means no sheet was chosen, so nothing is added.
      if (folhaId < 0) return;
      var folha = doc.GetElement(ElementIdCompat.DeId(folhaId)) as View;
      if (folha == null) return;
      // Element ids already mapped to items are skipped below, so views and other elements already
      // placed on the sheet are not added twice.
      var ocupados = new HashSet<long>(vistaDoItem == null ? Array.Empty<long>() : vistaDoItem.Values);
      // `k` becomes the highest numeric suffix among existing keys of the form "i<number>". For
      // keys i3 and i7, k is 7 and the first new item gets key i8.
      var k = 0;
      foreach (var it in p.Itens)
        if (it.Chave.StartsWith("i", StringComparison.Ordinal) && int.TryParse(it.Chave.Substring(1), NumberStyles.Integer, Inv, out var n) && n > k) k = n;
      var origem = ElementIdCompat.DeId(folhaId);
      AplicadorDePranchas._Origem(doc, origem, out var ox, out var oy);
      var textos = new Dictionary<long, List<string>>();
      var soltos = new List<Element>();
      foreach (var e in new FilteredElementCollector(doc).OwnedByView(origem).WhereElementIsNotElementType()) {
        if (e?.Category == null) continue;
        // `ValorId(e.GroupId)` stands for membership in a group, and -1 means the element is in no
        // group.
        var grupo = e.GroupId != null && e.GroupId != ElementId.InvalidElementId ? ElementIdCompat.ValorId(e.GroupId) : -1;
        if (grupo >= 0) {
          // Text notes inside a group are collected under the group's id and later joined into
          // that group's `Texto`. All other group members are skipped.
          if (e is TextNote t) { if (!textos.TryGetValue(grupo, out var l)) textos[grupo] = l = new List<string>(); l.Add(t.Text ?? ""); }
          continue; // as linhas do grupo não viram itens à parte: o grupo inteiro é um item
        }
        if (ocupados.Contains(ElementIdCompat.ValorId(e.Id))) continue;
        // Title blocks are excluded here, and so are nested family instances, which have a
        // non-null `SuperComponent`.
        if (e is Group) soltos.Add(e);
        else if (e is FamilyInstance fi && fi.SuperComponent == null && ElementIdCompat.ValorId(e.Category.Id) != (long)BuiltInCategory.OST_TitleBlocks) soltos.Add(e);
      }
      foreach (var e in soltos) {
        var it = new ItemDoLayout { Chave = "i" + (++k).ToString(Inv) };
        if (e is Group g) {
          it.Tipo = TipoDeItemDoLayout.GrupoDeDetalhe;
          it.Nome = g.GroupType?.Name ?? g.Name ?? "Grupo";
          // Line breaks are replaced by spaces so the joined group text stays on one line.
          if (textos.TryGetValue(ElementIdCompat.ValorId(g.Id), out var l)) it.Texto = string.Join(" / ", l).Replace("\r", " ").Replace("\n", " ");
        } else {
          var fi = (FamilyInstance)e;
          it.Tipo = TipoDeItemDoLayout.FamiliaNaFolha;
          it.Familia = fi.Symbol?.FamilyName ?? "";
          it.TipoFamilia = fi.Symbol?.Name ?? "";
          it.Nome = string.IsNullOrEmpty(it.TipoFamilia) ? it.Familia : it.Familia + " : " + it.TipoFamilia;
          // Each instance gets a new case-insensitive name set, so parameter names are
          // deduplicated per instance only.
          _LerParametros(e, it, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }
        var bb = e.get_BoundingBox(folha);
        if (bb != null) {
          // Revit internal units are feet, and 304.8 converts them to millimetres. Position is the
          // box centre minus the sheet origin. For a box from X=1 to X=2 ft, the centre is 1.5 ft
          // = 457.2 mm, then ox is subtracted. Without a bounding box, position and size keep
          // their defaults.
          it.XMm = ((bb.Min.X + bb.Max.X) / 2.0) * 304.8 - ox;
          it.YMm = ((bb.Min.Y + bb.Max.Y) / 2.0) * 304.8 - oy;
          it.WMm = Math.Abs(bb.Max.X - bb.Min.X) * 304.8;
          it.HMm = Math.Abs(bb.Max.Y - bb.Min.Y) * 304.8;
        }
        p.Itens.Add(it);
        // Recording the new key lets later readers of the map find the element behind each added
        // item.
        if (vistaDoItem != null) vistaDoItem[it.Chave] = ElementIdCompat.ValorId(e.Id);
      }
    }

    /// <summary>Coleta o que existe no projeto agora — a pré-validação da Etapa 3.</summary>
    public static ProjetoDeDestino Destino(Document doc, ISet<string> nomesDeTabela) {
      var d = new ProjetoDeDestino();
      // If the version string is not an integer, `TryParse` leaves `AnoRevit` at 0.
      _ = int.TryParse(doc.Application.VersionNumber, NumberStyles.Integer, Inv, out d.AnoRevit);
      foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View))) {
        if (v.IsTemplate) continue;
        if (v.ViewType == ViewType.Legend) d.Legendas.Add(v.Name);
        else if (v.ViewType == ViewType.DraftingView) d.VistasDeDesenho.Add(v.Name);
        else if (v.ViewType == ViewType.Schedule && nomesDeTabela != null && nomesDeTabela.Contains(v.Name))
          try { d.Tabelas[v.Name] = _Definicao(doc, (ViewSchedule)v, "").Assinatura(); } catch { }
      }
      foreach (var ft in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().Cast<ElementType>())
        d.Familias.Add(ft.FamilyName + "|" + ft.Name);
      foreach (var fs in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()) {
        if (fs.Category == null) continue;
        if (fs.Category.CategoryType == CategoryType.Annotation || ElementIdCompat.ValorId(fs.Category.Id) == (long)BuiltInCategory.OST_DetailComponents) // Detail Items
          d.Familias.Add(fs.FamilyName + "|" + fs.Name);
      }
      foreach (GroupType gt in new FilteredElementCollector(doc).OfClass(typeof(GroupType)).Cast<GroupType>())
        if (gt.Category != null && ElementIdCompat.ValorId(gt.Category.Id) == (long)BuiltInCategory.OST_IOSDetailGroups) d.Grupos.Add(gt.Name);
      var it2 = doc.ParameterBindings.ForwardIterator();
      while (it2.MoveNext())
        if (it2.Key != null) d.Parametros.Add(it2.Key.Name);
      foreach (var el in new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement))) {
        var shared = (SharedParameterElement)el;
        d.Parametros.Add(shared.GuidValue.ToString());
      }
      return d;
    }

    // Nome, número, cliente, endereço e edifício do projeto.
    static void _Termos(Document doc, ICollection<string> termos) {
      if (termos == null) return;
      var pi = doc.ProjectInformation;
      if (pi == null) return;
      foreach (var t in new[] { pi.Name, pi.Number, pi.ClientName, pi.Address, pi.BuildingName })
        if (!string.IsNullOrWhiteSpace(t)) termos.Add(t.Trim());
    }

    // Só parâmetros com valor; os embutidos (id negativo) que não são compartilhados ficam de fora.
    static string _Valor(Parameter x) {
      try {
        if (x == null || !x.HasValue || x.Definition == null) return null;
        // A negative id with `IsShared` false marks a built-in parameter.
        if (!x.IsShared && ElementIdCompat.ValorId(x.Id) < 0) return null;
        // String parameters return their raw text, and all other storage types return their
        // formatted display value.
        var texto = x.StorageType == StorageType.String ? x.AsString() : x.AsValueString();
        return string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();
      } catch { return null; }
    }

    static void _LerParametros(Element e, ItemDoLayout destino, HashSet<string> vistos) {
      if (e == null) return;
      foreach (Parameter x in e.Parameters) {
        var valor = _Valor(x);
        // `vistos` is case-insensitive, so the first parameter seen with a given name wins and
        // later ones with the same name are dropped.
        if (valor == null || !vistos.Add(x.Definition.Name)) continue;
        destino.Parametros.Add(new ParametroDoLayout { Nome = x.Definition.Name, Valor = valor, Levar = true });
      }
    }

    // Os campos do carimbo da folha escolhida — família, tipo e tudo que ele carrega.
    static void _ParametrosDoCarimbo(Document doc, PacoteDeLayout p, long folhaId) {
      var carimbo = p.Itens.FirstOrDefault(i => i.Tipo == TipoDeItemDoLayout.Carimbo);
      if (carimbo == null || folhaId < 0) return;
      var folha = doc.GetElement(ElementIdCompat.DeId(folhaId));
      var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // The title block used is the first instance whose owner view is this sheet.
      var fi = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().ToElements().FirstOrDefault(e => ElementIdCompat.ValorId(e.OwnerViewId) == folhaId);
      // The title block instance is read before the sheet, so on a name clash its value is kept
      // over the sheet's.
      _LerParametros(fi, carimbo, vistos);
      _LerParametros(folha, carimbo, vistos);
      var tipo = fi == null ? null : doc.GetElement(fi.GetTypeId()) as FamilySymbol;
      if (tipo != null) { carimbo.Familia = tipo.FamilyName ?? carimbo.Familia; carimbo.TipoFamilia = tipo.Name ?? ""; carimbo.Nome = tipo.FamilyName ?? carimbo.Nome; }
      // The merged list is sorted by name, case-insensitively, so the order does not depend on
      // where each field came from.
      carimbo.Parametros = carimbo.Parametros.OrderBy(x => x.Nome, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Os nomes das imagens (ImageInstance) que cada legenda ou vista de desenho da folha traz dentro.</summary>
    static void _ImagensDentro(Document doc, PacoteDeLayout p, IDictionary<string, long> vistaDoItem) {
      // Image type names are grouped by owner view id, each name listed once per view.
      var porVista = new Dictionary<long, List<string>>();
      foreach (var r in new FilteredElementCollector(doc).OfClass(typeof(ImageInstance)).WhereElementIsNotElementType().ToElements()) {
        var v = ElementIdCompat.ValorId(r.OwnerViewId);
        if (!porVista.TryGetValue(v, out var lista)) porVista[v] = lista = new List<string>();
        string nome = null;
        try { nome = doc.GetElement(r.GetTypeId())?.Name; } catch { }
        if (!string.IsNullOrWhiteSpace(nome) && !lista.Contains(nome)) lista.Add(nome);
      }
      foreach (var it in p.Itens.Where(x => x.Tipo == TipoDeItemDoLayout.Legenda || x.Tipo == TipoDeItemDoLayout.VistaDeDesenho))
        if (vistaDoItem != null && vistaDoItem.TryGetValue(it.Chave, out var id) && porVista.TryGetValue(id, out var lista))
          it.ImagensDentro = new List<string>(lista);
    }

    static void _Tabelas(Document doc, PacoteDeLayout p, IDictionary<string, long> vistaDoItem) {
      foreach (var it in p.Itens.Where(x => x.Tipo == TipoDeItemDoLayout.Tabela)) {
        if (vistaDoItem == null || !vistaDoItem.TryGetValue(it.Chave, out var id)) continue;
        // Keys whose element is missing or is not a schedule are skipped, as are schedules whose
        // definition throws.
        if (doc.GetElement(ElementIdCompat.DeId(id)) is not ViewSchedule s) continue;
        try { p.Tabelas.Add(_Definicao(doc, s, it.Chave)); } catch { }
      }
    }

    static DefinicaoDeTabela _Definicao(Document doc, ViewSchedule s, string chave) {
      var def = s.Definition;
      var d = new DefinicaoDeTabela { Item = chave, Nome = s.Name, Categoria = ElementIdCompat.ValorId(def.CategoryId).ToString(Inv), Itemizada = def.IsItemized };
      var lidos = new HashSet<long>();
      int n;
      {
        n = def.GetFieldCount();
        for (int i = 0; i < n; i++) {
          var f = def.GetField(i);
          var param = ElementIdCompat.ValorId(f.ParameterId);
          // Column width is converted from feet to millimetres.
          d.Colunas.Add(new ColunaDaTabela { Campo = f.GetName(), Cabecalho = f.ColumnHeading, ParametroId = param.ToString(Inv), LarguraMm = f.GridColumnWidth * 304.8, Oculta = f.IsHidden });
          // A parameter definition is added only when the field's parameter resolves to a
          // `ParameterElement`, and `lidos` keeps each such id from being added twice.
          if (doc.GetElement(f.ParameterId) is ParameterElement pe && lidos.Add(param))
            d.Parametros.Add(_Parametro(doc, pe));
        }
      }
      for (int i = 0; i < def.GetFilterCount(); i++) {
        var f = def.GetFilter(i);
        // Filters are encoded as "fieldIndex|FilterType|kind|value". A string filter on field 0
        // becomes, for example, "0|Equal|s|A". Using the field index instead of the field id makes
        // definitions from different schedules comparable.
        d.Filtros.Add(_IndiceDoCampo(def, f.FieldId).ToString(Inv) + "|" + f.FilterType.ToString() + "|" + _ValorDoFiltro(f));
      }
      for (int i = 0; i < def.GetSortGroupFieldCount(); i++) {
        var o = def.GetSortGroupField(i);
        // Sort and group fields are encoded as "fieldIndex|SortOrder", for example "1|Ascending".
        d.Ordens.Add(_IndiceDoCampo(def, o.FieldId).ToString(Inv) + "|" + o.SortOrder.ToString());
      }
      return d;
    }

    static int _IndiceDoCampo(ScheduleDefinition d, ScheduleFieldId id) {
      // Returns -1 when no field has the id.
      for (int i = 0; i < d.GetFieldCount(); i++) if (d.GetFieldId(i) == id) return i;
      return -1;
    }

    static string _ValorDoFiltro(ScheduleFilter x) {
      if (x.IsStringValue) return "s|" + x.GetStringValue();
      // The "R" format keeps enough digits for the double to parse back to the same value.
      if (x.IsDoubleValue) return "d|" + x.GetDoubleValue().ToString("R", Inv);
      if (x.IsIntegerValue) return "i|" + x.GetIntegerValue().ToString(Inv);
      return "x|";
    }

    static ParametroDaTabela _Parametro(Document doc, ParameterElement el) {
      var def = el.GetDefinition();
      var p = new ParametroDaTabela { Nome = def.Name };
      if (el is SharedParameterElement shared) p.Guid = shared.GuidValue.ToString();
      try { p.TipoDeDado = def.GetDataType()?.TypeId ?? ""; } catch { }
      try { p.Grupo = def.GetGroupTypeId()?.TypeId ?? ""; } catch { }
      // Only element bindings are read. `PorInstancia` is true for instance bindings, and each
      // bound category is stored as its id string.
      if (doc.ParameterBindings[def] is ElementBinding bind) {
        p.PorInstancia = bind is InstanceBinding;
        foreach (Category cat in bind.Categories) p.Categorias.Add(ElementIdCompat.ValorId(cat.Id).ToString(Inv));
      }
      return p;
    }

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
  }
}
