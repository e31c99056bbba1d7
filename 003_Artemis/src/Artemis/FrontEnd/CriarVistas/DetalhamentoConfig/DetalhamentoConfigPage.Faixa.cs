/*
 * Builds and drives the Faixa de Vista (view range) panel: a toggle header with a one-line
 * summary, read-only rows, a level combo per plane and offset boxes in metres. In plan views, a
 * level change is written into the view's PlanViewRange inside a Revit transaction, then the
 * thumbnail cache, the panel and the preview are refreshed. In section and 3D views, only the top
 * and bottom references are kept in _refCorteTopo and _refCorteFundo, which _RefElevPes turns into
 * an elevation in feet, and the panel is recomputed. The combo handler returns early while
 * _atualizandoFaixa is set, so refilling the lists does not write to the model. Offset edits,
 * whether typed, from focus loss or batched in _faixaPendente, all go through _OnOffsetChanged.
 */
using System.Linq;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarVistas.DetalhamentoConfig
{
    public partial class DetalhamentoConfigPage
    {
        /// <summary>
        /// Returns the collapsible header and, as a side effect, assigns _txtResumoFaixa;
        /// _AtualizarResumoFaixa does nothing until this has run.
        /// </summary>
        private System.Windows.Controls.Primitives.ToggleButton _BotaoFaixa()
        {
            var cab = new System.Windows.Controls.Grid();
            cab.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            // The star column takes the leftover width between the two Auto columns, so a long
            // right-aligned summary is trimmed with an ellipsis instead of pushing the chevron out
            // of view.
            cab.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            cab.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            var titulo = new System.Windows.Controls.TextBlock
            {
                Text = "Faixa de Vista", FontSize = 11.5, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(titulo, 0); cab.Children.Add(titulo);
            _txtResumoFaixa = new System.Windows.Controls.TextBlock
            {
                Text = "—", FontSize = 11.5, Foreground = ArtemisTheme.TextoDicaBrush,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(10, 0, 8, 0)
            };
            System.Windows.Controls.Grid.SetColumn(_txtResumoFaixa, 1); cab.Children.Add(_txtResumoFaixa);
            // The chevron is an open stroke with a transparent fill; Stretch None keeps the path
            // at its own coordinates inside the fixed 16 by 16 box.
            var chev = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 10,3 L 5,8 L 10,13"),
                Stroke = ArtemisTheme.BotaoPrimarioBrush, StrokeThickness = 1.5,
                Fill = System.Windows.Media.Brushes.Transparent,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                Stretch = System.Windows.Media.Stretch.None,
                Width = 16, Height = 16, VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(chev, 2); cab.Children.Add(chev);

            // Focusable is false, so clicking the header does not move keyboard focus away from
            // whatever control holds it.
            var b = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = cab,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = new System.Windows.Thickness(0, 2, 0, 10),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Abrir a faixa de vista desta vista (topo, corte, fundo e profundidade)",
                Focusable = false
            };
            // Template sozinho (sem Style): sem Setters a mais a regra da camada nunca
            // pegava aqui — o botão caía no visual padrão do ToggleButton.
            string bd = ArtemisTheme.FundoCardHex, signosB = ArtemisTheme.BordaHex,
                   hoverB = ArtemisTheme.NavAtivoFundoHex, focoB = ArtemisTheme.BotaoPrimarioHex;
            // The template is built as XAML text so theme hex strings can be interpolated. The
            // Border is named bd so the triggers can target it: hover changes the background,
            // checked changes the border and disabled drops the opacity to 0.55.
            string tplX = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'"
                + " xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ToggleButton'>"
                + $"<Border x:Name='bd' Background='{bd}' BorderBrush='{signosB}' BorderThickness='1' CornerRadius='10' Padding='12,9,10,9'>"
                + "<ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/></Border>"
                + "<ControlTemplate.Triggers>"
                + $"<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='{hoverB}'/></Trigger>"
                + $"<Trigger Property='IsChecked' Value='True'><Setter TargetName='bd' Property='BorderBrush' Value='{focoB}'/></Trigger>"
                + "<Trigger Property='IsEnabled' Value='False'><Setter TargetName='bd' Property='Opacity' Value='0.55'/></Trigger>"
                + "</ControlTemplate.Triggers></ControlTemplate>";
            // XamlReader.Parse throws on markup it cannot read, for example a theme value that is
            // not a valid brush string, and this method does not catch it.
            b.Template = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(tplX);
            return b;
        }

        /// <summary>
        /// Texto do botão: resumo compacto do topo e do fundo da faixa; sem eles, o nível da vista.
        /// </summary>
        private void _AtualizarResumoFaixa()
        {
            // Returns quietly when the header has not been built yet.
            if (_txtResumoFaixa == null) return;
            try
            {
                var partes = new System.Collections.Generic.List<string>();
                // A missing box is treated the same as an empty one.
                string topo = _txtFaixaTopo != null ? (_txtFaixaTopo.Text ?? "").Trim() : "";
                string fundo = _txtFaixaFundo != null ? (_txtFaixaFundo.Text ?? "").Trim() : "";
                if (topo.Length > 0) partes.Add("Topo " + topo);
                if (fundo.Length > 0) partes.Add("Fundo " + fundo);
                // Example: topo "3.20" and fundo "0" give "Topo 3.20 · Fundo 0 m", with a single
                // "m" after the joined parts. With both empty it falls back to the level label's
                // text. If that is also empty, the header shows "—".
                string resumo = partes.Count > 0
                    ? string.Join(" · ", partes) + " m"
                    : (_lblFaixaNivel != null ? _lblFaixaNivel.Text ?? "" : "");
                _txtResumoFaixa.Text = resumo.Length > 0 ? resumo : "—";
                // The tooltip carries the full summary because the header may trim it. The cast to
                // object lets the conditional yield null, which removes the tooltip when there is
                // nothing to show.
                _txtResumoFaixa.ToolTip = resumo.Length > 0 ? (object)resumo : null;
            }
            catch { }
        }

        /// <summary>
        /// Grava de imediato as caixas de faixa com alteração pendente, passando cada uma
        /// por _OnOffsetChanged.
        /// </summary>
        private void _GravarFaixaPendente()
        {
            // _faixaPendente holds offset boxes whose edits have not been applied yet.
            if (_faixaPendente.Count == 0) return;
            // The pending set is copied and cleared before applying, so changes to _faixaPendente
            // made by _OnOffsetChanged do not disturb this loop.
            var lote = new System.Collections.Generic.List<System.Windows.Controls.TextBox>(_faixaPendente);
            _faixaPendente.Clear();
            foreach (var txt in lote)
            {
                // A failing box is logged and the loop moves on to the rest. That box has already
                // left the pending set, so a later call does not retry it.
                try { _OnOffsetChanged(txt); }
                catch (System.Exception ex)
                {
                    // Logging is wrapped as well, so an error while logging cannot escape the
                    // loop.
                    try { global::CriarVistas.DiagVistas.Erro("_GravarFaixaPendente", ex); } catch { }
                }
            }
        }

        /// <summary>
        /// Linha "rótulo  valor" do painel Faixa de Vista — leitura, com o valor em azul.
        /// O último parâmetro estica o valor por colunas.
        /// </summary>
        private System.Windows.Controls.TextBlock _CriarLinhaFaixa(System.Windows.Controls.Grid grid,
            int row, string label, string valor, int colSpanValor = 1)
        {
            // Each call appends one Auto-height row. The row index passed in should equal the
            // number of rows already added, because Grid places an out-of-range row index in the
            // last row.
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            var lbl = new System.Windows.Controls.TextBlock
            {
                Text = label,
                FontSize = 11.5,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x24, 0x2B, 0x3A)),
                Margin = new System.Windows.Thickness(0, 6, 14, 6),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetRow(lbl, row);
            System.Windows.Controls.Grid.SetColumn(lbl, 0);
            grid.Children.Add(lbl);
            // The value sits in column 1. A span above 1 lets it run into columns 2 and 3, which
            // offset rows use for the text box and its unit.
            var val = new System.Windows.Controls.TextBlock
            {
                Text = valor,
                FontSize = 11.5,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x14, 0x64, 0xBE)),
                Margin = new System.Windows.Thickness(0, 6, 0, 6),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            };
            System.Windows.Controls.Grid.SetRow(val, row);
            System.Windows.Controls.Grid.SetColumn(val, 1);
            if (colSpanValor > 1)
                System.Windows.Controls.Grid.SetColumnSpan(val, colSpanValor);
            grid.Children.Add(val);
            // The value block is returned so its text can be changed later without searching the
            // grid.
            return val;
        }

        private System.Windows.Controls.ComboBox _CriarComboNivelFaixa(System.Windows.Controls.Grid grid,
            int row,
            Autodesk.Revit.DB.PlanViewPlane plano)
        {
            // The combo starts collapsed and shares column 1 with the read-only value of its row.
            // _ModoNivelFaixa and _ModoNivelFaixaCorte decide which of the two is visible. Tag
            // holds the plane.
            var cmb = new System.Windows.Controls.ComboBox
            {
                Margin = new System.Windows.Thickness(0, 3, 8, 3),
                MinWidth = 40,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = System.Windows.Visibility.Collapsed,
                Tag = plano,
                ToolTip = "Nível de referência deste plano. O número ao lado é o deslocamento a partir dele."
            };
            Artemis.FrontEnd.Shared.PastilhaSuspensa.Aplicar(cmb, false);
            // SelectionChanged also fires on programmatic selection, such as while the list is
            // being filled. _OnNivelFaixaChanged returns early while _atualizandoFaixa is set, and
            // the early return leaves the model untouched.
            cmb.SelectionChanged += (s, e) => _OnNivelFaixaChanged(cmb, plano);
            System.Windows.Controls.Grid.SetRow(cmb, row);
            System.Windows.Controls.Grid.SetColumn(cmb, 1);
            grid.Children.Add(cmb);
            return cmb;
        }

        /// <summary>
        /// Corte e 3D: só topo e fundo ganham a suspensa de referência; os demais planos ficam em leitura.
        /// </summary>
        private void _ModoNivelFaixaCorte()
        {
            // Starts from the all-labels state, then shows only the top and bottom combos, so cut
            // and depth stay as read-only labels.
            _ModoNivelFaixa(false);
            if (_cmbFaixaTopo != null) _cmbFaixaTopo.Visibility = System.Windows.Visibility.Visible;
            if (_cmbFaixaFundo != null) _cmbFaixaFundo.Visibility = System.Windows.Visibility.Visible;
            if (_lblFaixaTopo != null) _lblFaixaTopo.Visibility = System.Windows.Visibility.Collapsed;
            if (_lblFaixaFundo != null) _lblFaixaFundo.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Elevação (em pés) do nível de referência do topo ou do fundo; 0 quando a referência é absoluta.
        /// </summary>
        private double _RefElevPes(Autodesk.Revit.DB.PlanViewPlane plano)
        {
            // Any plane other than the top clip plane reads the bottom reference. A null reference
            // means absolute elevation.
            var refId = plano == Autodesk.Revit.DB.PlanViewPlane.TopClipPlane ? _refCorteTopo : _refCorteFundo;
            if (refId == null) return 0;
            try
            {
                // An id that does not resolve to a Level gives 0, the same result as an absolute
                // reference. A failing lookup also gives 0.
                var nivel = _doc.GetElement(refId) as Autodesk.Revit.DB.Level;
                return nivel != null ? nivel.Elevation : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Fills the section and 3D top and bottom combos. The first item is absolute elevation
        /// (value REF_ABSOLUTA), followed by every level in ascending elevation, and then the
        /// stored reference is reselected.
        /// </summary>
        private void _PreencherRefsCorte()
        {
            System.Collections.Generic.List<Autodesk.Revit.DB.Level> niveis;
            try
            {
                // If collecting levels fails, the list is empty, and each combo still gets the
                // absolute item.
                niveis = new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Level))
                    .Cast<Autodesk.Revit.DB.Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();
            }
            catch { niveis = new System.Collections.Generic.List<Autodesk.Revit.DB.Level>(); }

            System.Action<System.Windows.Controls.ComboBox, Autodesk.Revit.DB.ElementId> preencher = (cmb, atual) =>
            {
                if (cmb == null) return;
                cmb.Items.Clear();
                cmb.Items.Add(Artemis.FrontEnd.Shared.PastilhaSuspensa.Item("absoluta", "Elevação absoluta", "cota do projeto", (string)null, REF_ABSOLUTA));
                foreach (var nivel in niveis)
                {
                    // Level elevation is in feet, and multiplying by 0.3048 gives metres: 10 ft
                    // shows as "elev. 3.05 m". ToString uses the current culture, so the decimal
                    // separator may be a comma.
                    cmb.Items.Add(Artemis.FrontEnd.Shared.PastilhaSuspensa.Item(nivel.Name, nivel.Name,
                        "elev. " + (nivel.Elevation * 0.3048).ToString("0.00") + " m", (string)null, nivel.Id));
                }
                // With no stored reference, or one that matches no item, index 0 (absolute
                // elevation) is selected.
                if (atual == null || !Artemis.FrontEnd.Shared.PastilhaSuspensa.SelecionarPorValor(cmb, atual))
                    cmb.SelectedIndex = 0;
            };
            preencher(_cmbFaixaTopo, _refCorteTopo);
            preencher(_cmbFaixaFundo, _refCorteFundo);
        }

        /// <summary>
        /// Alterna os planos da faixa entre suspensas (pastilhas) e rótulos de leitura.
        /// </summary>
        private void _ModoNivelFaixa(bool pastilhas)
        {
            // pastilhas true shows the combos for all four planes and hides their labels; false
            // does the reverse.
            var visCombo = pastilhas ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            var visLabel = pastilhas ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            if (_cmbFaixaTopo != null) _cmbFaixaTopo.Visibility = visCombo;
            if (_cmbFaixaFundo != null) _cmbFaixaFundo.Visibility = visCombo;
            if (_cmbFaixaProfundidade != null) _cmbFaixaProfundidade.Visibility = visCombo;
            if (_cmbFaixaCorte != null) _cmbFaixaCorte.Visibility = visCombo;
            if (_lblFaixaTopo != null) _lblFaixaTopo.Visibility = visLabel;
            if (_lblFaixaFundo != null) _lblFaixaFundo.Visibility = visLabel;
            if (_lblFaixaProfundidade != null) _lblFaixaProfundidade.Visibility = visLabel;
            if (_lblFaixaCorte != null) _lblFaixaCorte.Visibility = visLabel;
        }

        /// <summary>
        /// Plan-view fill. Every combo starts with "Nível da vista" (PlanViewRange.Current). The
        /// top combo then gets LevelAbove, and the other non-cut combos get LevelBelow. Unlimited
        /// and all levels follow, and finally the range's current level is selected.
        /// </summary>
        private void _PreencherNiveisFaixa(Autodesk.Revit.DB.PlanViewRange range, Autodesk.Revit.DB.Level nivelVista)
        {
            System.Collections.Generic.List<Autodesk.Revit.DB.Level> niveis;
            try
            {
                niveis = new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Level))
                    .Cast<Autodesk.Revit.DB.Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();
            }
            catch { niveis = new System.Collections.Generic.List<Autodesk.Revit.DB.Level>(); }

            System.Action<System.Windows.Controls.ComboBox, Autodesk.Revit.DB.PlanViewPlane> preencher = (cmb, plano) =>
            {
                if (cmb == null) return;
                cmb.Items.Clear();
                cmb.Items.Add(Artemis.FrontEnd.Shared.PastilhaSuspensa.Item("vista", "Nível da vista",
                    nivelVista != null ? nivelVista.Name : null, (string)null, Autodesk.Revit.DB.PlanViewRange.Current));
                // The cut-plane combo offers only the view's own level and always selects it,
                // without reading the range's level id.
                if (plano == Autodesk.Revit.DB.PlanViewPlane.CutPlane)
                {
                    cmb.SelectedIndex = 0;
                    return;
                }
                // Bottom and depth both receive LevelBelow; only the top plane offers LevelAbove.
                if (plano == Autodesk.Revit.DB.PlanViewPlane.TopClipPlane)
                    cmb.Items.Add(Artemis.FrontEnd.Shared.PastilhaSuspensa.Item("acima", "Nível acima", "o imediatamente acima", (string)null, Autodesk.Revit.DB.PlanViewRange.LevelAbove));
                else
                    cmb.Items.Add(Artemis.FrontEnd.Shared.PastilhaSuspensa.Item("abaixo", "Nível abaixo", "o imediatamente abaixo", (string)null, Autodesk.Revit.DB.PlanViewRange.LevelBelow));
                cmb.Items.Add(Artemis.FrontEnd.Shared.PastilhaSuspensa.Item("ilimitado", "Ilimitado", (string)null, (string)null, Autodesk.Revit.DB.PlanViewRange.Unlimited));
                foreach (var nivel in niveis)
                {
                    // Ids are compared through ValorId so the view's own level is recognised and
                    // tagged "vista" in its item.
                    bool daVista = nivelVista != null
                        && Autodesk.Revit.DB.ElementIdCompat.ValorId(nivel.Id) == Autodesk.Revit.DB.ElementIdCompat.ValorId(nivelVista.Id);
                    cmb.Items.Add(Artemis.FrontEnd.Shared.PastilhaSuspensa.Item(nivel.Name, nivel.Name,
                        "elev. " + (nivel.Elevation * 0.3048).ToString("0.00") + " m", daVista ? "vista" : null, nivel.Id));
                }
                Autodesk.Revit.DB.ElementId atual = null;
                // If GetLevelId throws, atual stays null and the combo ends on the "—"
                // placeholder.
                try { atual = range.GetLevelId(plano); } catch { }
                // When the range's id matches no item, an extra item is appended and selected,
                // with text from _FormatarNivelFaixa and that id as its value. With no id, the
                // extra item reads "—" and carries null, which the plan branch of
                // _OnNivelFaixaChanged ignores.
                if (atual == null || !Artemis.FrontEnd.Shared.PastilhaSuspensa.SelecionarPorValor(cmb, atual))
                {
                    string texto = atual != null ? _FormatarNivelFaixa(range, plano) : "—";
                    cmb.Items.Add(Artemis.FrontEnd.Shared.PastilhaSuspensa.Item(texto, texto, (string)null, (string)null, atual));
                    cmb.SelectedIndex = cmb.Items.Count - 1;
                }
            };
            // Fills the four combos in the order top, cut, bottom, depth.
            preencher(_cmbFaixaTopo, Autodesk.Revit.DB.PlanViewPlane.TopClipPlane);
            preencher(_cmbFaixaCorte, Autodesk.Revit.DB.PlanViewPlane.CutPlane);
            preencher(_cmbFaixaFundo, Autodesk.Revit.DB.PlanViewPlane.BottomClipPlane);
            preencher(_cmbFaixaProfundidade, Autodesk.Revit.DB.PlanViewPlane.ViewDepthPlane);
        }

        /// <summary>
        /// Troca de nível numa suspensa da faixa. Em planta grava o nível no Revit; em corte e 3D
        /// só guarda a referência e recalcula a faixa.
        /// </summary>
        private void _OnNivelFaixaChanged(System.Windows.Controls.ComboBox cmb, Autodesk.Revit.DB.PlanViewPlane plano)
        {
            // Ignored while the panel is being refilled, when no preview view is set, or when
            // there is no combo.
            if (_atualizandoFaixa || _vistaPreviewAtual == null || cmb == null) return;
            var planta = _vistaPreviewAtual as Autodesk.Revit.DB.ViewPlan;
            if (planta == null)
            {
                // Views that are not plan, section or 3D get no reaction.
                if (!(_vistaPreviewAtual is Autodesk.Revit.DB.ViewSection) && !(_vistaPreviewAtual is Autodesk.Revit.DB.View3D))
                    return;
                // The selected value is cast with `as`, so anything that is not an ElementId
                // becomes a null reference. _RefElevPes treats null as absolute.
                var refId = Artemis.FrontEnd.Shared.PastilhaSuspensa.ValorSelecionado(cmb) as Autodesk.Revit.DB.ElementId;
                // Any plane other than the top is stored as the bottom reference.
                if (plano == Autodesk.Revit.DB.PlanViewPlane.TopClipPlane)
                    _refCorteTopo = refId;
                else
                    _refCorteFundo = refId;
                // No transaction is opened here; for these views, recomputing the panel is the
                // whole effect.
                _AtualizarFaixaVista(_vistaPreviewAtual);
                return;
            }

            // A null value, such as the "—" placeholder, changes nothing.
            var novoId = Artemis.FrontEnd.Shared.PastilhaSuspensa.ValorSelecionado(cmb) as Autodesk.Revit.DB.ElementId;
            if (novoId == null) return;
            try
            {
                // Choosing the level the range already uses returns without opening a transaction
                // or marking the view edited. If reading the range fails, the code falls through
                // and attempts the write.
                var atualId = planta.GetViewRange().GetLevelId(plano);
                if (atualId != null
                    && Autodesk.Revit.DB.ElementIdCompat.ValorId(atualId) == Autodesk.Revit.DB.ElementIdCompat.ValorId(novoId))
                    return;
            }
            catch { }

            try
            {
                // GetViewRange returns a PlanViewRange that affects the view only after it is
                // passed back to SetViewRange, which requires an open transaction.
                using (var t = new Autodesk.Revit.DB.Transaction(_doc, "Alterar nível da faixa de vista"))
                {
                    t.Start();
                    var range = planta.GetViewRange();
                    range.SetLevelId(plano, novoId);
                    // The dialog below names the usual causes of failure here: planes out of the
                    // order Topo ≥ corte ≥ Fundo ≥ Profundidade, or a view template that controls
                    // the view range.
                    planta.SetViewRange(range);
                    t.Commit();
                }
                // The edited mark and the divergence check run only after a successful commit.
                _MarcarEditada(Autodesk.Revit.DB.ElementIdCompat.ValorId(planta.Id), "faixa");
                _RevalidarDivergencia();
                try
                {
                    global::CriarVistas.DiagVistas.Log("faixa: plano " + plano.ToString() + " -> nivel "
                        + Autodesk.Revit.DB.ElementIdCompat.ValorId(novoId).ToString() + " na vista '" + planta.Name + "'");
                }
                catch { }
            }
            catch (System.Exception ex)
            {
                // Falls back to the exception's type name when its message is blank.
                string msg = (ex.Message ?? "").Trim();
                if (msg.Length == 0) msg = ex.GetType().Name;
                Artemis.FrontEnd.Shared.DialogHelper.Aviso("RaltaTix",
                    "Nao consegui trocar o nivel deste plano.\n\n" + msg
                    + "\n\nA faixa de vista exige esta ordem, de cima para baixo:\n   Topo  >=  Plano de corte  >=  Fundo  >=  Profundidade\n\nAjuste primeiro o campo vizinho e depois este.\n\nOutra causa comum: o MODELO DE VISTA aplicado controla \"Faixa da vista\" — desmarque esse item no modelo ou troque o modelo desta vista.",
                    false, null);
                // After a failure, the panel is rebuilt from the view, so the combo shows the
                // range actually stored rather than the rejected choice.
                _AtualizarFaixaVista(_vistaPreviewAtual);
                return;
            }

            try
            {
                // The cached thumbnail is dropped before the preview is shown again, so the
                // preview is redrawn with the new range instead of the cached image.
                _InvalidarCacheThumbnail(_vistaPreviewAtual);
                _AtualizarFaixaVista(_vistaPreviewAtual);
                _MostrarPreviewVista(_vistaPreviewAtual);
            }
            catch { }
        }

        /// <summary>
        /// Caixa de offset (em metros) de um plano da faixa, com a unidade "m" ao lado.
        /// Enter ou perda de foco aplicam o valor.
        /// </summary>
        private System.Windows.Controls.TextBox _CriarTextBoxOffset(System.Windows.Controls.Grid grid,
            int row,
            Autodesk.Revit.DB.PlanViewPlane plano)
        {
            // The box goes in column 2 and its unit in column 3. Tag keeps the plane the box
            // edits.
            var txt = new System.Windows.Controls.TextBox
            {
                Text = "",
                Width = 74,
                FontSize = 12,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0D, 0x2B, 0x57)),
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xDD, 0xE3, 0xEE)),
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(8, 5, 8, 6),
                Margin = new System.Windows.Thickness(6, 3, 4, 3),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right,
                ToolTip = "Offset em metros — Enter ou Tab para aplicar",
                Tag = plano
            };
            System.Windows.Controls.Grid.SetRow(txt, row);
            System.Windows.Controls.Grid.SetColumn(txt, 2);
            grid.Children.Add(txt);

            var unidade = new System.Windows.Controls.TextBlock
            {
                Text = "m",
                FontSize = 10,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new System.Windows.Thickness(2, 1, 0, 1),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetRow(unidade, row);
            System.Windows.Controls.Grid.SetColumn(unidade, 3);
            grid.Children.Add(unidade);

            // Both Enter and losing focus apply the value, so pressing Enter and then tabbing away
            // calls _OnOffsetChanged twice with the same text.
            txt.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                    _OnOffsetChanged(txt);
            };
            txt.LostFocus += (s, e) => _OnOffsetChanged(txt);
            global::CriarVistas.ListaSuspensa.SelecionarTudoAoFocar(txt);
            return txt;
        }
    }
}
