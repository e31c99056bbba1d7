/*
 * Builds the network-analysis tab of the hydraulic sizing window and runs the analysis against the
 * Revit model. _BuildPaginaAnalise creates the controls and stores them in fields, and
 * _OnAnalisarRedeClick later reads the radius and checkbox from those fields. The click queues one
 * action through _ExecutarNoRevit. That action detects endpoints, optionally resolves virtual
 * connections, rebuilds the graph and assigns a flow load to each endpoint node. Progress and
 * final list refreshes are posted back to the window's dispatcher, and the small factory helpers
 * give every control the same fonts, colours and margins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using UIApplication = Autodesk.Revit.UI.UIApplication;
using DimensionamentoHidraulico;

namespace Artemis.FrontEnd.DimensionamentoFE
{
    // =====================================================
    // ABA 1 — ANÁLISE DA REDE
    // Parte 1: detecção de Endpoints físicos
    // Parte 2: conexões virtuais
    // =====================================================
    public partial class MainWindowDH
    {
        // ---- IEnumerable de TextBlocks ----
        private IEnumerable<TextBlock> _FindTextBlocks(DependencyObject parent)
        {
            // Yields every TextBlock below parent, depth-first in child order, and keeps
            // descending into a TextBlock's own children after yielding it; a null parent yields
            // nothing.
            if (parent == null) yield break;

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is TextBlock tb)
                    yield return tb;

                // The recursion re-yields each nested result through every level above it, so deep
                // trees cost more per item than shallow ones.
                foreach (var inner in _FindTextBlocks(child))
                    yield return inner;
            }
        }

        // ---- Helpers de UI ----
        private TextBlock _Titulo(string texto) => new TextBlock
        {
            Text = texto,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A")),
            Margin = new Thickness(0, 0, 0, 6)
        };

        private TextBlock _Subtitulo(string texto) => new TextBlock
        {
            Text = texto,
            FontSize = 11,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7888")),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };

        private TextBlock _Label(string texto) => new TextBlock
        {
            Text = texto,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A")),
            Margin = new Thickness(0, 0, 0, 4)
        };

        /// <summary>
        /// A one-unit-high filled Border acts as a horizontal rule, with equal 12-unit margins
        /// above and below between the panel's sections.
        /// </summary>
        private Border _Separador() => new Border
        {
            Height = 1,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C0C8DC")),
            Margin = new Thickness(0, 12, 0, 12)
        };

        private Border _Card(UIElement child)
        {
            return new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C0C8DC")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 10),
                Child = child
            };
        }

        /// <summary>
        /// The blue, grey and green button factories differ only in background colour; a width of 0
        /// or less leaves Width unset so the button sizes to its content.
        /// </summary>
        private Button _BotaoAzul(string texto, double width = 0)
        {
            var b = new Button
            {
                Content = texto,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E78C8")),
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Height = 32,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(16, 0, 16, 0),
                Template = _ButtonTemplate()
            };
            if (width > 0) b.Width = width;
            return b;
        }

        private Button _BotaoCinza(string texto, double width = 0)
        {
            var b = new Button
            {
                Content = texto,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#888888")),
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Height = 32,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(16, 0, 16, 0),
                Template = _ButtonTemplate()
            };
            if (width > 0) b.Width = width;
            return b;
        }

        private Button _BotaoVerde(string texto, double width = 0)
        {
            var b = new Button
            {
                Content = texto,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#28A050")),
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Height = 32,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(16, 0, 16, 0),
                Template = _ButtonTemplate()
            };
            if (width > 0) b.Width = width;
            return b;
        }

        /// <summary>
        /// Parses the XAML on each call, so every button gets its own template instance; the
        /// template replaces the default chrome with a rounded Border that takes the button's
        /// Background and Padding.
        /// </summary>
        private ControlTemplate _ButtonTemplate()
        {
            // On hover the border drops to 0.85 opacity, and when disabled the fixed background
            // and foreground in the triggers override the button's own colours.
            const string xaml = @"
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                 TargetType='Button'>
    <Border x:Name='bd' Background='{TemplateBinding Background}'
            CornerRadius='4' Padding='{TemplateBinding Padding}'>
        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
    </Border>
    <ControlTemplate.Triggers>
        <Trigger Property='IsMouseOver' Value='True'>
            <Setter TargetName='bd' Property='Opacity' Value='0.85'/>
        </Trigger>
        <Trigger Property='IsEnabled' Value='False'>
            <Setter TargetName='bd' Property='Background' Value='#BBBBBB'/>
            <Setter Property='Foreground' Value='#888'/>
        </Trigger>
    </ControlTemplate.Triggers>
</ControlTemplate>";
            using (var sr = new System.IO.StringReader(xaml))
            using (var xr = System.Xml.XmlReader.Create(sr))
                return (ControlTemplate)System.Windows.Markup.XamlReader.Load(xr);
        }

        // ---- Util: parse tolerante de double ----
        private static double _ParseDouble(string texto, double fallback)
        {
            // Null, empty or whitespace-only input goes straight to the fallback.
            if (string.IsNullOrWhiteSpace(texto)) return fallback;
            // A comma becomes a dot so both decimal styles parse under the invariant culture; for
            // example " 12,5 " becomes "12.5" and returns 12.5. Input such as "1.234,5" becomes
            // "1.234.5", fails to parse and returns the fallback.
            string norm = texto.Trim().Replace(',', '.');
            if (double.TryParse(norm, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                return val;
            return fallback;
        }

        // ---- Camada de acesso ao Revit ----
        private void _ExecutarNoRevit(Action<UIApplication> acao)
        {
            // Requests are dropped silently when there is no action, handler or external event,
            // and also while an earlier request is still pending, so at most one action is queued
            // at a time.
            if (acao == null || _handler == null || _exEvent == null) return;
            if (_acaoPendente) return;

            // The flag is set before raising. The wrapper clears it in finally once the action has
            // run, even if the action throws. If Raise itself throws, the catch clears it so later
            // requests are not blocked.
            _acaoPendente = true;
            _handler.ActionToExecute = (uiApp) =>
            {
                try   { acao(uiApp); }
                finally { _acaoPendente = false; }
            };

            try { _exEvent.Raise(); }
            catch { _acaoPendente = false; }
        }

        private void _AtribuirCargasAosNos()
        {
            // The list is replaced before the guard, so with no analyzer or node list the tab
            // shows an empty load list instead of stale results.
            _cargasLista = new List<CargaUI>();
            if (_networkAnalyzer == null || _networkAnalyzer.AllNodes == null) return;

            List<double> niveis;
            // Levels are collected once and shared by every endpoint; if collection throws, an
            // empty level list is passed on instead of aborting the whole assignment.
            try { niveis = AtribuidorDeVazao.ColetarNiveisM(_doc); }
            catch { niveis = new List<double>(); }

            foreach (var no in _networkAnalyzer.AllNodes)
            {
                // Only endpoint nodes get a load; null entries and intermediate nodes are skipped.
                if (no == null || !no.IsEndpoint) continue;
                VazaoAtribuida va;
                // A failure on one node does not stop the loop: that node gets an
                // unidentified-source record whose warning carries the exception message.
                try { va = AtribuidorDeVazao.Atribuir(_doc, no, niveis); }
                catch (Exception ex)
                {
                    va = new VazaoAtribuida { Fonte = FonteVazao.NaoIdentificado };
                    va.Avisos.Add("Falha ao atribuir vazao: " + ex.Message);
                }
                // The result is written back onto the graph node itself, so the node's flow rate
                // and hydraulic weight change along with the UI list.
                no.FlowRate       = va.VazaoLs;
                no.HydraulicWeight = va.Peso;
                _cargasLista.Add(new CargaUI { No = no, Vazao = va });
            }
        }

        /// <summary>
        /// Refaz o grafo e re-atribui cargas com o raio dado.
        /// NAO chama DetectEndpoints.
        /// </summary>
        private void _MontarGrafoEAtribuirCargas(double raioMm)
        {
            // Rebuilding the graph comes first because the load assignment walks the analyzer's
            // node list, which the rebuild produces.
            if (_networkAnalyzer == null) return;
            _networkAnalyzer.BuildNetworkGraph(raioMm);
            _AtribuirCargasAosNos();
        }

        private static string _FonteRotulo(FonteVazao f)
        {
            switch (f)
            {
                case FonteVazao.ParametroElemento: return "Parametro";
                case FonteVazao.VazaoConector:     return "Conector";
                case FonteVazao.NomeAparelho:      return "Nome";
                case FonteVazao.AlturaEstimada:    return "Altura estimada";
                case FonteVazao.Manual:            return "Manual";
                // Any source value without its own case, including NaoIdentificado, falls through
                // to the unidentified label.
                default:                           return "NAO IDENTIFICADO";
            }
        }

        private static bool _FonteEhAlerta(FonteVazao f)
        {
            // A height-based estimate and an unidentified source are the two cases treated as
            // needing the user's attention.
            return f == FonteVazao.AlturaEstimada || f == FonteVazao.NaoIdentificado;
        }

        private static SolidColorBrush _FonteBrush(FonteVazao f)
        {
            // Each alert source gets its own brush, and every other source uses the same colour as
            // the section titles.
            if (f == FonteVazao.NaoIdentificado)
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D04040"));
            if (f == FonteVazao.AlturaEstimada)
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C87820"));
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A"));
        }

        // =====================================================
        // PAGINA ANALISE (PARTES 1 + 2)
        // =====================================================
        private UIElement _BuildPaginaAnalise()
        {
            // The left column has a fixed width of 280, and the right column takes all remaining
            // width.
            var grid = new Grid { Margin = new Thickness(16) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // ---- COLUNA ESQUERDA ----
            var esq = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 0, 12, 0)
            };

            var painel = new StackPanel();

            // ---- PARTE 1: ENDPOINTS ----
            painel.Children.Add(_Titulo("1. Identificacao de Pontos Finais"));
            painel.Children.Add(_Subtitulo(
                "O analisador percorre a rede hidraulica e identifica todos os pontos terminais " +
                "(pecas, registros, valvulas) e suas conexoes com o sistema de tubulacao."));

            var btnAnalisar = _BotaoAzul("Analisar Rede", 220);
            btnAnalisar.Margin = new Thickness(0, 0, 0, 10);
            btnAnalisar.Click += _OnAnalisarRedeClick;
            painel.Children.Add(btnAnalisar);

            // Barra de progresso (produtividade) entre o botao e o status
            _pbAnalise = new ProgressBar
            {
                Height             = 8,
                Minimum            = 0,
                Maximum            = 100,
                Value              = 0,
                IsIndeterminate    = false,
                Visibility         = Visibility.Collapsed,
                Margin             = new Thickness(0, 0, 0, 2),
                Foreground         = new SolidColorBrush(
                    (Color)System.Windows.Media.ColorConverter.ConvertFromString("#1E78C8"))
            };
            painel.Children.Add(_pbAnalise);

            _lblStatusAnalise = new TextBlock
            {
                Text = "",
                FontSize = 10,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7888")),
                Margin = new Thickness(0, 0, 0, 8)
            };
            painel.Children.Add(_lblStatusAnalise);

            painel.Children.Add(_Separador());

            // ---- PARTE 2: CONEXOES VIRTUAIS ----
            painel.Children.Add(_Titulo("2. Conexoes Virtuais"));
            painel.Children.Add(_Subtitulo(
                "Identifica pontos proximos que podem estar conectados mesmo sem ligacao fisica no modelo Revit."));

            painel.Children.Add(_Label("Raio de busca (mm):"));
            // Starts from the configured radius, or 20 mm without a config, formatted invariantly
            // with up to two decimals; for example 12.345 shows as "12.35" and 20.0 shows as "20".
            _txtRaioBusca = new TextBox
            {
                Text = (_cfg != null ? _cfg.RaioBuscaMm : 20.0).ToString("0.##", CultureInfo.InvariantCulture),
                Width = 120, Height = 28,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(6, 4, 6, 4)
            };
            painel.Children.Add(_txtRaioBusca);

            // The checkbox starts from _usarConexoesVirtuais, and the two handlers below keep that
            // field in step with every later toggle.
            _chkConexoesVirtuais = new CheckBox
            {
                Content = "Considerar conexões virtuais",
                IsChecked = _usarConexoesVirtuais,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 8)
            };
            _chkConexoesVirtuais.Checked   += (s, e) => { _usarConexoesVirtuais = true;  };
            _chkConexoesVirtuais.Unchecked += (s, e) => { _usarConexoesVirtuais = false; };
            painel.Children.Add(_chkConexoesVirtuais);

            painel.Children.Add(_Separador());

            // ---- PREVIEW 3D (DETALHE DA CONEXAO) ----
            painel.Children.Add(_Label("Preview 3D:"));
            // ClipToBounds stops a large preview image from drawing outside the rounded host.
            _preview3DHost = new Border
            {
                MinHeight = 200,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F2F8")),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 4, 0, 0),
                ClipToBounds = true
            };
            _imgPreview3D = new Image
            {
                Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(4)
            };
            // Placeholder dentro do host
            var placeholder = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // The preview image and the hint text share one centred stack, so the hint sits below
            // the image inside the host.
            placeholder.Children.Add(_imgPreview3D);
            placeholder.Children.Add(new TextBlock
            {
                Text = "Selecione um elemento para ver o preview.",
                FontSize = 10,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA")),
                FontStyle = FontStyles.Italic,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            _preview3DHost.Child = placeholder;
            painel.Children.Add(_preview3DHost);

            esq.Content = painel;
            Grid.SetColumn(esq, 0);
            grid.Children.Add(esq);

            // ---- COLUNA DIREITA: LISTAS + PREVIEW ----
            var direita = new StackPanel();

            direita.Children.Add(_Label("Pontos Finais Identificados:"));
            _lstEndpoints = new ListBox { MaxHeight = 320, Margin = new Thickness(0, 0, 0, 8) };
            // With MaxHeight at 320, long endpoint lists scroll inside the list box instead of
            // stretching the right column.
            ScrollViewer.SetVerticalScrollBarVisibility(_lstEndpoints, ScrollBarVisibility.Auto);
            // Selecting an endpoint triggers _OnEndpointSelected.
            _lstEndpoints.SelectionChanged += _OnEndpointSelected;
            direita.Children.Add(_lstEndpoints);

            _lblResumoAnalise = new TextBlock
            {
                Text = "Nenhuma analise realizada ainda.",
                FontSize = 10,
                FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7888"))
            };
            direita.Children.Add(_lblResumoAnalise);

            // ---- PREVIEW DA ANALISE (cargas) ----
            _previewAnalise = new StackPanel
            {
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed
            };
            // The load preview panel starts collapsed inside its card.
            direita.Children.Add(_Card(_previewAnalise));

            Grid.SetColumn(direita, 1);
            grid.Children.Add(direita);

            return grid;
        }

        // ---- ACOES ----
        private void _OnAnalisarRedeClick(object sender, RoutedEventArgs e)
        {
            // The progress bar and status text are reset on the UI side before the Revit request
            // is queued.
            _pbAnalise.Value = 0;
            _pbAnalise.Visibility = Visibility.Visible;
            _lblStatusAnalise.Text = "Coletando elementos...";
            // The checkbox and text box are read here, on the UI side, and the lambda below only
            // captures the resulting values.
            bool checkSymbolic = _chkConexoesVirtuais.IsChecked == true;
            double cfgRaio = _cfg != null ? _cfg.RaioBuscaMm : 20.0;
            // Unparsable or non-positive input falls back to the configured radius; for example
            // "abc", "0" and "-5" all become 20 when there is no config.
            double raioMm = _ParseDouble(_txtRaioBusca.Text, cfgRaio);
            if (raioMm <= 0) raioMm = cfgRaio;

            // Com conexao virtual desabilitada, ignora tambem em DetectEndpoints (raio 0).
            double raioEfetivo = checkSymbolic ? raioMm : 0;

            // Everything in this lambda runs later, when the Revit external event executes, and it
            // replaces any earlier analyzer with a fresh one for the current document.
            _ExecutarNoRevit((uiApp) =>
            {
                _networkAnalyzer = new NetworkAnalyzer(_doc);
                _networkAnalyzer.DetectEndpoints(raioEfetivo, (atual, total) =>
                {
                    // Progress updates are posted asynchronously to the window's dispatcher, so
                    // they can arrive after detection has moved on.
                    _window.Dispatcher.BeginInvoke(() =>
                    {
                        // Both counts are converted to double so the ratio is not truncated; for
                        // example 45 of 180 gives 25 instead of integer division giving 0.
                        double pct = (double)atual / (double)total * 100.0;
                        _pbAnalise.Value = pct;
                        _lblStatusAnalise.Text = $"Analisando... {atual}/{total} elementos ({pct:F0}%)";
                    });
                });
                // Virtual connections are resolved with the typed radius only when the box was
                // ticked; otherwise detection and the graph both use radius 0.
                if (checkSymbolic)
                    _networkAnalyzer.ResolveVirtualConnections(raioMm);

                // Monta grafo (com ou sem conexao virtual, conforme checkbox) +
                // atribui cargas aos endpoints. Importante: chamar APOS ResolveVirtualConnections
                // para que cada node tenha EndpointPairs preenchido.
                _MontarGrafoEAtribuirCargas(raioEfetivo);

                // The list and tree refreshes are queued to the dispatcher after the graph and
                // loads are complete, so they read the finished results.
                _window.Dispatcher.BeginInvoke(() =>
                {
                    _AtualizarListaEndpoints();
                    _AtualizarListaCargas();
                    // The network tree is refreshed only if its control has been created.
                    if (_tvRede != null) _AtualizarArvoreRede();
                });
            });
        }
    }
}
