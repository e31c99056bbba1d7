using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.CriarVistas.Configuracao;
using Artemis.FrontEnd.CriarVistas.DetalhamentoConfig;
using Artemis.FrontEnd.CriarVistas.Pranchas;
using CriarVistas;
using Artemis.FrontEnd.DetalharVistasFE;
using Artemis.FrontEnd.Cotas;

namespace Artemis.FrontEnd.CriarVistas
{
    public partial class MainWindowCV
    {
        private void _ConectarBotoesJanela()
        {
            Button btnMin   = _window.FindName("btnMinimizar") as Button;
            Button btnClose = _window.FindName("btnFecharJanela") as Button;
            Button btnFecharBtn = _window.FindName("btnFechar") as Button;

            if (btnMin != null)
                btnMin.Click += (s, e) => _window.WindowState = WindowState.Minimized;

            // Lupa: InserirAntes injeta o botão de ajuda em runtime.
            Ajuda.BotaoAjudaJanela.InserirAntes(btnMin, () => _window, () => "cv");

            if (btnClose != null)
                btnClose.Click += (s, e) => _window.Close();

            if (btnFecharBtn != null)
                btnFecharBtn.Click += (s, e) => _window.Close();

            // Botão "Prosseguir" — depende da seção atual:
            // Configuracao → vai para Revisar
            // Detalhamento → fecha a janela; demais seções → expande.
            Button btnProsseguir = _window.FindName("btnProsseguir") as Button;
            if (btnProsseguir != null)
            {
                btnProsseguir.Click += (s, e) =>
                {
                    // The same button has three meanings depending on the section: from
                    // Configuracao it goes to review, from Detalhamento it closes, and elsewhere
                    // it expands the window.
                    if (_secaoAtual == "Configuracao")
                        _IrParaRevisao();
                    else if (_secaoAtual == "Detalhamento")
                        _window.Close();
                    else
                        _ExpandToFull();
                };
            }

            // ✅ Botão do rodapé da tela de Revisar — conclui o fluxo.
            Button btnCriarVistas = _window.FindName("btnCriarVistas") as Button;
            if (btnCriarVistas != null)
                btnCriarVistas.Click += (s, e) => _AoConcluir();
            // ✅ Botão "Criar Vistas e Detalhar" — Configuracao → Criar e Detalhar
            Button btnCriarVistasDetalhar = _window.FindName("btnCriarVistasDetalhar") as Button;
            if (btnCriarVistasDetalhar != null)
                btnCriarVistasDetalhar.Click += (s, e) =>
                {
                    // Cota pela quantidade de vistas selecionadas; sem autorização,
                    // não prossegue.
                    int nCv = VistasSelecionadasParaDetalhar.Count;
                    // The quota is checked only when something is selected; with zero views the
                    // flow goes on without asking. A refusal returns before any flag is set or
                    // detail deleted.
                    if (nCv > 0 && !CotaVistas.AutorizarDetalhar(nCv, _window))
                        return;
                    // Se marcado, apaga os detalhes das vistas selecionadas antes de fechar.
                    if (_DeveApagarDetalhesAntes())
                        _ApagarDetalhesAntesDeProsseguir();

                    // These two flags are set together so the caller sees exactly one outcome;
                    // cancelling sets them the other way round.
                    PedirDetalhamento = true;
                    CancelarVistas = false;

                    // Captura valores temporários ANTES de fechar a janela.
                    if (_detalhamentoConfigPage != null)
                    {
                        if (_detalhamentoConfigPage.ValoresTemporarios != null)
                        {
                            ConfigTemporaria = new ConfigTemporaria(
                                _detalhamentoConfigPage.ValoresTemporarios, null);
                        }
                        else
                        {
                            // Sem valores temporários: tenta resolver a config importada.
                            var resolvido = _detalhamentoConfigPage.ResolverConfigImportada();
                            if (resolvido != null)
                            {
                                ConfigTemporaria = new ConfigTemporaria(resolvido.Valores, null);
                                // The sidecar and the temporary directory are only set when an
                                // imported configuration was resolved, so the caller can use and
                                // clean them up after the window closes.
                                RvtSidecarImportado = resolvido.RvtSidecar;
                                _tmpDirImportado    = resolvido.TmpDirCleanup;
                            }
                        }
                    }

                    _window.Close();
                };

            Button btnCancelar = _window.FindName("btnCancelarVistas") as Button;
            if (btnCancelar != null)
                btnCancelar.Click += (s, e) =>
                {
                    CancelarVistas   = true;
                    PedirDetalhamento = false;
                    _window.Close();
                };
        }

        private bool _DeveApagarDetalhesAntes()
        {
            // A checkbox "Apagar detalhes antes" existe apenas no footer da tela
            // de Configuracao. Se ela não estiver marcada, comportamento padrão.
            CheckBox chk = _window?.FindName("chkApagarDetalhesCV") as CheckBox;
            // A missing checkbox or an indeterminate state counts as unchecked.
            return chk?.IsChecked == true;
        }

        private void _ApagarDetalhesAntesDeProsseguir()
        {
            try
            {
                var ids = _detalhamentoConfigPage?.ObterVistasSelecionadas();
                // A null or empty selection is a no-op, so nothing is deleted when the page is
                // missing.
                if (ids == null || ids.Count == 0)
                    return;
                DetalharVistasFE.ApagarDetalhesAction.Execute(_doc, ids);
            }
            catch (System.Exception ex)
            {
                DialogHelper.Aviso("RaltaTix",
                    "Falha ao apagar detalhes: " + ex.Message);
                // Continua o ciclo.
            }
        }

        private void _ConectarBotoesCompacto()
        {
            Button btnMin   = _window.FindName("btnMinCompact") as Button;
            Button btnClose = _window.FindName("btnCloseCompact") as Button;
            if (btnMin != null)
                btnMin.Click += (s, e) => _window.WindowState = WindowState.Minimized;
            Ajuda.BotaoAjudaJanela.InserirAntes(btnMin, () => _window, () => "cv");
            if (btnClose != null)
                btnClose.Click += (s, e) => _window.Close();
        }

        /// <summary>Conecta os eventos de clique nos botões da sidebar.</summary>
        private void _ConectarEventosSidebar()
        {
            Border navConfiguracao   = _window.FindName("navConfiguracao") as Border;
            Border navDetalhamento = _window.FindName("navDetalhamento") as Border;
            Border navPranchas    = _window.FindName("navPranchas")   as Border;

            // Passo 1 — CONFIGURAR
            if (navConfiguracao != null)
            {
                navConfiguracao.MouseLeftButtonDown += (s, e) => _TrocarSecao("Configuracao");

                // Hover discreto (só quando não ativo) — 10% branco é perceptível no
                // Light e ainda quieto no Dark.
                var fundoHover = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(26, 255, 255, 255));
                // Frozen so the single brush shared by both handlers cannot be changed later.
                fundoHover.Freeze();
                navConfiguracao.MouseEnter += (s, e) =>
                {
                    // The hover colour is applied only when the item is not active, so it never
                    // overwrites the active gradient.
                    if (_secaoAtual != "Configuracao")
                        navConfiguracao.Background = fundoHover;
                };
                navConfiguracao.MouseLeave += (s, e) =>
                {
                    if (_secaoAtual != "Configuracao")
                        navConfiguracao.Background = System.Windows.Media.Brushes.Transparent;
                };
            }

            // Passo 2 — REVISAR
            Border navRevisar = _window.FindName("navRevisar") as Border;
            if (navRevisar != null)
            {
                navRevisar.MouseLeftButtonDown += (s, e) =>
                {
                    // "Vistas e Detalhes" leva à revisão (mesmo destino do botão Prosseguir).
                    if (_secaoAtual == "Configuracao")
                        _IrParaRevisao();
                    else
                        _TrocarSecao("Detalhamento");
                };

                // Hover só quando não ativo (ativo mantém gradiente do tema)
                var fundoHoverRev = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(34, 255, 255, 255));
                navRevisar.MouseEnter += (s, e) =>
                {
                    // The Revisar item is active when the section is "Detalhamento", so the check
                    // uses that name.
                    if (_secaoAtual != "Detalhamento") navRevisar.Background = fundoHoverRev;
                };
                navRevisar.MouseLeave += (s, e) =>
                {
                    if (_secaoAtual != "Detalhamento") navRevisar.Background = System.Windows.Media.Brushes.Transparent;
                };
            }

            // Esconde navDetalhamento
            if (navDetalhamento != null) navDetalhamento.Visibility = Visibility.Collapsed;

            // Esconde seção Criar Pranchas
            if (navPranchas     != null) navPranchas.Visibility     = Visibility.Collapsed;
            StackPanel subnav = _window.FindName("subnavPranchas") as StackPanel;
            if (subnav != null) subnav.Visibility = Visibility.Collapsed;

            // Conecta os 3 itens da sub-navegação de pranchas
            Border navPrVistas     = _window.FindName("navPrVistas")     as Border;
            Border navPrAgrupar     = _window.FindName("navPrAgrupar")     as Border;
            Border navPrGerar      = _window.FindName("navPrGerar")      as Border;

            if (navPrVistas != null) navPrVistas.MouseLeftButtonDown += (s, e) =>
                _IrParaSecaoPranchas("Vistas");

            if (navPrAgrupar != null) navPrAgrupar.MouseLeftButtonDown += (s, e) =>
                _IrParaSecaoPranchas("Agrupar");

            if (navPrGerar != null) navPrGerar.MouseLeftButtonDown += (s, e) =>
                _IrParaSecaoPranchas("Gerar");
        }

        /// <summary>Navega para uma sub-seção de pranchas.</summary>
        private void _IrParaSecaoPranchas(string subSecao)
        {
            if (_pranchasPage == null) return;
            // Stored even when another section is active, so the highlight is right the next time
            // Pranchas is shown.
            _subSecaoPranchasAtiva = subSecao;   // preserva mesmo com seção Configuracao ativa
            _pranchasPage.IrParaSecao(subSecao);
            // Repaints with the current section, not with "Pranchas"; the sub-item is only
            // highlighted when Pranchas itself is active.
            _AtualizarVisualSidebar(_secaoAtual);
        }

        /// <summary>
        /// Troca a seção ativa: atualiza navegação + recarrega conteúdo + atualiza footer.
        /// </summary>
        private void _TrocarSecao(string secao)
        {
            // Detecta entrada em Configuracao: vinda de outra seção, OU snapshot das
            // escalas ainda não capturado.
            bool entrandoNaConfig = secao == "Configuracao"
                && (_secaoAtual != "Configuracao" || _fotoEscalasAoEntrar == null);
            _secaoAtual = secao;

            // The content is loaded before the sidebar, footer and header are updated, and the
            // Pranchas sub-section is read afterwards from the page that was just loaded.
            _CarregarConteudo(secao);

            // Preserva o último estado (Vistas/Agrupar/Gerar) quando o usuário entra em Pranchas,
            // independente se veio via navegação principal ou via subnav recolhido.
            if (secao == "Pranchas" && _pranchasPage != null)
            {
                // Only the three menu sub-sections are remembered; Layout and Editor map back to
                // Agrupar because they have no sidebar item of their own, and any other value
                // keeps the previous choice.
                string sub = _pranchasPage.GetSecaoAtiva();
                if (sub == "Vistas" || sub == "Agrupar" || sub == "Gerar")
                    _subSecaoPranchasAtiva = sub;
                // Editor / Layout são seções transitórias — mantém o último Menu ativo.
                else if (sub == "Layout" || sub == "Editor")
                    _subSecaoPranchasAtiva = "Agrupar";
            }

            // Quando o usuário volta pra Config, reset da flag de execução e
            // nova assinatura da configuração.
            if (secao == "Configuracao")
            {
                // Each entry into Configuracao clears the executed flag and records the
                // configuration signature at that moment, so later changes can be compared against
                // it.
                _configExecutada     = false;
                _assinaturaAoEntrar  = _configuracaoPage != null
                    ? _configuracaoPage.Assinatura()
                    : null;

                // Snapshot das escalas ao entrar.
                // PRIORIDADE: 1) FotoEscalasRestaurar (fornecido ao reabrir);
                // 2) leitura atual das áreas da config.
                if (entrandoNaConfig)
                {
                    // A snapshot supplied on reopening wins over reading the areas, and it is
                    // cleared after use so later entries read the areas instead.
                    if (FotoEscalasRestaurar != null)
                    {
                        _fotoEscalasAoEntrar    = FotoEscalasRestaurar;
                        FotoEscalasRestaurar    = null;     // consume — só na primeira entrada
                    }
                    else
                    {
                        try
                        {
                            _fotoEscalasAoEntrar = _configuracaoPage != null
                                ? RegraCheckVista.FotoEscalas(_configuracaoPage.Areas)
                                : null;
                        }
                        catch (Exception ex)
                        {
                            // A failed capture leaves the snapshot null, which makes the next
                            // click on Configuracao count as a new entry and try again.
                            _fotoEscalasAoEntrar = null;   // não conseguimos capturar — segue sem restauro
                            DiagVistas.Erro("FotoEscalas", ex);
                        }
                    }
                }
            }

            _AtualizarVisualSidebar(secao);
            _AtualizarRodape(secao);
            _AtualizarCabecalho(secao);
        }

        /// <summary>Título e subtítulo grandes da janela por seção.</summary>
        private void _AtualizarCabecalho(string secao)
        {
            TextBlock hdrTitulo    = _window.FindName("hdrTitulo")    as TextBlock;
            TextBlock hdrSubtitulo = _window.FindName("hdrSubtitulo") as TextBlock;
            // Without the title block nothing is changed, including the subtitle.
            if (hdrTitulo == null) return;

            if (secao == "Detalhamento")
            {
                hdrTitulo.Text = "Vistas Criadas";
                if (hdrSubtitulo != null)
                    hdrSubtitulo.Text = "Confira as vistas criadas • renomeie ou elimine o que nao for usar.";
            }
            else
            {
                hdrTitulo.Text = "Criar Vistas de Detalhamento";
                if (hdrSubtitulo != null)
                    hdrSubtitulo.Text = "Configure suas vistas selecionando áreas, ambientes e detalhes.";
            }
        }

        /// <summary>Mostra o footer correto conforme a seção ativa.</summary>
        private void _AtualizarRodape(string secao)
        {
            FrameworkElement footer1 = _window.FindName("pnlFooterConfig")      as FrameworkElement;
            FrameworkElement footer2 = _window.FindName("pnlFooterDetalhamento") as FrameworkElement;
            // Both footers are required; if either is missing, neither visibility nor the row
            // height is changed.
            if (footer1 == null || footer2 == null) return;

            // Row 2 is the footer row: it shrinks to 0 for Pranchas and Splash, and is 56 px for
            // every other section.
            if (_rightGrid != null && _rightGrid.RowDefinitions.Count >= 3)
            {
                bool semRodape = secao == "Pranchas" || secao == "Splash";
                _rightGrid.RowDefinitions[2].Height = semRodape ? new GridLength(0) : new GridLength(56);
            }

            // Splash still shows footer 1 even though its row height is 0.
            if (secao == "Detalhamento")
            {
                footer1.Visibility = Visibility.Collapsed;
                footer2.Visibility = Visibility.Visible;
            }
            else if (secao == "Pranchas")
            {
                footer1.Visibility = Visibility.Collapsed;
                footer2.Visibility = Visibility.Collapsed;
            }
            else   // demais seções usam o footer 1
            {
                footer1.Visibility = Visibility.Visible;
                footer2.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Destaca o item ativo na sidebar.
        ///
        /// Tema:
        ///   • inativo: fundo transparente; título na cor de destaque do tema,
        ///              descrição #C8BADC.
        ///   • ativo:   gradiente HORIZONTAL da esquerda pra direita com alpha
        ///              decrescente (tom varia entre Dark e Light), borda esquerda
        ///              3px... 4px #6FB3FF e texto branco.
        /// </summary>
        private void _AtualizarVisualSidebar(string secao)
        {
            bool escuro = ArtemisTheme.IsEscuro;

            var fgInativo   = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(200, 186, 220));  // #C8BADC
            var fgAtivo     = ArtemisTheme.AccentBrush;

            // Fundo do item ativo: gradiente HORIZONTAL da esquerda pra direita,
            // com alpha decrescente.
            byte r0 = escuro ? (byte)20  : (byte)30;
            byte g0 = escuro ? (byte)100 : (byte)80;
            byte b0 = escuro ? (byte)190 : (byte)160;
            var fundoAtivo = new System.Windows.Media.LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0.5),
                EndPoint   = new System.Windows.Point(1, 0.5)
            };
            fundoAtivo.GradientStops.Add(new System.Windows.Media.GradientStop(
                System.Windows.Media.Color.FromArgb(255, r0, g0, b0), 0.0));
            fundoAtivo.GradientStops.Add(new System.Windows.Media.GradientStop(
                System.Windows.Media.Color.FromArgb(128, r0, g0, b0), 0.6));
            fundoAtivo.GradientStops.Add(new System.Windows.Media.GradientStop(
                System.Windows.Media.Color.FromArgb(  0, r0, g0, b0), 1.0));
            fundoAtivo.Freeze();
            var borderAcv = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(111, 179, 255));  // #6FB3FF (estático)

            // ── Itens principais ──────────────────────────────────────────
            string[] ids1 = { "navConfiguracao", "navRevisar", "navDetalhamento", "navPranchas" };
            foreach (string id in ids1)
            {
                if (!(_window.FindName(id) is Border nav)) continue;
                nav.Background       = System.Windows.Media.Brushes.Transparent;
                nav.BorderBrush      = System.Windows.Media.Brushes.Transparent;
                // Inactive items keep the 4 px left border, only transparent, so the layout does
                // not shift when an item becomes active.
                nav.BorderThickness  = new Thickness(4, 0, 0, 0);

                // Styling expects a StackPanel with a title first and a description second; items
                // with fewer than two children keep their colours.
                if (nav.Child is StackPanel sp && sp.Children.Count > 1)
                {
                    // Inactive titles use the theme accent colour; the fgAtivo name refers to that
                    // accent, not to the active state.
                    if (sp.Children[0] is TextBlock lbl)  lbl.Foreground  = fgAtivo;
                    if (sp.Children[1] is TextBlock desc) desc.Foreground = fgInativo;
                }
            }

            // Ativo: gradiente LR + borda esquerda azul + texto branco
            string idAtivo = secao == "Detalhamento" ? "navRevisar" : ("nav" + secao);
            if (_window.FindName(idAtivo) is Border navAtivo)
            {
                navAtivo.Background  = fundoAtivo;
                navAtivo.BorderBrush = borderAcv;
                navAtivo.BorderThickness = new Thickness(4, 0, 0, 0);
                if (navAtivo.Child is StackPanel spAtivo && spAtivo.Children.Count > 1)
                {
                    var whiteBrush = System.Windows.Media.Brushes.White;
                    if (spAtivo.Children[0] is TextBlock lblA)  lblA.Foreground  = whiteBrush;
                    if (spAtivo.Children[1] is TextBlock descA) descA.Foreground = whiteBrush;
                }
            }

            // Subnav de Pranchas — mesma lógica
            if (_window.FindName("subnavPranchas") is StackPanel subnav)
                subnav.Visibility = secao == "Pranchas" ? Visibility.Visible : Visibility.Collapsed;

            string[] idsSub = { "navPrVistas", "navPrAgrupar", "navPrGerar" };
            foreach (string id in idsSub)
            {
                if (!(_window.FindName(id) is Border nav)) continue;
                nav.Background       = System.Windows.Media.Brushes.Transparent;
                nav.BorderBrush      = System.Windows.Media.Brushes.Transparent;
                nav.BorderThickness  = new Thickness(4, 0, 0, 0);

                if (nav.Child is StackPanel sp && sp.Children.Count > 1)
                {
                    if (sp.Children[0] is TextBlock lbl)  lbl.Foreground  = fgAtivo;
                    if (sp.Children[1] is TextBlock desc) desc.Foreground = fgInativo;
                }
            }

            if (secao == "Pranchas")
            {
                // Relies on _subSecaoPranchasAtiva holding Vistas, Agrupar or Gerar; any other
                // value matches no item.
                string idAtivoSub = "navPr" + _subSecaoPranchasAtiva;
                if (_window.FindName(idAtivoSub) is Border navAtivoSub)
                {
                    navAtivoSub.Background  = fundoAtivo;
                    navAtivoSub.BorderBrush = borderAcv;
                    navAtivoSub.BorderThickness = new Thickness(4, 0, 0, 0);
                    if (navAtivoSub.Child is StackPanel spAtivoSub && spAtivoSub.Children.Count > 1)
                    {
                        var whiteBrush = System.Windows.Media.Brushes.White;
                        if (spAtivoSub.Children[0] is TextBlock lblA)  lblA.Foreground  = whiteBrush;
                        if (spAtivoSub.Children[1] is TextBlock descA) descA.Foreground = whiteBrush;
                    }
                }
            }
        }
    }
}
