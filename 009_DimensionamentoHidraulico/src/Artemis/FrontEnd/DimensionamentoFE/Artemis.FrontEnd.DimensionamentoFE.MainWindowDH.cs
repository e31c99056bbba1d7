/*
 * Builds the validation page of the main window as a two-column grid. The left column scrolls and
 * holds four things: a summary of counts and totals read from the network analyzer, a picker for
 * the feed point, a box for the initial pressure, and a list of loads whose flow source is flagged
 * as an alert. The right column is a fixed 300-pixel panel with preference check boxes, a
 * confirmation checklist and three buttons. The feed-point combo, pressure box and alert list are
 * stored in window fields that are replaced on every build, so code that reads them sees the
 * controls from the latest call. _ResumoRow supplies the label/value rows of the summary card.
 */
using Artemis.FrontEnd.DimensionamentoFE;

using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Artemis.FrontEnd.DimensionamentoFE
{
    public partial class MainWindowDH
    {
        // ==================================================================
        // PAGINA 2 — VALIDACAO
        // ==================================================================
        UIElement _BuildPaginaValidacao()
        {
            // The star column takes whatever width remains after the fixed 300-pixel right column,
            // so on a narrow window only the left column shrinks.
            var grid = new Grid { Margin = new Thickness( 16 ) };
            grid.ColumnDefinitions.Add( new ColumnDefinition { Width = new GridLength( 1, GridUnitType.Star ) } );
            grid.ColumnDefinitions.Add( new ColumnDefinition { Width = new GridLength( 300 ) } );

            // Coluna esquerda: resumo + listas de alerta
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness( 0, 0, 12, 0 )
            };

            var left = new StackPanel();
            left.Children.Add( _Titulo( "Resumo Geral" ) );

            var resumo = new StackPanel();

            // Each figure falls back to 0 when the analyzer or its collection is null, so the page
            // still renders before any analysis exists.
            int totalEnd = _networkAnalyzer?.Endpoints?.Count ?? 0;
            int totalNos = _networkAnalyzer?.AllNodes?.Count ?? 0;
            // Flow and weight are summed over endpoint nodes only. For example, endpoints with 0.2
            // and 0.35 L/s give 0.55, shown as "0.55 L/s" with the current culture's decimal
            // separator.
            double fluxTotal = _networkAnalyzer?.AllNodes
                ?.Where( n => n.IsEndpoint ).Sum( n => n.FlowRate ) ?? 0;
            double pesoTotal = _networkAnalyzer?.AllNodes
                ?.Where( n => n.IsEndpoint ).Sum( n => n.HydraulicWeight ) ?? 0;

            resumo.Children.Add( _ResumoRow( "Pontos finais:", totalEnd.ToString() ) );
            // The segment row shows the count of every node in AllNodes.
            resumo.Children.Add( _ResumoRow( "Trechos de tubulacao:", totalNos.ToString() ) );
            resumo.Children.Add( _ResumoRow( "Vazao total acumulada:", fluxTotal.ToString( "F2" ) + " L/s" ) );
            resumo.Children.Add( _ResumoRow( "Peso total:", pesoTotal.ToString( "F1" ) ) );
            left.Children.Add( _Card( resumo ) );
            left.Children.Add( _Separador() );

            // ---- INICIO DA REDE -------------------------------------------
            left.Children.Add( _Titulo( "Inicio da Rede" ) );
            left.Children.Add( _Subtitulo( "Selecione o ponto de alimentacao (entrada de agua)." ) );
            left.Children.Add( _Label( "Ponto de alimentacao:" ) );

            _cmbInicioRede = new ComboBox { Height = 28, Margin = new Thickness( 0, 0, 0, 10 ), FontSize = 11 };

            if ( _networkAnalyzer?.AllNodes != null )
            {
                // Feed-point candidates are source nodes plus root nodes that are not endpoints,
                // so a root that is also an endpoint is left out.
                var inicios = _networkAnalyzer.AllNodes
                    .Where( n => n.IsSource || (n.IsRoot && !n.IsEndpoint) )
                    .ToList();

                foreach ( var n in inicios )
                {
                    // The combo holds only element names, so two candidates with the same name
                    // show up as identical entries.
                    _cmbInicioRede.Items.Add( n.ElementName );
                }

                // The first candidate is pre-selected. With no candidates the combo stays empty
                // and its SelectedIndex stays at -1.
                if ( _cmbInicioRede.Items.Count > 0 )
                {
                    _cmbInicioRede.SelectedIndex = 0;
                }
            }

            left.Children.Add( _cmbInicioRede );

            // ---- PRESSAO INICIAL ------------------------------------------
            left.Children.Add( _Label( "Pressao Inicial (mca):" ) );
            // The default comes from the config, or 15 mca when there is none. It is formatted
            // with the invariant culture and "0.##", so 15 shows as "15" and 12.345 as "12.35",
            // always with a dot as the separator.
            _txtPressaoInicial = new TextBox
            {
                Text = (_cfg != null ? _cfg.PressaoInicialMca : 15).ToString( "0.##", CultureInfo.InvariantCulture ),
                Width = 120,
                Height = 28,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness( 0, 0, 0, 12 ),
                Padding = new Thickness( 6, 4, 6, 4 )
            };
            left.Children.Add( _txtPressaoInicial );

            left.Children.Add( _Separador() );

            // ---- ELEMENTOS AMBIGUOS ---------------------------------------
            left.Children.Add( _Titulo( "Elementos Ambiguos" ) );
            left.Children.Add( _Subtitulo( "Itens com classificacao incerta que requerem revisao manual." ) );

            _lstValidacao = new ListBox { MinHeight = 100, Margin = new Thickness( 0, 0, 0, 8 ) };
            left.Children.Add( _lstValidacao );

            // Popula a lista com cargas com fonte em alerta
            if ( _cargasLista != null )
            {
                // The null checks on the load, its node and its flow protect the dereferences used
                // to build the text. Only loads whose source _FonteEhAlerta flags are listed, and
                // ToList fixes that set before any items are added.
                foreach ( var cu in _cargasLista.Where( c =>
                        c != null && c.No != null && c.Vazao != null && _FonteEhAlerta( c.Vazao.Fonte ) ).ToList() )
                {
                    // A missing element name shows as "?". The label text and colour both come
                    // from the load's flow source.
                    var item = new TextBlock
                    {
                        Text = "⚠ " + (cu.No.ElementName ?? "?") + " — vazao: " + _FonteRotulo( cu.Vazao.Fonte ),
                        FontSize = 11,
                        Foreground = _FonteBrush( cu.Vazao.Fonte ),
                        TextWrapping = TextWrapping.Wrap
                    };
                    // Entries are TextBlocks, so the list holds display text only, not the load
                    // objects themselves.
                    _lstValidacao.Items.Add( item );
                }
            }

            scroll.Content = left;
            Grid.SetColumn( scroll, 0 );
            grid.Children.Add( scroll );

            // Coluna direita: preferencias
            var right = new StackPanel();
            right.Children.Add( _Titulo( "Preferencias" ) );

            var prefs = new StackPanel();

            // By default, material detection, virtual connections and elevation are switched on,
            // while grouping by diameter starts off.
            var chkMatAuto = new CheckBox
            {
                Content = "Detectar material automaticamente",
                IsChecked = true,
                FontSize = 11,
                Margin = new Thickness( 0, 0, 0, 6 )
            };
            prefs.Children.Add( chkMatAuto );

            var chkVirtuais = new CheckBox
            {
                Content = "Incluir conexões virtuais no calculo",
                IsChecked = true,
                FontSize = 11,
                Margin = new Thickness( 0, 0, 0, 6 )
            };
            prefs.Children.Add( chkVirtuais );

            var chkAgruparDiam = new CheckBox
            {
                Content = "Agrupar trechos com mesmo diâmetro",
                IsChecked = false,
                FontSize = 11,
                Margin = new Thickness( 0, 0, 0, 6 )
            };
            prefs.Children.Add( chkAgruparDiam );

            var chkZ = new CheckBox
            {
                Content = "Considerar desniveis (coluna Z)",
                IsChecked = true,
                FontSize = 11,
                Margin = new Thickness( 0, 0, 0, 6 )
            };
            prefs.Children.Add( chkZ );

            right.Children.Add( _Card( prefs ) );
            right.Children.Add( _Separador() );
            right.Children.Add( _Titulo( "Checklist de Confirmacao" ) );
            var chkList = new StackPanel();
            // The checklist boxes start unchecked, and this method reads none of them back.
            var c1 = new CheckBox { Content = "Pontos finais revisados", FontSize = 11, Margin = new Thickness( 0, 0, 0, 4 ) };
            var c2 = new CheckBox { Content = "Caminhamento da rede verificado", FontSize = 11, Margin = new Thickness( 0, 0, 0, 4 ) };
            var c3 = new CheckBox { Content = "Cargas hidráulicas atribuidas", FontSize = 11, Margin = new Thickness( 0, 0, 0, 4 ) };
            var c4 = new CheckBox { Content = "Pressao inicial definida", FontSize = 11, Margin = new Thickness( 0, 0, 0, 4 ) };
            chkList.Children.Add( c1 );
            chkList.Children.Add( c2 );
            chkList.Children.Add( c3 );
            chkList.Children.Add( c4 );
            right.Children.Add( _Card( chkList ) );

            right.Children.Add( _Separador() );
            // The three buttons get no Click handler in this method.
            var btnSalvar = _BotaoAzul( "Salvar Preferencias", 200 );
            btnSalvar.Margin = new Thickness( 0, 0, 0, 6 );
            right.Children.Add( btnSalvar );

            var btnExportCfg = _BotaoCinza( "Exportar Configuracao", 200 );
            btnExportCfg.Margin = new Thickness( 0, 0, 0, 6 );
            right.Children.Add( btnExportCfg );

            var btnImportCfg = _BotaoCinza( "Importar Configuracao", 200 );
            right.Children.Add( btnImportCfg );

            Grid.SetColumn( right, 1 );
            grid.Children.Add( right );
            return grid;
        }

        // Linha label/valor no resumo
        StackPanel _ResumoRow( string label, string valor )
        {
            // The fixed 180-pixel label width lines the values up in one column across all summary
            // rows.
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness( 0, 2, 0, 2 ) };
            // Each call parses the hex colour strings again and creates new brushes for the label
            // and the value.
            row.Children.Add( new TextBlock
            {
                Text = label,
                FontSize = 11,
                Width = 180,
                Foreground = new SolidColorBrush( (Color)ColorConverter.ConvertFromString( "#6B7888" ) )
            } );
            row.Children.Add( new TextBlock
            {
                Text = valor,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush( (Color)ColorConverter.ConvertFromString( "#1E3A6A" ) )
            } );
            return row;
        }

    }

}
