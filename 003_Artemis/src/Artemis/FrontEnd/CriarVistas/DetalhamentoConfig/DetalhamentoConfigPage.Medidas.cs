/*
 * Reads and edits the vertical limits of the view shown in the preview, _vistaPreviewAtual: the
 * view range offsets of plan views, the crop box of sections and elevations, and the section box
 * of 3D views, plus a per-view choice of view template. _AtualizarOverrides loads the template
 * combo and calls _AtualizarFaixaVista, which fills the four text boxes; each box's Tag names a
 * PlanViewPlane, and _OnOffsetChanged routes an edit by view type to the plan, section or 3D path.
 * Screen values are metres and Revit stores feet, so every path multiplies or divides by 0.3048,
 * and box heights are shown relative to _RefElevPes and turned back into absolute elevations on
 * write. Every write runs in its own Transaction on _doc; refused or unparsable text is answered
 * by re-reading the view into the fields, and successful writes clear cached thumbnails before the
 * preview is redrawn.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.Revit.DB;
using CriarVistas;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarVistas.DetalhamentoConfig
{
    public partial class DetalhamentoConfigPage
    {
        // ===== Edicao da faixa de vista (offsets + nivel) =====

        // Um TextBox mudou: converte o texto para pes e aplica no plano correspondente da
        // PlanViewRange.
        private void _OnOffsetChanged(TextBox txt)
        {
            // Se a vista aberta no preview for um corte, a caixa de texto edita o recorte
            // (CropBox) da vista.
            if (_vistaPreviewAtual == null || txt == null) return;
            // Only text boxes whose Tag holds a PlanViewPlane are edit fields; that tag tells
            // which of the four planes, or for sections and 3D views which box face, the typed
            // value targets.
            if (!(txt.Tag is Autodesk.Revit.DB.PlanViewPlane)) return;
            Autodesk.Revit.DB.PlanViewPlane plano = (Autodesk.Revit.DB.PlanViewPlane)txt.Tag;
            // Caixa de corte de uma vista 3D.
            View3D v3d = _vistaPreviewAtual as View3D;
            // Dispatch by the preview view's type: 3D views edit the section box, sections and
            // elevations edit the crop box, and only plan views reach the PlanViewRange code
            // below; any other view type is ignored.
            if (v3d != null)
            {
                _OnAlturaCaixa3D(v3d, txt, plano);
                return;
            }

            ViewSection vs = _vistaPreviewAtual as ViewSection;
            if (vs != null) { _OnMedidaCorte(vs, txt, plano); return; }

            ViewPlan vp = _vistaPreviewAtual as ViewPlan;
            if (vp == null) return;

            double metros;
            // Both decimal separators are accepted: "1,25" becomes "1.25" and parses as 1.25 under
            // the invariant culture, whatever the Windows locale is.
            if (!double.TryParse(txt.Text.Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out metros))
            {
                // Texto invalido: restaura o valor atual do Revit.
                _AtualizarFaixaVista(_vistaPreviewAtual);
                return;
            }
            // Example: 3.00 typed gives 3 / 0.3048 ≈ 9.843 ft. For plan views this is an offset
            // from the plane's own level, not an absolute elevation.
            double pes = metros / 0.3048;   // metro -> pe (unidade interna do Revit)

            // Guard de ordem: o Revit nao exige uma ordem fixa no offset, entao e
            // tecnicamente possivel gravar uma faixa degenerada, por exemplo com o Topo
            // abaixo do Fundo. A UI nao aceita isso; impede e mostra o porque.
            string conflitoOrdem = _ConflitoDeOrdem(vp, plano, pes);
            if (conflitoOrdem != null)
            {
                DialogHelper.Aviso("RaltaTix", conflitoOrdem, false, null);
                _AtualizarFaixaVista(_vistaPreviewAtual);
                return;
            }

            try
            {
                // An exception from SetOffset, SetViewRange or Commit lands in the catch below;
                // disposing a Transaction that was not committed rolls it back, so the view keeps
                // its previous range.
                using (var t = new Transaction(_doc, "Alterar faixa de vista"))
                {
                    t.Start();
                    PlanViewRange range = vp.GetViewRange();
                    range.SetOffset(plano, pes);
                    vp.SetViewRange(range);
                    t.Commit();
                }
                // The view is marked as edited only after the commit succeeds, and the divergence
                // check is run again because the offsets just changed.
                _MarcarEditada(vp.Id.ValorId(), "faixa");
                _RevalidarDivergencia();
            }
            catch (Exception ex)
            {
                // Falhou: avisa explicando a causa mais comum e restaura o valor.
                string causa = (ex.Message ?? "").Trim();
                // An exception with an empty message still gives the user something to read: its
                // type name.
                if (string.IsNullOrEmpty(causa)) causa = ex.GetType().Name;
                DialogHelper.Aviso("RaltaTix",
                    "Nao consegui alterar a faixa desta vista.\n\n" + causa + "\n\n" +
                    "Causa mais comum: o MODELO DE VISTA aplicado controla \"Faixa da vista\". " +
                    "Nesse caso, desmarque esse item no modelo ou troque o modelo desta vista.", false, null);
                _AtualizarFaixaVista(_vistaPreviewAtual);
                return;
            }
            // Refreshing is kept apart from the write: a failure while redrawing is swallowed and
            // neither undoes nor reports the committed change. The thumbnail cache is cleared
            // first so _MostrarPreviewVista cannot reuse an image taken before the change.
            try
            {
                _InvalidarCacheThumbnail(_vistaPreviewAtual);
                _AtualizarFaixaVista(_vistaPreviewAtual);
                _MostrarPreviewVista(_vistaPreviewAtual);
            }
            catch { }
        }

        // Medida de corte editada na tela: a caixa de texto mexe no recorte (CropBox) do
        // corte. O valor chega em metros; convertido para feet.
        private void _OnMedidaCorte(ViewSection vs, TextBox txt, Autodesk.Revit.DB.PlanViewPlane campo)
        {
            // Sections have no cut plane; that box is disabled for them and any edit arriving for
            // it is ignored.
            if (campo == Autodesk.Revit.DB.PlanViewPlane.CutPlane) return;
            double m;
            if (!double.TryParse(txt.Text.Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out m))
            {
                _AtualizarFaixaVista(_vistaPreviewAtual);
                return;
            }
            // Depth is a length measured from the front face, so it gets no reference; Top and
            // Bottom are shown relative to _RefElevPes and are turned back into absolute feet
            // here. Example: 2.50 m typed with a 10 ft reference gives 2.5 / 0.3048 + 10 ≈ 18.202
            // ft.
            double refPes = campo == Autodesk.Revit.DB.PlanViewPlane.ViewDepthPlane ? 0 : _RefElevPes(campo);
            bool ok = false;
            try
            {
                using (var t = new Transaction(_doc, "RaltaTix — Recorte do corte"))
                {
                    t.Start();
                    ok = _AplicarNoCorte(vs, campo, m / 0.3048 + refPes);
                    // _AplicarNoCorte returns false without throwing when it refuses the value;
                    // rolling back then keeps the document unchanged.
                    if (ok) t.Commit(); else t.RollBack();
                }
            }
            catch { ok = false; }
            // The warning covers both a refusal and an exception, and the refresh below runs
            // either way, which puts the stored crop values back into the text boxes.
            if (!ok)
                DialogHelper.Aviso("RaltaTix",
                    "Nao consegui aplicar essa medida ao corte.\n\n" +
                    "O topo precisa ficar acima do fundo e a profundidade tem de ser maior que " +
                    "zero (pelo menos 1 cm). O corte tambem precisa estar alinhado com o eixo " +
                    "vertical.", false, null);
            _InvalidarCacheThumbnail(_vistaPreviewAtual);
            _AtualizarFaixaVista(_vistaPreviewAtual);
            _MostrarPreviewVista(_vistaPreviewAtual);
        }

        // Caixa de corte editada na tela: mexe no eixo vertical (z) da caixa da vista 3D.
        // O valor chega em metros; convertido para feet.
        private void _OnAlturaCaixa3D(View3D v3d, TextBox txt, Autodesk.Revit.DB.PlanViewPlane plano)
        {
            // Only Top and Bottom map onto a 3D section box; Cut plane and Depth are disabled for
            // 3D views and ignored here.
            bool ehTopo = plano == Autodesk.Revit.DB.PlanViewPlane.TopClipPlane;
            if (!ehTopo &&
                plano != Autodesk.Revit.DB.PlanViewPlane.BottomClipPlane) return;

            double m;
            if (!double.TryParse(txt.Text.Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out m))
            {
                _AtualizarFaixaVista(_vistaPreviewAtual);    // restaura o valor atual
                return;
            }

            // Se o valor digitado ja bate com o da caixa, nao mexe nada.
            try
            {
                double zMin, zMax;
                // The current height is rounded to 2 decimals, like the displayed text. Example: a
                // box at 3.004 m relative shows "3.00"; when "3.00" is committed unchanged the
                // difference is 0, so nothing is written and the box does not shift 4 mm. Any
                // error in this check just falls through to the write.
                if (v3d.IsSectionBoxActive && _ZMundoDaCaixa(v3d.GetSectionBox(), out zMin, out zMax))
                {
                    double atual = (ehTopo ? zMax : zMin) - _RefElevPes(plano);
                    if (Math.Abs(Math.Round(atual * 0.3048, 2) - m) < 0.0005) return;
                }
            }
            catch { }

            // Converte: a caixa GUARDA elevacao absoluta (feet); a tela mostra medida relativa.
            bool ok = false;
            try
            {
                using (var t = new Transaction(_doc, "RaltaTix — Altura da caixa de corte"))
                {
                    t.Start();
                    // _AplicarZNaCaixa refuses a tilted box or one thinner than 1 cm by returning
                    // false, and the rollback then leaves the section box untouched.
                    ok = _AplicarZNaCaixa(v3d, ehTopo, m / 0.3048 + _RefElevPes(plano));
                    if (ok) t.Commit(); else t.RollBack();
                }
            }
            catch { ok = false; }
            if (!ok)
            {
                DialogHelper.Aviso("RaltaTix",
                    "Nao consegui aplicar essa altura.\n\n" +
                    "O topo precisa ficar ACIMA do fundo (pelo menos 1 cm), e a caixa de corte " +
                    "precisa estar alinhada com o eixo vertical.", false, null);
            }
            _InvalidarCacheThumbnail(_vistaPreviewAtual);
            _AtualizarFaixaVista(_vistaPreviewAtual);
            _MostrarPreviewVista(_vistaPreviewAtual);
        }

        /// <summary>
        /// Combo layout used throughout: index 0 follows the preference for the view's type, index
        /// 1 is "(Nenhum)", and from index 2 on the items follow _templatesDisponiveis in order, so
        /// item i is _templatesDisponiveis[i - 2].
        /// </summary>
        private void _OnModeloVistaChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_vistaPreviewAtual == null || _cmbModeloVista == null) return;

            long vistaId = _vistaPreviewAtual.Id.ValorId();
            int selectedIndex = _cmbModeloVista.SelectedIndex;

            // Salva a selecao no dicionario de estado (override por vista)
            if (selectedIndex == 0)
                _overridesModeloVista.Remove(vistaId); // volta para regra por tipo
            else
            {
                // Overrides are stored by name, not index: an empty string means no template and
                // is turned back into "(Nenhum)" by _AtualizarOverrides; a null item leaves the
                // dictionary as it was.
                string nome = _cmbModeloVista.SelectedItem as string;
                if (nome != null && nome != "(Nenhum)")
                    _overridesModeloVista[vistaId] = nome;
                else if (nome == "(Nenhum)")
                    _overridesModeloVista[vistaId] = "";
            }

            // Determina o ViewTemplateId real
            ElementId templateId = ElementId.InvalidElementId;
            bool aplicar = true;

            if (selectedIndex == 0)
            {
                // (Preferencias) — modelo configurado para o tipo da vista
                string templatePref = _ObterTemplatePrefPorTipo(_vistaPreviewAtual);
                // When no preference exists, or its name is not among the available templates,
                // nothing is written to Revit: the view keeps whatever template it has and only
                // the preview is redrawn.
                if (!string.IsNullOrEmpty(templatePref))
                {
                    var tpl = _templatesDisponiveis.FirstOrDefault(t => t.Name == templatePref);
                    if (tpl != null) templateId = tpl.Id; else aplicar = false;
                }
                else
                    aplicar = false; // regras sem modelo configurado
            }
            else if (selectedIndex == 1)
            {
                // (Nenhum) — remove modelo, estado puro do Revit
                templateId = ElementId.InvalidElementId;
            }
            else if (selectedIndex >= 2 && selectedIndex - 2 < _templatesDisponiveis.Count)
            {
                // An index past the end of the list falls through to the final else and also skips
                // the write.
                templateId = _templatesDisponiveis[selectedIndex - 2].Id;
            }
            else
                aplicar = false;

            if (!aplicar)
            {
                _MostrarPreviewVista(_vistaPreviewAtual);
                return;
            }

            // Aplica o modelo no Revit e regenera para a faixa refletir o resultado.
            bool aplicado = false;
            try
            {
                using (var t = new Transaction(_doc, "RaltaTix — Modelo de Vista"))
                {
                    t.Start();
                    // Regenerate inside the transaction makes the template's effect, such as a
                    // controlled view range, visible to the reads that follow. If setting the
                    // template throws, aplicado stays false, the uncommitted transaction is rolled
                    // back on dispose, and the view is not marked.
                    _vistaPreviewAtual.ViewTemplateId = templateId;
                    _doc.Regenerate();
                    t.Commit();
                    aplicado = true;
                }
            }
            catch { }

            // Escolher "(Preferencias)" nao marca a vista como editada;
            // qualquer outra escolha marca.
            if (aplicado)
            {
                if (selectedIndex != 0)
                    _MarcarEditada(_vistaPreviewAtual.Id.ValorId(), "modelo");
                // Modelo de vista pode trocar o offset (ex.: modelo com Faixa ligado).
                _RevalidarDivergencia();
            }

            // Invalida thumbnail cacheada e o cache 3D da vista.
            _InvalidarCacheThumbnail(_vistaPreviewAtual);
            // Caches are cleared even when the write failed; that only costs a fresh render.
            if (_cache3D != null)
                _cache3D.Invalidar(vistaId);

            _MostrarPreviewVista(_vistaPreviewAtual);
        }

        /// <summary>
        /// Drops the view's preview images from both in-memory caches, normal and HD, and deletes
        /// its files in the temp folder, so the next preview has to be rendered again. Files are
        /// matched by the prefix "preview_" followed by the view id; a file that cannot be deleted
        /// is skipped silently.
        /// </summary>
        private void _InvalidarCacheThumbnail(Autodesk.Revit.DB.View view)
        {
            if (view == null) return;
            long vistaId = view.Id.ValorId();
            if (_thumbnailCache.ContainsKey(vistaId)) _thumbnailCache.Remove(vistaId);
            if (_thumbnailCacheHD.ContainsKey(vistaId)) _thumbnailCacheHD.Remove(vistaId);
            try
            {
                string tmpDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ArtemisPreview");
                if (System.IO.Directory.Exists(tmpDir))
                {
                    string[] files = System.IO.Directory.GetFiles(tmpDir, "preview_" + vistaId + "*");
                    foreach (string f in files)
                    {
                        try { System.IO.File.Delete(f); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Entry point when a view is shown in the preview: it becomes _vistaPreviewAtual, which
        /// every handler in this file edits, and the template combo and range fields are reloaded
        /// for it.
        /// </summary>
        private void _AtualizarOverrides(Autodesk.Revit.DB.View view)
        {
            if (_painelOverrides == null || view == null) return;
            _vistaPreviewAtual = view;
            _painelOverrides.Visibility = Visibility.Visible;
            long vistaId = view.Id.ValorId();

            // The handler is detached while SelectedIndex is set from stored state; otherwise the
            // programmatic change would fire _OnModeloVistaChanged and write a template to the
            // view just for opening it.
            _cmbModeloVista.SelectionChanged -= _OnModeloVistaChanged;
            string templatePref = _ObterTemplatePrefPorTipo(view);
            if (!string.IsNullOrEmpty(templatePref))
                _cmbModeloVista.Items[0] = templatePref + "  (Pref.)";
            else
                _cmbModeloVista.Items[0] = "(Preferencias)";
            if (_overridesModeloVista.ContainsKey(vistaId))
            {
                string nomeSalvo = _overridesModeloVista[vistaId];
                if (nomeSalvo == "") nomeSalvo = "(Nenhum)";
                int idx = -1;
                // The saved name is looked up by its text; if that template is no longer in the
                // list, the selection falls back to index 0 while the dictionary entry is left as
                // it is.
                for (int i = 0; i < _cmbModeloVista.Items.Count; i++)
                    if (_cmbModeloVista.Items[i] as string == nomeSalvo)
                    { idx = i; break; }
                _cmbModeloVista.SelectedIndex = idx >= 0 ? idx : 0;
            }
            else
                _cmbModeloVista.SelectedIndex = 0;
            _cmbModeloVista.SelectionChanged += _OnModeloVistaChanged;

            _AtualizarFaixaVista(view);
        }

        // ----- Faixa de visualizacao da vista (PlanViewRange) -----
        // Mostra os 4 niveis que definem o alcance de CORTE da vista (Plano de corte,
        // Topo, Fundo, Profundidade) — os planos que afetam o que o corte mostra.
        private void _AtualizarFaixaVista(Autodesk.Revit.DB.View view)
        {
            if (_lblFaixaNivel == null) return;
            // _atualizandoFaixa is true only while the fields are being filled from Revit; finally
            // clears it even if the core throws, so it cannot stay set.
            _atualizandoFaixa = true;
            try
            {
                _AtualizarFaixaVistaCore(view);
            }
            finally
            {
                _atualizandoFaixa = false;
            }
        }

        private void _AtualizarFaixaVistaCore(Autodesk.Revit.DB.View view)
        {
            // Every label and box is reset first so no value from the previously shown view
            // survives a branch that fills fewer fields.
            _ModoNivelFaixa(false);
            _lblFaixaNivel.Text = "—";
            _lblFaixaTopo.Text = "—";
            _lblFaixaCorte.Text = "—";
            _lblFaixaFundo.Text = "—";
            _lblFaixaProfundidade.Text = "—";
            bool editavel = false;
            if (_txtFaixaTopo != null) _txtFaixaTopo.Text = "";
            if (_txtFaixaCorte != null) _txtFaixaCorte.Text = "";
            if (_txtFaixaFundo != null) _txtFaixaFundo.Text = "";
            if (_txtFaixaProfundidade != null) _txtFaixaProfundidade.Text = "";
            try
            {
                View3D v3d = view as View3D;
                // The 3D and section branches return from inside the try and skip the
                // _SetOffsetEditavel call at the end; those helpers enable and disable their own
                // boxes.
                if (v3d != null)
                {
                    _MostrarCaixaCorte3D(v3d);
                    return;
                }
                ViewSection vs = view as ViewSection;
                if (vs != null)
                {
                    _MostrarRecorteCorte(vs);
                    return;
                }
                ViewPlan vp = view as ViewPlan;
                if (vp == null)
                {
                    // A view that is neither plan, section nor 3D shows N/A with every box
                    // disabled.
                    _lblFaixaNivel.Text = "(N/A)";
                    _SetOffsetEditavel(false);
                    return;
                }

                Level nivel = vp.GenLevel;
                if (nivel != null)
                    _lblFaixaNivel.Text = nivel.Name + "  (elev. " + (nivel.Elevation * 0.3048).ToString("F2") + " m)";

                PlanViewRange range = vp.GetViewRange();
                if (range == null)
                {
                    _SetOffsetEditavel(false);
                    return;
                }

                _lblFaixaTopo.Text = _FormatarNivelFaixa(range, Autodesk.Revit.DB.PlanViewPlane.TopClipPlane);
                _lblFaixaCorte.Text = _FormatarNivelFaixa(range, Autodesk.Revit.DB.PlanViewPlane.CutPlane);
                _lblFaixaFundo.Text = _FormatarNivelFaixa(range, Autodesk.Revit.DB.PlanViewPlane.BottomClipPlane);
                _lblFaixaProfundidade.Text = _FormatarNivelFaixa(range, Autodesk.Revit.DB.PlanViewPlane.ViewDepthPlane);

                _SetOffsetText(_txtFaixaTopo, range, Autodesk.Revit.DB.PlanViewPlane.TopClipPlane);
                _SetOffsetText(_txtFaixaCorte, range, Autodesk.Revit.DB.PlanViewPlane.CutPlane);
                _SetOffsetText(_txtFaixaFundo, range, Autodesk.Revit.DB.PlanViewPlane.BottomClipPlane);
                _SetOffsetText(_txtFaixaProfundidade, range, Autodesk.Revit.DB.PlanViewPlane.ViewDepthPlane);

                _PreencherNiveisFaixa(range, nivel);
                _ModoNivelFaixa(true);
                editavel = true;
            }
            catch { }
            // An exception at any step lands in the empty catch with editavel still false, so the
            // boxes end up disabled rather than editable with partial values.
            _SetOffsetEditavel(editavel);
        }

        // Corte/elevacao: Topo e Fundo sao as alturas do recorte; Profundidade e o
        // quanto o corte enxerga. O Plano de corte nao se aplica.
        private void _MostrarRecorteCorte(ViewSection vs)
        {
            // Cut plane is disabled up front; the other three boxes are enabled at the end only
            // when the crop box is on and its local Y axis is vertical.
            _lblFaixaNivel.Text = ElevacaoRevitCV.EhElevacao(vs) ? "Recorte da elevação" : "Recorte do corte";
            _lblFaixaCorte.Text = "—";
            if (_txtFaixaCorte != null)
            {
                _txtFaixaCorte.Text = "";
                _txtFaixaCorte.IsEnabled = false;
            }
            bool editavel = false;
            try
            {
                if (!vs.CropBoxActive)
                {
                    _lblFaixaNivel.Text = "Recorte desligado nesta vista";
                    _lblFaixaTopo.Text = "—";
                    _lblFaixaFundo.Text = "—";
                    _lblFaixaProfundidade.Text = "—";
                }
                else
                {
                    double zMin, zMax, prof;
                    if (_MedidasDoCorte(vs.CropBox, out zMin, out zMax, out prof))
                    {
                        _lblFaixaTopo.Text = "(elev. absoluta)";
                        _lblFaixaFundo.Text = "(elev. absoluta)";
                        _lblFaixaProfundidade.Text = "(quanto o corte enxerga)";
                        _PreencherRefsCorte();
                        _ModoNivelFaixaCorte();
                        // Top and Bottom are shown in metres relative to their _RefElevPes
                        // references, Depth as a plain length. Example: zMax 18.202 ft with a 10
                        // ft reference shows "2.50".
                        if (_txtFaixaTopo != null)
                            _txtFaixaTopo.Text = ((zMax - _RefElevPes(Autodesk.Revit.DB.PlanViewPlane.TopClipPlane)) * 0.3048).ToString("F2");
                        if (_txtFaixaFundo != null)
                            _txtFaixaFundo.Text = ((zMin - _RefElevPes(Autodesk.Revit.DB.PlanViewPlane.BottomClipPlane)) * 0.3048).ToString("F2");
                        if (_txtFaixaProfundidade != null)
                            _txtFaixaProfundidade.Text = (prof * 0.3048).ToString("F2");
                        editavel = true;
                    }
                    else
                        _lblFaixaNivel.Text = "Corte inclinado — nao editavel aqui";
                }
            }
            catch { }
            if (_txtFaixaTopo != null) _txtFaixaTopo.IsEnabled = editavel;
            if (_txtFaixaFundo != null) _txtFaixaFundo.IsEnabled = editavel;
            if (_txtFaixaProfundidade != null) _txtFaixaProfundidade.IsEnabled = editavel;
        }

        // Alturas absolutas (feet) do recorte de um corte cujo eixo Y local e vertical,
        // mais a profundidade (eixo Z local).
        private static bool _MedidasDoCorte(BoundingBoxXYZ bb, out double zMin, out double zMax, out double prof)
        {
            zMin = zMax = prof = 0;
            if (bb == null) return false;
            Autodesk.Revit.DB.Transform tr = bb.Transform;
            if (tr == null) return false;
            // The crop box's local Y must point straight up or down (|BasisY.Z| = 1 within 1e-6);
            // a tilted section returns false and callers show it as not editable.
            if (Math.Abs(Math.Abs(tr.BasisY.Z) - 1) > 1e-6) return false;
            double sinal = tr.BasisY.Z;
            double origemZ = tr.Origin.Z;
            // Example: BasisY.Z = -1, origin Z = 10, Min.Y = -2, Max.Y = 5 gives z1 = 12 and z2 =
            // 5, so zMin = 5 and zMax = 12; the pair is sorted because a downward Y flips them.
            double z1 = origemZ + sinal * bb.Min.Y;
            double z2 = origemZ + sinal * bb.Max.Y;
            zMin = Math.Min(z1, z2);
            zMax = Math.Max(z1, z2);
            // Depth is the box's extent along its local Z.
            prof = Math.Abs(bb.Max.Z - bb.Min.Z);
            return true;
        }

        // Grava no recorte do corte: Topo/Fundo em elevacao absoluta (feet), Profundidade
        // medida a partir da face da frente. Exige pelo menos 1 cm de espessura.
        private bool _AplicarNoCorte(ViewSection vs, Autodesk.Revit.DB.PlanViewPlane campo, double valorFeet)
        {
            BoundingBoxXYZ bb = vs.CropBox;
            if (bb == null) return false;
            Autodesk.Revit.DB.Transform tr = bb.Transform;
            if (tr == null || Math.Abs(Math.Abs(tr.BasisY.Z) - 1) > 1e-6) return false;

            double sinal = tr.BasisY.Z;
            double origemZ = tr.Origin.Z;
            double minY = bb.Min.Y;
            double maxY = bb.Max.Y;
            double minZ = bb.Min.Z;
            double maxZ = bb.Max.Z;

            if (campo == Autodesk.Revit.DB.PlanViewPlane.ViewDepthPlane)
            {
                // Depth moves only the back face: maxZ, the front face, stays put. 0.0328 ft is
                // the 1 cm minimum.
                if (valorFeet < 0.0328) return false;
                minZ = maxZ - valorFeet;
            }
            else
            {
                // World height becomes local Y by inverting z = origemZ + sinal * y. With a
                // downward Y (sinal = -1) the world top is the local minimum, so the test below
                // swaps which bound moves. Example: origemZ 10, sinal -1, Top at 15 ft gives local
                // -5, written to minY.
                double local = (valorFeet - origemZ) / sinal;
                bool positivo = sinal > 0;
                if ((campo == Autodesk.Revit.DB.PlanViewPlane.TopClipPlane) == positivo)
                    maxY = local;
                else
                    minY = local;
                // Refuses a box thinner than 1 cm, which also catches a Top placed below Bottom,
                // since the difference then turns negative.
                if (maxY - minY < 0.0328) return false;
            }

            BoundingBoxXYZ novo = new BoundingBoxXYZ
            {
                Min = new XYZ(bb.Min.X, minY, minZ),
                Max = new XYZ(bb.Max.X, maxY, maxZ)
            };
            // X extents and the transform are carried over, so only the vertical or depth bound
            // changes; a failure copying the transform is ignored.
            try { novo.Transform = tr; } catch { }
            vs.CropBox = novo;
            return true;
        }

        // Vista 3D: Topo e Fundo sao as alturas da caixa de corte; Plano de corte e
        // Profundidade nao se aplicam.
        private void _MostrarCaixaCorte3D(View3D v3d)
        {
            // Same pattern as the section crop box, but only Top and Bottom apply; the Cut and
            // Depth boxes are disabled for every 3D view.
            _lblFaixaNivel.Text = "Caixa de corte";
            _lblFaixaCorte.Text = "—";
            _lblFaixaProfundidade.Text = "—";
            if (_txtFaixaCorte != null)
            {
                _txtFaixaCorte.Text = "";
                _txtFaixaCorte.IsEnabled = false;
            }
            if (_txtFaixaProfundidade != null)
            {
                _txtFaixaProfundidade.Text = "";
                _txtFaixaProfundidade.IsEnabled = false;
            }
            bool editavel = false;
            try
            {
                if (!v3d.IsSectionBoxActive)
                {
                    _lblFaixaNivel.Text = "Caixa de corte desligada";
                    _lblFaixaTopo.Text = "—";
                    _lblFaixaFundo.Text = "—";
                }
                else
                {
                    double zMin, zMax;
                    if (_ZMundoDaCaixa(v3d.GetSectionBox(), out zMin, out zMax))
                    {
                        _lblFaixaTopo.Text = "(elev. absoluta)";
                        _lblFaixaFundo.Text = "(elev. absoluta)";
                        _PreencherRefsCorte();
                        _ModoNivelFaixaCorte();
                        // Heights are shown relative to the same references that _OnAlturaCaixa3D
                        // adds back when writing, so a value read and written again lands on the
                        // same elevation.
                        if (_txtFaixaTopo != null)
                            _txtFaixaTopo.Text = ((zMax - _RefElevPes(Autodesk.Revit.DB.PlanViewPlane.TopClipPlane)) * 0.3048).ToString("F2");
                        if (_txtFaixaFundo != null)
                            _txtFaixaFundo.Text = ((zMin - _RefElevPes(Autodesk.Revit.DB.PlanViewPlane.BottomClipPlane)) * 0.3048).ToString("F2");
                        editavel = true;
                    }
                    else
                        _lblFaixaNivel.Text = "Caixa de corte inclinada — nao editavel aqui";
                }
            }
            catch { }
            if (_txtFaixaTopo != null) _txtFaixaTopo.IsEnabled = editavel;
            if (_txtFaixaFundo != null) _txtFaixaFundo.IsEnabled = editavel;
        }

        // Alturas absolutas (feet) da caixa de corte; falha se a caixa estiver inclinada.
        private static bool _ZMundoDaCaixa(BoundingBoxXYZ bb, out double zMin, out double zMax)
        {
            zMin = zMax = 0;
            if (bb == null) return false;
            Autodesk.Revit.DB.Transform tr = bb.Transform;
            double sinal = 1;
            double origemZ = 0;
            // A null transform is treated as identity (sign 1, origin 0), so local Z is world Z;
            // otherwise local Z must point straight up or down.
            if (tr != null)
            {
                if (Math.Abs(Math.Abs(tr.BasisZ.Z) - 1) > 1e-6) return false;
                sinal = tr.BasisZ.Z;
                origemZ = tr.Origin.Z;
            }
            // Example: BasisZ.Z = 1, origin Z = 3, Min.Z = -1, Max.Z = 7 gives zMin = 2 and zMax =
            // 10.
            double z1 = origemZ + sinal * bb.Min.Z;
            double z2 = origemZ + sinal * bb.Max.Z;
            zMin = Math.Min(z1, z2);
            zMax = Math.Max(z1, z2);
            return true;
        }

        // Grava a altura absoluta (feet) no topo ou no fundo da caixa de corte.
        private bool _AplicarZNaCaixa(View3D v3d, bool ehTopo, double zMundoFeet)
        {
            BoundingBoxXYZ bb = v3d.GetSectionBox();
            if (bb == null) return false;
            Autodesk.Revit.DB.Transform tr = bb.Transform;
            double sinal = 1;
            double origemZ = 0;
            if (tr != null)
            {
                if (Math.Abs(Math.Abs(tr.BasisZ.Z) - 1) > 1e-6) return false;
                sinal = tr.BasisZ.Z;
                origemZ = tr.Origin.Z;
            }
            // Inverts z = origemZ + sinal * local. When sinal is -1 the world top is the local
            // Min.Z, so ehTopo == positivo moves maxZ only for an upward axis.
            double local = (zMundoFeet - origemZ) / sinal;
            bool positivo = sinal > 0;
            double minZ = bb.Min.Z;
            double maxZ = bb.Max.Z;
            if (ehTopo == positivo)
                maxZ = local;
            else
                minZ = local;
            // The box must keep at least 0.0328 ft (about 1 cm) of height; a Top below Bottom
            // fails here too.
            if (maxZ - minZ < 0.0328) return false;

            BoundingBoxXYZ novo = new BoundingBoxXYZ
            {
                Min = new XYZ(bb.Min.X, bb.Min.Y, minZ),
                Max = new XYZ(bb.Max.X, bb.Max.Y, maxZ)
            };
            if (tr != null)
            {
                try { novo.Transform = tr; } catch { }
            }
            v3d.SetSectionBox(novo);
            return true;
        }

        // Verifica se o novo offset quebra a ordem Topo >= Corte >= Fundo >= Profundidade.
        // Devolve a mensagem para o usuario, ou null se estiver tudo certo.
        private string _ConflitoDeOrdem(ViewPlan vp, Autodesk.Revit.DB.PlanViewPlane plano, double novoFeet)
        {
            // Any exception, including one from ZDoPlano, returns null, which lets the edit go on
            // to the caller's own transaction and error handling.
            try
            {
                PlanViewRange range = vp.GetViewRange();
                double topo = range.GetOffset(Autodesk.Revit.DB.PlanViewPlane.TopClipPlane);
                double corte = range.GetOffset(Autodesk.Revit.DB.PlanViewPlane.CutPlane);
                double fundo = range.GetOffset(Autodesk.Revit.DB.PlanViewPlane.BottomClipPlane);
                double prof = range.GetOffset(Autodesk.Revit.DB.PlanViewPlane.ViewDepthPlane);

                if (plano == Autodesk.Revit.DB.PlanViewPlane.TopClipPlane) topo = novoFeet;
                else if (plano == Autodesk.Revit.DB.PlanViewPlane.CutPlane) corte = novoFeet;
                else if (plano == Autodesk.Revit.DB.PlanViewPlane.BottomClipPlane) fundo = novoFeet;
                else prof = novoFeet;

                // Each offset is relative to its plane's own level (by default the top to the level
                // above and the cut to the view's level), so the order is checked on elevations:
                // level elevation plus offset. An unlimited or unresolved plane gives null and never
                // conflicts.
                List<Level> niveis = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
                // cota removes the plane's current offset from its resolved elevation and adds the
                // candidate one, so only the edited plane moves. Example: cut plane at 13.9 ft
                // absolute with offset 3.9 ft and candidate 5 ft gives 13.9 - 3.9 + 5 = 15 ft.
                Func<Autodesk.Revit.DB.PlanViewPlane, double, double?> cota = (p, off) => Artemis.BackEnd.Detalhamento.AssentarVista.ZDoPlano(_doc, range, p, vp.GenLevel, niveis) - range.GetOffset(p) + off;
                double? zTopo = cota(Autodesk.Revit.DB.PlanViewPlane.TopClipPlane, topo), zCorte = cota(Autodesk.Revit.DB.PlanViewPlane.CutPlane, corte);
                double? zFundo = cota(Autodesk.Revit.DB.PlanViewPlane.BottomClipPlane, fundo), zProf = cota(Autodesk.Revit.DB.PlanViewPlane.ViewDepthPlane, prof);

                // The message shows offsets in metres, not the elevations being compared, because
                // offsets are what the boxes display.
                Func<double, string> fmt = v => (v * 0.3048).ToString("F2") + " m";
                string regra = "\n\nA faixa de vista exige esta ordem, de cima para baixo:\n" +
                               "   Topo  >=  Plano de corte  >=  Fundo  >=  Profundidade\n\n" +
                               "Ajuste primeiro o campo vizinho e depois este.";

                // The 1e-6 ft tolerance lets equal elevations pass, since the order allows ties.
                if (zTopo + 1e-6 < zCorte)
                    return "O Topo (" + fmt(topo) + ") ficaria ABAIXO do Plano de corte (" + fmt(corte) + ")." + regra;
                // A comparison on double? is false when either side is null, so an unlimited plane
                // passes every check. Pairs are checked from top to bottom and only the first
                // broken pair is reported.
                if (zCorte + 1e-6 < zFundo)
                    return "O Plano de corte (" + fmt(corte) + ") ficaria ABAIXO do Fundo (" + fmt(fundo) + ")." + regra;
                if (zFundo + 1e-6 < zProf)
                    return "O Fundo (" + fmt(fundo) + ") ficaria ABAIXO da Profundidade (" + fmt(prof) + ")." + regra;
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the plane's offset in metres with two decimals; a failed read leaves the box
        /// empty rather than showing a stale value.
        /// </summary>
        private void _SetOffsetText(TextBox txt, PlanViewRange range, Autodesk.Revit.DB.PlanViewPlane plano)
        {
            if (txt == null) return;
            try
            {
                double metros = range.GetOffset(plano) * 0.3048;
                txt.Text = metros.ToString("F2");
            }
            catch
            {
                txt.Text = "";
            }
        }

        private void _SetOffsetEditavel(bool editavel)
        {
            if (_txtFaixaTopo != null) _txtFaixaTopo.IsEnabled = editavel;
            if (_txtFaixaCorte != null) _txtFaixaCorte.IsEnabled = editavel;
            if (_txtFaixaFundo != null) _txtFaixaFundo.IsEnabled = editavel;
            if (_txtFaixaProfundidade != null) _txtFaixaProfundidade.IsEnabled = editavel;
        }

        // Nome do nivel associado ao plano da faixa.
        private string _FormatarNivelFaixa(PlanViewRange range, Autodesk.Revit.DB.PlanViewPlane plano)
        {
            try
            {
                // The special ids for current, above, below and unlimited are tested before
                // GetElement; an id that resolves to no Level shows "?".
                ElementId levelId = range.GetLevelId(plano);
                if (levelId == PlanViewRange.Current) return "(nivel atual)";
                if (levelId == PlanViewRange.LevelAbove) return "(nivel acima)";
                if (levelId == PlanViewRange.LevelBelow) return "(nivel abaixo)";
                if (levelId == PlanViewRange.Unlimited) return "(ilimitado)";
                Level nivel = _doc.GetElement(levelId) as Level;
                return nivel != null ? nivel.Name : "?";
            }
            catch
            {
                return "—";
            }
        }

        // Nome do nivel associado ao plano da faixa mais o offset em metros.
        private string _FormatarPlanoFaixa(PlanViewRange range, Autodesk.Revit.DB.PlanViewPlane plano)
        {
            try
            {
                ElementId levelId = range.GetLevelId(plano);
                double metros = range.GetOffset(plano) * 0.3048;
                string nome = "";
                if (levelId == PlanViewRange.Current) nome = "(nivel atual)";
                else if (levelId == PlanViewRange.LevelAbove) nome = "(nivel acima)";
                else if (levelId == PlanViewRange.LevelBelow) nome = "(nivel abaixo)";
                else if (levelId == PlanViewRange.Unlimited) nome = "(ilimitado)";
                else
                {
                    Level nivel = _doc.GetElement(levelId) as Level;
                    nome = nivel != null ? nivel.Name : "?";
                }
                // Only non-negative offsets get an explicit "+", since negatives already carry
                // "-". Example: an offset of -0.5 ft gives the level name, two spaces and "-0.15
                // m"; zero gives "+0.00 m".
                string sinal = metros >= 0 ? "+" : "";
                return nome + "  " + sinal + metros.ToString("F2") + " m";
            }
            catch
            {
                return "—";
            }
        }

        // Guarda a selecao de cada vista habilitada da lista.
        private void _SalvarCheckStates()
        {
            // The map is rebuilt from scratch, keyed by view id; disabled items and items whose
            // Tag is not a View get no entry, so any earlier state for them is dropped.
            _checkStates.Clear();
            if (_lstVistas == null) return;
            foreach (object item in _lstVistas.Items)
            {
                ListBoxItem lbi = item as ListBoxItem;
                if (lbi != null && lbi.IsEnabled)
                {
                    Autodesk.Revit.DB.View v = lbi.Tag as Autodesk.Revit.DB.View;
                    if (v != null)
                        _checkStates[v.Id.ValorId()] = lbi.IsSelected;
                }
            }
        }
    }
}
