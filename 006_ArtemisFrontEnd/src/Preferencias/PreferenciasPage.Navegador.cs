/*
 * Builds the project-browser organization block of the preferences page: a toggle, a group-name
 * field with a warning box, an explanation column with the document's current state and action
 * buttons, and a live preview tree of how created views would be grouped. _BuildBlocoNavegador
 * stores the chosen discipline, lays out the controls, then hooks the relevant text boxes and the
 * toggle so each edit calls _AtualizarNavegador. That refresh reads every value through
 * _ValorNavegador (open box, then saved value, then default), validates the group names, and
 * rebuilds the tree row by row with _LinhaArvoreNavegador. Restoring defaults asks the user first,
 * then either hands off to AoRestaurarTudo or rewrites only this section's keys. The file also
 * holds a chips-based name field helper and the Organization section with its toggles and
 * tolerance fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace Artemis.FrontEnd.Preferencias
{
    public partial class PreferenciasPage : IParteRestauravel
    {
        /// <summary>
        /// sel may be null; it is kept in _navDisc so later refreshes know which discipline's
        /// naming keys and scale to read, and with null the preview falls back to fixed generic
        /// patterns and no discipline keys are hooked.
        /// </summary>
        private void _BuildBlocoNavegador(Artemis.FrontEnd.Shared.DisciplinaVistaDef sel)
        {
            _navDisc = sel;
            // The try/finally below guarantees _FecharBloco pairs with this _AbrirBloco even if
            // building a control throws.
            _AbrirBloco("Organização do Navegador de Projeto",
                        "O nome da pasta em que as vistas criadas pelo RaltaTix ficam agrupadas.",
                        ICONE_NAVEGADOR, ArtemisTheme.BotaoPrimarioBrush,
                        "Vale para todas as disciplinas. Agrupa no Navegador do Revit só as vistas criadas pelo RaltaTix.");
            try
            {
                // The key "nav_ativo" is the one _AtualizarNavegador reads back from _toggleFields
                // to pick the preview header.
                _AddToggle("nav_ativo",
                    "Organizar as vistas do RaltaTix no Navegador",
                    "Desligado (padrão): nada é gravado. Ligado: ao Prosseguir no Criar Vistas, o RaltaTix escreve " +
                    "este nome na sub-disciplina de cada vista que ele criar — só nelas, e só no parâmetro que a " +
                    "organização do seu projeto já usa.",
                    NavegadorRegra.Ativo("0"));

                // O campo do nome do grupo fica num painel próprio; logo abaixo vem a
                // caixa com os avisos de validação.
                var grupoNavegador = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
                _Alvo.Children.Add(grupoNavegador);
                // _alvoAtual is redirected so _AddCampoTexto places the field inside
                // grupoNavegador, and restored in finally so the following controls do not also
                // land in that panel.
                var navAlvoAntes = _alvoAtual;
                _alvoAtual = grupoNavegador;
                // Only nav_grupo1 gets a box here; nav_grupo2 is still read by the refresh, from a
                // box created elsewhere, from saved values, or from its "{area}" default.
                try { _AddCampoTexto("nav_grupo1", "Nome do grupo", "Vistas - RaltaTix", true); }
                finally { _alvoAtual = navAlvoAntes; }

                // Kept in fields so _AtualizarNavegador can set the warning text and show or
                // collapse the box; the box starts collapsed until validation finds something.
                _navValidacao = new TextBlock
                {
                    FontSize     = 11,
                    LineHeight   = 17,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground   = ArtemisTheme.StatusErroTextoBrush,
                };
                _navValidacaoCaixa = new Border
                {
                    Background      = ArtemisTheme.StatusErroFundoBrush,
                    CornerRadius    = new CornerRadius(6),
                    Padding         = new Thickness(12, 7, 12, 8),
                    Margin          = new Thickness(0, 2, 0, 10),
                    Visibility      = Visibility.Collapsed,
                    Child           = _navValidacao,
                };
                _Alvo.Children.Add(_navValidacaoCaixa);

                // Two equal star columns with a fixed 20-pixel gutter; the middle column stays
                // empty and only separates navEsq (column 0) from navDir (column 2).
                var navegadorDuas = new Grid { Margin = new Thickness(0, 6, 0, 0) };
                navegadorDuas.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                navegadorDuas.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
                navegadorDuas.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var navEsq = new StackPanel();
                var navDir = new StackPanel();
                Grid.SetColumn(navEsq, 0);
                navegadorDuas.Children.Add(navEsq);
                Grid.SetColumn(navDir, 2);
                navegadorDuas.Children.Add(navDir);

                _Alvo.Children.Add(navegadorDuas);

                // Coluna da esquerda: como isto chega ao projeto, estado e ações
                navEsq.Children.Add(new TextBlock
                {
                    Text = "Como isto chega ao projeto",
                    FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.TextoTituloBrush,
                    Margin = new Thickness(0, 0, 0, 4),
                });
                navEsq.Children.Add(new TextBlock
                {
                    Text = "O Revit não deixa um plugin escolher a organização do Navegador: " +
                           "a escolha é sua, uma vez por projeto (ou no seu template). " +
                           "Em Organização do Navegador, use uma organização de vistas que agrupe por Sub-disciplina — " +
                           "é o parâmetro em que o RaltaTix escreve o nome acima. " +
                           "Enquanto ela estiver ativa, as vistas sem esse valor — as suas, criadas à mão — ficam na pasta “???”. " +
                           "Desligar esta opção só faz o RaltaTix parar de gravar: nada é apagado.",
                    FontSize = 11.5, LineHeight = 17,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = ArtemisTheme.TextoCorpoBrush,
                    Margin = new Thickness(0, 0, 0, 10),
                });
                // The document's organization state is read once, at build time; BasePadrao gets
                // the OK colors, any other state gets neutral ones, and later refreshes do not
                // re-read it.
                var estado = NavegadorRaltaTix.LerEstado(_doc);
                _navEstado = new TextBlock
                {
                    Text = estado.Texto,
                    FontSize = 11, LineHeight = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = estado.Estado == EstadoOrganizacaoNavegador.BasePadrao
                        ? ArtemisTheme.StatusOkTextoBrush
                        : ArtemisTheme.TextoCorpoBrush,
                };
                navEsq.Children.Add(new Border
                {
                    Background      = estado.Estado == EstadoOrganizacaoNavegador.BasePadrao
                        ? ArtemisTheme.StatusOkFundoBrush : ArtemisTheme.FundoSecaoSutilBrush,
                    BorderBrush     = ArtemisTheme.BordaSutilBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius    = new CornerRadius(6),
                    Padding         = new Thickness(12, 8, 12, 9),
                    Margin          = new Thickness(0, 0, 0, 10),
                    Child           = _navEstado,
                });
                var navegadorAcoes = new WrapPanel { Orientation = Orientation.Horizontal };
                // The open button needs a document: without _doc it is disabled and dimmed, and
                // SetShowOnDisabled below lets the tooltip explaining why still appear.
                _navBtnAbrir = _CriarBotaoContorno(ICONE_ABRIR_NAVEGADOR, "Abrir Organização do Navegador");
                _navBtnAbrir.Margin     = new Thickness(0, 0, 8, 6);
                _navBtnAbrir.IsEnabled  = _doc != null;
                if (_doc == null) _navBtnAbrir.Opacity = 0.5;
                _navBtnAbrir.ToolTip = _doc != null
                    ? "Abre a janela nativa do Revit (Vista > Interface do usuário > Organização do navegador) assim que as janelas do RaltaTix forem fechadas."
                    : "Abra um projeto no Revit para usar.";
                System.Windows.Controls.ToolTipService.SetShowOnDisabled(_navBtnAbrir, true);
                _navBtnAbrir.Click += _OnAbrirOrganizacaoNavegador;
                navegadorAcoes.Children.Add(_navBtnAbrir);
                // The restore button exists only when RESTAURAR_NA_PAGINA is set, and is hidden in
                // read-only mode; _RestaurarNavegadorCore also returns early when read-only.
                if (RESTAURAR_NA_PAGINA)
                {
                    _navBtnRestaurar = _CriarBotaoContorno(ICONE_RESTAURAR, "Restaurar padrões do Navegador");
                    _navBtnRestaurar.Margin = new Thickness(0, 0, 8, 6);
                    _navBtnRestaurar.Click += _OnRestaurarNavegador;
                    if (SomenteLeitura) _navBtnRestaurar.Visibility = Visibility.Collapsed;
                    navegadorAcoes.Children.Add(_navBtnRestaurar);
                }
                navEsq.Children.Add(navegadorAcoes);
                // Starts collapsed; _MostrarPedidoNavegador fills it and makes it visible after
                // the open request.
                _navPedido = new TextBlock
                {
                    FontSize = 11, LineHeight = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    Visibility = Visibility.Collapsed,
                    Margin = new Thickness(0, 2, 0, 0),
                };
                navEsq.Children.Add(_navPedido);

                // Coluna da direita: prévia do Navegador
                var navDireita = new StackPanel();
                _navCabPrevia = new TextBlock
                {
                    FontSize = 11, FontWeight = FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = ArtemisTheme.TextoTituloBrush,
                };
                navDireita.Children.Add(_navCabPrevia);
                navDireita.Children.Add(new Border
                {
                    Height = 1, Background = ArtemisTheme.BordaBrush,
                    Margin = new Thickness(0, 8, 0, 8),
                });
                // _navArvore is cleared and refilled by every refresh, and its being non-null is
                // the sign that the preview has been built.
                _navArvore = new StackPanel();
                navDireita.Children.Add(_navArvore);
                // The footnote names the discipline by Nome, falling back to Sigla, and leaves the
                // name empty when no discipline is selected.
                navDireita.Children.Add(new TextBlock
                {
                    Text = "As pastas de tipo (Plantas de piso, Cortes, Vistas 3D) e a pasta “???” " +
                           "são do próprio Revit — a confirmar no seu projeto. " +
                           "Exemplo: pavimento “Térreo”, área “AP-01”, ambiente “Cozinha”, detalhe “Corte 01”; " +
                           "nomes pelos padrões de " + (sel != null ? sel.Nome ?? sel.Sigla : "") + ".",
                    FontSize = 9.5, LineHeight = 14,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    Margin = new Thickness(0, 8, 0, 0),
                });
                navDir.Children.Add(new Border
                {
                    Background = ArtemisTheme.NavAtivoFundoBrush,
                    BorderBrush = ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(16, 12, 16, 12),
                    Child = navDireita,
                });
            }
            finally { _FecharBloco(); }

            // Campos que redesenham a prévia — os dois do grupo mais os padrões de
            // nome da disciplina escolhida.
            var chavesPrevia = new List<string>();
            // Both group keys are listed even though only nav_grupo1 has a box here; keys without
            // a box are skipped in the loop below.
            chavesPrevia.Add("nav_grupo1");
            chavesPrevia.Add("nav_grupo2");
            // With a discipline, each naming type in TIPOS_NOME adds its discipline-specific key,
            // so editing a name pattern redraws the preview.
            if (sel != null)
                foreach (string tipo in DisciplinasVista.TIPOS_NOME)
                    chavesPrevia.Add(sel.ChaveNome(tipo));
            foreach (string chave in chavesPrevia)
            {
                System.Windows.Controls.TextBox tb;
                // A key whose text box is not on the page gets no handler.
                if (!_textFields.TryGetValue(chave, out tb)) continue;
                // Tira antes de pôr, para não somar handlers a cada build.
                tb.TextChanged -= _OnNavTextoMudou;
                tb.TextChanged += _OnNavTextoMudou;
            }
            System.Windows.Controls.CheckBox chk;
            if (_toggleFields.TryGetValue("nav_ativo", out chk))
            {
                // Both Checked and Unchecked are hooked, with the same remove-then-add guard, so
                // switching either way redraws once per change.
                chk.Checked   -= _OnNavAtivoMudou; chk.Checked   += _OnNavAtivoMudou;
                chk.Unchecked -= _OnNavAtivoMudou; chk.Unchecked += _OnNavAtivoMudou;
            }
            // First refresh so the warnings and preview match the loaded values before any edit.
            _AtualizarNavegador();
        }

        /// <summary>
        /// Both handlers ignore their arguments and simply redraw the whole preview.
        /// </summary>
        private void _OnNavTextoMudou(object sender, TextChangedEventArgs e)
        {
            _AtualizarNavegador();
        }

        private void _OnNavAtivoMudou(object sender, RoutedEventArgs e)
        {
            _AtualizarNavegador();
        }

        /// <summary>Valor de uma caixa do Navegador: a caixa aberta tem prioridade;
        /// fora da tela vale o que estava salvo; e, no limite, o padrão recebido.</summary>
        private string _ValorNavegador(string chave, string padrao)
        {
            System.Windows.Controls.TextBox tb;
            // A box wins even with empty text, and a saved empty string also wins over the
            // default; null from either source becomes "". Example: no box, saved value "" gives
            // "", not padrao.
            if (_textFields.TryGetValue(chave, out tb) && tb != null) return tb.Text ?? "";
            string v;
            if (_valoresSalvos.TryGetValue(chave, out v)) return v ?? "";
            return padrao;
        }

        private void _AtualizarNavegador()
        {
            // Sem a prévia montada não há o que atualizar.
            if (_navArvore == null) return;
            // Any exception during the refresh is swallowed, so a typing event never throws out of
            // the handler; since the tree is cleared before rows are added, a failure midway
            // leaves it with the rows added so far.
            try
            {
                string grupo = _ValorNavegador("nav_grupo1", "Vistas - RaltaTix");
                string pode = _ValorNavegador("nav_grupo2", "{area}");
                // Validar returns a list of warnings; they are joined one per line and the box is
                // shown only when the list is not empty.
                var avisos = NavegadorRegra.Validar(grupo, pode);
                if (_navValidacao != null)
                {
                    _navValidacao.Text = string.Join("\n", avisos.ToArray());
                    _navValidacaoCaixa.Visibility = avisos.Count > 0
                        ? Visibility.Visible : Visibility.Collapsed;
                }

                bool ligado = false;
                System.Windows.Controls.CheckBox chk;
                // Only IsChecked == true counts as on; a missing or indeterminate toggle counts as
                // off, and this changes just the header text, since the preview tree is drawn
                // either way.
                if (_toggleFields.TryGetValue("nav_ativo", out chk) && chk != null) ligado = chk.IsChecked == true;
                if (_navCabPrevia != null)
                    _navCabPrevia.Text = ligado
                        ? "Prévia no Navegador — com a organização que agrupa pelos 2 parâmetros escolhida"
                        : "Prévia — DESLIGADO: nada é gravado no projeto enquanto a opção estiver desligada";
                var sel = _navDisc;
                // Without a discipline the sub-area scale is 50. With one, the typed scale is
                // trimmed and parsed: "100 " gives 100, while "0", "-5" or "abc" fall back to the
                // discipline's own subareas scale.
                int esc = 50;
                if (sel != null)
                {
                    int e2;
                    string esT = _ValorNavegador(sel.ChaveEscala("subareas"),
                                                 sel.Escala("subareas").ToString());
                    esc = (int.TryParse((esT ?? "").Trim(), out e2) && e2 > 0)
                          ? e2 : sel.Escala("subareas");
                }
                // The example mixes fixed sample names with each pattern as currently typed,
                // saved, or defaulted; elevation has no default of its own and falls back to the
                // section pattern's value, so a section box holding "{area} - X" also drives
                // elevation when no elevation value exists.
                var ex = new ExemploPreviaNavegador
                {
                    Pavimento = EX_PAVIMENTO, Area = EX_AREA, Sub = EX_SUBAREA, Detalhe = EX_DETALHE,
                    DisciplinaNome = sel != null ? sel.Nome ?? sel.Sigla : "",
                    PadraoPlanta   = sel != null ? _ValorNavegador(sel.ChaveNome("planta"), sel.NomePadrao("planta")) : "{area}",
                    PadraoDepend   = sel != null ? _ValorNavegador(sel.ChaveNome("depend"), sel.NomePadrao("depend")) : "{area} - {subarea}",
                    PadraoCorte    = sel != null ? _ValorNavegador(sel.ChaveNome("corte"),  sel.NomePadrao("corte"))  : "{area} - {subarea} - {detalhe}",
                    PadraoElevacao = sel != null ? _ValorNavegador(sel.ChaveNome("elevacao"), _ValorNavegador(sel.ChaveNome("corte"), sel.NomePadrao("corte"))) : "{area} - {subarea} - {detalhe}",
                    Padrao3D       = sel != null ? _ValorNavegador(sel.ChaveNome("3d"),       sel.NomePadrao("3d"))       : "{area} - {subarea} - {detalhe}",
                    EscalaSub      = esc,
                };

                // Rows are rebuilt from scratch in the order Previa returns the nodes.
                _navArvore.Children.Clear();
                foreach (var no in NavegadorRegra.Previa(grupo, pode, ex))
                    _navArvore.Children.Add(_LinhaArvoreNavegador(no));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Each row is indented 16 pixels per Nivel, with an 18-pixel icon column and a star text
        /// column; the type switch sets color, size, weight and style, and any unlisted Tipo keeps
        /// the body defaults set just above.
        /// </summary>
        internal static UIElement _LinhaArvoreNavegador(NoPreviaNavegador no)
        {
            var grid = new Grid { Margin = new Thickness(no.Nivel * 16, 1, 0, 1) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Brush cor = ArtemisTheme.TextoCorpoBrush;
            Brush corIcone = ArtemisTheme.TextoDicaBrush;
            double tam = 10.5;
            FontWeight peso = FontWeights.Normal;
            FontStyle estil = FontStyles.Normal;
            switch (no.Tipo)
            {
                case "grupo":
                    cor = ArtemisTheme.BotaoPrimarioBrush; corIcone = ArtemisTheme.BotaoPrimarioBrush;
                    tam = 11.5; peso = FontWeights.SemiBold;
                    break;
                case "subgrupo":
                    cor = ArtemisTheme.TextoTituloBrush; corIcone = ArtemisTheme.TextoTituloBrush;
                    tam = 11; peso = FontWeights.SemiBold;
                    break;
                case "pasta-revit":
                    cor = ArtemisTheme.TextoDicaBrush; estil = FontStyles.Italic;
                    break;
                case "mae":
                    peso = FontWeights.SemiBold; corIcone = ArtemisTheme.TextoCorpoBrush;
                    break;
                case "sem-grupo":
                    cor = ArtemisTheme.TextoDicaBrush; peso = FontWeights.SemiBold;
                    break;
                case "manual":
                    cor = ArtemisTheme.TextoDicaBrush; estil = FontStyles.Italic;
                    break;
            }

            // A "mae" node always gets the plus glyph; any other node gets the arrow when
            // expandable, otherwise the view glyph.
            string geo = no.Tipo == "mae" ? GEO_MAIS : (no.Expansivel ? GEO_SETA : GEO_VISTA);
            var icone = new Path
            {
                Data = System.Windows.Media.Geometry.Parse(geo),
                Stroke = corIcone,
                StrokeThickness = 1.2,
                Fill = System.Windows.Media.Brushes.Transparent,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.None,
                Width = 12,
                Height = 12,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                SnapsToDevicePixels = true,
            };
            Grid.SetColumn(icone, 0);
            grid.Children.Add(icone);

            // Long names are cut with an ellipsis, and the full text stays reachable through the
            // tooltip.
            var texto = new TextBlock
            {
                Text = no.Texto,
                FontSize = tam,
                FontWeight = peso,
                FontStyle = estil,
                Foreground = cor,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = no.Texto,
            };
            Grid.SetColumn(texto, 1);
            grid.Children.Add(texto);
            return grid;
        }

        /// <summary>
        /// A failure is reported in the page's request line rather than in a dialog.
        /// </summary>
        private void _OnAbrirOrganizacaoNavegador(object sender, RoutedEventArgs e)
        {
            try { _AbrirOrganizacaoNavegadorCore(); }
            catch (Exception ex) { _MostrarPedidoNavegador("Não foi possível pedir a janela ao Revit: " + ex.Message); }
        }

        private void _AbrirOrganizacaoNavegadorCore()
        {
            // ok tells whether the request was accepted; both outcomes are reported to the user,
            // the refusal with the manual menu path.
            bool ok = NavegadorRaltaTix.AbrirOrganizacaoDoNavegador(_doc, null);
            _MostrarPedidoNavegador(ok
                ? "Pedido enviado ao Revit: a janela “Organização do navegador” abre assim que as janelas do RaltaTix forem fechadas."
                : "O Revit não aceitou o pedido agora. Abra por Vista > Interface do usuário > Organização do navegador.");
        }

        private void _MostrarPedidoNavegador(string texto)
        {
            // Before the block is built there is no request line, so the message is dropped.
            if (_navPedido == null) return;
            _navPedido.Text = texto;
            _navPedido.Visibility = Visibility.Visible;
        }

        private void _OnRestaurarNavegador(object sender, RoutedEventArgs e)
        {
            // Any exception from the restore flow is shown in a warning dialog.
            try { _RestaurarNavegadorCore(); }
            catch (Exception ex) { DialogHelper.Aviso("Restaurar padrões", "Não foi possível restaurar:\n" + ex.Message, true, null); }
        }

        private void _RestaurarNavegadorCore()
        {
            if (SomenteLeitura) return;
            // The keys of this section, compared case-insensitively, are the only ones written
            // when restoring just this section.
            HashSet<string> chaves = new HashSet<string>(NavegadorRegra.Chaves(), StringComparer.OrdinalIgnoreCase);
            // Restoring everything is offered only when some handler is subscribed to
            // AoRestaurarTudo.
            bool haDisc    = AoRestaurarTudo != null;
            // Failing to find the owning window is tolerated; the dialog then opens with no owner.
            Window janela = null; try { janela = Window.GetWindow(_root); } catch { janela = null; }
            EscolhaRestaurar esc = RestaurarPadroesDialog.Perguntar(
                "Organização do Navegador",
                "Volta o Grupo, o Subgrupo e a opção ligar/desligar ao padrão de fábrica (desligado). Grava na hora. Não mexe no projeto: o que já foi gravado nas vistas fica.",
                RestaurarPadroesCfg.TextoTudo(_AvisoDisciplinasDoUsuario()), true, haDisc, janela);
            // Choosing Tudo with no handler does nothing, because it then fails the SoEstaSecao
            // check below and returns.
            if (esc == EscolhaRestaurar.Tudo && haDisc) { AoRestaurarTudo(); return; }
            if (esc != EscolhaRestaurar.SoEstaSecao) return;
            // The configuration file is rewritten for these keys only, then reloaded, and the same
            // keys are passed to EsquecerChavesRestauradas.
            RestaurarPadroesCfg.Aplicar(RestaurarPadroesCfg.CaminhoCfg, EscolhaRestaurar.SoEstaSecao, chaves, null);
            ArtemisConfig.Recarregar();
            EsquecerChavesRestauradas(chaves);
        }

        // Campo de nome editado em chips; o valor gravado fica numa caixa de texto escondida.
        internal void _AddCampoNomeChips(string chave, string label, string valorPadrao,
                                         string[] tipos = null, Func<string, string> aoCarregar = null)
        {
            // The label column shares the ROTULO_GRUPO size group, and the scope is set on _Alvo
            // so labels of all such rows line up to the widest one.
            _RegistrarChave(chave);
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = ROTULO_GRUPO, MinWidth = 60 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetIsSharedSizeScope(_Alvo, true);
            grid.Children.Add(new TextBlock
            {
                Text = label, FontSize = 11, Foreground = ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
            });

            System.Windows.Controls.TextBox hidden;
            string valor;
            NomeChipsCtrl chips;
            // On first build the value comes from saved settings or the default, is passed through
            // aoCarregar, and lives in a collapsed TextBox registered in _textFields, so code that
            // reads _textFields, such as _ValorNavegador, finds it like any other text field.
            if (!_textFields.TryGetValue(chave, out hidden))
            {
                valor = _valoresSalvos.ContainsKey(chave) ? _valoresSalvos[chave] : valorPadrao;
                if (aoCarregar != null) valor = aoCarregar(valor);
                hidden = new System.Windows.Controls.TextBox { Text = valor, Visibility = Visibility.Collapsed };
                _textFields[chave] = hidden;
            }
            else
            {
                // On a rebuild the existing box and its current text are reused, and it is first
                // detached, because a WPF element can have only one parent.
                valor = hidden.Text;
                // Tira a caixa do pai anterior, se já existia.
                if (System.Windows.Media.VisualTreeHelper.GetParent(hidden) is Panel oldP) oldP.Children.Remove(hidden);
            }
            // Recria o controlador de chips se a caixa escondida mudou.
            if (!_chipFields.TryGetValue(chave, out chips) || chips.HiddenTb != hidden)
            {
                chips = new NomeChipsCtrl(chave, hidden);
                _chipFields[chave] = chips;
            }
            chips.TiposDisponiveis = tipos ?? NomeChipsCtrl.CHIP_TIPOS;
            // Tokens are parsed again from the stored text on every build, limited to the
            // available types.
            chips.Tokens = NomeChipsCtrl.ParsearPadrao(valor, chips.TiposDisponiveis);
            var ponto = chips.Construir();
            Grid.SetColumn(ponto, 1);
            grid.Children.Add(ponto);
            _Alvo.Children.Add(grid);
            // A caixa escondida fica na página, fora da grade.
            if (!(System.Windows.Media.VisualTreeHelper.GetParent(hidden) is Panel))
                _Alvo.Children.Add(hidden);
        }

        /// <summary>
        /// Builds the Organization section: an action bar wired to restore and save, four automatic
        /// actions, grouping tolerances and tag spacing fields.
        /// </summary>
        private void _BuildSecaoOrganiz()
        {
            _AddBarraAcoes(RestaurarPadroes, Salvar);
            _AddTitulo("Organização", "Comportamentos automáticos após o detalhamento.");
            _AddSubtitulo("Ações Automáticas");
            string[][] chksO = new string[][]
            {
                new string[]{"org_organizar",  "Reorganizar e alinhar anotações após detalhamento", "Reordena tags sobrepostas automaticamente"},
                new string[]{"org_duplicadas", "Remover tags duplicadas na mesma vista",             "Remove tags repetidas sobre o mesmo elemento"},
                new string[]{"org_escala",     "Ajustar escala das tags conforme vista",             "Redimensiona tags de acordo com a escala da vista"},
                new string[]{"org_conflitos",  "Verificar conflitos visuais ao finalizar",          "Destaca sobreposições restantes no log"},
            };
            // Each row gives key, label and hint, and every toggle here defaults to on.
            foreach (var c in chksO) _AddToggle(c[0], c[1], c[2], true);
            _AddSeparador();
            _AddSubtitulo("Tolerâncias de Agrupamento");
            _AddDica("Distâncias usadas pelo algoritmo de agrupamento e detecção.");
            // Defaults are stored as text using a comma as the decimal separator, such as "0,05"
            // meters.
            _AddCampoTexto("tol_dist_busca",  "Distância de busca (m)",        "0,05", false);
            _AddCampoTexto("tol_dist_grupo",  "Distância de agrupamento XY (m)", "0,50", false);
            _AddCampoTexto("tol_ang",         "Tolerância angular (graus)",    "10",   false);
            _AddCampoTexto("tol_min_coluna",  "Comp. mínimo para coluna (m)",  "1,00", false);
            _AddSeparador();
            _AddSubtitulo("Espaçamento de Tags (Espaço Papel)");
            _AddCampoTexto("esp_h_tags",      "Offset horizontal do grupo (mm)", "10", false);
            _AddCampoTexto("esp_v_tags",      "Espaçamento vertical entre tags (mm)", "8", false);
        }
    }
}
