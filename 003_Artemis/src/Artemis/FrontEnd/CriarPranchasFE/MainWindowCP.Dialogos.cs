/*
 * Drives the lower half of the sheet-planning window: the footer summary, the refresh chain after
 * each edit, moving the draft between the edit session and the plan, in-window dialogs on an
 * overlay layer, the discard confirmation and the drawing toolbar in the header. Edits go through
 * _DepoisDeEditar, which recomputes, calls _PilhaRegistrar, saves the draft, refreshes the panels
 * and then the footer. _avisoTela holds a warning shown in the footer; restore and discard set it,
 * and the next edit clears it. Dialogs share _camadaDialogo, and opening one replaces whatever it
 * held. The toolbar keeps its buttons in _botoesFerramenta, keyed by tool name, and chooses
 * between labelled and icon-only buttons when the header is resized.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        // ==== Rodapé: o que está acontecendo em cada momento ====

        /// <summary>Esq.: quantas pranchas o projeto tem + quantas alterações
        /// estão pendentes (pluralização certa). Dir.: a ação, desligada sem
        /// alteração pendente.</summary>
        private void _AtualizarRodapeTelaNova()
        {
            // With no edit session the method returns before touching any control, so the footer
            // keeps whatever it showed before.
            if (_edicao == null) return;
            // n is the number of pending changes; it gates both the apply button and the discard
            // button, so with zero pending both are disabled.
            int n = _edicao.AlteracoesParaLista().Count;
            if (_btnGerarFooter != null)
            {
                _btnGerarFooter.Content = "Aplicar no Revit";
                _btnGerarFooter.IsEnabled = n > 0;
                _btnGerarFooter.Visibility = Visibility.Visible;
            }
            if (_btnDescartarTela != null) _btnDescartarTela.IsEnabled = n > 0;
            // The label is optional; the buttons above are still updated when it is missing.
            if (_lblResumoRodape == null) return;
            int ns = _edicao.Visiveis().Count;
            // Example: 1 visible sheet and 3 pending changes give the progress text, then "1
            // prancha no projeto · 3 alterações pendentes", the image note if
            // _ImagemSeraAtualizada is true, then "· nada gravado no Revit ainda".
            string resumo = _TextoProgressoPrevias()
                + ns + (ns == 1 ? " prancha no projeto" : " pranchas no projeto")
                + " · " + (n == 0 ? "nenhuma alteração pendente"
                    : n + (n == 1 ? " alteração pendente" : " alterações pendentes")
                    + (_ImagemSeraAtualizada() ? " · imagem será atualizada ao aplicar" : "")
                    + " · nada gravado no Revit ainda");
            // A pending screen warning goes in front of the summary, joined with the same " · "
            // separator.
            if (!string.IsNullOrEmpty(_avisoTela)) resumo = _avisoTela + " · " + resumo;
            _lblResumoRodape.Text = resumo;
            _lblResumoRodape.Visibility = Visibility.Visible;
        }

        // ==== Edição da prancha: depois de cada ação, o que mudou repercute ====

        /// <summary>Depois de editar: registra, salva o rascunho e atualiza a
        /// lista, a folha, a lista da direita e o rodapé.</summary>
        private void _DepoisDeEditar(bool lista = true, bool folha = true)
        {
            // Clearing the warning first means a restore or discard message lasts only until the
            // next edit.
            _avisoTela = null;
            // Links of the open sheet are recomputed before _PilhaRegistrar and the draft save, so
            // both see the updated state.
            _RecalcularElosDaPranchaAberta();
            _PilhaRegistrar();
            _SalvarRascunhoAgora();
            // With lista false the sheet list is skipped, but the pending list is always
            // refreshed.
            if (lista) { _RefreshListaPranchas(); _RefreshPendencias(); }
            else _RefreshPendencias();
            // With folha false the sheet is only re-rendered, and only while _popupTitulo is set.
            if (folha) _RefreshFolha();
            else if (_popupTitulo != null) _RenderFolha();
            // The right-hand list is skipped while the parameters tab is active.
            if (!_abaParametros) _RefreshListaDireita();
            // The footer runs last so its counts reflect every refresh above.
            _AtualizarRodapeTelaNova();
        }

        /// <summary>Atualiza tudo na tela.</summary>
        private void _RefreshTudoTela()
        {
            // Full refresh, which also rebuilds the right-hand filters; _DepoisDeEditar does not.
            _RefreshListaPranchas();
            _RefreshPendencias();
            _RefreshFolha();
            _RefreshFiltrosDireita();
            _RefreshListaDireita();
            _AtualizarRodapeTelaNova();
        }

        /// <summary>Antes de salvar: grava no plano as linhas do rascunho e a
        /// organização das vistas.</summary>
        private void _TelaNovaAntesDeSalvar()
        {
            // Acts only in new-screen mode with both an edit session and a plan; otherwise the
            // plan is left untouched.
            if (!_telaNova || _edicao == null || _plano == null) return;
            // _PilhaRegistrar runs before the draft lines are copied into the plan, the same order
            // _DepoisDeEditar uses before saving.
            _PilhaRegistrar();
            _plano.LinhasEdicao = _edicao.LinhasDoRascunho();
            _plano.OrganizacaoVistas = _organizacaoVistas;
        }

        /// <summary>Restaura o que a tela anterior deixou no rascunho.</summary>
        private void _RestaurarDoRascunho()
        {
            // Reset first so that an empty or missing draft leaves no earlier restore result for
            // _DescreverRestauro.
            _restauro = null;
            var linhas = _plano?.LinhasEdicao;
            if (linhas == null || linhas.Count == 0) return;
            _LerFolhasDoRascunho(linhas);
            // Ids of the currently loaded items; when _allItems is null the set is empty and the
            // predicate answers false for every id.
            var existentes = new HashSet<long>((_allItems ?? new List<PlaceableItem>()).Select(_IdDe));
            _restauro = _edicao.Restaurar(linhas, id => existentes.Contains(id), _ValorDaVistaNoProjeto);
            _edicao.Aplicando = false;
            _DescreverRestauro();
        }

        /// <summary>Avisos que ficam na tela até a próxima ação.</summary>
        private void _DescreverRestauro()
        {
            // With no restore result the current warning is left as it is.
            if (_restauro == null) return;
            var partes = new List<string>();
            // Example: JaNoProjeto 1 and two vanished items give "A última gravação foi
            // interrompida: 1 já estava no projeto e não se repete(m) · 2 itens do rascunho
            // sumiram do projeto".
            if (_restauro.AplicarInterrompido)
                partes.Add("A última gravação foi interrompida: " + _restauro.JaNoProjeto
                    + " já " + (_restauro.JaNoProjeto == 1 ? "estava" : "estavam") + " no projeto e não se repete(m)");
            if (_restauro.Sumiram.Count > 0)
                partes.Add(_restauro.Sumiram.Count + (_restauro.Sumiram.Count == 1
                    ? " item do rascunho sumiu do projeto" : " itens do rascunho sumiram do projeto"));
            if (_restauro.HachurasRetiradas > 0)
                partes.Add("hachura retirada: o Revit não aceita na folha");
            // With no part to report the warning becomes null and the footer shows only the
            // summary.
            _avisoTela = partes.Count > 0 ? string.Join(" · ", partes) : null;
        }

        // ==== Diálogos nossos ====

        /// <summary>Mini-diálogo centralizado sobre a tela, num cartão.</summary>
        private void _AbrirDialogo(UIElement conteudo, double largura = 460)
        {
            // The layer is asserted non-null here, while _FecharDialogo tolerates null; clearing
            // first keeps at most one card on the layer.
            _camadaDialogo!.Children.Clear();
            // The card has M_S6 side padding and 20 top and bottom, a fixed width (460 by default)
            // and is centered on the layer.
            var cartao = _CardMontar(new Thickness(M_S6, 20, M_S6, 20));
            cartao.Width = largura;
            cartao.HorizontalAlignment = HorizontalAlignment.Center;
            cartao.VerticalAlignment = VerticalAlignment.Center;
            cartao.Child = conteudo;
            _camadaDialogo.Children.Add(cartao);
            _camadaDialogo.Visibility = Visibility.Visible;
        }

        private void _FecharDialogo()
        {
            // Safe to call when no layer exists or no dialog is open.
            if (_camadaDialogo == null) return;
            _camadaDialogo.Children.Clear();
            _camadaDialogo.Visibility = Visibility.Collapsed;
        }

        private TextBlock _TituloDialogo(string t) =>
            new TextBlock { Text = t, FontSize = 15, FontWeight = FontWeights.Bold, FontFamily = M_FONTE,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush,
                Margin = new Thickness(0, 0, 0, M_S6/2), TextWrapping = TextWrapping.Wrap };

        private TextBlock _CorpoDialogo(string t) =>
            new TextBlock { Text = t, FontSize = 12, FontFamily = M_FONTE,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };

        /// <summary>Rodapé do diálogo: Cancelar à esquerda, ação primária à
        /// direita (só quando houver primário).</summary>
        private Grid _RodapeDialogo(string? primario, Action? acao, string cancelar = "Cancelar",
            Action? aoCancelar = null)
        {
            // Auto, star, auto columns: the star column takes the free width, which pushes Cancel
            // to the left edge and the primary button to the right edge.
            var g = new Grid { Margin = new Thickness(0, M_S6/2, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var cancel = _BotaoPill(cancelar, false, null, 12.5);
            // Cancel closes the dialog before running aoCancelar, so the callback sees the layer
            // already collapsed.
            cancel.Click += (s, e) => { _FecharDialogo(); aoCancelar?.Invoke(); };
            Grid.SetColumn(cancel, 0);
            g.Children.Add(cancel);
            if (primario != null)
            {
                var ok = _BotaoPill(primario, true, null, 12.5);
                // The primary button does not close the dialog; acao must call _FecharDialogo
                // itself, as the discard dialog does.
                ok.Click += (s, e) => acao?.Invoke();
                Grid.SetColumn(ok, 2);
                g.Children.Add(ok);
            }
            return g;
        }

        // Multi-linha: o ScrollViewer do PART_ContentHost estica na vertical, senão
        // ele fica do tamanho do texto e o TextWrapping="Wrap" não tem onde quebrar.
        private static ControlTemplate _TemplateCaixa(bool multi)
        {
            // One cached template per mode; only the first call for each mode parses XAML.
            if (multi && _tplCaixaMulti != null) return _tplCaixaMulti;
            if (!multi && _tplCaixa != null) return _tplCaixa;
            // In multi mode the content host stretches with an automatic vertical scrollbar; in
            // single-line mode it is centered with scrollbars hidden. The focus trigger switches
            // the border to the primary-button color at 1.6 thickness.
            var xaml =
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='TextBox'>" +
                  "<Border x:Name='bd' Background='{TemplateBinding Background}' " +
                  "BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' " +
                  "CornerRadius='" + 8 + "' SnapsToDevicePixels='True'>" +
                    "<ScrollViewer x:Name='PART_ContentHost' Focusable='False' Margin='{TemplateBinding Padding}' " +
                    "VerticalAlignment='" + (multi ? "Stretch" : "Center") + "' HorizontalScrollBarVisibility='Hidden' " +
                    "VerticalScrollBarVisibility='" + (multi ? "Auto" : "Hidden") + "'/>" +
                  "</Border>" +
                  "<ControlTemplate.Triggers>" +
                    "<Trigger Property='IsKeyboardFocused' Value='True'>" +
                      "<Setter TargetName='bd' Property='BorderBrush' Value='" +
                      Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioHex + "'/>" +
                      "<Setter TargetName='bd' Property='BorderThickness' Value='1.6'/>" +
                    "</Trigger>" +
                  "</ControlTemplate.Triggers>" +
                "</ControlTemplate>";
            // The theme hex is baked into the string, so each cached template keeps the color it
            // had when it was first parsed.
            var tpl = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
            if (multi) _tplCaixaMulti = tpl; else _tplCaixa = tpl;
            return tpl;
        }

        /// <summary>Caixa de texto do diálogo: fundo claro, borda tênue e, no
        /// foco, borda na cor do botão primário.</summary>
        private TextBox _CaixaDialogo(string texto, double altura = 30, bool multi = false)
        {
            // A null text becomes an empty box; multi turns on Return, Tab and wrapping and aligns
            // the content to the top.
            var tb = new TextBox { Text = texto ?? "", FontSize = 12, FontFamily = M_FONTE,
                MinHeight = altura, Background = Artemis.FrontEnd.Shared.ArtemisTheme.InputFundoBrush,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.InputTextoBrush,
                BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.InputBordaBrush,
                VerticalContentAlignment = multi ? VerticalAlignment.Top : VerticalAlignment.Center,
                Padding = new Thickness(8, 4, 8, 4),
                AcceptsReturn = multi, AcceptsTab = multi,
                TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap,
                VerticalScrollBarVisibility = multi ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden,
                Template = _TemplateCaixa(multi) };
            return tb;
        }

        // ==== Descartar alterações pendentes ====

        private void _PedirDescartar()
        {
            // With nothing pending no dialog is shown.
            int n = _edicao.AlteracoesParaLista().Count;
            if (n == 0) return;
            var painel = new StackPanel();
            painel.Children.Add(_TituloDialogo("Descartar as alterações?"));
            painel.Children.Add(_CorpoDialogo(n.ToString()
                + (n == 1 ? " alteração pendente volta" : " alterações pendentes voltam")
                + " a ser como está no projeto."));
            // The action closes the dialog before discarding, because the primary button does not
            // close it.
            painel.Children.Add(_RodapeDialogo("Descartar", () => { _FecharDialogo(); _DescartarConfirmado(); }));
            _AbrirDialogo(painel);
        }

        private void _DescartarConfirmado()
        {
            // The gesture release runs before Descartar, and its returned warning is applied only
            // after _DepoisDeEditar, which would otherwise clear it.
            string aviso = _SoltarGestosQueEsperavamFolha("descartar");
            _edicao.Descartar();
            _travarAoLer = null;
            _DesagrupadosVoltar();
            // If the selected sheet no longer exists after the discard, selection moves to the
            // first sheet, or to null when there is none.
            if (_chaveSel == null || _edicao.Prancha(_chaveSel) == null)
                _chaveSel = _PrimeiraPrancha()?.Chave;
            _DepoisDeEditar();
            // The footer is redrawn a second time because the warning was set after
            // _DepoisDeEditar had already drawn it.
            if (aviso != null) { _avisoTela = aviso; _AtualizarRodapeTelaNova(); }
        }

        // ==== Barra de desenho (vai no cabeçalho, ao lado das abas) ====

        private void _MontarBarraDeDesenho()
        {
            // Resets the drawing state each time the bar is built: weight 3, pattern "continua",
            // no temporary points and an empty button map.
            _pesoForma = 3;
            _padraoForma = "continua";
            _pontosTmp = new List<double[]>();
            _botoesFerramenta = new Dictionary<string, Border>();
            _barraDesenho = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Each entry is the tool key, the visible label and the icon data.
            foreach (var f in new[] {
                new[] { "selecionar", "Selecionar", IC_SEL },
                new[] { "linha", "Linha", IC_LINHA },
                new[] { "arco", "Curva", IC_CURVA },
                new[] { "circulo", "Círculo", IC_CIRC },
                new[] { "retangulo", "Retângulo", IC_RET },
                new[] { "triangulo", "Triângulo", IC_TRI },
                new[] { "poligono", "Polígono", IC_POLI },
                // sem tipos de região no projeto a hachura fica desabilitada
                new[] { "hachura", "Hachura", IC_HACH },
                // sem tipos de texto no projeto o texto fica desabilitado
                new[] { "texto", "Texto", IC_TXT },
                new[] { "apagar", "Apagar", ICONE_LIXEIRA }
            })
            {
                // When hatching is off, no hatch button is created at all and its key is absent
                // from _botoesFerramenta.
                if (f[0] == "hachura" && !EdicaoPranchas.HachuraLigada) continue;
                // With no snapshot or no types the lifted comparison against a null count is
                // false, so the button is created disabled; every other tool is always enabled.
                bool existe = f[0] == "hachura" ? _retrato?.TiposRegiao?.Count > 0
                    : f[0] == "texto" ? _retrato?.TiposTexto?.Count > 0 : true;
                // The foreach variable is scoped per iteration, so each click handler sees its own
                // tool key.
                var btn = _BotaoFerramentaDesenho(f[1], f[2], () => _EscolherFerramenta(f[0]), existe);
                _botoesFerramenta[f[0]] = btn;
                _barraDesenho.Children.Add(btn);
            }
            // Orto: clique alterna; o estado fica o tempo todo à vista na barra.
            _chipOrto = new Border { CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 3, 7, 3), Margin = new Thickness(4, 0, 3, 0),
                Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                Tag = "orto",
                ToolTip = "Orto (F8): só horizontal e vertical. Shift inverte enquanto segura" };
            _chipOrto.Child = new TextBlock { Text = "Orto", FontSize = 11, FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE };
            // Marked handled so the click does not also reach the header beneath.
            _chipOrto.MouseLeftButtonDown += (s, e) => { e.Handled = true; _AlternarOrto(); };
            _RefreshChipOrto();
            _barraDesenho.Children.Add(_chipOrto);
            // Both selections fall back to -1 when there is no snapshot or the list is empty.
            _tipoRegiaoSel = _retrato?.TiposRegiao?.FirstOrDefault()?.Id ?? -1;   // virgem: primeiro tipo
            _tipoTextoSel = _retrato?.TiposTexto?.FirstOrDefault()?.Id ?? -1;
            // When embedded, the bar is built but not attached to any header here.
            if (_embedded) return;
            try
            {
                // If the header Border or its Grid child is not found, the bar stays unattached.
                var cab = (_window?.FindName("headerBar") as System.Windows.Controls.Border)?.Child as System.Windows.Controls.Grid;
                if (cab == null) return;
                // a barra fica à esquerda, a uma pequena distância antes das abas
                _barraDesenho.HorizontalAlignment = HorizontalAlignment.Left;
                // Fixed 340-unit left offset; _AjustarBarraDeDesenho subtracts this margin when it
                // measures.
                _barraDesenho.Margin = new Thickness(340, 0, 0, 0);
                Grid.SetColumn(_barraDesenho, 0);
                cab.Children.Add(_barraDesenho);   // por último: desenhado por cima do grid de abas
                // Faixa larga → rótulos do lado do ícone; estreita → só ícone.
                cab.SizeChanged += (s, e) => _AjustarBarraDeDesenho();
            }
            catch { }
        }

        private void _AjustarBarraDeDesenho()
        {
            try
            {
                // Runs only for an attached, visible bar outside embedded mode, and only when the
                // tabs host is known.
                if (_barraDesenho == null || _hostAbasCabecalho == null || _embedded) return;
                if (!(_barraDesenho.Parent is FrameworkElement dono)) return;
                if (_barraDesenho.Visibility != Visibility.Visible) return;
                // UpdateLayout first so TranslatePoint uses current positions rather than
                // positions from before the resize.
                _hostAbasCabecalho.UpdateLayout();
                // The room for the bar is the tabs' x in the bar's parent, minus the bar's left
                // margin and an 8-unit gap; tabs at 900 leave 900 - 340 - 8 = 552.
                var limiteX = _hostAbasCabecalho.TranslatePoint(new Point(0, 0), dono).X
                              - _barraDesenho.Margin.Left - 8;
                // mede-se a barra inteira com rótulos e decide-se se eles cabem
                _PorRotulosNaBarra(true); _barraDesenho.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Example: desired width 900 minus margin 340 gives 560, more than 552, so the
                // labels are hidden and the bar becomes compact.
                var caberiaComRotulos = _barraDesenho.DesiredSize.Width - _barraDesenho.Margin.Left <= limiteX;
                _PorRotulosNaBarra(caberiaComRotulos);
                _barraCompacta = !caberiaComRotulos;
            }
            catch { }
        }

        private void _PorRotulosNaBarra(bool com)
        {
            foreach (var borda in _botoesFerramenta!.Values)
            {
                // Expects the icon at index 0 and the label at index 1; any other child shape is
                // skipped.
                if (!(borda.Child is StackPanel sp) || sp.Children.Count < 2) continue;
                sp.Children[1].Visibility = com ? Visibility.Visible : Visibility.Collapsed;
                if (sp.Children[0] is FrameworkElement ic)
                    ic.Margin = new Thickness(0, 0, com ? 4 : 0, 0);
                // Padding shrinks in compact mode so icon-only buttons stay narrow.
                borda.Padding = com ? new Thickness(7, 4, 8, 4) : new Thickness(5, 4, 5, 4);
            }
        }

        private Border _BotaoFerramentaDesenho(string rotulo, string icone, Action acao, bool existe)
        {
            // The icon is 16 units with a 1.4 stroke, drawn in the primary-button brush like the
            // label.
            var ico = _IconePath(icone, Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush, 16, 1.4);
            ico.Margin = new Thickness(0, 0, 4, 0); ico.VerticalAlignment = VerticalAlignment.Center;
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(ico);
            sp.Children.Add(new TextBlock { Text = rotulo, FontSize = 11, FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush, VerticalAlignment = VerticalAlignment.Center });
            // sem o tipo necessário no projeto a ferramenta existe mas fica desabilitada
            var borda = new Border { Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaSutilBrush, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(7, 4, 8, 4), Margin = new Thickness(0, 0, 3, 0),
                Cursor = System.Windows.Input.Cursors.Hand, ToolTip = rotulo,
                IsEnabled = existe, Opacity = existe ? 1 : 0.45,
                Tag = "ferramenta", Child = sp };
            // A disabled Border gets no mouse input in WPF, so the handler runs only for enabled
            // tools; marking it handled keeps the click from reaching the header.
            borda.MouseLeftButtonDown += (s, e) => { e.Handled = true; acao(); };
            return borda;
        }

        private void _EscolherFerramenta(string f)
        {
            // A half-drawn shape is discarded before the tool changes.
            _CancelarFormaEmCurso();                 // trocou a ferramenta no meio: o gesto some
            // Clicking the active tool again sets the tool to null, leaving no tool selected.
            _ferramenta = _ferramenta == f ? null : f;   // clicar de novo desliga
            // Any choice other than selection, including no tool, clears the selected shape and
            // the extra selected shapes.
            if (_ferramenta != "selecionar") { _formaSelId = null; _formasExtras?.Clear(); }
            // Only the active tool's button gets the active background; the rest go back to
            // transparent.
            foreach (var kv in _botoesFerramenta!)
                kv.Value.Background = kv.Key == _ferramenta
                    ? Artemis.FrontEnd.Shared.ArtemisTheme.NavAtivoFundoBrush : System.Windows.Media.Brushes.Transparent;
            _RefreshEstiloDesenho();
            _RenderFolha();
        }

        private Border _MontarHostEstilo()
        {
            // The style host starts collapsed; it is kept in _hostEstiloDesenho and returned so
            // the caller places it in the layout.
            var host = new Border { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 8) };
            _hostEstiloDesenho = host;
            return host;
        }

    }
}
