/*
 * Sizes the column tag from its family's 2D extents and derives the spacing used to stack tags. It
 * also builds pipe entries from model curves, writes numbered names into each column's naming
 * parameter inside one transaction, and maps the view's pipes and tags into UV obstacle rectangles
 * clipped to the crop region. The family box is looked up in three stages: an in-memory
 * dictionary, FamiliaTagCache, and finally opening the family document. An optional audit logs
 * visible elements that ended up neither mapped as obstacles nor tagged. MapearObstaculosCorpo
 * reads the half sizes that CarregarDimensoesFamilia sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Artemis.Shared;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Takes the tag size in paper millimetres from the family box of _tagUnico, or else of the
        /// first symbol the cache dictionary enumerates. If there is no family or no box, the
        /// earlier _tagLargMm/_tagAlturaMm stay. The size is then scaled to model units, and the
        /// half sizes and stacking step used by placement are derived from it.
        /// </summary>
        void CarregarDimensoesFamilia()
        {
            bool carregado = false;
            var exemplo = _tipoUnico ?? (_cacheSyms.Count > 0 ? _cacheSyms.Values.First() : null);
            var fam = exemplo?.Family;
            if (fam != null)
            { var bb = GetBbFamilia(fam);
              if (bb != null)
              { _tagLargMm = bb.Value.uMax - bb.Value.uMin;
                _tagAlturaMm = bb.Value.vMax - bb.Value.vMin; carregado = true; } }
            {
                // Copies of the pre-adjustment size, kept only so the log line can show before and
                // after.
                double wl = _tagLargMm, wa = _tagAlturaMm;
                // Both sizes are passed by ref and may be replaced. The log line is written only
                // when the call returns true.
                if (MaiorTamanhoMmComCondicoesColuna(ref _tagLargMm, ref _tagAlturaMm))
                {
                    // The log call sits in its own try/catch, so a logging failure never
                    // interrupts the sizing.
                    try { Artemis.BackEnd.Detalhamento.BatchLog.Log(
                        $"  [TAG] 05.1 condicoes de tag: escolhida {wl:0.0} x {wa:0.0} -> o motor usa {_tagLargMm:0.0} x {_tagAlturaMm:0.0} mm (o MAIOR, para todas)"); } catch { }
                }
            }
            // Paper size times the view scale gives the model-space size, which M2Ft converts. For
            // example, 15 mm at scale 50 becomes 750 mm before conversion.
            _tagLarg = M2Ft(_tagLargMm * _escala); _tagAltura = M2Ft(_tagAlturaMm * _escala);
            _meiaU = _tagLarg / 2.0; _meiaV = _tagAltura / 2.0;
            // Horizontal tag spacing and vertical step come from config, with defaults of 10 and
            // V_STEP_MM, both through MmP.
            _offset = MmP(LerDoubleCfg("esp_h_tags", 10.0)); _vStep = MmP(LerDoubleCfg("coluna_v_step_mm", V_STEP_MM));
            _passo  = MmP(3.0); _margem = MmP(0.5);
            // The step is raised to at least one tag height plus the margin, so stacked tags
            // cannot overlap even when the configured step is too small.
            _vStep  = Math.Max(_vStep, 2.0 * _meiaV + _margem);
            // After the clamp above, the gap between consecutive stacked tags is at least _margem.
            _espaco = _vStep - _tagAltura;
        }

        /// <summary>
        /// Returns null for elements without a curve location, or when any read below throws. The
        /// plan position is the curve midpoint, and the endpoints are split by Z. With equal Z,
        /// ptTopo is endpoint 0 and ptBase is endpoint 1, so the two are never the same point.
        /// </summary>
        TuboEntry? _EntradaDoProjeto(Element el)
        {
            try
            {
                Curve? crv = (el.Location as LocationCurve)?.Curve;
                if (crv is null) return null;
                XYZ pA = crv.GetEndPoint(0), pB = crv.GetEndPoint(1);
                // Marks stage 3 on the optional timer around parameter extraction, then stage 2
                // before building the entry.
                _cronoFrioEmCurso?.Entra(3);
                var pr = ExtrairParams(el);
                string classif = pr.Item1, sistema = pr.Item2;
                _cronoFrioEmCurso?.Entra(2);
                return new TuboEntry
                {
                    el       = el,
                    cx       = (pA.X + pB.X) / 2.0,
                    cy       = (pA.Y + pB.Y) / 2.0,
                    ptTopo   = pA.Z >= pB.Z ? pA : pB,
                    ptBase   = pA.Z <  pB.Z ? pA : pB,
                    classif  = classif,
                    sistema  = sistema,
                    familiaTubo = PipeTypeName(el),
                    disciplina = IdentificarDisciplina(classif, sistema),
                    raioFt   = M2Ft(GetRaioMm(el)),
                    faseStatus = DIFERENCIAR_FASE ? FaseStatusDe(el) : "",
                };
            }
            catch { return null; }
        }
        /// <summary>
        /// Takes Z from the stored endpoints, or NaN when a point is null. The live curve then
        /// overrides them, so ZBase and ZTopo reflect the element's current geometry. Id is 0 when
        /// the entry has no element.
        /// </summary>
        Artemis.BackEnd.Detalhamento.ItemColunaProjeto _ItemDoProjeto(TuboEntry t, string sigla, string? nomeAtual)
        {
            double zb = t.ptBase != null ? t.ptBase.Z : double.NaN;
            double zt = t.ptTopo != null ? t.ptTopo.Z : double.NaN;
            try
            {
                if (t.el?.Location is LocationCurve lc && lc.Curve is Curve crv)
                {
                    double za = crv.GetEndPoint(0).Z, zp = crv.GetEndPoint(1).Z;
                    // Min and max are used so that base is the lower end, whatever the curve
                    // direction.
                    zb = Math.Min(za, zp); zt = Math.Max(za, zp);
                }
            }
            catch { }
            return new Artemis.BackEnd.Detalhamento.ItemColunaProjeto
            {
                Id = t.el != null ? ElementIdCompat.ValorId(t.el.Id) : 0L,
                X = t.cx, Y = t.cy, ZBase = zb, ZTopo = zt, RaioFt = t.raioFt,
                Sistema = t.sistema, FamiliaTubo = t.familiaTubo,
                Fase = t.faseStatus, Sigla = sigla, NomeAtual = nomeAtual,
            };
        }

        /// <summary>
        /// Numbers the columns of each group from 1 in list order and writes the name into the
        /// parameter chosen by EscolherParametroNomenclatura. In plan views it always attempts a
        /// write, guarded by a prefix test. Elsewhere, a value that already passes
        /// EhNomenclaturaValida is kept. modoFamilia is only logged.
        /// </summary>
        void _NumerarColunasNoModeloPorVista(Dictionary<string, List<TuboEntry>> grupos, bool modoFamilia)
        {
            // Debug lines go to a text file under the user's application-data folder, and each
            // append swallows its own errors.
            string dbgPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis",
                "debug_detalhar.txt");
            Action<string> Log = s =>
            {
                try { Artemis.BackEnd.Detalhamento.DiarioDepuracao.Anexar(dbgPath, s); } catch { }
            };

            Log($"NumerarColunas INICIO: _nomenclaturaPorItem.Count={_nomenclaturaPorItem.Count}  modoFamilia={modoFamilia}\n");
            foreach (var kv in _nomenclaturaPorItem)
                Log($"  nomenclatura['{kv.Key}'] = '{kv.Value}'\n");
            Log($"  grupos formados: {string.Join(", ", grupos.Select(g => g.Key + "(" + g.Value.Count + ")"))}\n");

            // All writes share one transaction. Per-column failures are counted and do not abort
            // it, while any other exception rolls the whole numbering back.
            using var t = new Transaction(_doc, "RaltaTix — Renumerar Colunas");
            t.Start();
            try
            {
                int gravados = 0, semParam = 0, preservados = 0, espelhados = 0;
                string? nomeParam = null;

                foreach (var grupo in grupos)
                {
                    var colunas = grupo.Value;
                    // The counter restarts per group and advances even for columns without a
                    // parameter, so such a column still uses up its number.
                    int idx     = 1;

                    foreach (var c in colunas)
                    {
                        string nomeBase = NomeNumerado(grupo.Key, idx);
                        // Existing and demolished columns get their configured suffix after the
                        // number, while other phases keep the bare name.
                        if (DIFERENCIAR_FASE)
                        {
                            if (c.faseStatus == "Existente")  nomeBase += _faseSufixoExistente;
                            else if (c.faseStatus == "Demolido") nomeBase += _faseSufixoDemolido;
                        }

                        try
                        {
                            Parameter? p = EscolherParametroNomenclatura(c.el);
                            if (p != null)
                            {
                                // The first parameter name found is kept only for the summary
                                // line.
                                if (nomeParam == null) nomeParam = p.Definition?.Name;
                                string? atualK = null;
                                // If the value cannot be read, atualK stays null and is judged by
                                // EhNomenclaturaValida like any other value.
                                try { atualK = p.AsString(); } catch { }
                                bool _expressaoUsuario = PoliticaEscrita.EhNomenclaturaValida(atualK, _faseSufixoExistente, _faseSufixoDemolido);
                                // Outside plan views an existing valid name counts as preserved
                                // and is not overwritten. In plan views Aplicar decides, using a
                                // prefix test built from the group key and the phase suffixes.
                                if (_ehPlanta || !_expressaoUsuario)
                                {
                                    Func<string, bool>? _politica = _ehPlanta
                                        ? PoliticaEscrita.TestePorPrefixo(grupo.Key, _faseSufixoExistente, _faseSufixoDemolido) : null;
                                    // Aplicar returning false counts the column as preserved
                                    // rather than written.
                                    if (PoliticaEscrita.Aplicar(p, nomeBase, _politica, "Detalhar Colunas")) gravados++;
                                    else                     preservados++;
                                }
                                else preservados++;
                                // Mirroring runs whether the name was written or kept, always with
                                // the prefix test, and counts the columns where it took effect.
                                if (_EspelharNomeColuna(c.el, p,
                                        PoliticaEscrita.TestePorPrefixo(grupo.Key, _faseSufixoExistente, _faseSufixoDemolido))) espelhados++;
                            }
                            else semParam++;
                        }
                        catch { semParam++; }

                        idx++;
                    }
                }

                // The commit comes before the summary log, so a logging failure cannot undo the
                // writes.
                t.Commit();
                Log($"NumerarColunas: param='{nomeParam ?? "<nao encontrado>"}'  gravados={gravados}  semParam={semParam}  preservados={preservados}  espelhados={espelhados}\n");
                if (espelhados > 0)
                {
                    try { Artemis.BackEnd.Detalhamento.BatchLog.Log($"  ET.05 NumerarColunas -- {espelhados} coluna(s) com o nome tambem no outro compartilhado de nome RaltaTix ('Coluna' da ID.COLUNA x 'RaltaTix - Coluna - Tag' da RaltaTix - Tag Coluna, D-340)"); } catch { }
                }
            }
            catch { t.RollBack(); throw; }
        }

        /// <summary>
        /// Centres the obstacle on the tag head in UV. For two listed category ids the angle comes
        /// from the tagged element's line, and for four others it is forced to 0. Any other id uses
        /// the tag's own RotationAngle, or 0 if that cannot be read. Rotated tags become oriented
        /// rectangles and unrotated ones axis-aligned boxes. Returns null when the tag lies wholly
        /// outside the crop.
        /// </summary>
        ObstaculoRect? MapearTagComoObstaculo(IndependentTag tg,
                                              (double uMin, double vMin, double uMax, double vMax)? cropFiltro)
        {
            if (tg == null) return null;
            XYZ cabeca = tg.TagHeadPosition;
            var (u, v) = UvDePt(cabeca);
            long catId = 0L;
            // If the category read fails, catId stays 0 and the tag falls through to
            // RotationAngle.
            try { catId = CategoriaDaTagParaObstaculo(tg); } catch { }
            double ang = 0.0;
            if (catId == -2008047L || catId == -2008003L)
                ang = InferirAnguloDoElementoTaggeado(tg);
            else if (catId == -2005010L || catId == -2008060L || catId == -2008056L || catId == -2005009L)
                ang = 0.0;
            else
            {
                try { ang = tg.RotationAngle; } catch { }
            }
            var (hU, hV) = MedirHeadInstancia(tg, ang);
            if (cropFiltro.HasValue)
            {
                // Projects the rotated half sizes onto U and V. For example, at 90° with hU 10 and
                // hV 2, hPu is 2 and hPv is 10.
                double ax = Math.Abs(Math.Cos(ang)), ay = Math.Abs(Math.Sin(ang));
                double hPu = hU * ax + hV * ay;
                double hPv = hU * ay + hV * ax;
                var c = cropFiltro.Value;
                // A tag that only touches a crop edge counts as outside.
                if (u + hPu <= c.uMin || u - hPu >= c.uMax || v + hPv <= c.vMin || v - hPv >= c.vMax) return null;
            }
            long id = ElementIdCompat.ValorId(tg.Id);
            if (Math.Abs(ang) > 1e-6)
                return ObstaculoRect.FromOBB(u, v, hU, hV, ang, id, TipoObstaculo.HeadTag);
            return ObstaculoRect.FromAABB(u - hU, v - hV, u + hU, v + hV, id, TipoObstaculo.HeadTag);
        }
        /// <summary>
        /// Uses the first tagged local element whose location is a straight line with a long enough
        /// UV projection. The direction is folded into the range -π/2 to π/2, so both directions of
        /// a line give one angle. For example, atan2 of 3π/4 becomes -π/4. Returns 0 when no
        /// element qualifies or on any error.
        /// </summary>
        double InferirAnguloDoElementoTaggeado(IndependentTag tg)
        {
            try
            {
                foreach (var idEl in tg.GetTaggedLocalElementIds())
                {
                    var el = _doc.GetElement(idEl);
                    if (el == null) continue;
                    if ((el.Location as LocationCurve)?.Curve is not Line ln) continue;
                    var (u0, v0) = UvDePt(ln.GetEndPoint(0));
                    var (u1, v1) = UvDePt(ln.GetEndPoint(1));
                    double du = u1 - u0, dv = v1 - v0;
                    // The squared projected length is compared against LEADER_SEG_MIN_FT directly.
                    if (du * du + dv * dv <= LEADER_SEG_MIN_FT) continue;
                    double ang = Math.Atan2(dv, du);
                    while (ang > Math.PI / 2.0) ang -= Math.PI;
                    while (ang < -Math.PI / 2.0) ang += Math.PI;
                    return ang;
                }
            }
            catch { }
            return 0.0;
        }
        (double, double) MedirHeadInstancia(IndependentTag tg, double rotAng)
        {
            var padrao = (MmP(15.0), MmP(4.0));
            bool temLeader = false;
            try { temLeader = tg.HasLeader; } catch { }
            bool semGiro = Math.Abs(rotAng) < 1e-6;
            if (!temLeader && semGiro)
            {
                try
                {
                    var r = BbParaUv(Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.CaixaNaVista(tg, _view));
                    if (r.HasValue)
                    {
                        double hU = (r.Value.Item3 - r.Value.Item1) * 0.5;
                        double hV = (r.Value.Item4 - r.Value.Item2) * 0.5;
                        if (hU > MmP(0.5) && hV > MmP(0.5)) return (hU, hV);
                    }
                }
                catch { }
            }
            string texto = "";
            try { texto = tg.TagText ?? ""; } catch { }
            if (string.IsNullOrEmpty(texto)) return padrao;
            // Lines are split on '\n' only, so a '\r' counts as a character.
            var linhas = texto.Split('\n');
            // Starting at 1 keeps a minimum width: text "\n" has two empty lines and is estimated
            // at 4.6 mm wide.
            int maxChars = 1;
            foreach (var l in linhas)
                if (l.Length > maxChars) maxChars = l.Length;
            double largMm = maxChars * 1.6 + 3.0;
            double altMm  = linhas.Length * 2.8 + 1.0;
            return (MmP(largMm * 0.5), MmP(altMm * 0.5));
        }

        (double uMin, double vMin, double uMax, double vMax)? GetBbFamilia(Family fam)
        {
            string? cacheK = null;
            try
            { cacheK = _doc.PathName + "|" + fam.UniqueId + "|" + fam.VersionGuid.ToString("N"); }
            catch { cacheK = null; }
            if (cacheK != null)
            { lock (_cacheBbFamiliaColuna) { if (_cacheBbFamiliaColuna.TryGetValue(cacheK, out var cachedHit)) return cachedHit; } }

            if (FamiliaTagCache.TentarCaixa(_doc, fam, "05.1", out double[] cxC))
            {
                // The stored array holds uMin, vMin, uMax and vMax in the order GuardarCaixa
                // writes them below.
                var cachedOut = ((double uMin, double vMin, double uMax, double vMax)?)
                    (cxC[0], cxC[1], cxC[2], cxC[3]);
                if (cacheK != null)
                    lock (_cacheBbFamiliaColuna) { _cacheBbFamiliaColuna[cacheK] = cachedOut; }
                return cachedOut;
            }
            var bb = GetBbFamiliaAberta(fam);
            if (bb != null)
                FamiliaTagCache.GuardarCaixa(_doc, fam, "05.1",
                    new[] { bb.Value.uMin, bb.Value.vMin, bb.Value.uMax, bb.Value.vMax });
            if (cacheK != null)
                lock (_cacheBbFamiliaColuna) { _cacheBbFamiliaColuna[cacheK] = bb; }
            return bb;
        }
        (double uMin, double vMin, double uMax, double vMax)? GetBbFamiliaAberta(Family fam)
        {
            Document? fdoc = null;
            try
            {
                fdoc = _doc.EditFamily(fam);
                double uMin = double.MaxValue, vMin = double.MaxValue;
                double uMax = double.MinValue, vMax = double.MinValue;

                var fels = new FilteredElementCollector(fdoc).WhereElementIsNotElementType().ToElements();
                foreach (var el in fels)
                {
                    try
                    {
                        var bb = el.get_BoundingBox(null);
                        if (bb == null) continue;
                        // Elements wider or taller than LIMITE_FAM_MM are left out of the union.
                        if (Ft2Mm(bb.Max.X - bb.Min.X) > LIMITE_FAM_MM) continue;
                        if (Ft2Mm(bb.Max.Y - bb.Min.Y) > LIMITE_FAM_MM) continue;
                        if (Ft2Mm(bb.Min.X) < uMin) uMin = Ft2Mm(bb.Min.X);
                        if (Ft2Mm(bb.Min.Y) < vMin) vMin = Ft2Mm(bb.Min.Y);
                        if (Ft2Mm(bb.Max.X) > uMax) uMax = Ft2Mm(bb.Max.X);
                        if (Ft2Mm(bb.Max.Y) > vMax) vMax = Ft2Mm(bb.Max.Y);
                    }
                    catch { }
                }

                // If uMin is still at its start value, no element passed the filters.
                if (uMin == double.MaxValue) return null;
                return (uMin, vMin, uMax, vMax);
            }
            catch { return null; }
            finally { try { fdoc?.Close(false); } catch { } }
        }

        /// <summary>
        /// Logs every element in the view that is neither a mapped obstacle nor a column being
        /// tagged and that has a UV box. Link instances are logged and skipped. All misses are
        /// counted, but only the first 200 are listed. Any failure is logged and never propagates.
        /// </summary>
        void AuditarCoberturaObstaculos(List<TuboEntry>? paraTagear)
        {
            try
            {
                if (!AUDITAR_OBSTACULOS || _obstaculos == null) return;

                var mapeados = new HashSet<long>();
                // Obstacle ids go into a set so each element is looked up in constant time.
                foreach (var o in _obstaculos) mapeados.Add(o.id);

                var tageados = new HashSet<long>();
                if (paraTagear != null)
                    foreach (var ct in paraTagear)
                    {
                        try { tageados.Add(ElementIdCompat.ValorId(ct.el.Id)); } catch { }
                    }

                int miss = 0, links = 0, total = 0;
                var col = new FilteredElementCollector(_doc, _view.Id)
                    .WhereElementIsNotElementType()
                    .ToElements();
                foreach (var e in col)
                {
                    total++;
                    try
                    {
                        if (e is RevitLinkInstance)
                        {
                            links++;
                            Artemis.BackEnd.Detalhamento.BatchLog.Log($"  [AUDIT-LINK] id={ElementIdCompat.ValorId(e.Id)} nome={e.Name ?? "?"} (conteudo de VINCULO nao e mapeado — consciente)");
                            continue;
                        }
                        long id = ElementIdCompat.ValorId(e.Id);
                        if (mapeados.Contains(id)) continue;
                        if (tageados.Contains(id)) continue;
                        var bb = Artemis.BackEnd.Detalhamento.CacheDaVista.Bb(e, _view);
                        if (bb == null) continue;
                        var r = BbParaUv(bb);
                        if (r == null) continue;
                        string cat = "?";
                        try { cat = e.Category != null ? e.Category.Name : "?"; } catch { }
                        miss++;
                        if (miss <= 200)
                            Artemis.BackEnd.Detalhamento.BatchLog.Log($"  [AUDIT-MISS] cat={cat} id={id} nome={e.Name ?? "?"}");
                    }
                    catch { }
                }
                Artemis.BackEnd.Detalhamento.BatchLog.Log($"  [AUDIT] cobertura de obstaculos: {miss} elemento(s) visiveis NAO mapeados (de {total} na vista); links={links} | mapeados={mapeados.Count}");
            }
            catch (Exception ex)
            {
                try { Artemis.BackEnd.Detalhamento.BatchLog.LogErro("AuditarCoberturaObstaculos", ex); } catch { }
            }
        }

        /// <summary>
        /// Clears the obstacles and the per-view caches, then fills _obstaculos by running every
        /// mapper with the same crop filter, annotation crop included. _viewUv keeps that filter
        /// when the tag factor is 0, the bare crop is missing, or the calculation throws. The
        /// margin depends on _meiaU and _meiaV from CarregarDimensoesFamilia.
        /// </summary>
        void MapearObstaculosCorpo()
        {
            _obstaculos.Clear();
            ResetGeomVisivelPorVista();
            Artemis.BackEnd.Detalhamento.FiltroPlantaBaixaLocal.ResetarCache();
            var cropFiltro = CalcularCropFiltroUv(incluirAnnotationCrop: true);
            _viewUv = cropFiltro;
            try
            {
                // _viewUv is the bare crop grown by a margin of TAG_FOLGA_FATOR tag sizes, but
                // never beyond the annotation crop. Example: a 20 mm tag with factor 0.5 gives a
                // 10 mm margin.
                var cropBruto = TAG_FOLGA_FATOR > 0 ? CalcularCropFiltroUv(false) : null;
                if (cropFiltro.HasValue && cropBruto.HasValue)
                {
                    double flgSc = Math.Max(_meiaU, _meiaV) * 2.0 * TAG_FOLGA_FATOR;
                    var a = cropFiltro.Value; var b = cropBruto.Value;
                    _viewUv = (Math.Max(a.uMin, b.uMin - flgSc), Math.Max(a.vMin, b.vMin - flgSc),
                               Math.Min(a.uMax, b.uMax + flgSc), Math.Min(a.vMax, b.vMax + flgSc));
                }
            }
            catch { }
            DebugLogIniciar();
            DebugLogVarrerCategoriasRelevantes();
            MapearObstaculos_Tubos(cropFiltro);
            MapearObstaculos_PecasConexoes(cropFiltro);
            MapearObstaculos_PecasHidro(cropFiltro);
            MapearObstaculos_TagsColunas(cropFiltro);
            MapearObstaculos_TagsTubos(cropFiltro);
            MapearObstaculos_TagsPecasHidro(cropFiltro);
            ObstaculosPlanejadosColuna(cropFiltro);
            MapearObstaculos_AnotacoesTextos(cropFiltro);
            MapearObstaculos_Cotas(cropFiltro);
            MapearObstaculos_SimbolosAnotacao(cropFiltro);
            MapearObstaculos_Cortes(cropFiltro);
            MapearObstaculos_Elevacoes(cropFiltro);
            MapearObstaculos_IdentificadoresPlanta(cropFiltro);
            // Logs a summary of the visible geometry gathered by the mappers, ignoring logging
            // errors.
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoGeomVisivel()); } catch { }
        }
        (double uMin, double vMin, double uMax, double vMax)? CalcularCropFiltroUv(bool incluirAnnotationCrop = true)
        {
            if (!_view.CropBoxActive) return null;
            try
            {
                BoundingBoxXYZ bb = _view.CropBox;
                (double uMin, double vMin, double uMax, double vMax) b = UvBoundsOfBb(bb, bb.Transform);
                if (incluirAnnotationCrop)
                {
                    try
                    {
                        ViewCropRegionShapeManager? mgr = _view.GetCropRegionShapeManager();
                        if (mgr != null)
                        {
                            // A non-positive scale is treated as 1, so the offsets are used
                            // unscaled.
                            double scale = (_view.Scale > 0) ? _view.Scale : 1.0;
                            double topF    = mgr.TopAnnotationCropOffset    * scale;
                            double botF    = mgr.BottomAnnotationCropOffset * scale;
                            double leftF   = mgr.LeftAnnotationCropOffset   * scale;
                            double rightF  = mgr.RightAnnotationCropOffset  * scale;
                            b = (b.uMin - leftF, b.vMin - botF, b.uMax + rightF, b.vMax + topF);
                        }
                    }
                    catch { }
                }
                return b;
            }
            catch { return null; }
        }
        /// <summary>
        /// A hidden element is never visible. If the hidden check throws, it is ignored. Without a
        /// crop every element counts as visible, and otherwise the box must overlap the crop
        /// strictly, so touching an edge is not enough.
        /// </summary>
        bool ElementoVisivelNaVista(Element el, double uMin, double vMin, double uMax, double vMax,
                                    (double uMin, double vMin, double uMax, double vMax)? cropFiltro)
        {
            try { if (el.IsHidden(_view)) return false; } catch { }
            if (!cropFiltro.HasValue) return true;
            var c = cropFiltro.Value;
            if (!(uMin < c.uMax && uMax > c.uMin && vMin < c.vMax && vMax > c.vMin)) return false;
            return true;
        }
        /// <summary>
        /// Adds the axis-aligned box under the element's id only when ElementoVisivelNaVista
        /// accepts it.
        /// </summary>
        void AdicionarAabbSeVisivel(Element el, (double,double,double,double) r,
                                     (double uMin, double vMin, double uMax, double vMax)? cropFiltro,
                                     TipoObstaculo tipo = TipoObstaculo.ElementoFisico)
        {
            if (!ElementoVisivelNaVista(el, r.Item1, r.Item2, r.Item3, r.Item4, cropFiltro)) return;
            _obstaculos.Add(ObstaculoRect.FromAABB(r.Item1, r.Item2, r.Item3, r.Item4, ElementIdCompat.ValorId(el.Id), tipo));
        }
        /// <summary>
        /// Uses the same projection of rotated half sizes as MapearTagComoObstaculo, with strict
        /// overlap against the crop. Without a crop the obstacle is always accepted.
        /// </summary>
        bool ObbDentroDoCrop(ObstaculoRect o,
                             (double uMin, double vMin, double uMax, double vMax)? cropFiltro)
        {
            if (!cropFiltro.HasValue) return true;
            double ax = Math.Abs(o.cosA), ay = Math.Abs(o.sinA);
            double hPu = o.hU * ax + o.hV * ay;
            double hPv = o.hU * ay + o.hV * ax;
            var c = cropFiltro.Value;
            return o.cU + hPu > c.uMin && o.cU - hPu < c.uMax
                && o.cV + hPv > c.vMin && o.cV - hPv < c.vMax;
        }
        /// <summary>
        /// Collects pipe curves in the view. Each pipe is kept as an oriented rectangle from
        /// ExtrairObbTubo, or as its clipped view box when that yields nothing. Errors on one pipe
        /// skip only that pipe.
        /// </summary>
        void MapearObstaculos_Tubos(
            (double uMin, double vMin, double uMax, double vMax)? cropFiltro)
        {
            try
            {
                var tubos = new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory(BuiltInCategory.OST_PipeCurves)
                    .WhereElementIsNotElementType()
                    .ToElements();
                foreach (var e in tubos)
                {
                    try
                    {
                        // Hidden pipes are skipped here because the oriented-rectangle path below
                        // never goes through ElementoVisivelNaVista.
                        try { if (e.IsHidden(_view)) continue; } catch { }
                        var obb = ExtrairObbTubo(e);
                        if (obb != null)
                        {
                            if (ObbDentroDoCrop(obb.Value, cropFiltro)) _obstaculos.Add(obb.Value);
                            // Once an oriented rectangle exists, the box fallback is skipped even
                            // if the crop rejected the rectangle.
                            continue;
                        }
                        var r = BbParaUvRecortado(Artemis.BackEnd.Detalhamento.CacheDaVista.Bb(e, _view));
                        if (r != null) AdicionarAabbSeVisivel(e, r.Value, cropFiltro);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
