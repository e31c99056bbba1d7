/*
 * Builds the configuration tab of the material-list window as a WPF element tree. The outer
 * two-row grid holds a scrollable two-column card grid, with cards for the capture band, naming
 * tools, PDF background, PDF style, and list options loaded from ListaMateriaisConfigManager. The
 * loaded config object is stored in _cfgLM and captured by the radio, checkbox and text-box
 * handlers, which write into it directly. Only the link checkboxes and the bar-length box call
 * SalvarConfigLm. The dictionary button saves nd to the history database before opening its
 * dialog, then reloads nd's dictionaries from the database afterwards.
 */
using System.Linq;

namespace Artemis.FrontEnd.ListaMateriais
{
    public partial class MainWindowLM
    {
        /// <summary>
        /// Creates new controls on every call and returns the outer grid without attaching it
        /// anywhere, so the caller decides where it is placed.
        /// </summary>
        private System.Windows.UIElement _BuildConfigNovo()
        {
            // Bar length is formatted and parsed with the invariant culture, so the text always
            // uses a dot as the decimal separator; for example, 6.5 is shown as "6.5", not "6,5".
            var ptInv = System.Globalization.CultureInfo.InvariantCulture;
            var ptBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

            // ================= LAYOUT EM COLUNA ESQUERDA → DIREITA =================
            var config = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(22, 12, 22, 14) };
            // Row 0 sizes to its content, and row 1 takes the remaining height; that bounded
            // height is what lets the scroll viewer placed there actually scroll.
            config.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            config.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            var faixaCapPanel = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(7, 0, 7, 0) };
            System.Windows.Controls.Grid.SetRow(faixaCapPanel, 0);
            config.Children.Add(faixaCapPanel);

            // Card grid with two equal star columns and six auto-height rows; cards use rows 0 to
            // 5, and full-width cards span both columns.
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            // Six rows match the highest row index used below (5, the links card); a card placed
            // at row 6 would need another definition, otherwise WPF puts it in the last row with
            // the links card.
            for (int i = 0; i < 6; i++)
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });

            // Local helper that sets row, column and column span on an element and adds it to the
            // captured card grid.
            void Card(System.Windows.UIElement el, int linha, int coluna, int span)
            {
                System.Windows.Controls.Grid.SetRow(el, linha);
                System.Windows.Controls.Grid.SetColumn(el, coluna);
                System.Windows.Controls.Grid.SetColumnSpan(el, span);
                grid.Children.Add(el);
            }

            // Faixa de captura — ocupa as duas colunas no topo.
            Card(_CardFaixaCaptura(), 0, 0, 2);

            // ---- Nomenclatura (parametros/regras/dicionario) ----
            var nomePanel = new System.Windows.Controls.StackPanel();
            var rowNomes = new System.Windows.Controls.WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The button factories return a wrapper whose Child is the real Button; each handler
            // below is attached only when that pattern match succeeds, otherwise the click does
            // nothing.
            var btnDic = _MakeButton("Dicionario", "#3B82F6");
            var btnPara = _BotaoOutline("Parametros Nomes", "#7355C8");
            var btnRegras = _BotaoOutline("Regras (auto-preencher)", "#7355C8");
            btnDic.Margin = new System.Windows.Thickness(0, 0, 8, 8);
            btnPara.Margin = new System.Windows.Thickness(0, 0, 8, 8);
            btnRegras.Margin = new System.Windows.Thickness(0, 0, 0, 8);
            rowNomes.Children.Add(btnDic);
            rowNomes.Children.Add(btnPara);
            rowNomes.Children.Add(btnRegras);
            // Regras de auto-preenchimento dos nomes: a engine esta EM DESENVOLVIMENTO —
            // a feature inteira fica dormente. Botao oculto+desabilitado aqui e neutralizado no clique.
            btnRegras.IsEnabled = false;
            btnRegras.Visibility = System.Windows.Visibility.Collapsed;
            nomePanel.Children.Add(rowNomes);
            // Saving nd before the dialog opens means the current element's names are in the
            // database when the dialog shows it.
            if (btnDic.Child is System.Windows.Controls.Button bdic) bdic.Click += (_, _) =>
            {
                ListaMateriaisCore.HistoricoDBManager.SalvarElemento(nd);
                var win = new Artemis.FrontEnd.ListaMateriaisViews.HistoricoDB { Owner = _win };
                win.ShowDialog();
                try
                {
                    // Only the reload is inside the try, so a database read failure becomes a
                    // warning box instead of an unhandled exception.
                    var histCarregado = ListaMateriaisCore.HistoricoDBManager.Carregar();
                    // An empty database leaves nd's current dictionaries untouched and only shows
                    // a hint.
                    if (histCarregado.Count > 0)
                    {
                        // Replaces nd's dictionaries with fresh copies of the loaded data.
                        nd.Descricao = new System.Collections.Generic.Dictionary<string, string>(histCarregado);
                        // Every description key gets a color entry, with a null from ObterCor
                        // stored as "".
                        nd.Cor = new System.Collections.Generic.Dictionary<string, string>(
                            nd.Descricao.Keys.ToDictionary(k => k, k => ListaMateriaisCore.HistoricoDBManager.ObterCor(k) ?? ""));
                        // DescricaoOriginal is a separate copy of the loaded descriptions, so
                        // later edits to Descricao do not alter it.
                        nd.DescricaoOriginal = new System.Collections.Generic.Dictionary<string, string>(nd.Descricao);
                        System.Windows.MessageBox.Show(
                            $"✅ {histCarregado.Count} elementos carregados direto do banco de dados.",
                            "Banco de Dados", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(
                            "Banco de dados vazio. Preencha os nomes e use \"Salvar\" para registrar novos elementos.",
                            "Banco de Dados", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    }
                }
                catch (System.Exception exDb)
                {
                    System.Windows.MessageBox.Show("Erro ao carregar o banco de dados: " + exDb.Message,
                        "Banco de Dados", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            };
            if (btnPara.Child is System.Windows.Controls.Button bpara) bpara.Click += (_, _) =>
            {
                var win = new Artemis.FrontEnd.ListaMateriaisViews.ParametrosNomes { Owner = _win };
                win.ShowDialog();
            };
            if (btnRegras.Child is System.Windows.Controls.Button brul) brul.Click += (_, _) =>
            {
                System.Windows.MessageBox.Show(
                    "As regras de auto-preenchimento dos nomes estão em desenvolvimento " +
                    "e serão liberadas em uma próxima versão.",
                    "Artemis — Regras", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            };

            // The naming card sits in row 1 and spans both columns.
            Card(_CardConfig('\uE8A5', "Nomenclatura", nomePanel), 1, 0, 2);

            // ---- Fundo PDF (papel timbrado) — LINHA 2, coluna esquerda ----
            var fundoPanel = new System.Windows.Controls.StackPanel();
            // The label text comes from FundoPdfManager and is re-read after choosing or
            // resetting, so it always shows what the manager reports rather than the raw file
            // name.
            var lblFundoAtual = new System.Windows.Controls.TextBlock
            {
                Text = ListaMateriaisCore.FundoPdfManager.DescricaoFundoAtual(),
                FontSize = 11,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                Margin = new System.Windows.Thickness(0, 0, 0, 8),
                TextWrapping = System.Windows.TextWrapping.Wrap
            };
            fundoPanel.Children.Add(lblFundoAtual);
            var fundoBtns = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var btnEscolherPdf = _MakeButton("Escolher PDF...", "#3B82F6");
            var btnRestaurarPdf = _BotaoOutline("Restaurar Padrao", "#8B99A8");
            btnEscolherPdf.Margin = new System.Windows.Thickness(0, 0, 8, 0);
            fundoBtns.Children.Add(btnEscolherPdf);
            fundoBtns.Children.Add(btnRestaurarPdf);
            fundoPanel.Children.Add(fundoBtns);
            if (btnEscolherPdf.Child is System.Windows.Controls.Button bpdf) bpdf.Click += (_, _) =>
            {
                try
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog
                    {
                        Filter = "PDF (*.pdf)|*.pdf",
                        Title = "Escolha o PDF de fundo (padrao de formatacao)"
                    };
                    // ShowDialog returns bool?, so comparing with true treats both cancel (false)
                    // and null as "do nothing".
                    if (dlg.ShowDialog() == true)
                    {
                        // The path is saved through the manager first; if that throws, the catch
                        // below shows the warning and the label keeps its previous text.
                        ListaMateriaisCore.FundoPdfManager.SalvarCaminhoCustomizado(dlg.FileName); var destino = dlg.FileName;
                        lblFundoAtual.Text = ListaMateriaisCore.FundoPdfManager.DescricaoFundoAtual();
                        System.Windows.MessageBox.Show(
                            "Fundo definido: " + destino + "\nEle sera usado apenas nos relatorios PDF de Lista de Materiais.",
                            "Fundo PDF", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    }
                }
                catch (System.Exception ex)
                {
                    System.Windows.MessageBox.Show("Nao foi possivel definir o PDF de fundo: " + ex.Message,
                        "Fundo PDF", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            };
            if (btnRestaurarPdf.Child is System.Windows.Controls.Button brp) brp.Click += (_, _) =>
            {
                // Resets the stored background and then refreshes the label from the manager.
                ListaMateriaisCore.FundoPdfManager.ResetarParaPadrao();
                lblFundoAtual.Text = ListaMateriaisCore.FundoPdfManager.DescricaoFundoAtual();
                System.Windows.MessageBox.Show("Fundo restaurado para o ArtemisListaDeMateriais.pdf da instalacao.",
                    "Fundo PDF", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            };
            // The background card takes row 2, left column only.
            Card(_CardConfig('\uE8B9', "Fundo PDF (papel timbrado)", fundoPanel), 2, 0, 1);

            // ---- Estilo do PDF (cores e fonte da tabela) — LINHA 2, coluna direita ----
            var estiloPanel = new System.Windows.Controls.StackPanel();
            estiloPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Cores e fonte da tabela do relatorio, com previa ao vivo do PDF.",
                FontSize = 11.5,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 12)
            });
            var btnEstiloPdf = _MakeButton("Personalizar estilo do PDF...", "#3B82F6");
            btnEstiloPdf.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            // Opening the style window is inside a try, so a failure while creating or showing it
            // is reported as a warning.
            if (btnEstiloPdf.Child is System.Windows.Controls.Button bestilo) bestilo.Click += (_, _) =>
            {
                try
                {
                    var win = new Artemis.FrontEnd.ListaMateriaisViews.JanelaEstiloPdf { Owner = _win };
                    win.ShowDialog();
                }
                catch (System.Exception ex)
                {
                    System.Windows.MessageBox.Show("Nao foi possivel abrir o estilo do PDF: " + ex.Message,
                        "Estilo do PDF", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            };
            estiloPanel.Children.Add(btnEstiloPdf);
            // The style card takes row 2, right column, beside the background card.
            Card(_CardConfig('\uE790', "Estilo do PDF (cores e fonte)", estiloPanel), 2, 1, 1);

            // ================= Config: toda a configuracao em CATEGORIAS =================
            var cfgLM = _cfgLM = ListaMateriaisCore.ListaMateriaisConfigManager.Carregar();

            // ---- Modo das secoes
            var modoPanel = new System.Windows.Controls.StackPanel();
            // The third argument is the group name; radios sharing "ModoSecoes" are mutually
            // exclusive, and the initial check comes from the loaded mode.
            var rbPorPav = _Radio("Apenas por pavimento (detalhado, sem total)",
                cfgLM.ModoSecoes == ListaMateriaisCore.ModoSecoes.ApenasPavimento, "ModoSecoes");
            var rbPavTotal = _Radio("Por pavimento + Total geral consolidado",
                cfgLM.ModoSecoes == ListaMateriaisCore.ModoSecoes.PavimentoComTotal, "ModoSecoes");
            var rbApTotal = _Radio("Apenas Total geral (sem detalhar)",
                cfgLM.ModoSecoes == ListaMateriaisCore.ModoSecoes.ApenasTotal, "ModoSecoes");
            modoPanel.Children.Add(rbPorPav);
            modoPanel.Children.Add(rbPavTotal);
            modoPanel.Children.Add(rbApTotal);
            Card(_CardConfig('\uE713', "Como gerar", modoPanel), 3, 0, 1);

            // ---- Layout do documento
            var laPanel = new System.Windows.Controls.StackPanel();
            // The "Layout" group is separate from the section-mode group, so one choice in each
            // group can be checked at the same time.
            var rbLaySeparado = _Radio("Separado por pavimento (PDF: pagina / Excel: aba)",
                cfgLM.ModoLayoutPavimentos == ListaMateriaisCore.ModoLayoutPavimentos.Separado, "Layout");
            var rbLayContinuo = _Radio("Tudo inteiro com faixa colorida separando",
                cfgLM.ModoLayoutPavimentos == ListaMateriaisCore.ModoLayoutPavimentos.Continuo, "Layout");
            // The initial state comes from MostrarCategoria; the handlers further down write it
            // back.
            var chkMostrarCat = _Check("Mostrar categorias com faixa (Tubos, Conexoes, ...)", cfgLM.MostrarCategoria);
            chkMostrarCat.Margin = new System.Windows.Thickness(0, 6, 0, 0);
            laPanel.Children.Add(rbLaySeparado);
            laPanel.Children.Add(rbLayContinuo);
            laPanel.Children.Add(chkMostrarCat);
            Card(_CardConfig('\uE8A1', "Layout do documento", laPanel), 3, 1, 1);

            // ---- Tubos — como mostrar
            var tubosPanel = new System.Windows.Controls.StackPanel();
            // Radios in the "ModoTubos" group select how pipe quantities are shown, initialised
            // from ModoTubos.
            var rbTuboM = _Radio("Em metros (ex: 6,10m)", cfgLM.ModoTubos == ListaMateriaisCore.ModoTubos.Metros, "ModoTubos");
            var rbTuboB = _Radio("Em barras (ex: 1 Barra)", cfgLM.ModoTubos == ListaMateriaisCore.ModoTubos.Barras, "ModoTubos");
            var rbTuboA = _Radio("Ambos (ex: 6,10m / 1 Barra)", cfgLM.ModoTubos == ListaMateriaisCore.ModoTubos.Ambos, "ModoTubos");
            tubosPanel.Children.Add(rbTuboM);
            tubosPanel.Children.Add(rbTuboB);
            tubosPanel.Children.Add(rbTuboA);
            var barraRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 6, 0, 0) };
            barraRow.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Tamanho da barra:",
                FontSize = 11,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                Margin = new System.Windows.Thickness(0, 0, 6, 0)
            });
            // The "0.#" format shows at most one decimal: 6.0 shows as "6", 6.5 as "6.5", and 6.04
            // as "6", which is saved back as 6 once the box loses focus.
            var txtBarra = new System.Windows.Controls.TextBox
            {
                Width = 56,
                FontSize = 12,
                TextAlignment = System.Windows.TextAlignment.Center,
                Text = cfgLM.TamanhoBarra.ToString("0.#", ptInv)
            };
            barraRow.Children.Add(txtBarra);
            barraRow.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "metros (padrao 6m)",
                FontSize = 10,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                Margin = new System.Windows.Thickness(6, 0, 0, 0)
            });
            tubosPanel.Children.Add(barraRow);
            // The pipes card spans both columns in row 4.
            Card(_CardConfig('\uE9D9', "Tubos — como mostrar", tubosPanel), 4, 0, 2);

            // ---- Vinculos (Revit e IFC)
            var vincPanel = new System.Windows.Controls.StackPanel();
            vincPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Soma na lista os elementos dos vinculos carregados (Revit e IFC). O material de cada instancia conta uma vez — pavimento-tipo repetido conta N vezes.",
                FontSize = 11.5,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 10)
            });
            // The initial check comes from IncluirVinculos; the handlers further down also enable
            // or dim the per-link panel.
            var chkVinculos = _Check("Incluir os elementos dos vinculos na lista", cfgLM.IncluirVinculos);
            vincPanel.Children.Add(chkVinculos);
            var painelQuais = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(24, 8, 0, 0) };
            var lblQuais = new System.Windows.Controls.TextBlock
            {
                Text = "Quais vinculos entram (nenhum marcado = todos):",
                FontSize = 11,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                Margin = new System.Windows.Thickness(0, 0, 0, 6)
            };
            painelQuais.Children.Add(lblQuais);
            // The checkbox list is also stored in _checksVinc so other members of the class can
            // reach the same checkboxes.
            var checksVinc = _checksVinc = new System.Collections.Generic.List<System.Windows.Controls.CheckBox>();
            try
            {
                // Without an active document, an empty list is used, which leads to the "no links"
                // message instead of an error.
                var docLm = _uidoc?.Document;
                var vincLm = docLm != null
                    ? ListaMateriaisCore.ColetorComVinculos.ListarVinculos(docLm)
                    : new System.Collections.Generic.List<ListaMateriaisCore.VinculoInfo>();
                // With zero links the message is added and the loop below adds nothing.
                if (vincLm.Count == 0)
                    painelQuais.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = "Este projeto nao tem vinculos carregados.",
                        FontSize = 11,
                        FontStyle = System.Windows.FontStyles.Italic,
                        Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush
                    });
                foreach (var v in vincLm)
                {
                    // A null link name becomes "", and that same string is matched against
                    // VinculosSelecionados and stored in Tag.
                    var nomeV = v.Nome ?? "";
                    // The label adds markers to the name; for example, an unloaded IFC link called
                    // "A" reads "A   [IFC]   [descarregado]".
                    var rotulo = nomeV + (v.EhIfc ? "   [IFC]" : "") + (v.Carregado ? "" : "   [descarregado]");
                    var chk = _Check(rotulo,
                        cfgLM.VinculosSelecionados != null && cfgLM.VinculosSelecionados.Contains(nomeV));
                    // Tag keeps the bare name without the label markers.
                    chk.Tag = nomeV;
                    chk.Margin = new System.Windows.Thickness(0, 0, 0, 3);
                    // Unloaded links are shown disabled but still go into checksVinc, and their
                    // check state still comes from the saved selection.
                    if (!v.Carregado) chk.IsEnabled = false;
                    checksVinc.Add(chk);
                    painelQuais.Children.Add(chk);
                }
            }
            catch (System.Exception exVinc)
            {
                // The error is logged and a message is shown; any checkboxes added before the
                // exception stay in the panel and in checksVinc.
                _LogErroLM(exVinc);
                painelQuais.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Nao foi possivel listar os vinculos deste projeto.",
                    FontSize = 11,
                    Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush
                });
            }
            // The initial enabled state and opacity mirror IncluirVinculos; the Checked and
            // Unchecked handlers of chkVinculos keep the same pair of values in sync afterwards.
            painelQuais.IsEnabled = cfgLM.IncluirVinculos;
            painelQuais.Opacity = cfgLM.IncluirVinculos ? 1 : 0.45;
            vincPanel.Children.Add(painelQuais);
            // The links card is the last row (5) and spans both columns.
            Card(_CardConfig('\uE71B', "Vinculos (Revit e IFC)", vincPanel), 5, 0, 2);

            // ---- Eventos
            rbPorPav.Checked += (_, _) => cfgLM.ModoSecoes = ListaMateriaisCore.ModoSecoes.ApenasPavimento;
            rbPavTotal.Checked += (_, _) => cfgLM.ModoSecoes = ListaMateriaisCore.ModoSecoes.PavimentoComTotal;
            rbApTotal.Checked += (_, _) => cfgLM.ModoSecoes = ListaMateriaisCore.ModoSecoes.ApenasTotal;
            rbTuboM.Checked += (_, _) => cfgLM.ModoTubos = ListaMateriaisCore.ModoTubos.Metros;
            rbTuboB.Checked += (_, _) => cfgLM.ModoTubos = ListaMateriaisCore.ModoTubos.Barras;
            rbTuboA.Checked += (_, _) => cfgLM.ModoTubos = ListaMateriaisCore.ModoTubos.Ambos;
            rbLaySeparado.Checked += (_, _) => cfgLM.ModoLayoutPavimentos = ListaMateriaisCore.ModoLayoutPavimentos.Separado;
            rbLayContinuo.Checked += (_, _) => cfgLM.ModoLayoutPavimentos = ListaMateriaisCore.ModoLayoutPavimentos.Continuo;
            chkMostrarCat.Checked += (_, _) => cfgLM.MostrarCategoria = true;
            chkMostrarCat.Unchecked += (_, _) => cfgLM.MostrarCategoria = false;
            // Toggling the include flag also enables or dims the link list, using the same 1 and
            // 0.45 opacities as the initial setup.
            chkVinculos.Checked += (_, _) => { cfgLM.IncluirVinculos = true; painelQuais.IsEnabled = true; painelQuais.Opacity = 1; };
            chkVinculos.Unchecked += (_, _) => { cfgLM.IncluirVinculos = false; painelQuais.IsEnabled = false; painelQuais.Opacity = 0.45; };
            foreach (var chk in checksVinc)
            {
                // Each link checkbox saves the configuration on every change in either direction.
                chk.Checked += (_, _) => SalvarConfigLm();
                chk.Unchecked += (_, _) => SalvarConfigLm();
            }
            // Tamanho da barra: grava ao sair (ou Enter).
            txtBarra.LostFocus += (_, _) =>
            {
                // Commas become dots, so "6,5" and "6.5" both parse as 6.5; text that does not
                // parse, zero, or a negative value falls back to 6.0, so "abc" or "-2" gives 6.
                if (!double.TryParse((txtBarra.Text ?? "").Replace(",", "."), System.Globalization.NumberStyles.Float,
                        ptInv, out var v) || v <= 0)
                    v = 6.0;
                cfgLM.TamanhoBarra = v;
                // Rewrites the box in the normalized "0.#" form, so the user sees the value that
                // was stored.
                txtBarra.Text = v.ToString("0.#", ptInv);
                SalvarConfigLm();
            };
            // Enter is marked handled and focus moves to btnSalvar, which makes the box lose focus
            // and run the save handler; if btnSalvar is null, nothing happens and the value is
            // saved only when focus leaves another way.
            txtBarra.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; btnSalvar?.Focus(); } };

            // The card grid goes inside a vertical auto scroll viewer placed in the star-sized row
            // 1, so the cards scroll while row 0 stays fixed.
            var scrollRight = new System.Windows.Controls.ScrollViewer
            {
                Content = grid,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                Padding = new System.Windows.Thickness(0, 4, 4, 0)
            };
            System.Windows.Controls.Grid.SetRow(scrollRight, 1);
            config.Children.Add(scrollRight);

            // Returns the outer grid, whose two rows hold the top panel and the scrolling card
            // area.
            return config;
        }
    }
}
