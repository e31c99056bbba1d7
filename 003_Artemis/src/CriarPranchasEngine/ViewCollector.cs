/*
 * Builds the list of views, schedules and legends that can go on sheets in a Revit document, plus
 * the project levels and title block types. CollectAll drives one pass: it resets the timing
 * state, classifies each printable view and each schedule into a PlaceableItem, marks the ones
 * already on sheets, then fills in level, discipline code, template, parent view and Browser
 * folders, and optionally which plans show marks for which sections, elevations and details.
 * LerMarcasDaPlanta reuses the items kept by the last CollectAll to redo the marks of one plan on
 * request. The timing fields exist only between the start of CollectAll and its next call.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
  public class ViewCollector
  {
    private readonly Document _doc;
    /// <summary>
    /// Split timer for TemposDaColeta; created in CollectAll, so _Tempo must not run before it.
    /// </summary>
    private System.Diagnostics.Stopwatch _relogioColeta;
    /// <summary>
    /// Accumulated Stopwatch ticks per reading label, filled by _Medido; it is created in
    /// CollectAll, so any _Medido call outside a collection would fail on a null dictionary.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, long> _somaPorLeitura;
    // tempo por vista (em ticks) com o nome da vista, para achar as mais lentas.
    private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, string>> _porVista;
    /// <summary>
    /// Copied from the CollectAll argument so _ClassifyView can choose between estimating and
    /// measuring the paper size and skipping the view outline.
    /// </summary>
    private bool _adiarPapel;
    /// <summary>
    /// One text line per collection stage ("label milliseconds") plus the per-reading summary;
    /// cleared at the start of each CollectAll.
    /// </summary>
    public readonly System.Collections.Generic.List<string> TemposDaColeta = new System.Collections.Generic.List<string>();
    /// <summary>
    /// Items of the last CollectAll, kept so LerMarcasDaPlanta can find sections, elevations and
    /// details without collecting again.
    /// </summary>
    private System.Collections.Generic.List<PlaceableItem> _itensDasMarcas;
    /// <summary>
    /// Lazy name index over _itensDasMarcas; set to null by each CollectAll so it is rebuilt from
    /// the new items.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<PlaceableItem>> _porNomeDasMarcas;
    public ViewCollector(Document doc) { _doc = doc; }
    /// <summary>
    /// Each entry holds the time since the previous mark, because the timer restarts after every
    /// entry.
    /// </summary>
    private void _Tempo(string parte) { TemposDaColeta.Add(parte + " " + _relogioColeta.ElapsedMilliseconds); _relogioColeta.Restart(); }
    /// <summary>
    /// Runs f and adds its duration to the total for the label, even when f throws, because the sum
    /// sits in finally; the same label used twice (as "geo 3D" and "modelo controla" are) adds into
    /// one total.
    /// </summary>
    private T _Medido<T>(string leitura, System.Func<T> f)
    {
      long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
      try { return f(); }
      finally
      {
        long dt = System.Diagnostics.Stopwatch.GetTimestamp() - t0;
        long soma;
        // A missing label leaves soma at 0, so the first call just stores dt.
        _somaPorLeitura.TryGetValue(leitura, out soma);
        _somaPorLeitura[leitura] = soma + dt;
      }
    }

    /// <summary>
    /// Static, so shared by every ViewCollector: template id -&gt; {controls scale, controls crop}.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<long, bool[]> _cacheModelos
      = new System.Collections.Generic.Dictionary<long, bool[]>();

    /// <summary>
    /// Time of the last flush of _cacheModelos; MinValue makes the first call flush.
    /// </summary>
    private static System.DateTime _cacheModelosEm = System.DateTime.MinValue;


    /// <summary>
    /// Turns the tick totals into milliseconds: with a Frequency of 10,000,000 the factor is
    /// 0.0001, so 25,000,000 ticks show as 2500. Readings are listed from slowest, and only the
    /// five slowest views are named.
    /// </summary>
    private string _ResumoDasVistas()
    {
      double ms = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
      var porLeitura = System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderByDescending(_somaPorLeitura, k => k.Value), k => k.Key + " " + ((long)(k.Value * ms)));
      var piores = System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(_porVista, k => k.Key), 5), k => k.Value + " " + ((long)(k.Key * ms)));
      return "por leitura: " + string.Join(", ", porLeitura) + "; " + _porVista.Count + " vistas, as mais lentas: " + string.Join(", ", piores);
    }

    // adiarPapel: o tamanho no papel só é estimado, e o contorno e as marcas nas plantas
    // ficam para depois.
    public System.Collections.Generic.List<PlaceableItem> CollectAll(bool adiarPapel = false)
    {
      // Stored before any view is classified, since _ClassifyView reads it for every view.
      _adiarPapel = adiarPapel;
      TemposDaColeta.Clear();
      _relogioColeta = System.Diagnostics.Stopwatch.StartNew();
      _somaPorLeitura = new System.Collections.Generic.Dictionary<string, long>();
      _porVista = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, string>>();
      // The measuring and preview helpers are reset before any view is read.
      MedidorDePapel.LimparCache();
      MedidorDeFolha.LimparCache();
      MedidorDeCarimbo.LimparCache();
      PreviaDeVista.Limpar();
      var items = new System.Collections.Generic.List<PlaceableItem>();

      // Templates and views that cannot be printed are left out before classification.
      var allViews = new FilteredElementCollector(_doc)
          .OfClass(typeof(View))
          .Cast<View>()
          .Where(v => !v.IsTemplate && v.CanBePrinted)
          .ToList();
      _Tempo("lista de vistas");

      foreach (var view in allViews)
      {
        // Sheets are never items, and schedules are collected by their own loop below.
        if (view is ViewSheet || view is ViewSchedule) continue;
        long tVista = System.Diagnostics.Stopwatch.GetTimestamp();
        PlaceableItem pv = _ClassifyView(view);
        // Every classified view is timed, including ones that return null, which are listed as
        // "?".
        _porVista.Add(new System.Collections.Generic.KeyValuePair<long, string>(System.Diagnostics.Stopwatch.GetTimestamp() - tVista, pv?.Name ?? "?"));
        if (pv != null)
          items.Add(pv);
      }
      _Tempo("vistas");
      // o tempo de cada leitura e as vistas mais lentas
      TemposDaColeta.Add(_ResumoDasVistas());
      // Restarted after the summary so the time spent building it is not counted in "tabelas".
      _relogioColeta.Restart();

      // Revision schedules that live in title blocks are not offered as items.
      var schedules = new FilteredElementCollector(_doc)
          .OfClass(typeof(ViewSchedule))
          .Cast<ViewSchedule>()
          .Where(s => !s.IsTemplate && !s.IsTitleblockRevisionSchedule)
          .ToList();

      foreach (var sched in schedules)
      {
        PlaceableItem item = _ClassifySchedule(sched);
        if (item != null) items.Add(item);
      }
      _Tempo("tabelas");

      // Runs after both loops so views and schedules alike get their sheet number.
      _MarkPlacedItems(items);
      _Tempo("em pranchas");

      // Nível, sigla, modelo e vista-pai de cada vista, lidos uma vez na coleta.
      try { _PreencherNivelESigla(items); }
      catch (System.Exception ex) { try { CriarVistas.DiagVistas.Erro("Criar Pranchas: nivel/sigla das vistas", ex); } catch { } }
      // The level, template and parent ids filled above are what LerMarcasDaPlanta and
      // _PreencherMarcasNasPlantas use to choose plans.
      _Tempo("nivel e sigla");

      // pastas do Navegador de cada vista, lidas uma vez na coleta.
      try { _PreencherPastasDoNavegador(items); }
      catch (System.Exception ex) { try { CriarVistas.DiagVistas.Erro("Criar Pranchas: pastas do Navegador", ex); } catch { } }
      _Tempo("pastas");

      // Kept even when marks are deferred, so LerMarcasDaPlanta can read them later plan by plan.
      _itensDasMarcas = items;
      _porNomeDasMarcas = null;
      if (!adiarPapel)
      {
        try { _PreencherMarcasNasPlantas(items); }
        catch (System.Exception ex) { try { CriarVistas.DiagVistas.Erro("Criar Pranchas: marcas nas plantas", ex); } catch { } }
      }
      _Tempo("marcas");

      // Sorted by the enum order of Type, then by name.
      return items.OrderBy(i => i.Type).ThenBy(i => i.Name).ToList();
    }


    // O nível, a marca e a sigla de disciplina de cada vista, lidos sem Transaction.
    private void _PreencherNivelESigla(System.Collections.Generic.List<PlaceableItem> items)
    {
      // A failing read leaves marcas null; then no item gets mark data and every code comes from
      // the name.
      System.Collections.Generic.IDictionary<long, Artemis.Shared.MarcaVistaRaltaTix> marcas = null;
      try { marcas = Artemis.Shared.MarcadorVistaRaltaTix.LerTodas(_doc); }
      catch { marcas = null; }
      string[] siglas;
      // With no code list, SiglaDoNome returns "" for every view.
      try { siglas = Artemis.FrontEnd.Shared.DisciplinasVista.Siglas(); }
      catch { siglas = new string[0]; }
      foreach (PlaceableItem pl in items)
      {
        // Each view has its own try, so one failing view keeps the fields it had filled and the
        // loop goes on.
        try
        {
          View v = _doc.GetElement(pl.Id) as View; if (v == null) continue;
          long vid = pl.Id.ValorId();
          // Only plan views can have a level; for other views the level fields are not set here.
          Autodesk.Revit.DB.ViewPlan plan = v as Autodesk.Revit.DB.ViewPlan;
          Level nv = null;
          // GenLevel pode estourar em vista sem nível definido.
          try { nv = plan != null ? plan.GenLevel : null; } catch { nv = null; }
          if (nv != null) { pl.NivelId = nv.Id.ValorId(); pl.NivelUniqueId = nv.UniqueId; pl.NivelNome = nv.Name; pl.NivelCota = nv.Elevation; }
          // o modelo da vista, -1 quando não há.
          try { Autodesk.Revit.DB.ElementId tid = v.ViewTemplateId; pl.ModeloVistaId = (tid == null || tid == Autodesk.Revit.DB.ElementId.InvalidElementId) ? -1L : tid.ValorId(); }
          catch { pl.ModeloVistaId = -1L; }
          Artemis.Shared.MarcaVistaRaltaTix mk = null;
          if (marcas != null) marcas.TryGetValue(vid, out mk);
          // The code in the mark wins; the name is only read when the mark has none or it
          // normalizes to "".
          string sg = mk != null ? Artemis.FrontEnd.Shared.DisciplinasVista.Normalizar(mk.Disciplina) : "";
          // sem sigla na marca, ela vem do nome da vista.
          if (string.IsNullOrEmpty(sg)) sg = SiglaDoNome(pl.Name, siglas);
          pl.Sigla = sg ?? "";
          // os dados da marca da vista: papel, área, ambiente e nível.
          if (mk != null)
          {
            pl.MarcaPapel = mk.Papel; pl.MarcaArea = mk.Area; pl.MarcaSub = mk.Sub;
            pl.MarcaNivelUid = mk.NivelUniqueId;
            pl.Ambiente = string.IsNullOrEmpty(mk.Sub) ? null : mk.Sub;
            // Only the exact, case-sensitive value "mae" marks a view as parent of dependents.
            pl.EhMaeDeDependentes = string.Equals(mk.Papel, "mae", System.StringComparison.Ordinal);
          }
          // A dependent view takes its primary view as parent; a callout with no primary view
          // takes its callout parent; other views get no PaiApiId here.
          try
          {
            Autodesk.Revit.DB.ElementId prim = v.GetPrimaryViewId();
            if (prim != null && prim != Autodesk.Revit.DB.ElementId.InvalidElementId)
              pl.PaiApiId = prim.ValorId();
            else if (v.IsCallout)
            {
              Autodesk.Revit.DB.ElementId pai = v.GetCalloutParentId();
              if (pai != null && pai != Autodesk.Revit.DB.ElementId.InvalidElementId) pl.PaiApiId = pai.ValorId();
            }
          }
          catch { }
          // sem ambiente, ele vem do nome da vista sem o nome da vista-pai.
          if (string.IsNullOrEmpty(pl.Ambiente))
          {
            // This read is outside the inner try, so if it throws the outer catch ends the work
            // for this view.
            Autodesk.Revit.DB.ElementId primEl = v.GetPrimaryViewId();
            if (primEl != null && primEl != Autodesk.Revit.DB.ElementId.InvalidElementId)
            {
              string nomePai = (_doc.GetElement(primEl) as View)?.Name ?? "";
              string nvNome = v.Name ?? "";
              // Example: parent "TERREO", view "TERREO - COZINHA" gives "COZINHA" after trimming
              // spaces and hyphens; a name not starting with the parent name, or equal to it, is
              // used whole.
              pl.Ambiente = nvNome.StartsWith(nomePai, System.StringComparison.OrdinalIgnoreCase)
                && nvNome.Length > nomePai.Length
                ? nvNome.Substring(nomePai.Length).Trim(' ', '-')
                : nvNome;
            }
          }
        }
        catch { }
      }
    }

    // As marcas de corte, elevação e detalhe que aparecem numa planta, lidas quando a planta
    // é pedida.
    public void LerMarcasDaPlanta(PlaceableItem pl)
    {
      // Only plans with a level and no parent view take marks, and only after CollectAll has kept
      // its items.
      if (pl == null || pl.NivelId < 0 || pl.PaiApiId >= 0 || _itensDasMarcas == null) return;

      // O índice dos cortes, elevações e detalhes por nome, montado uma vez.
      if (_porNomeDasMarcas == null)
      {
        _porNomeDasMarcas = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<PlaceableItem>>(System.StringComparer.Ordinal);
        foreach (PlaceableItem it in _itensDasMarcas)
        {
          // Same filter and key as _PreencherMarcasNasPlantas, so both match marks by the same
          // rule.
          if (it.Type != PlaceableType.Corte && it.Type != PlaceableType.Elevacao && it.Type != PlaceableType.Detalhe) continue;
          System.Collections.Generic.List<PlaceableItem> lista;
          if (!_porNomeDasMarcas.TryGetValue(it.Name ?? "", out lista)) _porNomeDasMarcas[it.Name ?? ""] = lista = new System.Collections.Generic.List<PlaceableItem>();
          lista.Add(it);
        }
      }

      long idPlan = pl.Id.ValorId();
      // tira esta planta de todos os itens antes de ler as marcas de novo.
      foreach (var lista in _porNomeDasMarcas.Values)
        foreach (PlaceableItem it in lista)
        {
          var era = it.MarcadoEm;
          if (era != null && era.Contains(idPlan))
          {
            var sem = new System.Collections.Generic.List<long>(era);
            sem.Remove(idPlan);
            it.MarcadoEm = sem;
          }
        }
      // Viewer elements collected in the plan view; each is matched to items whose view name
      // equals its name.
      var marks = new FilteredElementCollector(_doc, pl.Id).OfCategory(BuiltInCategory.OST_Viewers);
      foreach (Element mk in marks)
      {
        string nome = mk.Name ?? "";
        System.Collections.Generic.List<PlaceableItem> lista;
        if (!_porNomeDasMarcas.TryGetValue(nome, out lista)) continue;
        // Every item sharing that name gets the plan, so views with duplicate names are all
        // marked.
        foreach (PlaceableItem it in lista)
        {
          System.Collections.Generic.List<long> era = it.MarcadoEm;
          if (era == null || !era.Contains(idPlan))
          {
            // Again a new list is assigned instead of adding to the old one.
            System.Collections.Generic.List<long> com = era == null ? new System.Collections.Generic.List<long>() : new System.Collections.Generic.List<long>(era);
            com.Add(idPlan); it.MarcadoEm = com;
          }
        }
      }
    }
    /// <summary>
    /// Eager version of LerMarcasDaPlanta for all plans at once; it adds to the existing MarcadoEm
    /// lists in place and removes nothing.
    /// </summary>
    private void _PreencherMarcasNasPlantas(System.Collections.Generic.List<PlaceableItem> items)
    {
      // índice por nome dos cortes, elevações e detalhes.
      var porNome = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<PlaceableItem>>(System.StringComparer.Ordinal);
      foreach (PlaceableItem it in items)
      {
        if (it.Type != PlaceableType.Corte && it.Type != PlaceableType.Elevacao && it.Type != PlaceableType.Detalhe) continue;
        System.Collections.Generic.List<PlaceableItem> lista;
        if (!porNome.TryGetValue(it.Name ?? "", out lista)) porNome[it.Name ?? ""] = lista = new System.Collections.Generic.List<PlaceableItem>();
        lista.Add(it);
      }
      // With no sections, elevations or details there is nothing to match, so no plan is scanned.
      if (porNome.Count == 0) return;

      foreach (PlaceableItem pl in items)
      {
        if (pl.NivelId < 0 || pl.PaiApiId >= 0) continue;        // só plantas sem vista-pai
        // A plan whose viewers cannot be read is skipped without stopping the others.
        try
        {
          foreach (Element mk in new FilteredElementCollector(_doc, pl.Id).OfCategory(BuiltInCategory.OST_Viewers))
          {
            System.Collections.Generic.List<PlaceableItem> lista;
            if (!porNome.TryGetValue(mk.Name ?? "", out lista)) continue;
            foreach (PlaceableItem it in lista)
            {
              if (it.MarcadoEm == null) it.MarcadoEm = new System.Collections.Generic.List<long>();
              long idPlan = pl.Id.ValorId();
              // Contains keeps a plan id from being added twice when two marks share a name.
              if (!it.MarcadoEm.Contains(idPlan)) it.MarcadoEm.Add(idPlan);
            }
          }
        }
        catch { }
      }
    }
    /// <summary>
    /// Flattens a point to {X, Y, Z} for storage on GeoVista.
    /// </summary>
    private static double[] _P(XYZ p) { return new double[] { p.X, p.Y, p.Z }; }
    /// <summary>
    /// The eight corners of the box, each taken through the box Transform into model coordinates; X
    /// is the outer loop and Z the inner, so corner 0 is (Min.X, Min.Y, Min.Z) and corner 1 is
    /// (Min.X, Min.Y, Max.Z).
    /// </summary>
    private static System.Collections.Generic.List<double[]> _CantosDe(BoundingBoxXYZ bb)
    {
      var cantos = new System.Collections.Generic.List<double[]>();
      Transform T = bb.Transform;
      foreach (double x in new[] { bb.Min.X, bb.Max.X })
        foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
          foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
            cantos.Add(_P(T.OfPoint(new XYZ(x, y, z))));
      return cantos;
    }

    // O nome do modelo da vista, ou null quando não há.
    private static string _ModeloDe(View view)
    {
      // Any failure in the lookup also gives null.
      try
      {
        if (view.ViewTemplateId == ElementId.InvalidElementId) return null;
        return (view.Document.GetElement(view.ViewTemplateId) as View)?.Name;
      }
      catch { return null; }
    }

    // Se o modelo da vista controla a escala (0) ou o recorte (1); a resposta de cada modelo
    // fica guardada por um minuto.
    private static bool _ModeloControla(View view, int oQue)
    {
      try
      {
        if (view.ViewTemplateId == ElementId.InvalidElementId) return false;
        // The whole cache is flushed when its last flush is over 60 seconds old, not per entry, so
        // an entry can live from a few seconds up to a minute.
        if ((System.DateTime.UtcNow - _cacheModelosEm).TotalSeconds > 60)
        {
          _cacheModelos.Clear();
          _cacheModelosEm = System.DateTime.UtcNow;
        }
        long idModelo = view.ViewTemplateId.ValorId();
        bool[] controla;
        if (!_cacheModelos.TryGetValue(idModelo, out controla))
        {
          controla = new bool[2];
          View modelo = view.Document.GetElement(view.ViewTemplateId) as View;
          if (modelo != null)
          {
            // A parameter counts as controlled when the template lists it and it is not among the
            // template's non-controlled ones.
            var livres = new HashSet<long>(modelo.GetNonControlledTemplateParameterIds().Select(x => x.ValorId()));
            var todos = new HashSet<long>(modelo.GetTemplateParameterIds().Select(x => x.ValorId()));
            System.Func<BuiltInParameter, bool> controlado = b => { long id = (int)b; return todos.Contains(id) && !livres.Contains(id); };
            // Scale counts as controlled if any of the three scale parameters is.
            controla[0] = controlado(BuiltInParameter.VIEW_SCALE) || controlado(BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC) || controlado(BuiltInParameter.VIEW_SCALE_PULLDOWN_IMPERIAL);
            controla[1] = controlado(BuiltInParameter.VIEWER_CROP_REGION);
          }
          // Stored even when the template is not found, so such a template answers false for both
          // until the next flush.
          _cacheModelos[idModelo] = controla;
        }
        // An index other than 0 or 1 throws and ends in the catch, giving false.
        return controla[oQue];
      }
      catch { return false; }
    }

    /// <summary>
    /// Reads the view placement, scale, crop and, for 3D views, the section box into a GeoVista;
    /// null only when even origin and directions fail.
    /// </summary>
    private GeoVista _LerGeometria(View view, bool adiarContorno)
    {
      try
      {
        GeoVista geo = _Medido("geo origem", () => new GeoVista { Origem = _P(view.Origin), Direita = _P(view.RightDirection), Cima = _P(view.UpDirection) });
        // A failure here keeps the origin and directions already read and skips the rest of this
        // block.
        try
        {
          if (!adiarContorno)
          {
            BoundingBoxUV o = _Medido("geo contorno", () => view.Outline);
            geo.Outline = new double[] { o.Min.U, o.Min.V, o.Max.U, o.Max.V };
          }
          geo.Escala = _Medido("geo escala", () => view.Scale);   // o denominador: 50 para 1:50
          Transform tc = _Medido("geo recorte", () => view.CropBox?.Transform);
          if (tc != null)
          {
            geo.RecorteOrigem = _P(tc.Origin); geo.RecorteX = _P(tc.BasisX); geo.RecorteY = _P(tc.BasisY);
            geo.RecorteMin = new double[] { view.CropBox.Min.X, view.CropBox.Min.Y };
            geo.RecorteMax = new double[] { view.CropBox.Max.X, view.CropBox.Max.Y };
          }
        }
        catch { }
        // Read apart, so a failing CropBoxActive counts as inactive.
        bool rb = false; try { rb = view.CropBoxActive; } catch { }
        // O recorte só conta quando está ativo.
        if (view is View3D v3)
        {
          // For 3D views TemRecorte follows the crop flag alone, and the corners and Z range come
          // from the section box, not the crop.
          geo.TemRecorte = rb;
          if (_Medido("geo 3D", () => v3.IsSectionBoxActive))
          {
            geo.Cantos = _Medido("geo 3D", () => _CantosDe(v3.GetSectionBox()));
            geo.ZMin = geo.Cantos.Min(c => c[2]); geo.ZMax = geo.Cantos.Max(c => c[2]);
          }
          // Returns early so a 3D view never gets crop corners or a section line.
          return geo;
        }
        var cb = _Medido("geo recorte", () => view.CropBox);
        // A crop box that exists but is inactive gives no corners.
        if (rb && cb != null)
        {
          geo.TemRecorte = true;
          geo.Cantos = _CantosDe(cb);
        }
        // Only Elevation and Section view types get the line; other ViewSection types still get
        // crop corners above when the crop is active.
        if (view is ViewSection && cb != null)
        {
          if (view.ViewType == ViewType.Elevation || view.ViewType == ViewType.Section)
          {
            Transform t = cb.Transform;
            geo.LinhaA = _P(t.OfPoint(new XYZ(cb.Min.X, cb.Min.Y, cb.Max.Z)));   // de ponta a ponta, à cota do recorte
            geo.LinhaB = _P(t.OfPoint(new XYZ(cb.Max.X, cb.Min.Y, cb.Max.Z)));
            // The Z range is filled only for an active crop.
            if (rb)
            {
              var cantos = _CantosDe(cb);
              geo.ZMin = cantos.Min(c => c[2]); geo.ZMax = cantos.Max(c => c[2]);
            }
          }
        }
        return geo;
      }
      catch { return null; }
    }
    private void _PreencherPastasDoNavegador(System.Collections.Generic.List<PlaceableItem> items)
    {
      // With no Browser organization for views, no item gets folders.
      BrowserOrganization org = BrowserOrganization.GetCurrentBrowserOrganizationForViews(_doc);
      if (org == null) return;
      foreach (PlaceableItem it in items)
      {
        try
        {
          // Items that fail the organization filters keep PastasNavegador unset.
          if (!org.AreFiltersSatisfied(it.Id)) continue;
          System.Collections.Generic.IList<FolderItemInfo> pastas = org.GetFolderItems(it.Id);
          if (pastas == null) continue;
          // Folder order is kept; null entries are dropped and null names become "".
          it.PastasNavegador = pastas.Where(f => f != null).Select(f => f.Name ?? "").ToList();
        }
        catch { }
      }
    }

    // A primeira palavra do nome que é uma sigla de disciplina; "SAN" conta como "ESG".
    public static string SiglaDoNome(string nome, string[] siglas)
    {
      // Returns "" for an empty name or empty code list.
      if (string.IsNullOrEmpty(nome) || siglas == null || siglas.Length == 0) return "";
      System.Collections.Generic.HashSet<string> set = new System.Collections.Generic.HashSet<string>(siglas, System.StringComparer.OrdinalIgnoreCase);
      System.Text.StringBuilder buf = new System.Text.StringBuilder();
      string ach = "";
      // The trailing space makes the last word end like the others, so it is checked too.
      string norm = nome + " ";
      for (int i = 0; i < norm.Length; i++)
      {
        char ch = norm[i];
        // Words are runs of letters and digits, upper-cased, so "pb-san-01" splits into "PB",
        // "SAN", "01".
        if (char.IsLetterOrDigit(ch)) { buf.Append(char.ToUpperInvariant(ch)); continue; }
        if (buf.Length == 0) continue;
        string token = buf.ToString(); buf.Clear();
        // The swap comes before the lookup, so "SAN" is found only when "ESG" is in the list; with
        // {"ESG","HID"}, "PB-san-01" gives "ESG".
        if (token == "SAN") token = "ESG";
        if (set.Contains(token)) { ach = token; break; }
      }
      return ach;
    }

    // Os níveis do projeto, por cota e nome.
    public System.Collections.Generic.List<NivelDoPlano> ColetarNiveis()
    {
      // A level that fails to read is skipped; a failing collector gives whatever was already
      // read.
      var lista = new System.Collections.Generic.List<NivelDoPlano>();
      try
      {
        foreach (Element e in new FilteredElementCollector(_doc).OfClass(typeof(Level)))
        {
          Level l = e as Level; if (l == null) continue;
          try
          {
            lista.Add(new NivelDoPlano
            {
              Id = l.Id.ValorId(),
              UniqueId = l.UniqueId,
              Nome = l.Name,
              Cota = l.Elevation
            });
          }
          catch { }
        }
      }
      catch { }
      // Lowest elevation first; equal elevations are ordered by name.
      return lista.OrderBy(n => n.Cota).ThenBy(n => n.Nome).ToList();
    }


    // Classifica a vista e lê o que a lista precisa dela.
    private PlaceableItem _ClassifyView(View view)
    {
      PlaceableType type;
      string label, icon;
      // Only legends are marked as placeable on more than one sheet.
      bool anon = false;

      switch (view.ViewType)
      {
        case ViewType.FloorPlan: type = PlaceableType.PlantaBaixa; label = "Planta Baixa"; icon = "▣"; break;
        case ViewType.CeilingPlan: type = PlaceableType.PlantaForro; label = "Planta Forro"; icon = "▣"; break;
        case ViewType.AreaPlan: type = PlaceableType.PlantaArea; label = "Planta Area"; icon = "▣"; break;
        case ViewType.Elevation: type = PlaceableType.Elevacao; label = "Elevacao"; icon = "▷"; break;
        case ViewType.Section: type = PlaceableType.Corte; label = "Corte"; icon = "✂"; break;
        case ViewType.ThreeD: type = PlaceableType.Vista3D; label = "Vista 3D"; icon = "◇"; break;
        case ViewType.EngineeringPlan: type = PlaceableType.PlantaEngenharia; label = "Planta de Estrutura"; icon = "▣"; break;
        case ViewType.Detail: type = PlaceableType.Detalhe; label = "Vista de detalhe"; icon = "✎"; break;
        case ViewType.DraftingView: type = PlaceableType.Desenho; label = "Vista de desenho"; icon = "✎"; break;
        case ViewType.Rendering: type = PlaceableType.Imagem; label = "Renderização"; icon = "▣"; break;
        case ViewType.Legend: type = PlaceableType.Legenda; label = "Legenda"; icon = "☰"; anon = true; break;
        default: type = PlaceableType.Outro; label = view.ViewType.ToString(); icon = "○"; break;
      }

      string scale = "—";
      try
      {
        Parameter sp = view.get_Parameter(BuiltInParameter.VIEW_SCALE);
        if (sp != null && sp.HasValue)
        {
          int vs = sp.AsInteger();
          // A scale of 50 gives "1:50"; "—" stays when the parameter is missing or empty.
          scale = $"1:{vs}";
        }
      }
      catch { }

      string disc = _Medido("disciplina", () => _ExtractDiscipline(view));

      // Width and height stay 0 unless the crop is active.
      double wMm = 0, hMm = 0;
      try
      {
        if (view.CropBoxActive)
        {
          var box = view.CropBox;
          // Crop size in feet turned into millimetres: a crop 10 ft wide gives 3048.
          wMm = (box.Max.X - box.Min.X) * 304.8;
          hMm = (box.Max.Y - box.Min.Y) * 304.8;
        }
      }
      catch { }

      // Each reading in the initializer is timed under its own label and runs in the order
      // written.
      var item = new PlaceableItem
      {
        Id = view.Id,
        Name = view.Name,
        Type = type,
        TypeLabel = label,
        IconSymbol = icon,
        Discipline = disc,
        Scale = scale,
        WidthMm = wMm,
        HeightMm = hMm,
        Papel = _Medido("papel", () => _adiarPapel ? MedidorDePapel.Estimar(view) : MedidorDePapel.Medir(view)),
        CanBePlacedMultiple = anon,
        MarcaVersao = _Medido("marca", () => _MarcaVersao(view)),
        TituloNaFolha = _Medido("titulo", () => _TituloNaFolha(view)),
        Geo = (type == PlaceableType.Legenda || type == PlaceableType.Desenho || type == PlaceableType.Imagem) ? null : _Medido("geometria", () => _LerGeometria(view, _adiarPapel)),
        ModeloDeVistaNome = _Medido("modelo", () => _ModeloDe(view)),
        ModeloControlaEscala = _Medido("modelo controla", () => _ModeloControla(view, 0)),
        ModeloControlaRecorte = _Medido("modelo controla", () => _ModeloControla(view, 1)),
      };

      return item;
    }

    // O tipo da tabela como o Revit o mostra.
    private string _TipoDaTabela(ViewSchedule s, bool material)
    {
      try
      {
        if (material) return "Levantamento de material";
        if (s.IsInternalKeynoteSchedule) return "Legenda de nota-chave";
        ScheduleDefinition d = s.Definition;
        if (d.IsKeySchedule) return "Tabela-chave";
        long cat = d.CategoryId != null ? d.CategoryId.ValorId() : -1L;
        if (cat == -2003100L) return "Lista de folhas";
        if (cat == -2000279L) return "Lista de vistas";
      }
      catch { }
      return "Tabela";
    }


    // Título na folha da vista
    private static string _TituloNaFolha(View v)
    {
      // "" when the parameter is missing, has no value or fails to read.
      try { return v.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)?.AsString() ?? ""; }
      catch { return ""; }
    }

    // Os 8 primeiros caracteres do VersionGuid do elemento, para saber se ele mudou.
    private static string _MarcaVersao(Element e)
    {
      // "N" gives 32 hex digits without hyphens, of which the first 8 are kept; null when the GUID
      // cannot be read.
      try { System.Guid g = e.VersionGuid; return g.ToString("N").Substring(0, 8); }
      catch { return null; }
    }

    /// <summary>
    /// Schedules have no scale, size or geometry, an unknown paper size, and may be placed on
    /// several sheets.
    /// </summary>
    private PlaceableItem _ClassifySchedule(ViewSchedule sched)
    {
      bool isMaterial = false;
      // A failing definition read treats the schedule as a plain schedule.
      try { isMaterial = sched.Definition.IsMaterialTakeoff; } catch { }

      var type = isMaterial ? PlaceableType.Material : PlaceableType.Tabela;
      var label = isMaterial ? "Lista de Materiais" : "Tabela";
      var icon = isMaterial ? "☷" : "≡";

      return new PlaceableItem
      {
        Id = sched.Id,
        Name = sched.Name,
        Type = type,
        TypeLabel = label,
        IconSymbol = icon,
        Discipline = _ExtractDiscipline(sched),
        Scale = "—",
        WidthMm = 0,
        HeightMm = 0,
        Papel = TamanhoEmPapel.Desconhecido("tabela"),
        TipoRevit = _TipoDaTabela(sched, isMaterial),
        CanBePlacedMultiple = true,   // tabelas podem ir em varias pranchas
        MarcaVersao = _MarcaVersao(sched),
      };
    }

    // Disciplina de uma vista, do parâmetro ou do nome.
    private string _ExtractDiscipline(Autodesk.Revit.DB.View view)
    {
      // Upper-cased once so the name checks below ignore case.
      string name = (view.Name ?? "").ToUpperInvariant();

      // Tenta parâmetro primeiro
      try
      {
        var p = view.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE);
        if (p != null && p.HasValue)
        {
          var val = p.AsValueString();
          // The parameter value wins unless it is empty or "None".
          if (!string.IsNullOrEmpty(val) && val != "None") return val;
        }
      }
      catch { }

      // Senão, pelo nome da vista.
      if (name.Contains("ESGOTO") || name.Contains("ESG")) return "Esgoto";
      // Checks run in order and the first substring found wins: "PLANTA ESGOTO 1" stops at the
      // first line with "Esgoto"; a name matching none gives "Geral".
      if (name.Contains("AGUA FRIA") || name.Contains("AF") || name.Contains("A.F")) return "Agua Fria";
      if (name.Contains("AGUA QUENTE") || name.Contains("AQ") || name.Contains("A.Q")) return "Agua Quente";
      if (name.Contains("INCENDIO") || name.Contains("INC")) return "Incendio";
      if (name.Contains("GAS") || name.Contains("GLP")) return "Gas";
      if (name.Contains("PLUVIAL") || name.Contains("AP")) return "Pluvial";
      if (name.Contains("SANITARIO") || name.Contains("SAN")) return "Sanitario";
      if (name.Contains("HIDRAULIC") || name.Contains("HID")) return "Hidraulica";
      if (name.Contains("IMPLANTA")) return "Implantacao";
      if (name.Contains("COBERT")) return "Cobertura";

      return "Geral";
    }

    private void _MarkPlacedItems(List<PlaceableItem> items)
    {
      // Só as pranchas reais, sem as provisórias.
      var sheets = new FilteredElementCollector(_doc)
          .OfClass(typeof(ViewSheet))
          .Cast<ViewSheet>()
          .Where(s => !s.IsPlaceholder)
          .ToList();

      // The first sheet found for a view wins; later sheets do not overwrite it, so an item placed
      // on several sheets shows only that one number.
      var placed = new Dictionary<ElementId, string>(); // ViewId -> SheetNumber
      foreach (var sheet in sheets)
      {
        // Views placed through viewports come from the sheet; schedules are found as schedule
        // instances owned by the sheet.
        foreach (var vpId in sheet.GetAllPlacedViews())
          if (!placed.ContainsKey(vpId)) placed[vpId] = sheet.SheetNumber;
        foreach (var ssi in new FilteredElementCollector(_doc, sheet.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
          if (!placed.ContainsKey(ssi.ScheduleId)) placed[ssi.ScheduleId] = sheet.SheetNumber;
      }

      foreach (var item in items)
      {
        if (!placed.ContainsKey(item.Id)) continue;
        // Items not on any sheet keep IsOnSheet and SheetNumber unchanged.
        item.IsOnSheet = true;
        item.SheetNumber = placed[item.Id];
      }
    }

    /// <summary>
    /// Title block types, not placed title blocks, sorted by name.
    /// </summary>
    public List<(ElementId Id, string Name)> GetAvailableTitleBlocks()
    {
      var tblocks = new List<(ElementId, string)>();
      var tbs = new FilteredElementCollector(_doc)
        .OfCategory(BuiltInCategory.OST_TitleBlocks)
        .WhereElementIsElementType()
        .ToList();
      foreach (var t in tbs) tblocks.Add((t.Id, t.Name));
      return tblocks.OrderBy(x => x.Item2).ToList();
    }
  }
}
