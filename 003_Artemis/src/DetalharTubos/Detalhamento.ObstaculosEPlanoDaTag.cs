/*
 * Builds the view's obstacle list as rectangles in screen UV space and then plans where a pipe tag
 * goes by picking a symbol variant and searching positions across and along the pipe for a spot
 * free of collisions. MapearObstaculosCorpo clears and refills the shared state (_obstaculos,
 * _rotuloObst, _tagsColocadas), so it has to run before PlanejarTag for the pipes of a view.
 * PlanejarTag projects the pipe, reads its flow direction from SentidoFluxo, and chooses one of
 * several search engines. Each accepted tag is added to _tagsColocadas by MontarPlano, so later
 * pipes treat it as an obstacle. TestaColisao and ContarConflitosObb do the overlap checks against
 * both lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        // ===================== FUNÇÃO C1 (FILTRO / OCULTAR OBJETOS) =====================
        // Monta a lista de obstáculos da vista: corpos físicos, anotações, tags
        // existentes e textos.
        private void MapearObstaculosCorpo()
        {
            // Every list and per-view helper is reset first, so a second call starts from nothing;
            // clearing _tagsColocadas also means tags planned in an earlier run stop counting as
            // obstacles.
            _obstaculos.Clear();
            ZerarMeioParaleloD343Tubo();
            _tagsColocadas.Clear();
            _rotuloObst.Clear();
            ResetGeomVisivelTubo();
            PrepararZonasConectorTubo();
            ResetConexaoTrechosTubo();

            // Physical bodies come first. Pipe and duct curves try an oriented box so a diagonal
            // run blocks only its own strip, not its whole bounding rectangle; other categories,
            // and curves with no oriented box, fall through to an axis-aligned box.
            foreach (BuiltInCategory cat in CATS_FISICO)
            {
                bool ehCurva = cat == BuiltInCategory.OST_PipeCurves || cat == BuiltInCategory.OST_DuctCurves;
                bool geomVisivel = CategoriaGrandeParaGeomVisivel(cat);
                string rotulo = RotuloDaCategoriaFisica(cat);
                try
                {
                    foreach (Element el in FotoDaVista.DaCategoria(_doc, _view, cat))
                    {
                        // The inner catch skips only the failing element and the outer one skips
                        // the rest of the category; both swallow the error with no record.
                        try
                        {
                            // Elements outside the depth range used for obstacles are dropped
                            // before any box is computed.
                            if (!ObstaculoNaProfundidadeTubo(el)) continue;
                            long id = ElementIdCompat.ValorId(el.Id);
                            if (ehCurva)
                            {
                                ObstaculoRect? obb = ExtrairObbTubo(el);
                                if (obb.HasValue)
                                {
                                    _obstaculos.Add(obb.Value);
                                    _rotuloObst[id] = rotulo;
                                    MarcarSeFaixaD343Tubo(id, rotulo, obb.Value.hU, obb.Value.hV, obb.Value.cosA, obb.Value.sinA);
                                    continue;
                                }
                            }
                            // When either the connector-zone replacement or the split into
                            // stretches returns true, that helper has dealt with the element and
                            // it is not added here.
                            if (CorpoTrocadoPelasZonasTubo(el, cat)) continue;
                            if (ConexaoPorTrechosTubo(el, cat, rotulo)) continue;

                            (double, double, double, double)? caixa = BbParaUv(CacheDaVista.Bb(el, _view));
                            // For large categories a visible rectangle replaces the bounding box;
                            // both areas go to ContarTrocaGeomTubo, e.g. a 2×3 box (6) swapped for
                            // a 1×2 visible rectangle (2), and a missing box counts as area 0.
                            if (geomVisivel && RetanguloVisivelUvTubo(el, out double u0, out double v0, out double u1, out double v1))
                            {
                                double areaBb = caixa.HasValue
                                    ? Math.Abs((caixa.Value.Item3 - caixa.Value.Item1) * (caixa.Value.Item4 - caixa.Value.Item2))
                                    : 0d;
                                ContarTrocaGeomTubo(areaBb, Math.Abs((u1 - u0) * (v1 - v0)));
                                caixa = (u0, v0, u1, v1);
                            }
                            // An element with no box in this view adds no obstacle.
                            if (caixa.HasValue)
                            {
                                _obstaculos.Add(ObstaculoRect.FromAABB(caixa.Value.Item1, caixa.Value.Item2, caixa.Value.Item3, caixa.Value.Item4, id));
                                _rotuloObst[id] = rotulo;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
            LogObstaculosProfundidadeTubo();

            foreach (BuiltInCategory cat in CATS_ANOTACAO)
            {
                try
                {
                    foreach (Element el in FotoDaVista.DaCategoria(_doc, _view, cat))
                    {
                        try
                        {
                            (double, double, double, double)? caixa = BbParaUv(CacheDaVista.Bb(el, _view));
                            if (!caixa.HasValue) continue;
                            long id = ElementIdCompat.ValorId(el.Id);
                            // A true result from AdicionarMolduraTubo means the annotation was
                            // handled there; otherwise it becomes a plain box labeled "anotacao".
                            if (AdicionarMolduraTubo(caixa.Value.Item1, caixa.Value.Item2, caixa.Value.Item3, caixa.Value.Item4, id)) continue;
                            _obstaculos.Add(ObstaculoRect.FromAABB(caixa.Value.Item1, caixa.Value.Item2, caixa.Value.Item3, caixa.Value.Item4, id));
                            _rotuloObst[id] = "anotacao";
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Existing tags, hidden ones included. The real tag box and its leader lines are
            // preferred; the real box is only asked for when the tag has a box in the view, else
            // its view box is used.
            foreach (IndependentTag tag in OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _view))
            {
                try
                {
                    (double, double, double, double)? caixa = BbParaUv(OcultacaoAteOFim.CaixaNaVista(tag, _view));
                    ObstaculoRect? real = caixa.HasValue ? CaixaRealDaTagExistenteTubo(tag) : (ObstaculoRect?)null;
                    long id = ElementIdCompat.ValorId(tag.Id);
                    if (real.HasValue)
                    {
                        _obstaculos.Add(real.Value);
                        _rotuloObst[id] = "TAG existente";
                        foreach (ObstaculoRect linha in LinhasDaTagExistenteTubo(tag))
                            _obstaculos.Add(linha);
                        continue;
                    }
                    if (caixa.HasValue)
                    {
                        _obstaculos.Add(ObstaculoRect.FromAABB(caixa.Value.Item1, caixa.Value.Item2, caixa.Value.Item3, caixa.Value.Item4, id));
                        _rotuloObst[id] = "TAG existente";
                    }
                }
                catch { }
            }

            // Text notes are added as plain boxes labeled "TEXTO".
            foreach (TextNote nota in FotoDaVista.DaClasse(_doc, _view, typeof(TextNote)).Cast<TextNote>())
            {
                try
                {
                    (double, double, double, double)? caixa = BbParaUv(CacheDaVista.Bb(nota, _view));
                    if (caixa.HasValue)
                    {
                        long id = ElementIdCompat.ValorId(nota.Id);
                        _obstaculos.Add(ObstaculoRect.FromAABB(caixa.Value.Item1, caixa.Value.Item2, caixa.Value.Item3, caixa.Value.Item4, id));
                        _rotuloObst[id] = "TEXTO";
                    }
                }
                catch { }
            }
            // ObstaculosPlanejadosTubo runs last, after every element of the view is in the list.
            ObstaculosPlanejadosTubo();
        }

        private Plano PlanejarTag(Element pipe)
        {
            // The flag is reset before any early return, so a null result always leaves it false
            // here.
            _tuboRefOk = false;
            LocationCurve loc = pipe.Location as LocationCurve;
            // Elements that are not curve-driven get no plan.
            if (loc == null) return null;

            XYZ p0 = loc.Curve.GetEndPoint(0);
            XYZ p1 = loc.Curve.GetEndPoint(1);
            // The midpoint is taken at normalized parameter 0.5 in model space and projected to UV
            // further down.
            XYZ mid = loc.Curve.Evaluate(0.5, true);
            UvDePt(p0, out double u0, out double v0);
            UvDePt(p1, out double u1, out double v1);
            double du = u1 - u0;
            double dv = v1 - v0;
            double lenUv = Math.Sqrt(du * du + dv * dv);
            // A pipe that projects to a point (e.g. a vertical pipe in plan) has no screen
            // direction; it is counted and skipped.
            if (lenUv < 1e-09)
            {
                _tuboPontoNaTelaD293++;
                return null;
            }
            if (FiltrarTuboCurtoNaTela(pipe, lenUv, du, dv))
            {
                _tuboFiltradoTela++;
                return null;
            }
            // Cropping may move both ends and the midpoint by ref, so direction and length are
            // computed again; the cropped segment can collapse to a point and is then dropped.
            if (!AplicarRecorteNoTuboD204(pipe, loc.Curve, ref u0, ref v0, ref u1, ref v1, ref mid)) return null;
            du = u1 - u0;
            dv = v1 - v0;
            lenUv = Math.Sqrt(du * du + dv * dv);
            if (lenUv < 1e-09) return null;

            // Timestamps are in Stopwatch ticks and are summed into the perf counters, not
            // converted to time.
            long t0 = Stopwatch.GetTimestamp();
            int sentido = SentidoFluxo(pipe);
            _perfSentidoTubo += Stopwatch.GetTimestamp() - t0;

            // Unit direction on screen: du=3, dv=4 gives lenUv=5 and (0.6, 0.8); PerpDaTela
            // derives the perpendicular from it.
            double duPipe = du / lenUv;
            double dvPipe = dv / lenUv;
            PosicaoTagTubo.PerpDaTela(duPipe, dvPipe, out double duPerp, out double dvPerp);
            UvDePt(mid, out double uMid, out double vMid);
            double raioTubo = RaioExternoTubo.Ler(pipe);
            // Margin is 0 mm and the step along the pipe is 8 mm, both converted by MmP into view
            // units.
            double margem = MmP(0d);
            double passoAlong = MmP(8d);

            // The pipe's own id is ignored, plus any ids stored for it in _pontasTubo, so the tag
            // does not collide with its own body or those elements.
            HashSet<long> ignorar = new HashSet<long> { ElementIdCompat.ValorId(pipe.Id) };
            if (_pontasTubo.TryGetValue(ElementIdCompat.ValorId(pipe.Id), out HashSet<long> pontas))
                ignorar.UnionWith(pontas);

            t0 = Stopwatch.GetTimestamp();
            bool comInc = TuboComInclinacaoNaVista(pipe, out bool vertical);
            _perfInclTubo += Stopwatch.GetTimestamp() - t0;
            if (vertical) RegistrarVerticalNoSemD282(pipe);

            int regiao = RegiaoDoTubo(pipe, comInc);
            DensidadePorRegiao subAreas = SubAreasDoTubo(comInc);
            // A region switched off in the sub-area density gets no tag and is counted.
            if (subAreas != null && subAreas.Desligado(regiao))
            {
                _tubosDesligadosNoAmbiente++;
                return null;
            }
            SelecionarPoluicaoDoTubo(comInc, regiao);

            t0 = Stopwatch.GetTimestamp();
            bool okVar = VariantesDoTuboPelosModelos(pipe, comInc, sentido, out List<SymClass>[] variantes, out string[] posicoes, out string semVariante);
            _perfModelosTubo += Stopwatch.GetTimestamp() - t0;

            // In capture mode every prepared input is stored in _preCapturadoTubo and null is
            // returned with no search done.
            if (_capturarPreparoTubo)
            {
                _preCapturadoTubo = new PreparoTagTubo
                {
                    Pipe = pipe, Variantes = variantes, Posicoes = posicoes, SentidoAlvo = sentido,
                    UMid = uMid, VMid = vMid, Mid = mid, DuPipe = duPipe, DvPipe = dvPipe,
                    DuPerp = duPerp, DvPerp = dvPerp, LenUv = lenUv, RaioTubo = raioTubo, Margem = margem,
                    Ignorar = ignorar, ComInc = comInc, OkVar = okVar, SemVariante = semVariante, Regiao = regiao
                };
                return null;
            }
            // With no usable variant no plan is made; when negotiation is on in the view, an arrow
            // without text is marked instead.
            if (!okVar)
            {
                if (NegociacaoTuboLigadaNaVista())
                    MarcarFlechaSemTextoDaListaTubo(semVariante, comInc, sentido, uMid, vMid, mid, duPipe, dvPipe, duPerp, dvPerp, lenUv, raioTubo, margem, ignorar);
                return null;
            }

            // Engine choice, first match wins: fan with negotiation and the new engine in plans;
            // fan outside plans when enabled; new engine in plans; classic D293 in non-plan views;
            // otherwise the classic loop below, which therefore only runs in plan views.
            bool ehPlanta = _view is ViewPlan;
            if (NEGOCIACAO_TUBO && MOTOR_NOVO_TUBO && ehPlanta)
                return PlanejarTagPeloLeque(pipe, variantes, posicoes, sentido, uMid, vMid, mid, duPipe, dvPipe, duPerp, dvPerp, lenUv, raioTubo, margem, ignorar);
            if (LequeForaDePlantaD382())
                return PlanejarTagPeloLeque(pipe, variantes, posicoes, sentido, uMid, vMid, mid, duPipe, dvPipe, duPerp, dvPerp, lenUv, raioTubo, margem, ignorar);
            if (MOTOR_NOVO_TUBO && ehPlanta)
                return PlanejarTagMotor(pipe, variantes, posicoes, sentido, uMid, vMid, mid, duPipe, dvPipe, duPerp, dvPerp, lenUv, raioTubo, margem, ignorar);
            if (!ehPlanta)
                return PlanejarClassicoTuboD293(pipe, variantes, sentido, uMid, vMid, mid, duPipe, dvPipe, duPerp, dvPerp, lenUv, raioTubo, margem, passoAlong, ignorar);

            // Busca clássica: 1ª passada testa todos os lados do modelo; a 2ª só o meio.
            for (int passada = 1; passada <= 2; passada++)
            {
                // The first plan found is returned, so the order of variants and then of sides
                // sets the priority.
                foreach (List<SymClass> variante in variantes)
                {
                    if (variante == null || variante.Count == 0) continue;
                    string posModelo = PosicaoDaVarianteClassicoTubo(variante);
                    int sinalModelo = SinalDoModeloClassicoTubo(posModelo);
                    int[] lados = LadosDoModeloClassicoTubo(posModelo, TUBO_FALLBACK_ALTURAS);
                    for (int k = 0; k < lados.Length; k++)
                    {
                        int sinal = lados[k];
                        // The second pass retries only the middle (sign 0); BuscarMeioDoTempoD343
                        // receives the pass number to tell them apart.
                        if (passada == 2 && sinal != 0) continue;
                        // A missing symbol or missing dimensions skips only this side.
                        SymClass symSel = SelecionarSymbol(variante, sentido, sinal);
                        if (symSel?.Sym == null) continue;
                        (double, double, double, double)? dim = ObterDimensoesMedidas(symSel.Sym, pipe);
                        if (!dim.HasValue) continue;
                        double w = dim.Value.Item1;
                        double h = dim.Value.Item2;
                        // Sides whose tag width does not fit the on-screen pipe length under
                        // FIT_FATOR are skipped.
                        if (NaoCabeNoTubo(w, lenUv, FIT_FATOR)) continue;

                        double offArg = OffsetDoMeioOuLadoClassicoTubo(OffsetFtTubo(symSel), sinalModelo, sinal, raioTubo, h, dim.Value.Item4, margem);
                        // The closure fixes every argument except the ignore set, so the middle
                        // search can call it again with other ignore sets.
                        Func<HashSet<long>, Plano> buscar = ign => TentarBuscaUmLado(pipe, symSel.Sym, w, h, dim.Value.Item3, dim.Value.Item4,
                            uMid, vMid, mid, duPipe, dvPipe, duPerp, dvPerp, sinal, lenUv, raioTubo, margem, passoAlong, ign, offArg);
                        // The middle goes through BuscarMeioDoTempoD343 with a non-null check as
                        // its success test; sides call the search directly.
                        Plano plano = sinal == 0
                            ? BuscarMeioDoTempoD343<Plano>(passada, ignorar, uMid, vMid, duPipe, dvPipe, lenUv, raioTubo, w, buscar, x => x != null)
                            : buscar(ignorar);
                        if (plano == null) continue;

                        // The plan is marked and its offset mirrored before it is returned; for
                        // the middle, the midpoint is also recorded with its ignore set.
                        MarcarOffsetNoPlanoTubo(plano, symSel);
                        MarcarColadaClassicaTubo(plano);
                        EspelharOffsetDoPlanoClassicoTubo(plano, sinalModelo, sinal);
                        if (sinal == 0)
                            RegistrarMeioDoPlanoD343(plano, IgnorarDoMeioJaCalculadoD343(ignorar, w));
                        return plano;
                    }
                }
            }
            // When neither pass finds a free spot, the last attempt pushes the tag away on the
            // model's side.
            return AfastarNoLadoDoModeloD359Tubo(pipe, variantes, sentido, uMid, vMid, mid, duPipe, dvPipe, duPerp, dvPerp, lenUv, raioTubo, margem, ignorar, FIT_FATOR);
        }

        // Sentido do fluxo na tela: +1 quando montante→jusante segue o sentido positivo.
        private int SentidoFluxo(Element pipe)
        {
            LocationCurve loc = pipe?.Location as LocationCurve;
            // Without a curve the direction defaults to +1.
            if (loc == null) return 1;
            XYZ p0 = loc.Curve.GetEndPoint(0);
            XYZ p1 = loc.Curve.GetEndPoint(1);

            // Stored ends are used as they are; only without them is upstream worked out below.
            if (!PontasGuardadasD0711(pipe, out XYZ montante, out XYZ jusante))
            {
                int ladoVertical = LadoMontanteVerticalD245(pipe, p0, p1);
                int pontaMontante = RedeFluxoVista.PontaMontante(ladoVertical, p0.Z, p1.Z);
                double desnivel = Math.Abs(p1.Z - p0.Z);
                // desnível abaixo de 1 mm (em pés) sem inclinação real é ruído
                bool zRuido = ladoVertical < 0 && desnivel >= 1e-09 && desnivel < 0.0032808398950131233 && MicroDesnivelSemInclinacaoLuva2410(pipe);
                // A known vertical side decides through PontaMontante: index 0 makes p0 upstream,
                // any other makes p1 upstream.
                if (ladoVertical >= 0)
                {
                    montante = pontaMontante == 0 ? p0 : p1;
                    jusante = pontaMontante == 0 ? p1 : p0;
                }
                else if (desnivel >= 1e-09 && !zRuido)
                {
                    // The higher end is upstream: p0.Z=10 and p1.Z=9.9 make p0 upstream.
                    if (p1.Z < p0.Z)
                    {
                        montante = p0;
                        jusante = p1;
                    }
                    else
                    {
                        montante = p1;
                        jusante = p0;
                    }
                    _fluxoComZ++;
                }
                else
                {
                    XYZ montanteRede = MontanteDoTuboPelaRede(pipe);
                    if (montanteRede != null)
                    {
                        _fluxoPelaRede++;
                        // The end closer to the network's upstream point is taken as upstream; a
                        // tie goes to p0.
                        if (montanteRede.DistanceTo(p0) <= montanteRede.DistanceTo(p1))
                        {
                            montante = p0;
                            jusante = p1;
                        }
                        else
                        {
                            montante = p1;
                            jusante = p0;
                        }
                    }
                    else
                    {
                        // With neither slope nor network, p0 is assumed upstream and the pipe is
                        // recorded as undetermined.
                        _fluxoSemRede++;
                        montante = p0;
                        jusante = p1;
                        RegistrarIndeterminado(pipe);
                    }
                    if (zRuido) _fluxoZRuido++;
                }
                // The upstream end before any swap is kept so GuardarPontasD0711 gets both the
                // original and the final ends.
                XYZ montanteOriginal = montante;
                InverterPontasSeCasaD313(pipe, ladoVertical, p0, p1, ref montante, ref jusante);
                // In capture mode the ends are stored and +1 is returned with no screen
                // projection.
                if (_capturaPontasD0711)
                {
                    GuardarPontasD0711(pipe, montanteOriginal, montante, jusante, ladoVertical);
                    return 1;
                }
            }
            UvDePt(montante, out double uA, out double vA);
            UvDePt(jusante, out double uB, out double vB);
            // The upstream→downstream vector is projected; +1 when SentidoPositivoNaTela accepts
            // it, else -1.
            return PosicaoTagTubo.SentidoPositivoNaTela(uB - uA, vB - vA) ? 1 : -1;
        }

        // Disciplina do tubo pelo sistema e pelo tipo/material: "esgoto" ou "hidr".
        private static string _ClassificarDisciplinaTubo(Element pipe)
        {
            // Both strings start empty, so a failure in either try leaves its text empty and every
            // _Contem check on it false.
            string sistema = string.Empty;
            string tipo = string.Empty;
            try
            {
                Parameter pSistema = pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                if (pSistema != null && pSistema.HasValue)
                {
                    PipingSystemType tipoSistema = pipe.Document.GetElement(pSistema.AsElementId()) as PipingSystemType;
                    if (tipoSistema != null)
                        sistema = (tipoSistema.Name ?? "").ToLowerInvariant();
                }
            }
            catch { }
            try
            {
                Element elTipo = pipe.Document.GetElement(pipe.GetTypeId());
                if (elTipo != null)
                    tipo = (elTipo.Name ?? "").ToLowerInvariant();
                // The material, from "Material" or else "Tipo de material", is appended to the
                // type name so both are matched together.
                Parameter pMaterial = pipe.LookupParameter("Material") ?? pipe.LookupParameter("Tipo de material");
                if (pMaterial != null && pMaterial.HasValue && pMaterial.StorageType == StorageType.String)
                {
                    string material = (pMaterial.AsString() ?? "").ToLowerInvariant();
                    if (!string.IsNullOrEmpty(material))
                        tipo = tipo + " " + material;
                }
            }
            catch { }

            // The sewage check wins: a system named "agua pluvial" contains "pluvial" and is
            // "esgoto" despite "agua".
            bool sistemaEsgoto = _Contem(sistema, "esgoto", "pluvial", "sanitari", "drenagem", "efluente", "residuos", "residual");
            // Matching is case-sensitive after ToLowerInvariant with no accent folding, so
            // accented and plain spellings are both listed.
            bool tipoEsgoto = _Contem(tipo, "serie normal", "reforcada", "reforçada", "redux", "pvc serie", "sn4", "sn8", "sn16");
            if (sistemaEsgoto || tipoEsgoto) return "esgoto";

            bool sistemaHidr = _Contem(sistema, "agua", "água", "fria", "quente", "recircula", "recalque", "abastecimento", "pressao", "pressão", "sprinkler", "supply", "domestic", "potavel", "potável");
            bool tipoHidr = _Contem(tipo, "pvc marrom", "marrom", "ppr", "cpvc", "cobre", "aço galvanizado", "aco galvanizado", "inox", "pead", "hdpe", "multicamadas");
            // Water names only give "hidr" on a pipe with no slope; a sloped "pvc marrom" pipe, or
            // a name matching no list, gives "esgoto".
            if ((sistemaHidr || tipoHidr) && !_TuboTemInclinacao(pipe)) return "hidr";
            return "esgoto";
        }

        /// <summary>
        /// Plain substring search; empty or null text, or no tokens, gives false.
        /// </summary>
        private static bool _Contem(string texto, params string[] tokens)
        {
            if (string.IsNullOrEmpty(texto)) return false;
            foreach (string token in tokens)
            {
                if (texto.Contains(token)) return true;
            }
            return false;
        }

        private static bool _TuboTemInclinacao(Element pipe)
        {
            try
            {
                // A slope parameter with a value decides alone, as a strict check against
                // EPS_CONSULTA_FT; only without it is the Z drop of the ends used.
                Parameter pInclinacao = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_SLOPE);
                if (pInclinacao != null && pInclinacao.HasValue)
                    return Math.Abs(pInclinacao.AsDouble()) > EPS_CONSULTA_FT;
                LocationCurve loc = pipe.Location as LocationCurve;
                if (loc == null) return false;
                XYZ p0 = loc.Curve.GetEndPoint(0);
                return Math.Abs(loc.Curve.GetEndPoint(1).Z - p0.Z) > EPS_CONSULTA_FT;
            }
            catch
            {
                // Any exception counts as no slope.
                return false;
            }
        }

        // Escolhe o símbolo da variante: sentido+sinal, sentido+meio, sentido, sinal, qualquer.
        private SymClass SelecionarSymbol(List<SymClass> variantList, int sentidoAlvo, int sinalAlvo)
        {
            // Example: direction -1, side 1, list [(1,1), (-1,0)] has no exact match, so the
            // second rule picks (-1,0); null entries are skipped and null comes back only when no
            // entry is non-null.
            if (variantList == null || variantList.Count == 0) return null;
            return variantList.FirstOrDefault(s => s != null && s.Sentido == sentidoAlvo && s.Pos == sinalAlvo)
                ?? variantList.FirstOrDefault(s => s != null && s.Sentido == sentidoAlvo && s.Pos == 0)
                ?? variantList.FirstOrDefault(s => s != null && s.Sentido == sentidoAlvo)
                ?? variantList.FirstOrDefault(s => s != null && s.Pos == sinalAlvo)
                ?? variantList.FirstOrDefault(s => s != null);
        }

        // Testa a posição de referência de um lado e, se colidir, desliza ao longo do tubo.
        private Plano TentarBuscaUmLado(Element pipe, FamilySymbol sym, double w, double h, double headOffU, double headOffV,
            double uMid, double vMid, XYZ mid, double duPipe, double dvPipe, double duPerp, double dvPerp, int sinal,
            double lenUv, double raioTubo, double margem, double passoAlong, HashSet<long> ignorar, double offFt = 0d)
        {
            // Half extents of the axis-aligned box around the turned tag: width lies along the
            // pipe and height across it; at 45° (0.707 each), w=4 and h=2 give halfU ≈ 2×0.707 +
            // 1×0.707 ≈ 2.12.
            double halfU = w / 2d * Math.Abs(duPipe) + h / 2d * Math.Abs(duPerp);
            double halfV = w / 2d * Math.Abs(dvPipe) + h / 2d * Math.Abs(dvPerp);
            // Distance of the tag center from the pipe axis; the side sign flips it across, and
            // sign 0 leaves only offFt.
            double centro = PosicaoTagTubo.CentroDaCaixa("acima", raioTubo, h, 0d, margem);
            // Room to slide each way: (lenUv × fit factor − w) / 2, floored at 0, e.g. lenUv 20,
            // factor 0.9, w 4 gives 7.
            double folgaAlong = (lenUv * FitFatorCabeTubo(_view is ViewPlan) - w) / 2d;
            if (folgaAlong < 0d) folgaAlong = 0d;

            double offset = sinal * centro + offFt;
            double uRef = uMid + duPerp * offset;
            double vRef = vMid + dvPerp * offset;
            // The reference spot is recorded before it is tested, whether it is accepted or not.
            RegistrarPosicaoReferencia(uRef, vRef, halfU, halfV);
            RegistrarObbDaReferenciaTubo(uRef, vRef, halfU, halfV, duPipe, dvPipe, w / 2d, h / 2d);

            bool noRecorte = CaixaNoRecorteTubo(uRef, vRef, duPipe, dvPipe, w / 2d, h / 2d);
            if (!noRecorte) _recorteCandClassico++;
            // The reference is accepted only inside the crop and with zero conflicts; a spot
            // outside the crop is counted.
            if (noRecorte && ContarConflitosTagTubo(uRef, vRef, duPipe, dvPipe, w / 2d, h / 2d, halfU, halfV, ignorar) == 0)
                return MontarPlano(pipe, sym, uRef, vRef, uMid, vMid, mid, w, h, duPipe, dvPipe, headOffU, headOffV, halfU, halfV);

            // Candidates alternate +p, −p, +2p, −2p… along the pipe up to the slack, and the 1e-09
            // tolerance keeps a step that lands exactly on it.
            for (double passo = passoAlong; passo <= folgaAlong + 1e-09; passo += passoAlong)
            {
                foreach (int lado in new[] { 1, -1 })
                {
                    double uCand = uRef + duPipe * (lado * passo);
                    double vCand = vRef + dvPipe * (lado * passo);
                    if (!CaixaNoRecorteTubo(uCand, vCand, duPipe, dvPipe, w / 2d, h / 2d))
                        _recorteCandClassico++;
                    else if (ContarConflitosTagTubo(uCand, vCand, duPipe, dvPipe, w / 2d, h / 2d, halfU, halfV, ignorar) == 0)
                        return MontarPlano(pipe, sym, uCand, vCand, uMid, vMid, mid, w, h, duPipe, dvPipe, headOffU, headOffV, halfU, halfV);
                }
            }
            // Null when no candidate is both inside the crop and free.
            return null;
        }

        private Plano MontarPlano(Element pipe, FamilySymbol sym, double uC, double vC, double uMid, double vMid, XYZ mid,
            double w, double h, double duPipe, double dvPipe, double headOffU, double headOffV, double aabbHU, double aabbHV)
        {
            // The tag's box is stored with the pipe id (0 without a pipe), so ContarConflitosObb
            // counts it against every later candidate.
            _tagsColocadas.Add((uC - aabbHU, vC - aabbHV, uC + aabbHU, vC + aabbHV, pipe != null ? IdTuboF(pipe) : 0L));
            EspelharTagColocadaTubo(uC, vC, duPipe, dvPipe, w / 2d, h / 2d);
            return new Plano
            {
                Pipe = pipe, Sym = sym, UTag = uC, VTag = vC, UPipe = uMid, VPipe = vMid, RefPt = mid,
                AabbHalfU = aabbHU, AabbHalfV = aabbHV, TagW = w, TagH = h, DuDir = duPipe, DvDir = dvPipe,
                HeadOffU = headOffU, HeadOffV = headOffV
            };
        }

        private static bool ParametroTemValor(Parameter p)
        {
            return p != null && p.HasValue;
        }

        // Caixa alinhada (tag) contra obstáculo possivelmente rotacionado (eixos separadores).
        private static bool TestaColisao(double tCU, double tCV, double tHU, double tHV, ObstaculoRect ob)
        {
            // With sinA exactly 0 this is a plain box overlap; the strict comparisons let boxes
            // that only touch pass.
            if (ob.sinA == 0d)
            {
                return tCU - tHU < ob.cU + ob.hU && tCU + tHU > ob.cU - ob.hU
                    && tCV - tHV < ob.cV + ob.hV && tCV + tHV > ob.cV - ob.hV;
            }
            // Otherwise a separating-axis test runs on screen U and V and then on the obstacle's
            // own two axes; any axis where the gap is larger than the summed half extents means no
            // collision.
            double dU = tCU - ob.cU;
            double dV = tCV - ob.cV;
            // Example: tag at (0,0) with halves (1,1), obstacle at (3,0) with halves (1,0.5)
            // turned 90°: extU = 0.5, and |dU| = 3 > 1.5, so it returns false here.
            double extU = ob.hU * Math.Abs(ob.cosA) + ob.hV * Math.Abs(ob.sinA);
            if (Math.Abs(dU) > tHU + extU) return false;
            double extV = ob.hU * Math.Abs(ob.sinA) + ob.hV * Math.Abs(ob.cosA);
            if (Math.Abs(dV) > tHV + extV) return false;
            double projU = dU * ob.cosA + dV * ob.sinA;
            double raioU = tHU * Math.Abs(ob.cosA) + tHV * Math.Abs(ob.sinA);
            if (Math.Abs(projU) > raioU + ob.hU) return false;
            double projV = -dU * ob.sinA + dV * ob.cosA;
            double raioV = tHU * Math.Abs(ob.sinA) + tHV * Math.Abs(ob.cosA);
            if (Math.Abs(projV) > raioV + ob.hV) return false;
            return true;
        }

        /// <summary>
        /// Counts every overlap, not only whether one exists; the ignore set filters obstacles only
        /// and never tags placed in this run.
        /// </summary>
        private int ContarConflitosObb(double uC, double vC, double tHU, double tHV, HashSet<long> ignorar)
        {
            int conflitos = 0;
            foreach (ObstaculoRect ob in _obstaculos)
            {
                if (ignorar != null && ignorar.Contains(ob.id)) continue;
                if (TestaColisao(uC, vC, tHU, tHV, ob)) conflitos++;
            }
            foreach ((double, double, double, double, long) tag in _tagsColocadas)
            {
                if (TestaColisao(uC, vC, tHU, tHV, ObstaculoRect.FromAABB(tag.Item1, tag.Item2, tag.Item3, tag.Item4, tag.Item5)))
                    conflitos++;
            }
            return conflitos;
        }
    }
}
