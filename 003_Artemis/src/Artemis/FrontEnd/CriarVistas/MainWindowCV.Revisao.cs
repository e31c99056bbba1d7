/*
 * Drives the review step of the view-creation window against the open Revit document. It lists the
 * marked views of the project and rebuilds a missing hierarchy for each of them from its marker.
 * It also compares each marked view's stored scale with the one the checklist asks for and
 * rewrites diverging scales inside one TransactionGroup. It keeps struck-out views consistent
 * across every visited level state, the configuration page and the restore maps. Shared state is
 * _vistasCriadas, HierarquiaVistas, _estadosPorNivel, RiscadasSemOrigem and DivergenciaSessao.
 * Views recreated with new ids are remapped into those lists only after the transaction group has
 * been settled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Artemis.Core;
using Artemis.FrontEnd.CriarVistas.Configuracao;
using Artemis.FrontEnd.CriarVistas.DetalhamentoConfig;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.CriarVistas
{
    public partial class MainWindowCV
    {
        /// <summary>
        /// Exports one view to a temporary PNG through Revit's image export, loads it into a frozen
        /// WPF bitmap and caches it by view id. It returns null for a null view or any failure, and
        /// failures are not cached, so the next call tries the export again.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage _ExportarThumbnailPicker(View view)
        {
            if (view == null) return null;
            long viewId = view.Id.ValorId();
            System.Windows.Media.Imaging.BitmapImage cached;
            // A cache hit returns the same bitmap object without touching Revit or the disk.
            if (_thumbnailCachePicker.TryGetValue(viewId, out cached))
                return cached;

            try
            {
                string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ArtemisPreview");
                System.IO.Directory.CreateDirectory(tempDir);
                // The GUID suffix keeps repeated exports of the same view apart, e.g. view 1234
                // gives "pickerPreview_1234_" plus 32 hex digits.
                string baseName = "pickerPreview_" + viewId + "_" + System.Guid.NewGuid().ToString("N");
                string exportPath = System.IO.Path.Combine(tempDir, baseName);

                var imgOptions = new ImageExportOptions
                {
                    FilePath = exportPath,
                    ExportRange = ExportRange.SetOfViews,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_72,
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = 512
                };
                imgOptions.SetViewsAndSheets(new List<ElementId> { view.Id });
                _doc.ExportImage(imgOptions);

                // The export does not return the final file name, so the folder is searched by the
                // base-name prefix and the first file ending in .png, compared case-insensitively,
                // is used.
                string[] exportados = System.IO.Directory.GetFiles(tempDir, baseName + "*",
                    System.IO.SearchOption.TopDirectoryOnly);
                string pngPath = null;
                foreach (string a in exportados)
                    if (a.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase)) { pngPath = a; break; }

                if (pngPath != null && System.IO.File.Exists(pngPath))
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    // OnLoad makes EndInit read the whole file into memory, which is what allows
                    // the PNG to be deleted below; IgnoreImageCache stops WPF from reusing an
                    // earlier decoded image for the same path.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                    bmp.UriSource = new System.Uri(pngPath, System.UriKind.Absolute);
                    bmp.EndInit();
                    // Freezing makes the bitmap immutable, so the cached instance can be shared by
                    // every later caller.
                    bmp.Freeze();
                    _thumbnailCachePicker[viewId] = bmp;
                    // The bitmap is already in memory, so a failed delete only leaves a temp file
                    // behind and does not affect the result.
                    try { System.IO.File.Delete(pngPath); } catch { }
                    return bmp;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        // Garante que a vista ativa do Revit é uma planta baixa antes de começar.
        // Se já for, segue em frente silenciosamente. Se for outra vista qualquer, abre o seletor
        // de plantas baixas pra ativar uma — a pessoa pode abortar, e aí o RaltaTix não abre.
        /// </summary>
        private bool _GarantirPlantaBaixaAtiva()
        {
            // The active view passes only if it is a non-template FloorPlan with a generating
            // level; a ceiling plan, a template or a plan without a level falls through to the
            // picker.
            ViewPlan vistaAtiva = _viewCapturada as ViewPlan;
            if (vistaAtiva != null &&
                vistaAtiva.ViewType == ViewType.FloorPlan &&
                vistaAtiva.GenLevel != null &&
                !vistaAtiva.IsTemplate)
                return true;

            // A null choice from the picker means the user gave up, which this method reports as
            // false.
            ViewPlan escolhida = _MostrarPickerPlantaBaixa(
                "Abra uma Planta Baixa",
                "A vista ativa no Revit nao e uma planta baixa. Selecione abaixo qual planta deseja abrir para comecar a criar as vistas deste pavimento.");
            return escolhida != null;
        }

        /// <summary>
        /// Migra para outro pavimento preservando todas as vistas e configurações já criadas
        /// na sessão. Abre o picker de plantas baixas pra pedir qual pavimento criar com as
        /// preferências de vista atuais.
        /// </summary>
        private void _MigrarParaOutroPavimento()
        {
            // The count is taken before the picker opens because it is only used in the picker's
            // message.
            int totalCriadas = _vistasCriadas.Count;
            // -1 marks "no level captured"; otherwise the current level's checklist state is
            // stored under its id before anything else can change it.
            long nivelAnteriorId = _nivelCapturado != null ? _nivelCapturado.Id.ValorId() : -1L;
            string nivelAnteriorNome = _nivelCapturado != null ? _nivelCapturado.Name : null;
            if (nivelAnteriorId >= 0)
                _CapturarEstadoNivel(nivelAnteriorId, nivelAnteriorNome);

            ViewPlan escolhida = _MostrarPickerPlantaBaixa(
                "Migrar para Outro Pavimento",
                "Ja foram criadas " + totalCriadas + " vista(s) neste projeto. " +
                "Selecione a planta baixa do proximo pavimento para continuar — " +
                "as vistas e configuracoes ja definidas serao preservadas.");

            // Cancelling the picker leaves the session untouched apart from the level state saved
            // just above.
            if (escolhida == null) return;

            _MigrarParaOutroPavimentoCore(escolhida);
        }

        /// <summary>
        // Núcleo de _MigrarParaOutroPavimento: recebe a planta já escolhida.
        /// </summary>
        private void _MigrarParaOutroPavimentoCore(ViewPlan escolhida)
        {
            // The restore maps are rebuilt as the union of every saved level state, so that checks
            // made on earlier levels survive the switch; each _UnirMapas call selects one of the
            // three check maps.
            _areasRestaurar = _UnirAreasDeTodosOsNiveis();
            _checksAreaRest = _UnirMapas(es => es.ChecksArea);
            _checksSubRest = _UnirMapas(es => es.ChecksSub);
            _checksDetRest = _UnirMapas(es => es.ChecksDet);
            if (_configuracaoPage != null)
            {
                _configuracaoPage.RestaurarEstado(_areasRestaurar, _checksAreaRest, _checksSubRest, _checksDetRest);
                _configuracaoPage.RestaurarNiveisTopo(_NiveisTopoDosEstados());
                // Receives both the previously captured level and the newly chosen plan.
                _configuracaoPage.AtualizarNivelAtivo(_nivelCapturado, escolhida);
            }
            // Dropping the detail page and clearing _configExecutada makes the next pass through
            // the configuration rebuild them instead of reusing the previous level's results.
            _detalhamentoConfigPage = null;
            _configExecutada = false;
            _TrocarSecao("Configuracao");
        }

        /// <summary>
        /// Lista as vistas do projeto marcadas pelo RaltaTix, na hora que a Revisão monta a tela.
        /// Junto, reconstrói do marcador a hierarquia das vistas que ainda não estão em
        /// HierarquiaVistas, e une o resultado com as vistas da sessão.
        /// </summary>
        private List<ElementId> _VistasDaRevisao()
        {
            // A null session list counts as empty; a marker read that throws is logged and handled
            // as "no markers", so the review then shows only the session views.
            var vistasSessao = _vistasCriadas ?? new List<ElementId>();
            IDictionary<long, Artemis.Shared.MarcaVistaRaltaTix> todas = null;
            try { todas = Artemis.Shared.MarcadorVistaRaltaTix.LerTodas(_doc); }
            catch (Exception exMarca)
            {
                try { global::CriarVistas.DiagVistas.Erro("_VistasDaRevisao/marcador", exMarca); } catch { }
                todas = null;
            }
            if (todas == null || todas.Count == 0)
            {
                try { global::CriarVistas.DiagVistas.Log("Revisar: 0 vista(s) marcada(s) pelo RaltaTix neste projeto; sessao " + vistasSessao.Count); } catch { }
                return vistasSessao;
            }
            // Hierarchy entries are rebuilt only for ids that have none yet, so existing entries
            // are never overwritten by marker data; null markers are skipped.
            if (HierarquiaVistas == null)
                HierarquiaVistas = new Dictionary<long, global::CriarVistas.HierarquiaVista>();
            int reconstruidas = 0;
            foreach (var par in todas)
            {
                if (HierarquiaVistas.ContainsKey(par.Key)) continue;
                var marca = par.Value;
                if (marca == null) continue;
                HierarquiaVistas[par.Key] = global::CriarVistas.HierarquiaVista.DoMarcador(
                    marca.Papel, marca.Pavimento, marca.Area, marca.Sub, marca.Detalhe, marca.Disciplina);
                reconstruidas++;
            }
            // Each non-null marker contributes its id and role; ProjetoNaRevisao returns the ids
            // that go to the review, and the difference is kept only for the log line.
            var parMae = new List<KeyValuePair<long, string>>();
            foreach (var par in todas)
                if (par.Value != null)
                    parMae.Add(new KeyValuePair<long, string>(par.Key, par.Value.Papel));
            var maesNaRevisao = global::CriarVistas.MaesVaziasCV.ProjetoNaRevisao(parMae);
            int maesFora = parMae.Count - maesNaRevisao.Count;
            // The final id list merges the session ids with the marked ids selected above, then
            // converts back to ElementId at the end.
            var lista = global::CriarVistas.RegraCheckVista.IdsDaRevisao(
                vistasSessao.Select(i => i.ValorId()), maesNaRevisao);
            try
            {
                global::CriarVistas.DiagVistas.Log("Revisar: sessao " + vistasSessao.Count + " + marcada(s) no projeto " +
                    maesNaRevisao.Count + " (+ " + maesFora + " mae(s) marcada(s) fora da uniao) = " + lista.Count +
                    " vista(s) na lista (hierarquia reconstruida do marcador: " + reconstruidas + ")");
            }
            catch { }
            return lista.Select(ElementIdCompat.DeId).ToList();
        }

        /// <summary>
        /// Cartão e caixa do Desfazer: VISTAS contadas direto das marcas do RaltaTix. As
        /// vistas-mãe de detalhe NÃO entram na contagem; vão em <paramref name="maes"/>.
        /// </summary>
        private int _ContarVistasDoProjeto(out int maes)
        {
            // Entries whose role ContaNaRevisao accepts are counted as views and every other
            // non-null entry goes into maes, e.g. three markers where two roles are accepted give
            // 2 and maes = 1. Any exception yields 0 views and 0 mothers.
            maes = 0;
            try
            {
                int n = 0;
                foreach (var par in Artemis.Shared.MarcadorVistaRaltaTix.LerTodas(_doc))
                {
                    if (par.Value == null) continue;
                    if (global::CriarVistas.MaesVaziasCV.ContaNaRevisao(par.Value.Papel)) n++;
                    else maes++;
                }
                return n;
            }
            catch (Exception ex)
            {
                try { global::CriarVistas.DiagVistas.Erro("_ContarVistasDoProjeto", ex); } catch { }
                maes = 0;
                return 0;
            }
        }

        /// <summary>
        /// True only when the session created at least one view, a signature was recorded on entry,
        /// the configuration page exists, and its current signature compares equal with == to the
        /// recorded one.
        /// </summary>
        private bool _ConfiguracaoInalterada()
        {
            return _vistasCriadas != null && _vistasCriadas.Count > 0 &&
                   _assinaturaAoEntrar != null && _configuracaoPage != null &&
                   _configuracaoPage.Assinatura() == _assinaturaAoEntrar;
        }

        /// <summary>
        /// Compara a ESCALA GRAVADA NO REVIT de cada vista marcada do projeto com a escala que o
        /// risco das disciplinas pede hoje. Vistas do projeto que não foram criadas nesta sessão
        /// entram igual.
        /// </summary>
        private List<global::CriarVistas.DivergenciaEscala> _CompararEscalasDoProjeto()
        {
            // An empty list comes back when there is no configuration page, no areas or no
            // markers.
            var lista = new List<global::CriarVistas.DivergenciaEscala>();
            if (_configuracaoPage == null) return lista;
            var areas = _configuracaoPage.Areas;
            if (areas == null || areas.Count == 0) return lista;
            var marcas = Artemis.Shared.MarcadorVistaRaltaTix.LerTodas(_doc);
            if (marcas == null || marcas.Count == 0) return lista;
            var ordem = Artemis.FrontEnd.Shared.DisciplinasVista.Siglas().ToList();
            HashSet<long> emPrancha = null;
            // Quem foi riscado NÃO entra na varredura da escala.
            HashSet<long> desmarcadas = null;
            // If the struck-out set cannot be built it stays null, and struck-out views are then
            // not excluded.
            try { desmarcadas = _IdsRiscadosRevisao(); } catch { }
            int ignoradasModelo = 0;
            foreach (var par in marcas)
            {
                var m = par.Value;
                // Markers with role "mae", struck-out ids, unknown disciplines, markers with no
                // resolvable level and ids that are no longer views are all skipped.
                if (m == null || m.Papel == "mae") continue;
                if (desmarcadas != null && desmarcadas.Contains(par.Key)) continue;
                var disc = Artemis.FrontEnd.Shared.DisciplinasVista.Por(m.Disciplina);
                if (disc == null) continue;
                long nivelV = _NivelDaMarca(m, areas);
                if (nivelV < 0) continue;
                var vista = _doc.GetElement(ElementIdCompat.DeId(par.Key)) as View;
                if (vista == null) continue;
                bool depende = false;
                int atual = 0;
                try
                {
                    // A dependent view has a valid primary id, and its current scale is read from
                    // the primary view; if that view cannot be found the current scale becomes 0.
                    ElementId pid = vista.GetPrimaryViewId();
                    depende = pid != ElementId.InvalidElementId;
                    // Dependente: a escala vem da vista principal.
                    View refEscala = depende ? _doc.GetElement(pid) as View : vista;
                    atual = refEscala != null ? refEscala.Scale : 0;
                    // Modelo de vista que CONTROLA a escala: a vista fica fora da comparação.
                    if (refEscala != null && _ModeloControlaEscala(refEscala)) { ignoradasModelo++; continue; }
                }
                catch { continue; }
                // CompararEscala returns null when there is nothing to report for this view, and
                // such views do not enter the list.
                var div = global::CriarVistas.RegraCheckVista.CompararEscala(
                    global::CriarVistas.HierarquiaVista.DoMarcador(
                        m.Papel, m.Pavimento, m.Area, m.Sub, m.Detalhe, m.Disciplina),
                    areas, nivelV, _configuracaoPage.ChecksArea, _configuracaoPage.ChecksSub,
                    _configuracaoPage.ChecksDet, atual);
                if (div == null) continue;
                div.VistaId = par.Key;
                try { div.Nome = vista.Name; } catch { }
                div.EhDependente = depende;
                // Sheet placement is looked up only for dependent views that actually diverge.
                if (div.Diverge && depende)
                {
                    // Viewports are collected at most once per call, on the first such view.
                    if (emPrancha == null) emPrancha = _IdsEmPrancha();
                    div.EmPrancha = emPrancha.Contains(par.Key);
                }
                lista.Add(div);
            }
            if (ignoradasModelo > 0)
            {
                global::CriarVistas.DiagVistas.Log(
                    "Prosseguir: escala - " + ignoradasModelo + " vista(s) fora da comparacao: o modelo de vista controla a escala");
            }
            // Na ordem das disciplinas; as desconhecidas vão para o fim.
            return lista.OrderBy(dv =>
            {
                // A discipline at position 1 in Siglas sorts after position 0; one not in the list
                // gets int.MaxValue and goes last, and OrderBy is stable, so ties keep marker
                // order.
                int k = ordem.IndexOf(dv.Disciplina);
                return k >= 0 ? k : int.MaxValue;
            }).ToList();
        }

        /// <summary>
        /// Verdadeiro se a vista tem um MODELO DE VISTA que controla a escala (a escala não está
        /// entre os parâmetros não controlados do modelo).
        /// </summary>
        private bool _ModeloControlaEscala(View fonte)
        {
            try
            {
                // A view with no template cannot have its scale controlled by one.
                ElementId tplId = fonte.ViewTemplateId;
                if (tplId == null || tplId == ElementId.InvalidElementId) return false;
                var tpl = _doc.GetElement(tplId) as View;
                if (tpl == null) return false;
                // Template parameters not in GetNonControlledTemplateParameterIds are controlled
                // by the template, so the scale is template-controlled when the metric scale
                // parameter's id is absent from that list. Any exception returns false, which
                // keeps the view in the comparison.
                long escala = new ElementId(BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC).ValorId();
                return !tpl.GetNonControlledTemplateParameterIds().Any(id => id.ValorId() == escala);
            }
            catch { return false; }
        }

        /// <summary>
        /// Nível da vista: o nível guardado na marca, senão o único nível com o nome do
        /// pavimento da marca entre as ÁREAS do projeto.
        /// </summary>
        private long _NivelDaMarca(Artemis.Shared.MarcaVistaRaltaTix m,
            List<global::CriarVistas.AreaPrincipal> areas)
        {
            try
            {
                // The level's UniqueId stored in the marker is tried first; if it is empty,
                // missing or not a Level, the method falls back to the areas.
                Level lv = string.IsNullOrEmpty(m.NivelUniqueId) ? null
                    : _doc.GetElement(m.NivelUniqueId) as Level;
                if (lv != null) return lv.Id.ValorId();
            }
            catch { }
            // Fallback: distinct LevelIds of areas whose LevelName ordinally equals the marker's
            // Pavimento. Two areas on level 10 named "P1" give 10, but "P1" on levels 10 and 11
            // gives -1, as does no match.
            var ids = areas.Where(a => a != null && a.LevelId >= 0 &&
                string.Equals(a.LevelName, m.Pavimento, System.StringComparison.Ordinal))
                .Select(a => a.LevelId).Distinct().ToList();
            return ids.Count == 1 ? ids[0] : -1L;
        }

        /// <summary>
        /// Ids das vistas que estão em alguma prancha do projeto, pela coleção dos Viewports.
        /// </summary>
        private HashSet<long> _IdsEmPrancha()
        {
            // Every Viewport's ViewId goes in; if the collection throws, the error is logged and
            // whatever was gathered so far is returned.
            var ids = new HashSet<long>();
            try
            {
                foreach (Viewport vp in new FilteredElementCollector(_doc).OfClass(typeof(Viewport)).Cast<Viewport>())
                    ids.Add(vp.ViewId.ValorId());
            }
            catch (Exception ex) { global::CriarVistas.DiagVistas.Erro("_IdsEmPrancha", ex); }
            return ids;
        }

        /// <summary>
        /// Applies each divergence's target scale through TrocarEscalaNucleo inside one
        /// TransactionGroup, counting successes and failures and adding a message to AvisosEscala
        /// for each failure. The group is assimilated only if at least one view changed and is
        /// rolled back otherwise. Views recreated with new ids are remapped afterwards, and the
        /// per-level success counts are copied into EscalasAtualizadasPorNivel.
        /// </summary>
        private void _AtualizarEscalas(List<global::CriarVistas.DivergenciaEscala> lista)
        {
            int ok = 0, falhas = 0;
            var recriadas = new List<global::CriarVistas.RecriacaoVista>();
            var escalasPorNivel = new Dictionary<long, int>();
            if (HierarquiaVistas == null)
                HierarquiaVistas = new Dictionary<long, global::CriarVistas.HierarquiaVista>();
            IDictionary<long, Artemis.Shared.MarcaVistaRaltaTix> marcas = null;
            // If markers cannot be read, the map stays null and only the primary-view hierarchy
            // step below is skipped.
            try { marcas = Artemis.Shared.MarcadorVistaRaltaTix.LerTodas(_doc); } catch { }
            using (var tg = new TransactionGroup(_doc, "RaltaTix — Atualizar escalas"))
            {
                try
                {
                    tg.Start();
                    foreach (var d in lista)
                    {
                        View fonte = _doc.GetElement(ElementIdCompat.DeId(d.VistaId)) as View;
                        if (fonte == null) { falhas++; AvisosEscala.Add("\"" + d.Nome + "\": a vista não existe mais."); continue; }
                        // The divergence's own hierarchy is added only when the view has none yet.
                        if (d.Origem != null && !HierarquiaVistas.ContainsKey(d.VistaId))
                            HierarquiaVistas[d.VistaId] = d.Origem;
                        // A vista principal sem hierarquia recebe a do marcador do RaltaTix.
                        try
                        {
                            // A positive primary id means a dependent view; its primary gets a
                            // hierarchy from its marker when it has none, so the map passed to
                            // TrocarEscalaNucleo also covers it.
                            long pid = fonte.GetPrimaryViewId().ValorId();
                            Artemis.Shared.MarcaVistaRaltaTix mv;
                            if (pid > 0 && !HierarquiaVistas.ContainsKey(pid) && marcas != null
                                && marcas.TryGetValue(pid, out mv) && mv != null)
                                HierarquiaVistas[pid] = global::CriarVistas.HierarquiaVista.DoMarcador(
                                    mv.Papel, mv.Pavimento, mv.Area, mv.Sub, mv.Detalhe, mv.Disciplina);
                        }
                        catch { }
                        var res = Artemis.FrontEnd.CriarVistas.DetalhamentoConfig.DetalhamentoConfigPage.TrocarEscalaNucleo(
                            fonte, d.Pretendida, _doc, HierarquiaVistas, true);

                        if (res.Erro != null) { falhas++; AvisosEscala.Add("\"" + d.Nome + "\": " + res.Erro); continue; }
                        ok++;
                        if (DivergenciaSessao != null) DivergenciaSessao.MarcarEditada(d.VistaId, "escala");
                        int emN;
                        // A missing level starts at 0 through TryGetValue, so two successes on
                        // level 7 leave 2 for it.
                        escalasPorNivel.TryGetValue(d.LevelId, out emN);
                        escalasPorNivel[d.LevelId] = emN + 1;
                        // Recriada: a nova tem id DIFERENTE; as listas são remapeadas depois.
                        if (res.Criada != null && res.IdNovo > 0)
                            recriadas.Add(new global::CriarVistas.RecriacaoVista { IdVelho = res.IdVelho, IdNovo = res.IdNovo, IdMaeNova = res.IdMaeNova, Nome = res.Nome });
                    }
                    // With no success at all nothing is kept in the document.
                    if (ok > 0) tg.Assimilate(); else tg.RollBack();
                }
                catch (Exception ex)
                {
                    // Rollback is attempted only if Start succeeded. All counters and the
                    // recreation list are cleared, so nothing below remaps or reports changes.
                    try { if (tg.HasStarted()) tg.RollBack(); } catch { }
                    ok = 0; recriadas.Clear(); escalasPorNivel.Clear();
                    AvisosEscala.Add("As escalas não foram atualizadas: " + ex.Message);
                    global::CriarVistas.DiagVistas.Erro("_AtualizarEscalas", ex);
                }
            }
            // Só remapeia depois de dar certo.
            foreach (var r in recriadas) _AoRecriarVista(r);
            // Each level's count replaces the stored value for that level rather than adding to
            // it.
            foreach (var par in escalasPorNivel) EscalasAtualizadasPorNivel[par.Key] = par.Value;
            try
            {
                global::CriarVistas.DiagVistas.Log("Prosseguir: escala - SIM: " + ok + " de " + lista.Count + " atualizada(s), " + falhas + " falha(s), " + recriadas.Count + " dependente(s) recriada(s)");
            }
            catch { }
        }

        /// <summary>
        /// Termina a abertura da Revisão com a auditoria das divergências: avalia, filtra pela
        /// sessão e entrega o resultado à tela. Falha aqui NUNCA trava a Revisão.
        /// </summary>
        private void _AvaliarDivergencias(IEnumerable<ElementId> ids)
        {
            // Does nothing without a detail page. Any exception is logged and swallowed, so the
            // review still opens.
            if (_detalhamentoConfigPage == null) return;
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Riscadas ficam fora da avaliação.
                var resultadoAux = global::CriarVistas.DivergenciaPreferenciasRevit.Avaliar(
                    _doc, ids, _IdsRiscadosRevisao(), _NiveisTopoDosEstados());
                // The divergence session is created on first use and then reused across openings,
                // so items dismissed earlier remain filtered out.
                if (DivergenciaSessao == null) DivergenciaSessao = new global::CriarVistas.SessaoDivergencia();
                var sessao = DivergenciaSessao;
                var idsSessao = new HashSet<long>();
                foreach (var idh in _vistasCriadas ?? new List<ElementId>()) idsSessao.Add(idh.ValorId());
                var resultado = global::CriarVistas.DivergenciaPreferencias.FiltrarSessao(resultadoAux, sessao, idsSessao);
                // The callback dismisses this exact result on the session.
                _detalhamentoConfigPage.MostrarDivergencias(resultado, () => sessao.Dispensar(resultado));
                global::CriarVistas.DiagVistas.Log(resultadoAux.Resumo() + " | no cartao: " + resultado.VistasDivergentes + " vista(s), " + resultado.Itens.Count + " item(ns) (" + resultado.Dispensadas + " ja fechada(s) no X) em " + sw.ElapsedMilliseconds + " ms");
                // The log lists at most 40 items and 40 skips.
                foreach (var it in resultado.Itens.Take(40)) global::CriarVistas.DiagVistas.Log("  [D-182] " + it);
                foreach (var pulo in resultado.Pulos.Take(40)) global::CriarVistas.DiagVistas.Log("  [D-182] pulado: " + pulo);
            }
            catch (Exception ex) { global::CriarVistas.DiagVistas.Erro("Revisar/D-182 divergencia", ex); }
        }

        /// <summary>
        /// Recriação: remapeia do id velho para o novo as listas vivas da sessão.
        /// </summary>
        private void _AoRecriarVista(global::CriarVistas.RecriacaoVista r)
        {
            // A null recreation is ignored. Otherwise the record is kept and the divergence
            // session is remapped; a struck-out id is moved to the new id only if the old id was
            // in that set.
            if (r == null) return;
            Recriacoes.Add(r);
            if (DivergenciaSessao != null) DivergenciaSessao.Remapear(r.IdVelho, r.IdNovo);
            if (RiscadasSemOrigem != null && RiscadasSemOrigem.Remove(r.IdVelho)) RiscadasSemOrigem.Add(r.IdNovo);
            // Lista da PRÓPRIA sessão (a que o [Cancelar] lê).
            int antes = _vistasCriadas != null ? _vistasCriadas.Count : 0;
            // AplicarNaSessao returns how many session entries it replaced; 0 means the old view
            // was not a session view, and the log says the recreated one stays outside the session
            // list.
            int dentro = global::CriarVistas.SessaoCV.AplicarNaSessao(_vistasCriadas, new[] { r });
            try { global::CriarVistas.DiagVistas.Log("Escala: \"" + (r.Nome ?? "?") + "\" recriada " + r.IdVelho + " -> " + r.IdNovo + (r.IdMaeNova > 0 ? " (mae nova " + r.IdMaeNova + ")" : " (mae existente)") + (dentro > 0 ? "; lista da sessao " + antes + " -> " + _vistasCriadas.Count + " id(s)" : "; a velha NAO era da sessao - a recriada fica fora do [Cancelar]")); } catch { }
        }

        /// <summary>
        /// IDs que o estado atual da Revisão marca para exclusão, varridos por TODOS os níveis que
        /// foram/estão visitados — não só o nível ativo — mais as riscadas sem origem.
        /// </summary>
        private HashSet<long> _IdsRiscadosRevisao()
        {
            // Session-derived strikes are computed only when the session has views, the hierarchy
            // has entries and at least one level state exists.
            var risco = new HashSet<long>();
            if (_vistasCriadas != null && _vistasCriadas.Count > 0 &&
                HierarquiaVistas != null && HierarquiaVistas.Count > 0 &&
                _estadosPorNivel != null && _estadosPorNivel.Count > 0)
            {
                var idsSessaoLong = _vistasCriadas.Select(i => i.ValorId()).ToList();
                foreach (var es in _estadosPorNivel.Values)
                {
                    // States without a level name are skipped, and a level that throws is logged
                    // and skipped; the union means an id struck on any visited level counts as
                    // struck.
                    if (es == null || string.IsNullOrEmpty(es.LevelName)) continue;
                    try
                    {
                        risco.UnionWith(global::CriarVistas.RegraCheckVista.IdsDesmarcados(
                            idsSessaoLong, HierarquiaVistas, es.LevelName, es.LevelId,
                            es.Areas, es.ChecksArea, es.ChecksSub, es.ChecksDet));
                    }
                    catch (Exception ex) { try { global::CriarVistas.DiagVistas.Erro("_IdsRiscadosRevisao/" + es.LevelName, ex); } catch { } }
                }
            }
            // Strikes with no level origin are always added, even when the block above did not
            // run.
            if (RiscadasSemOrigem != null) risco.UnionWith(RiscadasSemOrigem);
            return risco;
        }

        /// <summary>Marca uma vista como riscada/desriscada de forma UNIFORME em tudo que deduz
        /// "riscada" da checklist: o estado de nível salvo (por todos os níveis visitados, via
        /// _EscreverStatusNaCriacao) + a lista de sessão de quem não tem origem em nível nenhum.</summary>
        private void _MarcarStatusDaVista(long id, bool riscar)
        {
            // The level states store "checked", so striking writes false and unstriking writes
            // true.
            bool escreveu = _EscreverStatusNaCriacao(id, !riscar);
            if (RiscadasSemOrigem == null) RiscadasSemOrigem = new HashSet<long>();
            // Only a strike that no level state accepted is kept in RiscadasSemOrigem. An unstrike
            // or a successful write removes the id, so it is not tracked in both places.
            if (riscar && !escreveu) RiscadasSemOrigem.Add(id); else RiscadasSemOrigem.Remove(id);
            try { global::CriarVistas.DiagVistas.Log("Status: " + id + (riscar ? " riscada" : " desriscada") + (escreveu ? " (check da Criacao escrito)" : " (so na Revisar: sem origem nesta sessao)")); } catch { }
        }

        /// <summary>
        /// Returns false without level states or hierarchy. deveReceber tells the rule whether the
        /// id is one of this session's views.
        /// </summary>
        private bool _EscreverStatusNaCriacao(long id, bool ligado)
        {
            if (_estadosPorNivel == null || HierarquiaVistas == null) return false;
            bool deveReceber = _vistasCriadas != null && _vistasCriadas.Any(x => x.ValorId() == id);
            bool alguem = false;
            foreach (var est in _estadosPorNivel.Values)
            {
                if (est == null) continue;
                // Whenever a level state accepts the change, the same write is mirrored into the
                // configuration page's maps and, when present, the restore maps, so that all three
                // copies agree.
                if (global::CriarVistas.RegraCheckVista.MarcarVistaNoNivel(id, deveReceber, HierarquiaVistas,
                    est.LevelName, est.LevelId, est.Areas, est.ChecksArea, est.ChecksSub, est.ChecksDet, ligado))
                {
                    alguem = true;
                    // A tela gêmea carrega a pintura que vai pro Concluir: mexeu na irmã, espelha.
                    if (_configuracaoPage != null)
                        global::CriarVistas.RegraCheckVista.MarcarVistaNoNivel(id, deveReceber, HierarquiaVistas,
                            est.LevelName, est.LevelId, _configuracaoPage.Areas,
                            _configuracaoPage.ChecksArea, _configuracaoPage.ChecksSub, _configuracaoPage.ChecksDet, ligado);
                    if (_checksAreaRest != null && _areasRestaurar != null)
                        global::CriarVistas.RegraCheckVista.MarcarVistaNoNivel(id, deveReceber, HierarquiaVistas,
                            est.LevelName, est.LevelId, _areasRestaurar, _checksAreaRest, _checksSubRest, _checksDetRest, ligado);
                }
            }
            // The flag records that the Revisar step changed checklist state.
            if (alguem) _checksMudaramNaRevisar = true;
            return alguem;
        }

        /// <summary>
        /// Deletes struck-out views first; a false answer or an exception keeps the window open,
        /// the exception with a warning dialog.
        /// </summary>
        private void _AoConcluir()
        {
            try
            {
                if (_detalhamentoConfigPage != null && !_detalhamentoConfigPage.ApagarRiscadasAoConcluir())
                    return;
            }
            catch (Exception ex)
            {
                global::CriarVistas.DiagVistas.Erro("Concluir/riscadas", ex);
                Artemis.FrontEnd.Shared.DialogHelper.Aviso("Concluir",
                    "Não consegui apagar as vistas desmarcadas. A janela continua aberta.",
                    true, _window);
                return;
            }
            // Detail deletion runs only when _DeveApagarDetalhesAntes says so, and both flags are
            // cleared before Close so they are already false when the window closes.
            if (_DeveApagarDetalhesAntes()) _ApagarDetalhesAntesDeProsseguir();
            PedirDetalhamento = false;
            CancelarVistas = false;
            _window.Close();
        }
    }
}
