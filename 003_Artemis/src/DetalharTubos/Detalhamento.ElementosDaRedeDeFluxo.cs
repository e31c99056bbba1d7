/*
 * Decides which points of the active view count as inside its visible volume, and turns the piping
 * elements of that view into elements and connectors of a flow-network model.
 * PrepararVolumeVistaFluxo must run before elements are registered: it sets the _fluxoDentro
 * predicate and the _fluxoVolume text, and the register path uses that predicate to mark each
 * connector origin as inside or outside. RegistrarElemFluxo reads an element from Revit once and
 * stores a recipe of that read in a per-view cache kept in the shared _receitasFluxo map. Later
 * passes in the same batch replay the recipe instead of querying Revit again.
 * FiltroCategoriasFluxo builds the flow-network category filter once and caches it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Artemis.Acesso;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.Win32;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        // Z (em pes) do plano indicado da faixa de vista da planta; null = sem limite.
        static double? ZDoPlanoFluxo(Document doc, ViewPlan vp, PlanViewRange vr, PlanViewPlane pl)
        {
            // Any API failure while resolving the plane yields null, so the caller treats that
            // plane as unbounded rather than aborting.
            try
            {
                ElementId id = vr.GetLevelId(pl);
                // Unlimited, invalid or missing level ids give the plane no fixed height; null
                // lets the caller fall back to double.MinValue or double.MaxValue.
                if (id == null || id == ElementId.InvalidElementId || id == PlanViewRange.Unlimited)
                    return null;
                Level lv;
                // Current, LevelAbove and LevelBelow are marker ids, not real Level elements, so
                // they are resolved from the view's generating level; any other id is looked up in
                // the document.
                if (id == PlanViewRange.Current)
                    lv = vp.GenLevel;
                else if (id == PlanViewRange.LevelAbove)
                    lv = NivelVizinhoFluxo(doc, vp.GenLevel, 1);
                else if (id == PlanViewRange.LevelBelow)
                    lv = NivelVizinhoFluxo(doc, vp.GenLevel, -1);
                else
                    lv = doc.GetElement(id) as Level;
                // LevelAbove or LevelBelow with no neighbouring level, or an id that is not a
                // Level, leaves lv null and the plane unbounded.
                if (lv == null)
                    return null;
                // Plane height is the level elevation plus the plane offset, e.g. a level at 10 ft
                // with a 4 ft cut offset gives 14 ft.
                return lv.ProjectElevation + vr.GetOffset(pl);
            }
            catch { return null; }
        }

        // nivel vizinho do gerador: o mais proximo estritamente acima (sinal >0) ou abaixo (sinal <0).
        static Level NivelVizinhoFluxo(Document doc, Level refLv, int sinal)
        {
            // No generating level means no neighbour can be measured, so null is returned.
            if (refLv == null) return null;
            Level melhor = null;
            foreach (Level lv in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
            {
                // Multiplying by the sign makes the wanted direction positive, so one test serves
                // both: with sinal = -1, a level 3 ft below the reference gives d = 3.
                double d = (lv.ProjectElevation - refLv.ProjectElevation) * sinal;
                // Levels within EPS_CONSULTA_FT of the reference, the reference itself included,
                // are skipped, so only strictly higher or lower levels count.
                if (d <= EPS_CONSULTA_FT) continue;
                // Keeps the smallest positive distance; on a tie the level met first stays.
                if (melhor == null || d < (melhor.ProjectElevation - refLv.ProjectElevation) * sinal)
                    melhor = lv;
            }
            // Null when no level lies in the requested direction.
            return melhor;
        }

        /// <summary>
        /// Sets _fluxoDentro to a point test for the active view's volume and _fluxoVolume to a
        /// readable description of it; each branch replaces the defaults only for a view kind it
        /// can bound.
        /// </summary>
        void PrepararVolumeVistaFluxo()
        {
            // Defaults accept every point, so unsupported views and the early return for a 3D view
            // without a section box leave the network unlimited.
            _fluxoDentro = p => true;
            _fluxoVolume = "sem limite";
            try
            {
                View vw = _view;
                if (vw is ViewPlan vp)
                {
                    ViewPlan planVp = vp;
                    PlanViewRange vr = planVp.GetViewRange();
                    // The lower bound prefers the view-depth plane and falls back to the bottom
                    // clip plane only when depth resolves to null; the upper bound is the cut
                    // plane.
                    double? zProf = ZDoPlanoFluxo(_doc, planVp, vr, PlanViewPlane.ViewDepthPlane);
                    double? zBase = zProf ?? ZDoPlanoFluxo(_doc, planVp, vr, PlanViewPlane.BottomClipPlane);
                    double? zTopo = ZDoPlanoFluxo(_doc, planVp, vr, PlanViewPlane.CutPlane);
                    // Missing bounds become the extreme double values, so the Z test passes for
                    // any finite height on that side.
                    double zMin = zBase ?? double.MinValue;
                    double zMax = zTopo ?? double.MaxValue;
                    bool temCrop = vw.CropBoxActive;
                    const double tolCrop = 1.0 / 304.8; // 1 mm
                    BoundingBoxXYZ cb = temCrop ? vw.CropBox : null;
                    // The inverse crop transform maps model points into the crop box's own frame,
                    // where Min and Max are axis-aligned; only local X and Y are tested below
                    // because height is already bounded by the view range.
                    Transform inv = (cb != null) ? cb.Transform.Inverse : null;
                    _fluxoDentro = p =>
                    {
                        // Height is tested on model Z directly, with the same 1 mm slack at both
                        // ends.
                        if (p.Z < zMin - tolCrop || p.Z > zMax + tolCrop) return false;
                        if (inv == null) return true;
                        XYZ pl = inv.OfPoint(p);
                        return pl.X >= cb.Min.X - tolCrop && pl.X <= cb.Max.X + tolCrop
                            && pl.Y >= cb.Min.Y - tolCrop && pl.Y <= cb.Max.Y + tolCrop;
                    };
                    // Heights are converted from feet to millimetres and printed without decimals
                    // in invariant culture, e.g. a base of 10.5 ft shows as 3200.
                    _fluxoVolume = "planta: faixa " + (zBase.HasValue ? (zBase.Value * 304.8).ToString("0", CultureInfo.InvariantCulture) : "-inf")
                        + " a " + (zTopo.HasValue ? (zTopo.Value * 304.8).ToString("0", CultureInfo.InvariantCulture) : "+inf")
                        + " mm" + (temCrop ? " + recorte" : " (sem recorte)");
                }
                else if (vw is View3D v3)
                {
                    // Without an active section box the accept-all predicate set at the start
                    // stays in place.
                    if (!v3.IsSectionBoxActive) { _fluxoVolume = "3D sem caixa de corte (sem limite)"; return; }
                    BoundingBoxXYZ sb = v3.GetSectionBox();
                    const double tol = 1.0 / 304.8; // ~1 mm: faces coincidentes nao devem reprovar
                    // Unlike the plan and crop tests, the section box test checks all three local
                    // axes, since the box also bounds depth.
                    Transform inv = sb.Transform.Inverse;
                    _fluxoDentro = p =>
                    {
                        XYZ pl = inv.OfPoint(p);
                        return pl.X >= sb.Min.X - tol && pl.X <= sb.Max.X + tol
                            && pl.Y >= sb.Min.Y - tol && pl.Y <= sb.Max.Y + tol
                            && pl.Z >= sb.Min.Z - tol && pl.Z <= sb.Max.Z + tol;
                    };
                    _fluxoVolume = "3D: caixa de corte";
                }
                else if (vw is ViewSection
                    && Artemis.BackEnd.Detalhamento.ProfundidadeDaVista.FluxoLigado()
                    && FaixaProfundidadeTubo() != null)
                {
                    // corte/elevacao com a profundidade ligada: faixa de profundidade + recorte (se ativo).
                    var fp = FaixaProfundidadeTubo();
                    bool temCropP = vw.CropBoxActive;
                    const double tolP = 1.0 / 304.8;
                    BoundingBoxXYZ cbP = temCropP ? vw.CropBox : null;
                    Transform invP = (cbP != null) ? cbP.Transform.Inverse : null;
                    // A point must first fall inside the depth range fp; when a crop is active it
                    // must also lie within the crop box in local X and Y.
                    _fluxoDentro = p =>
                    {
                        if (!Artemis.BackEnd.Detalhamento.ProfundidadeDaVista.PontoNaFaixa(p, fp)) return false;
                        if (invP == null) return true;
                        XYZ pl = invP.OfPoint(p);
                        return pl.X >= cbP.Min.X - tolP && pl.X <= cbP.Max.X + tolP
                            && pl.Y >= cbP.Min.Y - tolP && pl.Y <= cbP.Max.Y + tolP;
                    };
                    _fluxoVolume = "corte/elevacao: " + (temCropP ? "recorte" : "sem recorte")
                        + " + PROFUNDIDADE (07/11: " + fp.Texto() + ")";
                }
                else if (vw.CropBoxActive)
                {
                    // corte, elevacao (e os outros tipos com crop): recorte na caixa de corte
                    BoundingBoxXYZ cb = vw.CropBox;
                    const double tol = 1.0 / 304.8; // ~1 mm
                    // Only local X and Y are tested here, so depth along the view direction is not
                    // bounded in this branch.
                    Transform inv = cb.Transform.Inverse;
                    _fluxoDentro = p =>
                    {
                        XYZ pl = inv.OfPoint(p);
                        return pl.X >= cb.Min.X - tol && pl.X <= cb.Max.X + tol
                            && pl.Y >= cb.Min.Y - tol && pl.Y <= cb.Max.Y + tol;
                    };
                    _fluxoVolume = "corte/elevacao: recorte (sem profundidade)";
                }
                else
                    _fluxoVolume = "corte/elevacao sem recorte (sem limite)";
            }
            catch (Exception ex)
            {
                // Any failure while reading the view resets to accept-all and records the
                // exception message, so detailing still runs with no volume limit.
                _fluxoDentro = p => true;
                _fluxoVolume = "ERRO lendo o volume (sem limite): " + ex.Message;
            }
        }

        /// <summary>
        /// Returns the recipe cache for the current document and view, or null when the
        /// tubo_fluxo_receita setting is off (it defaults to on); the first cache found is kept in
        /// _receitasFluxoVista, so later calls skip both the setting and the lock.
        /// </summary>
        Dictionary<long, ReceitaElemFluxo> ReceitasFluxoDaVista()
        {
            if (_receitasFluxoVista != null)
                return _receitasFluxoVista;
            bool habilitado = Artemis.BackEnd.Detalhamento.CfgLeitura
                .LerBoolCfg("tubo_fluxo_receita", true);
            if (!habilitado)
                return null;
            // The key joins batch id, document path (or title when the path is null) and view id
            // with '|', e.g. batch A, path p and view 123 give "A|p|123".
            string chave = Artemis.BackEnd.Detalhamento.EtapasEmVoo.LoteId + "|"
                + (_doc.PathName ?? _doc.Title) + "|"
                + ElementIdCompat.ValorId(_view.Id);
            // The shared _receitasFluxo map is changed only under its own lock; entries from any
            // other batch id are dropped first, so caches never outlive their batch.
            lock (_receitasFluxo) {
            string prefixo = Artemis.BackEnd.Detalhamento.EtapasEmVoo.LoteId + "|";
            List<string> mortas = new List<string>();
            // Stale keys are collected first and removed afterwards, because removing entries
            // while enumerating Keys would throw.
            foreach (string k in _receitasFluxo.Keys)
                if (!k.StartsWith(prefixo, StringComparison.Ordinal)) mortas.Add(k);
            foreach (string k in mortas) _receitasFluxo.Remove(k);
            // An existing entry for this key is reused; otherwise a new empty per-element
            // dictionary is created and stored in both the shared map and the field.
            if (!_receitasFluxo.TryGetValue(chave, out _receitasFluxoVista))
                _receitasFluxo[chave] = _receitasFluxoVista =
                    new Dictionary<long, ReceitaElemFluxo>(); }
            return _receitasFluxoVista;
        }

        /// <summary>
        /// Rebuilds an element in the model from a stored recipe, with the same category, part
        /// type, curve flag, direction and connectors as the Revit read, without touching Revit.
        /// </summary>
        static Artemis.BackEnd.Detalhamento.RedeFluxoVista.Elem RepetirReceitaFluxo(
            Artemis.BackEnd.Detalhamento.RedeFluxoVista.Modelo m, long id, ReceitaElemFluxo r)
        {
            var el = m.AddElem(
                id, r.Cat, r.Pt, r.Tubo, r.Dx, r.Dy, r.Dz);
            // The reservoir flag is copied only for plumbing fixtures, matching the read path,
            // which sets it only for that category.
            if (r.Cat == (long)BuiltInCategory.OST_PlumbingFixtures)
                el.Reservatorio = r.Reservatorio;
            el.Retorno = r.Retorno;
            el.Placa = r.Placa;
            // A null Bb means the bounding box could not be read, so the element keeps whatever
            // AddElem gave it.
            if (r.Bb != null) el.Bb = r.Bb;
            if (r.Cons != null)
            {
                foreach (ReceitaConFluxo h in r.Cons)
                {
                    var c = m.AddCon(
                        id, h.Chave, h.X, h.Y, h.Z, h.DX, h.DY, h.DZ,
                        h.TemDir, h.Nome, h.Tipo, h.Dentro, h.Fe, h.Fc);
                    // The read name and type are set again in the *Lido fields, which ReceitaDe
                    // copies, so a replayed element yields the same recipe if it is recorded
                    // again.
                    c.NomeLido = h.Nome;
                    c.TipoLido = h.Tipo;
                    // Only connectors whose flow direction was read (fitting ports) get Fluxo and
                    // FluxoLido; the others keep what AddCon gave them.
                    if (h.Fluxo.HasValue)
                    {
                        c.Fluxo = h.Fluxo.Value;
                        c.FluxoLido = true;
                    }
                }
            }
            return el;
        }

        // Registra o elemento uma vez por Element.Id e reaproveita a receita lida
        // nas passadas posteriores da mesma vista.
        Artemis.BackEnd.Detalhamento.RedeFluxoVista.Elem RegistrarElemFluxo(
            Artemis.BackEnd.Detalhamento.RedeFluxoVista.Modelo m, Element e)
        {
            // An element already in the model is returned as is, so repeated calls for one element
            // never add it twice.
            long id = ElementIdCompat.ValorId(e.Id);
            if (m.Tem(id)) return m.Elems[id];
            var porElemento = ReceitasFluxoDaVista();
            if (porElemento != null)
            {
                ReceitaElemFluxo receita;
                // The per-view dictionary is locked around each access because it is shared
                // through _receitasFluxo.
                lock (porElemento) porElemento.TryGetValue(id, out receita);
                if (receita != null)
                {
                    // Counts replays separately from real reads, for the performance figures.
                    _perfRegReusoTubo++;
                    return RepetirReceitaFluxo(m, id, receita);
                }
            }
            // Only real Revit reads are timed; the counters are updated in finally, so a read that
            // throws is still counted.
            long t0 = Stopwatch.GetTimestamp();
            try
            {
                Artemis.BackEnd.Detalhamento.RedeFluxoVista.Elem el =
                    RegistrarElemFluxoDoRevit(m, e, id);
                if (porElemento != null)
                {
                    // The recipe is taken from the model just filled, so it records exactly what
                    // this read produced.
                    ReceitaElemFluxo nova = ReceitaDe(m, id);
                    lock (porElemento) porElemento[id] = nova;
                }
                return el;
            }
            finally
            {
                _perfRegTicksTubo += Stopwatch.GetTimestamp() - t0;
                _perfRegLidosTubo++;
            }
        }

        /// <summary>
        /// Snapshots an element already present in m.Elems into a recipe that RepetirReceitaFluxo
        /// can replay later.
        /// </summary>
        static ReceitaElemFluxo ReceitaDe(
            Artemis.BackEnd.Detalhamento.RedeFluxoVista.Modelo m, long id)
        {
            var el = m.Elems[id];
            ReceitaElemFluxo r = new ReceitaElemFluxo
            {
                Cat = el.Categoria,
                Pt = el.PartType,
                Tubo = el.Tubo,
                Reservatorio = el.Reservatorio,
                Retorno = el.Retorno,
                Placa = el.Placa,
                Bb = el.Bb,
                Cons = new List<ReceitaConFluxo>(),
                Dx = el.DxLido,
                Dy = el.DyLido,
                Dz = el.DzLido
            };
            foreach (var c in el.Cons)
            {
                // FisElem and FisChave are copied with ToArray so the recipe holds its own arrays;
                // Fluxo is stored only when it was read and stays null otherwise.
                r.Cons.Add(new ReceitaConFluxo
                {
                    Chave = c.Chave,
                    X = c.X, Y = c.Y, Z = c.Z,
                    DX = c.DX, DY = c.DY, DZ = c.DZ,
                    TemDir = c.TemDir,
                    Dentro = c.Dentro,
                    Nome = c.NomeLido,
                    Tipo = c.TipoLido,
                    Fe = c.FisElem.ToArray(),
                    Fc = c.FisChave.ToArray(),
                    Fluxo = c.FluxoLido ? (int?)c.Fluxo : null
                });
            }
            return r;
        }

        // Caminho Revit do registro (leitura das propriedades do elemento).
        Artemis.BackEnd.Detalhamento.RedeFluxoVista.Elem RegistrarElemFluxoDoRevit(
            Artemis.BackEnd.Detalhamento.RedeFluxoVista.Modelo m, Element e, long id,
            Func<XYZ, bool> dentro = null)
        {
            // Diameter, pump and note fields are read only when the caller passes its own
            // predicate and the matching TUBO_FLUXO_* switch is on; otherwise the view predicate
            // _fluxoDentro is used.
            bool medida = (dentro != null) && TUBO_FLUXO_MEDIDA;
            bool notas = (dentro != null) && TUBO_FLUXO_CLASSE_NOTA;
            if (dentro == null)
                dentro = _fluxoDentro;
            // Elements without a category get category id 0.
            long catId = (e.Category != null) ? ElementIdCompat.ValorId(e.Category.Id) : 0L;
            // tipo de peca (PartType) para distinguir curva (Elbow) de outro fitting
            string pt = "";
            // PartType is read only for family instances whose MEP model is a MechanicalFitting;
            // any error leaves pt empty.
            try
            {
                FamilyInstance fam = e as FamilyInstance;
                MechanicalFitting mf = (fam != null) ? fam.MEPModel as MechanicalFitting : null;
                if (mf != null)
                {
                    PartType ptv = mf.PartType;
                    pt = ptv.ToString();
                }
            }
            catch { }

            double dxE = 0, dyE = 0, dzE = 0;
            // Only MEPCurve elements count as tubes; their direction is end point minus start
            // point, e.g. a pipe from (0,0,0) to (3,0,1) gives (3,0,1). Other elements keep zero.
            bool hasCurve = e is MEPCurve;
            if (hasCurve)
            {
                Curve crv = (e.Location as LocationCurve)?.Curve;
                if (crv != null)
                {
                    XYZ dd = crv.GetEndPoint(1) - crv.GetEndPoint(0);
                    dxE = dd.X; dyE = dd.Y; dzE = dd.Z;
                }
            }
            var el = m.AddElem(id, catId, pt, hasCurve, dxE, dyE, dzE);
            if (catId == (long)BuiltInCategory.OST_PlumbingFixtures)
                el.Reservatorio = EhReservatorioFluxoD347(e);
            try
            {
                // The bounding box in model coordinates (null view) is stored flat as min X, Y, Z
                // followed by max X, Y, Z.
                BoundingBoxXYZ bb0 = e.get_BoundingBox(null);
                if (bb0 != null)
                    el.Bb = new double[] { bb0.Min.X, bb0.Min.Y, bb0.Min.Z,
                                           bb0.Max.X, bb0.Max.Y, bb0.Max.Z };
            }
            catch { }
            // nome do sistema (System Name), fora das categorias de equipamento e peca
            string nomeSis = "";
            // System Name is not read for these four category ids (the same ones the pump test
            // uses) or for plumbing fixtures; for them nomeSis stays empty.
            if (catId != -2001140L && catId != -2008234L && catId != -2001350L
                && catId != -2000151L && catId != (long)BuiltInCategory.OST_PlumbingFixtures)
            {
                try
                {
                    Parameter pSis = e.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
                    if (pSis != null && pSis.HasValue) nomeSis = pSis.AsValueString() ?? "";
                }
                catch { }
            }
            // The return flag is derived only for curves, from the element's System Name.
            if (hasCurve)
                el.Retorno = Artemis.BackEnd.Detalhamento.RedeFluxoVista.EhNomeRetorno(nomeSis);
            // Revit gives the diameter in feet; times 304.8 gives mm, e.g. 0.1 ft becomes 30.48
            // mm.
            if (medida && hasCurve)
            {
                // diametro do tubo em mm
                try { el.DiamMm = ((MEPCurve)e).Diameter * 304.8; }
                catch { }
            }
            // The pump flag is tested only for the four category ids that the System Name read
            // skips.
            if (medida)
            {
                // bomba: reconhecida pelo nome da familia e do tipo do equipamento
                if (catId == -2001140L || catId == -2008234L || catId == -2001350L || catId == -2000151L)
                {
                    try
                    {
                        FamilyInstance fs = e as FamilyInstance;
                        if (fs != null && fs.Symbol != null)
                            el.Bomba = Artemis.BackEnd.Detalhamento.RedeFluxoVista.EhNomeBomba(
                                fs.Symbol.FamilyName, fs.Symbol.Name);
                    }
                    catch { }
                }
            }
            // placa solar: reconhecida pelo nome da familia e do tipo, quando nao e reservatorio
            if (catId == (long)BuiltInCategory.OST_PlumbingFixtures && !el.Reservatorio)
            {
                try
                {
                    FamilyInstance fe = e as FamilyInstance;
                    if (fe != null && fe.Symbol != null)
                        el.Placa = Artemis.BackEnd.Detalhamento.RedeFluxoVista.EhNomePlacaSolar(
                            fe.Symbol.FamilyName, fe.Symbol.Name);
                }
                catch { }
            }
            // Notes store the System Name, family plus type name, and for curves the pipe
            // material.
            if (notas)
            {
                el.NotaSistema = nomeSis;
                try
                {
                    FamilyInstance fn = e as FamilyInstance;
                    if (fn != null && fn.Symbol != null)
                        el.NotaFamilia = fn.Symbol.FamilyName + " " + fn.Symbol.Name;
                }
                catch { }
                if (hasCurve)
                {
                    try
                    {
                        Parameter pMat = e.get_Parameter(BuiltInParameter.RBS_PIPE_MATERIAL_PARAM);
                        if (pMat != null && pMat.HasValue) el.NotaMaterial = pMat.AsValueString() ?? "";
                    }
                    catch { }
                }
            }
            // Elements without a connector manager are returned with no connectors.
            ConnectorManager manager = ConectoresDoFluxo(e);
            if (manager == null) return el;
            foreach (Connector c in manager.Connectors)
            {
                try
                {
                    // Only piping-domain connectors of type End or Curve become model connectors.
                    if (c.Domain != Domain.DomainPiping) continue;
                    if (c.ConnectorType != ConnectorType.End
                        && c.ConnectorType != ConnectorType.Curve) continue;
                    // referencias conectadas a outros elementos (sem sistemas), com seus ids de conector
                    var refs = new List<long>();
                    var idsRef = new List<int>();
                    // Links to MEPSystem owners and back to the element itself are dropped, as are
                    // refs whose connector type shares no bit with mask 19; refs and idsRef stay
                    // index-aligned, and a failure partway keeps the links gathered so far.
                    try
                    {
                        if (c.IsConnected)
                            foreach (Connector r in c.AllRefs)
                            {
                                Element ow = r.Owner;
                                if (ow != null && !(ow is MEPSystem)
                                    && ElementIdCompat.ValorId(ow.Id) != id && ((int)r.ConnectorType & 19) != 0)
                                { refs.Add(ElementIdCompat.ValorId(ow.Id)); idsRef.Add(r.Id); }
                            }
                    }
                    catch { }
                    // An unreadable coordinate system leaves basisZ null; the connector is then
                    // stored with zero direction and TemDir false.
                    XYZ basisZ = null;
                    try { basisZ = c.CoordinateSystem.BasisZ; }
                    catch { }
                    // nome do sistema = nome do tipo do PipingSystem do conector;
                    // sem sistema, fica o System Name do elemento
                    string nomeCon = nomeSis;
                    string tipoCon = "";
                    try
                    {
                        PipingSystem ps = c.MEPSystem as PipingSystem;
                        if (ps != null)
                        {
                            // The piping system's type name overrides the element System Name only
                            // when it is non-empty.
                            Element pst = _doc.GetElement(ps.GetTypeId());
                            if (pst != null && !string.IsNullOrEmpty(pst.Name))
                                nomeCon = pst.Name;
                        }
                    }
                    catch { }
                    // PipeSystemType is stored as its enum name, or stays empty when unreadable.
                    try { tipoCon = c.PipeSystemType.ToString(); }
                    catch { }
                    XYZ org = c.Origin;
                    // The inside flag is evaluated once here on the connector origin and saved in
                    // the recipe, so replayed passes reuse it instead of testing again.
                    var con = m.AddCon(id, c.Id, org.X, org.Y, org.Z,
                        (basisZ != null) ? basisZ.X : 0,
                        (basisZ != null) ? basisZ.Y : 0,
                        (basisZ != null) ? basisZ.Z : 0,
                        basisZ != null,
                        nomeCon,
                        tipoCon,
                        dentro(org),
                        refs.ToArray(), idsRef.ToArray());
                    con.NomeLido = nomeCon;
                    con.TipoLido = tipoCon;
                    // Flow direction is read only for non-curve elements: Out maps to 2, In to 1
                    // and any other value to 0.
                    if (!hasCurve)
                    {
                        // porta de fitting: direcao do fluxo
                        try
                        {
                            FlowDirectionType dir = c.Direction;
                            con.Fluxo = (dir == FlowDirectionType.Out) ? 2
                                      : (dir == FlowDirectionType.In ? 1 : 0);
                            con.FluxoLido = true;
                        }
                        catch { }
                    }
                }
                catch { } // conector ilegivel: segue para o proximo
            }
            return el;
        }

        // filtro das categorias da rede de fluxo (montado uma vez)
        ElementFilter FiltroCategoriasFluxo()
        {
            // A flag, not a null check, marks the filter as built, so a null result from a failed
            // build is cached too and not retried.
            if (_fluxoFiltroCatPronto)
                return _fluxoFiltroCat;
            _fluxoFiltroCatPronto = true;
            var cats = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_FlexPipeCurves,
                BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_PipeAccessory,
                BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_MechanicalEquipment,
                BuiltInCategory.OST_SpecialityEquipment,
                BuiltInCategory.OST_GenericModel
            };
            // categoria extra, que nem toda versao do Revit conhece; se for recusada, vale a lista basica.
            try
            {
                // The extra category is cast from its raw id and added to a copy, so the basic
                // list stays intact for the fallback.
                var catsJunto = new List<BuiltInCategory>(cats);
                catsJunto.Add((BuiltInCategory)(-2008234));
                _fluxoFiltroCat = new ElementMulticategoryFilter(catsJunto);
            }
            catch
            {
                // If the basic list is also rejected, the cached filter is null.
                try { _fluxoFiltroCat = new ElementMulticategoryFilter(cats); }
                catch { _fluxoFiltroCat = null; }
            }
            return _fluxoFiltroCat;
        }
    }
}
