/*
 * Builds the preferences card for one discipline. The card has a header with a colour dot, the
 * name, an acronym badge and an Edit button, followed by a view-mapping table with one row per
 * view type: range and links buttons, a template combo and a scale text box. Controls come from
 * shared field helpers that register settings keys in _textFields and attach to the current target
 * panel, so the order of calls matters. The dependent-views toggle is placed in the card by
 * temporarily swapping _alvoAtual. Elevation keys are marked inherited and mirrored from the cut
 * keys. Hidden range boxes survive rebuilds and are reparented rather than recreated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Preferencias
{
    public partial class PreferenciasPage : IParteRestauravel
    {
        // ------------------------------------------------------------------
        //  Disciplinas — card com o mapeamento de vistas
        // ------------------------------------------------------------------
        #region Disciplinas

        private Border _PainelDisciplina(DisciplinaVistaDef d)
        {
            // The outer Border gets its child only at the very end, after every row, the spacer
            // and the toggle have been added to the inner stack.
            var borda = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(22, 16, 22, 18), VerticalAlignment = VerticalAlignment.Top,
            };
            var card = new StackPanel();
            // Header grid: the star column holds dot, name and badge, and the auto column pushes
            // the Edit button to the right edge.
            var rodape = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var esquerda = new StackPanel { Orientation = Orientation.Horizontal };
            esquerda.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 10, Height = 10, Fill = d.Pincel,
                Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
            });
            esquerda.Children.Add(new TextBlock
            {
                Text = d.Nome, FontSize = 15, FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.TextoTituloBrush, VerticalAlignment = VerticalAlignment.Center,
            });
            // The left margin set here separates the badge from the name by 10 units.
            var selo = _SeloSigla(d);
            selo.Margin = new Thickness(10, 0, 0, 0);
            esquerda.Children.Add(selo);
            Grid.SetColumn(esquerda, 0);
            rodape.Children.Add(esquerda);
            var btnEditar = new Button
            {
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new System.Windows.Shapes.Path
                        {
                            Data = Geometry.Parse("M 8.5,2 L 10,3.5 L 4,9.5 L 2,10 L 2.5,8 Z M 7.2,3.3 L 8.7,4.8"),
                            Stroke = ArtemisTheme.TextoCorpoBrush, StrokeThickness = 1.4,
                            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                            StrokeLineJoin = PenLineJoin.Round,
                            Fill = Brushes.Transparent, Stretch = Stretch.None,
                            Width = 12, Height = 12, Margin = new Thickness(0, 0, 7, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        new TextBlock { Text = "Editar", VerticalAlignment = VerticalAlignment.Center },
                    },
                },
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(12, 5, 12, 6), Cursor = Cursors.Hand,
                Background = ArtemisTheme.FundoConteudoBrush,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The outline template replaces the default button chrome. The click handler captures
            // d, so each card edits its own discipline.
            btnEditar.Template = _TemplateBotaoContorno();
            btnEditar.Click += (s, e) => _EditarDisciplina(d);
            Grid.SetColumn(btnEditar, 1);
            rodape.Children.Add(btnEditar);
            card.Children.Add(rodape);
            card.Children.Add(new TextBlock
            {
                Text = "Selecione os modelos de vista para esta disciplina.",
                FontSize = 10.5, Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(20, 0, 0, 0),
            });
            // The description line is added only when it has non-whitespace text; otherwise the
            // hint is followed directly by the separator.
            if (!string.IsNullOrWhiteSpace(d.Descricao))
                card.Children.Add(new TextBlock
                {
                    Text = d.Descricao, FontSize = 10.5, FontStyle = FontStyles.Italic,
                    Foreground = ArtemisTheme.TextoDicaBrush, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(20, 2, 0, 0),
                });
            card.Children.Add(new Border { Height = 1, Background = ArtemisTheme.BordaSutilBrush, Margin = new Thickness(0, 14, 0, 14) });
            card.Children.Add(new TextBlock
            {
                Text = "Mapeamento de Vistas", FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 3),
            });
            card.Children.Add(new TextBlock
            {
                Text = "Cada linha define como a vista nasce: de que modelo, em que faixa de altura e em que escala.",
                FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
            });

            // One anonymous entry per mapping row, in display order. chave selects the scale type
            // and the links target, tipoModelo the template key, icone the path markup for column
            // 0, and faixa the hidden range type. The loop treats a null tipoModelo as an
            // inherited row and a null faixa as a row without a range button, but every entry here
            // sets all fields, so each row gets both buttons and a combo.
            var mapeamentoDefs = new[]
            {
                new { chave = "planta",   tipoModelo = "prancha", rotulo = "Planta Baixa",
                      icone = "M3,3 H15 V15 H3 Z M3,9 H15 M9,9 V15", faixa = "planta" },
                new { chave = "depend",   tipoModelo = "depend", rotulo = "Ambiente",
                      icone = "M3,3 H11 V11 H3 Z M7,7 H15 V15 H7 Z", faixa = "depend" },
                new { chave = "corte",    tipoModelo = "corte", rotulo = "Corte",
                      icone = "M9,2.5 L15.5,9 L9,15.5 L2.5,9 Z", faixa = "corte" },
                new { chave = "elevacao", tipoModelo = "elevacao", rotulo = "Elevação",
                      icone = "M3.5,4 H14.5 V13 H3.5 Z M2.5,15.5 H15.5 M6.5,13 V8.5 H11.5 V13", faixa = "elevacao" },
                new { chave = "3d",       tipoModelo = "3d", rotulo = "Vista 3D",
                      icone = "M9,2.5 L15.5,6.2 V12.8 L9,16.5 L2.5,12.8 V6.2 Z M9,9 L15.5,6.2 M9,9 L2.5,6.2 M9,9 V16.5", faixa = "3d" },
            };

            // The header repeats the row column layout (auto, COL_TIPO, star, COL_ESCALA) so the
            // titles line up with the cells below. The 28-wide marker fills the auto column with
            // the width of an 18-wide row icon plus its 10 right margin.
            var cabMapeamento = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            cabMapeamento.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cabMapeamento.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(COL_TIPO) });
            cabMapeamento.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cabMapeamento.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(COL_ESCALA) });
            var marcador = new Border { Width = 28, Height = 1 };
            Grid.SetColumn(marcador, 0);
            cabMapeamento.Children.Add(marcador);
            // A shared factory for header cell text. The scale title is centred to match the
            // centred text in the scale boxes.
            Func<string, TextBlock> cabCelulaMapeamento = t => new TextBlock
            {
                Text = t, FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoDicaBrush, Opacity = 0.9,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            var txtTipo = cabCelulaMapeamento("TIPO DE VISTA");
            Grid.SetColumn(txtTipo, 1);
            cabMapeamento.Children.Add(txtTipo);
            var txtModelo = cabCelulaMapeamento("MODELO DE VISTA");
            Grid.SetColumn(txtModelo, 2);
            cabMapeamento.Children.Add(txtModelo);
            var txtEscala = cabCelulaMapeamento("ESCALA");
            txtEscala.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(txtEscala, 3);
            cabMapeamento.Children.Add(txtEscala);
            card.Children.Add(cabMapeamento);
            card.Children.Add(new Border { Height = 1, Background = ArtemisTheme.BordaBrush, Margin = new Thickness(0, 4, 0, 0) });

            // Reset before the loop so that after a rebuild it points at this card's Ambiente
            // links button, or stays null if no "depend" row is built.
            _btnVincDepend = null;
            bool primeiro = true;
            foreach (var m in mapeamentoDefs)
            {
                // These locals give the click handlers below their own copies of this row's
                // values.
                var chave = m.chave;
                var tipoModelo = m.tipoModelo;
                var rotulo = m.rotulo;
                var icone = m.icone;
                var faixaTipo = m.faixa;
                // A subtle separator goes between rows but not above the first. The first row uses
                // a top margin of 6 instead of 8 because it sits right under the header rule.
                if (!primeiro)
                    card.Children.Add(new Border { Height = 1, Background = ArtemisTheme.BordaSutilBrush, Margin = new Thickness(0, 0, 0, 0) });

                var linha = new Grid { Margin = new Thickness(0, primeiro ? 6 : 8, 0, 8) };
                primeiro = false;
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(COL_TIPO) });
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(COL_ESCALA) });

                var iconePath = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(icone), Stroke = d.Pincel, StrokeThickness = 1.35,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    Fill = Brushes.Transparent, Stretch = Stretch.None,
                    Width = 18, Height = 18, Opacity = 0.85,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                };
                Grid.SetColumn(iconePath, 0);
                linha.Children.Add(iconePath);

                var cabeca = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                cabeca.Children.Add(new TextBlock
                {
                    Text = rotulo, FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.TextoTituloBrush, TextWrapping = TextWrapping.Wrap,
                });
                var botoes = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                if (faixaTipo != null)
                {
                    // Makes sure the hidden topo/base boxes and their reference boxes exist for
                    // this range type before the range dialog can open and read them.
                    _CamposFaixaOcultos(d, faixaTipo);
                    var tipoFaixaCap = faixaTipo;
                    var rotuloCap = rotulo;
                    var btnFaixa = _BotaoLinhaTabela(ICONE_BOTAO_FAIXA, "Faixa de vista");
                    btnFaixa.Click += (s, e) => _AbrirFaixaVista(d, tipoFaixaCap, rotuloCap);
                    botoes.Children.Add(btnFaixa);
                }
                // Captured copies for the links handler, which opens the link settings for this
                // row's chave.
                var tipoVistaCap = chave;
                var rotuloVistaCap = rotulo;
                var btnVinculos = _BotaoLinhaTabela(ICONE_BOTAO_VINCULOS, "Vínculos");
                btnVinculos.Margin = new Thickness(6, 0, 0, 0);
                btnVinculos.Click += (s, e) => _AbrirVinculosVista(d, tipoVistaCap, rotuloVistaCap);
                botoes.Children.Add(btnVinculos);
                // Only the "depend" row stores its links button. Because the field is reset at the
                // start of every call, the last card built decides which button it holds.
                if (chave == "depend")
                    _btnVincDepend = btnVinculos;
                cabeca.Children.Add(botoes);
                Grid.SetColumn(cabeca, 1);
                linha.Children.Add(cabeca);

                UIElement valor;
                if (tipoModelo != null)
                {
                    // Suggestions hold the discipline's default template, or nothing when that
                    // default is null or empty. For a type with a fallback, the starting value is
                    // the saved value of the fallback type's template key, or that type's default.
                    // Elevation, for example, opens with the cut's model. Other types start at
                    // their own default.
                    var sugestaoPadrao = d.TemplatePadrao(tipoModelo);
                    var sugestoes = string.IsNullOrEmpty(sugestaoPadrao) ? new string[0] : new[] { sugestaoPadrao };
                    // Elevação herda o modelo do corte.
                    var valorTpl = DisciplinaVistaDef.TipoFallback(tipoModelo) != null
                        ? _SalvoOu(d.ChaveTemplate(DisciplinaVistaDef.TipoFallback(tipoModelo)),
                                   d.TemplatePadrao(DisciplinaVistaDef.TipoFallback(tipoModelo)))
                        : sugestaoPadrao;
                    // The template field is registered under this type's key with rotulo as its
                    // label. _Extrair with index 1 yields the element placed in column 2 of the
                    // row.
                    valor = _Extrair(() =>
                        _AddCampoComboTemplate(d.ChaveTemplate(tipoModelo), rotulo, valorTpl, sugestoes), 1);
                    // Fallback types also have their own template key recorded as inherited.
                    if (DisciplinaVistaDef.TipoFallback(tipoModelo) != null)
                        _RegistrarHerdadaElevacao(d.ChaveTemplate(tipoModelo));
                    // The as-cast gives null if the element isn't a ComboBox. Only a
                    // FrameworkElement is placed; the 34 right margin leaves the gap before the
                    // scale column.
                    _EstilizarCombo(valor as ComboBox);
                    if (valor is FrameworkElement fe)
                    {
                        fe.VerticalAlignment = VerticalAlignment.Center;
                        fe.Margin = new Thickness(0, 0, 34, 0);
                        fe.Height = 36;
                        Grid.SetColumn(fe, 2);
                        linha.Children.Add(fe);
                    }

                }
                else
                {
                    // Text shown in column 2 in place of a combo for rows without a template type.
                    var txtHerdado = new TextBlock
                    {
                        Text = "herda o modelo da vista-mãe",
                        FontSize = 10.5, FontStyle = FontStyles.Italic,
                        Foreground = ArtemisTheme.TextoDicaBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(12, 0, 0, 0),
                    };
                    Grid.SetColumn(txtHerdado, 2);
                    linha.Children.Add(txtHerdado);
                }

                // Maps the row key to a scale type: planta→areas, depend→subareas, corte and
                // elevacao unchanged. Any other key, including "3d", falls through to "3d".
                var tipoEscala = chave == "planta" ? "areas"
                               : chave == "depend" ? "subareas"
                               : chave == "corte" ? "corte"
                               : chave == "elevacao" ? "elevacao" : "3d";
                // The scale box is seeded with d.Escala(tipoEscala).ToString() under the current
                // culture, keyed by d.ChaveEscala.
                valor = _Extrair(() => _AddCampoTexto(d.ChaveEscala(tipoEscala), "Escala",
                                    d.Escala(tipoEscala).ToString(), false), 1);
                // For elevation, the scale key is marked inherited. The scale, the template and
                // the four range parts topo, base, topo_ref and base_ref are then each mirrored
                // from the cut key to the matching elevation key.
                if (tipoEscala == "elevacao")
                {
                    _RegistrarHerdadaElevacao(d.ChaveEscala(tipoEscala)); // escala da elevação é herdada da do corte
                    _EspelharCorteNaElevacao(d.ChaveEscala("corte"), d.ChaveEscala(tipoEscala), null);
                    _EspelharCorteNaElevacao(d.ChaveTemplate("corte"), d.ChaveTemplate(tipoEscala), null);
                    foreach (var part in new[] { "topo", "base", "topo_ref", "base_ref" })
                        _EspelharCorteNaElevacao(d.ChaveFaixaTipo("corte", part), d.ChaveFaixaTipo(tipoEscala, part), null);
                }
                // Padding and a MinHeight of 36 bring the box level with the 36-high combo in the
                // same row.
                if (valor is TextBox tbEsc)
                {
                    tbEsc.Padding = new Thickness(6, 7, 6, 7);
                    // Center (não Right): o campo é maior que o texto; alinhado à direita,
                    // o valor encostava na borda direita do quadro arredondado e cobria a curva.
                    tbEsc.HorizontalContentAlignment = HorizontalAlignment.Center;
                    tbEsc.MinHeight = 36;
                    _SelecionarAoFocar(tbEsc);
                }
                if (valor is FrameworkElement feEsc)
                {
                    feEsc.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(feEsc, 3);
                    linha.Children.Add(feEsc);
                }
                card.Children.Add(linha);
            }

            // A fixed 14-high spacer separates the mapping table from the toggle below.
            card.Children.Add(new Border { Height = 14 });

            // _AddToggle places its control in _alvoAtual, so the card becomes the target for that
            // single call. The finally block restores the previous target even if the call throws.
            // The toggle starts checked only when the raw config value is exactly "1"; a missing
            // key reads as "0".
            var prevAlvoMapVistas = _alvoAtual;
            _alvoAtual = card;
            try
            {
                _AddToggle(CHAVE_SUB_DEPENDENTE,
                       "Criar ambientes como vistas dependentes",
                       "Desligado (padrão): cada ambiente nasce como planta própria, com escala e faixa próprias, isolada das demais. Ligado: o ambiente nasce dependente de uma vista-mãe por escala (“… - Detalhes - Escala 1.NN”) — dependentes compartilham visibilidade com a mãe, então o Detalhar Vistas oculta, em cada dependente, o que foi detalhado nas demais.",
                       ArtemisConfig.GetRaw(CHAVE_SUB_DEPENDENTE, "0") == "1");
            }
            finally { _alvoAtual = prevAlvoMapVistas; }
            // Removing the handler before adding it keeps the subscription single when a rebuild
            // reuses the toggle stored in _toggleFields. _AplicarEstadoDependente then applies the
            // current state right away, without waiting for a change.
            if (_toggleFields.TryGetValue(CHAVE_SUB_DEPENDENTE, out var tgDep) && tgDep != null)
            {
                tgDep.Checked -= _AoTrocarDependente;
                tgDep.Checked += _AoTrocarDependente;
                tgDep.Unchecked -= _AoTrocarDependente;
                tgDep.Unchecked += _AoTrocarDependente;
            }
            _AplicarEstadoDependente();

            // Each name box that exists for a type in TIPOS_NOME refreshes the view preview
            // whenever its text changes.
            foreach (var tipo in DisciplinasVista.TIPOS_NOME)
                if (_textFields.TryGetValue(d.ChaveNome(tipo), out var tbn))
                    tbn.TextChanged += (s, e) => _AtualizarPreviewVistas();

            borda.Child = card;
            return borda;
        }

        private static Border _AcaoLinhaDisc(string icone, string dica, Action acao)
        {
            // "editar" selects the same path markup as the card's Edit button; any other value
            // selects the alternative path.
            var data = icone == "editar"
                ? "M 8.5,2 L 10,3.5 L 4,9.5 L 2,10 L 2.5,8 Z M 7.2,3.3 L 8.7,4.8"
                : "M 2.5,2.5 L 9.5,9.5 M 9.5,2.5 L 2.5,9.5";
            var borda = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(5),
                Margin = new Thickness(4, 0, 0, 0),
                Background = Brushes.Transparent, Cursor = Cursors.Hand,
                ToolTip = dica, VerticalAlignment = VerticalAlignment.Center,
            };
            borda.Child = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(data), Stroke = ArtemisTheme.TextoDicaBrush,
                StrokeThickness = 1.4, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent, Stretch = Stretch.None,
                Width = 12, Height = 12, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Marking the press as handled keeps it from bubbling to parent elements, and the
            // action is invoked only if it isn't null. Hover swaps the background between the
            // active nav brush and transparent.
            borda.MouseLeftButtonDown += (s, e) => { e.Handled = true; acao?.Invoke(); };
            borda.MouseEnter += (s, e) => borda.Background = ArtemisTheme.NavAtivoFundoBrush;
            borda.MouseLeave += (s, e) => borda.Background = Brushes.Transparent;
            return borda;
        }

        /// <summary>Registra como campos ocultos os offsets de topo/base (e suas referências)
        /// da faixa do tipo; planta e ambiente guardam também a altura de corte.</summary>
        private void _CamposFaixaOcultos(DisciplinaVistaDef d, string tipo)
        {
            // Runs for topo and then base. The default offset comes from d and is formatted "0.00"
            // in the current culture, so 1.5 becomes "1.50", or "1,50" in a comma-decimal culture.
            // eciVirgem is true only the first time the key is created. In that case, when offsets
            // are unsigned, the text is set to the computed default, replacing any saved value the
            // helper loaded.
            var ci = CultureInfo.CurrentCulture;
            foreach (var qual in new[] { "topo", "base" })
            {
                double cortVal = qual == "topo" ? d.FaixaTopoDe(tipo) : d.FaixaBaseDe(tipo);
                var chaveOff = d.ChaveFaixaTipo(tipo, qual);
                bool eciVirgem = !_textFields.ContainsKey(chaveOff); // reconstruções: textbox persiste
                var tb = _CampoFaixaOculto(chaveOff, cortVal.ToString("0.00", ci));
                if (eciVirgem && !DisciplinaVistaDef.OffsetAssinado)
                    tb.Text = cortVal.ToString("0.00", ci);
                // Reference boxes take d's reference value as their default. For fallback types,
                // both the offset key and the reference key are recorded as inherited.
                _CampoFaixaOculto(d.ChaveFaixaTipo(tipo, qual + "_ref"),
                                  qual == "topo" ? d.FaixaTopoRefDe(tipo) : d.FaixaBaseRefDe(tipo));
                if (DisciplinaVistaDef.TipoFallback(tipo) != null)
                {
                    _RegistrarHerdadaElevacao(chaveOff);
                    _RegistrarHerdadaElevacao(d.ChaveFaixaTipo(tipo, qual + "_ref"));
                }
            }

            // Only planta and depend get a cut-height box, formatted "0.00" the same way as the
            // offsets.
            if (tipo == "planta" || tipo == "depend")
                _CampoFaixaOculto(d.ChaveFaixaTipo(tipo, "corte"), d.FaixaCorteDe(tipo).ToString("0.00", ci));
        }

        /// <summary>
        /// Registers the key, then reuses the box already stored under it or creates one. A new box
        /// holds the saved value when one exists, otherwise valorPadrao; for a reused box the
        /// default is ignored. A reused box is first removed from its current Panel parent, because
        /// a WPF element can belong to only one parent and adding it to _Alvo would otherwise fail.
        /// Every box ends up collapsed and appended to _Alvo.
        /// </summary>
        private TextBox _CampoFaixaOculto(string chave, string valorPadrao)
        {
            _RegistrarChave(chave);
            if (!_textFields.TryGetValue(chave, out TextBox tbo))
            {
                var valor = _valoresSalvos.ContainsKey(chave) ? _valoresSalvos[chave] : valorPadrao;
                tbo = new TextBox { Text = valor };
                _textFields[chave] = tbo;
            }
            else if (VisualTreeHelper.GetParent(tbo) is System.Windows.Controls.Panel painelVelho)
                painelVelho.Children.Remove(tbo); // reparent: tira a caixa do painel anterior
            tbo.Visibility = Visibility.Collapsed;
            _Alvo.Children.Add(tbo);
            return tbo;
        }


        /// <summary>Caixa oculta da faixa do tipo; registra as caixas do tipo se ainda não existem.</summary>
        private TextBox _OcultoFaixa(DisciplinaVistaDef d, string tipo, string qual)
        {
            // Builds the type's hidden boxes lazily on first request. The result can still be null
            // when that key is never produced, for example qual "corte" for a type other than
            // planta or depend.
            if (!_textFields.TryGetValue(d.ChaveFaixaTipo(tipo, qual), out var tb))
            {
                _CamposFaixaOcultos(d, tipo);
                _textFields.TryGetValue(d.ChaveFaixaTipo(tipo, qual), out tb);
            }
            return tb;
        }

        /// <summary>
        /// Returns padrao when the box is null or its text can't be read by
        /// FaixaVistaLogica.TentarLer; otherwise returns the parsed value.
        /// </summary>
        private static double _LerOculto(TextBox tb, double padrao)
            => tb != null && FaixaVistaLogica.TentarLer(tb.Text, out var v) ? v : padrao;
        #endregion
    }
}
