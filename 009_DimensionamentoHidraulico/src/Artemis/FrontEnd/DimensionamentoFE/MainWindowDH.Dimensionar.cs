/*
 * Builds the "Dimensionar" page of the hydraulic sizing window and runs the sizing calculation
 * behind it. _BuildPaginaDimensionar lays out a fixed left column with settings, the start button,
 * status and the critical-point card, and a right column with the results table, 3D-analysis
 * controls, warnings and report buttons; it stores the controls it will update in fields. The
 * start button calls _OnIniciarDimensionamentoClick, which reads its inputs on the UI thread,
 * then, inside the callback passed to _ExecutarNoRevit, builds a HydraulicEngine, stores its
 * result in _lastResult and optionally writes parameters. It then posts _AtualizarResultados to
 * the window dispatcher. _AtualizarResultados repaints the page from the shared fields
 * _lastResult, _ultimoResumoGravacao and _ultimoErroGravacao, so rebuilding the page shows the
 * last run again; the report buttons and 3D handlers also need _lastResult to be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Element = Autodesk.Revit.DB.Element;

namespace Artemis.FrontEnd.DimensionamentoFE
{
    using DimensionamentoHidraulico;

    public partial class MainWindowDH
    {
        /// <summary>
        /// Creates a new control tree on every call and reassigns the fields _cmbMetodo,
        /// _pbDimensionamento, _lblStatusDimensionamento, _lblResumoGravacao, _lblPontoCritico,
        /// _lstResultados, _radiosGrandeza3D, _painelLegenda3D and _painelAvisos, so any code
        /// holding the old controls stops affecting what is on screen.
        /// </summary>
        private UIElement _BuildPaginaDimensionar()
        {
            var grid = new Grid { Margin = new Thickness(16) };
            // The left column is fixed at 300 units wide and the right column takes all remaining
            // width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Painel esquerdo — config e controles
            var leftScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 0, 12, 0)
            };
            var left = new StackPanel();

            left.Children.Add(_Titulo("Metodo de Calculo"));
            left.Children.Add(_Label("Metodo:"));

            // Item order matters: indices 0, 1 and 2 are set from the config below, and the item
            // text is compared as a string in _OnIniciarDimensionamentoClick, so renaming an item
            // makes that method fall back to Hazen-Williams.
            _cmbMetodo = new ComboBox { Height = 28, Margin = new Thickness(0, 0, 0, 12), FontSize = 11 };
            _cmbMetodo.Items.Add("Hazen-Williams");
            _cmbMetodo.Items.Add("Fair-Whipple-Hsiao");
            _cmbMetodo.Items.Add("Darcy-Weisbach");
            // With _cfg null, or with any method other than the two named cases, index 0
            // (Hazen-Williams) is selected.
            switch (_cfg?.MetodoPerda ?? HydraulicMethod.HazenWilliams)
            {
                case HydraulicMethod.FairWhippleHsiao: _cmbMetodo.SelectedIndex = 1; break;
                case HydraulicMethod.DarcyWeisbach: _cmbMetodo.SelectedIndex = 2; break;
                default: _cmbMetodo.SelectedIndex = 0; break;
            }
            left.Children.Add(_cmbMetodo);

            left.Children.Add(_Label("Material das Tubulacoes:"));
            // The detected material only feeds this label; the Calculate call in
            // _OnIniciarDimensionamentoClick is passed PipeMaterial.Unknown, not this value.
            string matAuto = "PVC";
            if (_networkAnalyzer?.AllNodes != null)
            {
                // Only the first node whose Category is exactly "Pipe" is checked, so a network
                // that mixes materials shows just that pipe's material.
                var firstPipe = _networkAnalyzer.AllNodes.FirstOrDefault(n => n.Category == "Pipe");
                if (firstPipe != null)
                {
                    Element pipeElt = null;
                    // Any exception from GetElement is swallowed, leaving pipeElt null so the
                    // label keeps "PVC".
                    try { pipeElt = _doc.GetElement(firstPipe.ElementId); } catch { }
                    if (pipeElt is not null)
                    {
                        var detected = MaterialDetector.Detect(pipeElt);
                        // An Unknown detection is shown as "PVC", so "PVC (auto-detectado)"
                        // appears both when PVC is detected and when nothing is.
                        matAuto = detected != PipeMaterial.Unknown ? detected.ToString() : "PVC";
                    }
                }
            }
            var lblMatAuto = new TextBlock
            {
                Text = $"{matAuto} (auto-detectado)",
                FontSize = 12,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A")),
                Margin = new Thickness(0, 0, 0, 12)
            };
            left.Children.Add(lblMatAuto);

            left.Children.Add(_Separador());

            var btnIniciar = _BotaoAzul("Iniciar Dimensionamento", 260);
            btnIniciar.Height = 40;
            btnIniciar.FontSize = 13;
            btnIniciar.Margin = new Thickness(0, 4, 0, 10);
            btnIniciar.Click += (s, e) => _OnIniciarDimensionamentoClick();
            left.Children.Add(btnIniciar);

            // Hidden until the start button is clicked; _OnIniciarDimensionamentoClick makes it
            // visible and _AtualizarResultados collapses it again.
            _pbDimensionamento = new ProgressBar
            {
                Height = 6,
                IsIndeterminate = true,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 0, 0, 4),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E78C8"))
            };
            left.Children.Add(_pbDimensionamento);

            _lblStatusDimensionamento = new TextBlock
            {
                Text = "",
                FontSize = 10,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7888")),
                Margin = new Thickness(0, 0, 0, 8)
            };
            left.Children.Add(_lblStatusDimensionamento);

            // Holds the outcome of the parameter write from the last run; its text and brush are
            // set in _AtualizarResultados.
            _lblResumoGravacao = new TextBlock
            {
                Text = "",
                FontSize = 10,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A6090")),
                Margin = new Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap
            };
            left.Children.Add(_lblResumoGravacao);

            left.Children.Add(_Separador());
            left.Children.Add(_Titulo("Ponto Critico"));

            var pontoCard = new StackPanel();
            // Keeps this placeholder until a result with a CriticalPoint reaches
            // _AtualizarResultados.
            _lblPontoCritico = new TextBlock
            {
                Text = "Aguardando dimensionamento...",
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7888")),
                Margin = new Thickness(0, 0, 0, 4)
            };
            pontoCard.Children.Add(_lblPontoCritico);
            left.Children.Add(_Card(pontoCard));

            leftScroll.Content = left;
            Grid.SetColumn(leftScroll, 0);
            grid.Children.Add(leftScroll);

            // Painel direito — tabela de resultados
            var right = new StackPanel();
            right.Children.Add(_Titulo("Resultados"));

            // Cabeçalho da tabela
            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            // These six widths (140, 80, 90, 100, 90, 80) must match the row grids built in
            // _AtualizarResultados, or headers and values drift out of line.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

            var headers = new[] { "Trecho", "Vazao (L/s)", "Vel. (m/s)", "Perda (mca/m)", "Pressao (mca)", "Diam. (mm)" };
            for (int c = 0; c < headers.Length; c++)
            {
                var h = new TextBlock
                {
                    Text = headers[c],
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A6090")),
                    Padding = new Thickness(4, 2, 4, 2)
                };
                Grid.SetColumn(h, c);
                headerGrid.Children.Add(h);
            }
            right.Children.Add(headerGrid);

            // Lista de resultados
            _lstResultados = new ListBox
            {
                MinHeight = 300,
                Margin = new Thickness(0, 0, 0, 12)
            };
            right.Children.Add(_lstResultados);

            right.Children.Add(_Separador());
            right.Children.Add(_Titulo("Analise 3D no Modelo"));
            right.Children.Add(_Subtitulo(
                "Pinta a rede na vista 'RaltaTix_Analise_Hidraulica' por faixas da grandeza selecionada."));

            // Seletor de grandeza
            _radiosGrandeza3D = new List<RadioButton>();
            var wrapGrandezas = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            // Each radio button carries its GrandezaAnalise in Tag; all share the group
            // "GrandezaDH3D", so checking one unchecks the others.
            void AddGrandezaRadio(string rotulo, GrandezaAnalise g, bool marcado = false)
            {
                var rb = new RadioButton
                {
                    Content = rotulo,
                    GroupName = "GrandezaDH3D",
                    IsChecked = marcado,
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 12, 4),
                    Tag = g,
                    Cursor = Cursors.Hand
                };
                // Re-colore ao trocar a grandeza (sem precisar re-abrir)
                rb.Checked += (s, e) =>
                {
                    // Only re-applies when the 3D analysis is already active and a result exists,
                    // and passes ativarVista: false, whereas the open button below passes true.
                    if (_analise3DAtiva && _lastResult is not null)
                        _AplicarAnalise3D(ativarVista: false);
                };
                _radiosGrandeza3D.Add(rb);
                wrapGrandezas.Children.Add(rb);
            }
            // IsChecked is set in the initializer before the Checked handler is attached, so
            // preselecting "Vazao" does not trigger a repaint.
            AddGrandezaRadio("Vazao", GrandezaAnalise.Vazao, marcado: true);
            AddGrandezaRadio("Perda distribuida", GrandezaAnalise.PerdaDistribuida);
            AddGrandezaRadio("Perda total", GrandezaAnalise.PerdaTotal);
            AddGrandezaRadio("Pressao", GrandezaAnalise.Pressao);
            AddGrandezaRadio("Velocidade", GrandezaAnalise.Velocidade);
            right.Children.Add(wrapGrandezas);

            var btnRowAnalise = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            var btnAplicar3D = _BotaoAzul("Abrir analise 3D", 150);
            btnAplicar3D.Margin = new Thickness(0, 0, 8, 0);
            btnAplicar3D.Click += (s, e) => _AplicarAnalise3D(ativarVista: true);
            btnRowAnalise.Children.Add(btnAplicar3D);
            var btnLimpar3D = _BotaoCinza("Limpar analise", 130);
            btnLimpar3D.Click += (s, e) => _LimparAnalise3D();
            btnRowAnalise.Children.Add(btnLimpar3D);
            right.Children.Add(btnRowAnalise);

            // Placeholder until the 3D analysis is opened.
            _painelLegenda3D = new StackPanel();
            _painelLegenda3D.Children.Add(new TextBlock
            {
                Text = "Legenda aparece aqui apos abrir a analise 3D.",
                FontSize = 10,
                FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7888"))
            });
            right.Children.Add(_Card(_painelLegenda3D));

            // Painel de avisos do dimensionamento mais recente
            right.Children.Add(_Separador());
            right.Children.Add(_Titulo("Avisos"));
            _painelAvisos = new StackPanel();
            // MaxHeight 160 caps the warnings card so a long list scrolls instead of pushing the
            // report buttons down.
            var avisosScroll = new ScrollViewer
            {
                MaxHeight = 160,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _painelAvisos
            };
            right.Children.Add(_Card(avisosScroll));

            right.Children.Add(_Separador());

            // Botões de relatório
            var btnRowReport = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };

            var btnReportHtml = _BotaoAzul("Gerar Relatorio HTML", 160);
            btnReportHtml.Margin = new Thickness(0, 0, 8, 0);
            btnReportHtml.Click += (s, e) =>
            {
                // Both report buttons need a finished run and an analyzed network; without them
                // they show an information box and stop before the save dialog.
                if (_lastResult is null || _networkAnalyzer is null)
                {
                    MessageBox.Show(_window, "Execute o dimensionamento antes de gerar o relatorio.", "RaltaTix - Dimensionamento",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var sfd = new Microsoft.Win32.SaveFileDialog { Filter = "HTML|*.html", FileName = "Relatorio_DH.html" };
                // ShowDialog returns a nullable bool, so comparing with true treats both cancel
                // and null as "do nothing".
                if (sfd.ShowDialog(_window) == true)
                {
                    try
                    {
                        // Any exception while building or writing the report is caught and shown
                        // as a warning, so a failed report leaves the window open and _lastResult
                        // unchanged.
                        var report = new ReportGenerator(_lastResult, _networkAnalyzer.AllNodes, _doc);
                        // The HTML report also receives the current _cfg and the loads from
                        // _ColetarCargasParaRelatorio; the Excel branch below passes only the file
                        // name.
                        report.GenerateHtmlReport(_lastResult, _cfg, sfd.FileName, _ColetarCargasParaRelatorio());
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(_window, $"Erro ao gerar o relatorio:\n{ex.Message}", "RaltaTix - Dimensionamento",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            };
            btnRowReport.Children.Add(btnReportHtml);

            var btnReportExcel = _BotaoVerde("Gerar Relatorio Excel", 160);
            btnReportExcel.Click += (s, e) =>
            {
                if (_lastResult is null || _networkAnalyzer is null)
                {
                    MessageBox.Show(_window, "Execute o dimensionamento antes de gerar o relatorio.", "RaltaTix - Dimensionamento",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var sfd = new Microsoft.Win32.SaveFileDialog { Filter = "Excel|*.xlsx", FileName = "Relatorio_DH.xlsx" };
                if (sfd.ShowDialog(_window) == true)
                {
                    try
                    {
                        var report = new ReportGenerator(_lastResult, _networkAnalyzer.AllNodes, _doc);
                        report.GenerateExcel(sfd.FileName);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(_window, $"Erro ao gerar o relatorio:\n{ex.Message}", "RaltaTix - Dimensionamento",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            };
            btnRowReport.Children.Add(btnReportExcel);
            right.Children.Add(btnRowReport);

            var rightScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            rightScroll.Content = right;
            Grid.SetColumn(rightScroll, 1);
            grid.Children.Add(rightScroll);

            // Preenche a tabela com o último resultado já calculado (volta pra essa aba)
            if (_lastResult is not null)
                _AtualizarResultados();
            else
                _AtualizarAvisos();

            return grid;
        }

        /// <summary>
        /// Validates the network, reads the method and initial pressure from the UI, then does the
        /// calculation and optional parameter write inside the callback passed to _ExecutarNoRevit
        /// and posts the UI refresh back to the window.
        /// </summary>
        private void _OnIniciarDimensionamentoClick()
        {
            // Stops with a message when the network has not been analyzed, since the engine needs
            // RootNode and AllNodes.
            if (_networkAnalyzer == null || _networkAnalyzer.RootNode == null)
            {
                MessageBox.Show(_window, "Analise a rede primeiro (seção Análise).", "RaltaTix - Dimensionamento",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _pbDimensionamento.Visibility = Visibility.Visible;
            _lblStatusDimensionamento.Text = "Calculando dimensionamento...";

            // The UI values are read here, before the callback, and captured as locals; if nothing
            // is selected the method falls back to "Hazen-Williams".
            string metodo = _cmbMetodo.SelectedItem?.ToString() ?? "Hazen-Williams";
            double pressaoInicial = _cfg?.PressaoInicialMca ?? 15.0;
            // pressaoInicial is passed as the second argument of _ParseDouble, and any
            // non-positive result is replaced by it; for example with _cfg null and a box reading
            // "-3", a result of -3 becomes 15.0.
            double pInicial = _ParseDouble(_txtPressaoInicial?.Text, pressaoInicial);
            if (pInicial <= 0)
                pInicial = pressaoInicial;

            // When _cfg is null a default ConfigDH is used for this run only; the field stays
            // null, so _AtualizarResultados still falls back to its own limits of 3.0 m/s and 1.0
            // mca.
            var cfg = _cfg ?? new ConfigDH();

            _ExecutarNoRevit(app =>
            {
                // A new engine replaces _hydraulicEngine on every run.
                _hydraulicEngine = new HydraulicEngine(_doc, _networkAnalyzer.RootNode, _networkAnalyzer.AllNodes);
                _hydraulicEngine.TemperaturaC = cfg.TemperaturaC;
                // UsarMetodoDosPesos is true only when the flow method is MetodoVazao.Pesos.
                _hydraulicEngine.UsarMetodoDosPesos = cfg.MetodoVazao == MetodoVazao.Pesos;
                _hydraulicEngine.CoeficientePesos = cfg.CoeficientePesos;
                _hydraulicEngine.Config = cfg;

                // Maps the combo text back to the enum; text that matches neither comparison stays
                // Hazen-Williams.
                HydraulicMethod selectedMethod = HydraulicMethod.HazenWilliams;
                if (metodo == "Fair-Whipple-Hsiao") selectedMethod = HydraulicMethod.FairWhippleHsiao;
                else if (metodo == "Darcy-Weisbach") selectedMethod = HydraulicMethod.DarcyWeisbach;

                // Overwrites _lastResult before the UI refresh is posted, so the report buttons
                // and 3D handlers see the new result.
                _lastResult = _hydraulicEngine.Calculate(selectedMethod, pInicial,
                    PipeMaterial.Unknown, -1);

                // Reset do estado de gravação — preenchido abaixo se aplicável.
                _ultimoResumoGravacao = null;
                // Both fields are cleared first so a message from an earlier run is not shown next
                // to this result; at most one of them is set below.
                _ultimoErroGravacao = null;

                // Grava os parâmetros na rede caso a config esteja ativa.
                if (cfg.GravarParametros && _lastResult != null)
                {
                    try
                    {
                        // If the parameters cannot be ensured, the error text is recorded and
                        // nothing is written; otherwise Gravar returns the counts summary. An
                        // exception from either call is recorded as the error message.
                        if (EscritorDeParametros.GarantirParametros(_doc, out var erroCriacao))
                            _ultimoResumoGravacao = EscritorDeParametros.Gravar(_doc, _lastResult);
                        else
                            _ultimoErroGravacao = erroCriacao;
                    }
                    catch (Exception exGravar)
                    {
                        _ultimoErroGravacao = exGravar.Message;
                    }
                }

                // Control updates must run on the window's UI thread, so the refresh is queued on
                // its dispatcher with BeginInvoke.
                _window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _AtualizarResultados();
                }));
            });
        }

        /// <summary>
        /// Refreshes status, the write summary, warnings, the table and the critical point from the
        /// shared fields; it is called after each run and when the page is rebuilt.
        /// </summary>
        private void _AtualizarResultados()
        {
            // Does nothing before the page has been built.
            if (_lstResultados == null) return;
            _pbDimensionamento.Visibility = Visibility.Collapsed;
            _lblStatusDimensionamento.Text = "Dimensionamento concluido.";

            _lstResultados.Items.Clear();
            if (_lblResumoGravacao is not null)
            {
                // Order of precedence: a write error, then the counts summary, then the notice
                // that writing is disabled in config, else an empty label.
                if (!string.IsNullOrEmpty(_ultimoErroGravacao))
                {
                    _lblResumoGravacao.Text = $"Gravacao de parametros FALHOU: {_ultimoErroGravacao}";
                    _lblResumoGravacao.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#CC2020"));
                }
                else if (_ultimoResumoGravacao != null)
                {
                    // For example, 10 written, 2 skipped and 0 failed shows "Parametros gravados:
                    // 10 | pulados: 2 | falhas: 0" in the normal brush; any Falhas above 0
                    // switches to the other brush.
                    _lblResumoGravacao.Text =
                        $"Parametros gravados: {_ultimoResumoGravacao.Gravados} | pulados: {_ultimoResumoGravacao.Pulados} | falhas: {_ultimoResumoGravacao.Falhas}";
                    _lblResumoGravacao.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString(_ultimoResumoGravacao.Falhas > 0 ? "#C87820" : "#2A6090"));
                }
                else if (_cfg is not null && !_cfg.GravarParametros)
                {
                    // Reached only when _cfg exists with GravarParametros false; when _cfg is null
                    // the final branch clears the label instead.
                    _lblResumoGravacao.Text = "Gravacao de parametros desativada (secao Config).";
                    _lblResumoGravacao.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#6B7888"));
                }
                else
                {
                    _lblResumoGravacao.Text = "";
                }
            }
            // Sempre usa o último resultado do dimensionamento para popular os
            // avisos — assim ele sobrevive a voltar pra essa aba.
            _AtualizarAvisos();

            // Without segments, the table stays empty and the critical-point card keeps its
            // previous text.
            if (_lastResult?.Segments == null) return;

            foreach (var seg in _lastResult.Segments)
            {
                var rowGrid = new Grid();
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

                // Formats use the current culture: flow 0.25 shows as "0.250", head loss gets four
                // decimals, and a diameter of 25.4 shows as "25".
                var vals = new[]
                {
                    seg.Node?.ElementName ?? "—",
                    seg.FlowRate.ToString("F3"),
                    seg.Velocity.ToString("F2"),
                    seg.HeadLoss.ToString("F4"),
                    seg.Pressure.ToString("F2"),
                    seg.Diameter.ToString("F0")
                };

                double velMax = _cfg?.VelocidadeMaxMs ?? 3.0;
                double pressaoMin = _cfg?.PressaoMinimaMca ?? 1.0;
                // A segment is marked when any one of the checks fails; for example with the
                // default limit of 3.0 m/s, a segment at 3.2 m/s is marked even if its pressure is
                // fine.
                bool critico = seg.Velocity > velMax || seg.Pressure < pressaoMin || !seg.VelocityOk;

                for (int c = 0; c < vals.Length; c++)
                {
                    // The mark colours all six cells of the row, not just the value that failed.
                    var cell = new TextBlock
                    {
                        Text = vals[c],
                        FontSize = 11,
                        Padding = new Thickness(4, 2, 4, 2),
                        Foreground = critico
                            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CC2020"))
                            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A"))
                    };
                    cell.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(cell, c);
                    rowGrid.Children.Add(cell);
                }

                // Each row grid is added directly as a ListBox item.
                _lstResultados.Items.Add(rowGrid);
            }

            // Ponto crítico
            var critical = _lastResult.CriticalPoint;
            if (critical != null)
            {
                _lblPontoCritico.Text =
                    $"Trecho: {critical.Node?.ElementName ?? "—"}\n" +
                    $"Pressao minima: {critical.Pressure:F2} mca\n" +
                    $"Velocidade: {critical.Velocity:F2} m/s\n" +
                    $"Perda total: {critical.TotalLoss:F2} mca";
                // The card is coloured by pressure alone; for example, with no config a critical
                // pressure of 0.8 mca is below the 1.0 default and gets the alert brush.
                _lblPontoCritico.Foreground = critical.Pressure < (_cfg?.PressaoMinimaMca ?? 1.0)
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CC2020"))
                    : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A"));
            }
        }
    }
}
