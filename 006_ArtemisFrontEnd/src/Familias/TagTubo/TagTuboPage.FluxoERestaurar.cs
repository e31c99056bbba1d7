/*
 * Builds and refreshes the tube tag page's "Fluxo invertido" display, decides which inverted-flow
 * lines go to disk, draws arrow tubes in code, and restores the section to factory defaults in
 * memory. The build methods store their elements in fields such as _blocoFluxoInv,
 * _lblBlocoFluxoInv, _rotResFluxo and _lblResFluxo, and _AtualizarFluxoInvertidoNaTela later
 * changes their text and visibility from _QtdFluxoInvertido. Restoring runs _PerguntarRestaurar or
 * RestaurarParte, then _AplicarEscolhaRestaurar, then RestaurarSecaoNaMemoria. That last method
 * rebuilds the lists, sessions, densities and inversion list from _LinhasDeFabrica before it
 * redraws the page. Small helper types and a plain result holder for part conditions close the
 * file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;

namespace Artemis.FrontEnd.Familias.TagTubo
{
    public partial class TagTuboPage : ITagPage, IParteRestauravel
    {
        // Bloco "Fluxo invertido": cabecalho com icone e pilula das condicoes,
        //   tubo com seta, rotulo "sai" e, quando existir, a tira do papel.
        private Border _MontarBlocoFluxoInvertido()
        {
            // Vertical stack with the header row on top and the tube grid below; it becomes the
            // Child of the returned border.
            var blocoFluxoInv = new StackPanel();
            var blocoFluxoCab = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 6),
            };
            blocoFluxoCab.Children.Add(_Icone(
                ICO_SENTIDOS, _BrAzulTexto, 1.6, 16));
            blocoFluxoCab.Children.Add(new TextBlock
            {
                Text = "Fluxo invertido",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
            });
            // Kept in a field so that _AtualizarFluxoInvertidoNaTela can rewrite the conditions
            // text without rebuilding the block.
            _lblBlocoFluxoInv = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = _BrTonalTexto,
                Tag = "bloco-fluxo-condicoes",
            };
            var blocoFluxoPill = new Border
            {
                Background = _BrTonalFundo,
                BorderBrush = _BrTonalBorda,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 1, 8, 2),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = _lblBlocoFluxoInv,
            };
            blocoFluxoCab.Children.Add(blocoFluxoPill);
            blocoFluxoInv.Children.Add(blocoFluxoCab);
            // Three columns: tube (Auto), "sai" label (Auto), and paper strip (Star), so the strip
            // takes whatever width is left.
            var blocoFluxoGrid = new Grid();
            blocoFluxoGrid.ColumnDefinitions.Add(new ColumnDefinition
                { Width = GridLength.Auto });
            blocoFluxoGrid.ColumnDefinitions.Add(new ColumnDefinition
                { Width = GridLength.Auto });
            blocoFluxoGrid.ColumnDefinitions.Add(new ColumnDefinition
                { Width = new GridLength(1, GridUnitType.Star) });
            // O tubo de 96px com a seta para a direita.
            var blocoFluxoTubo = _TuboComSeta(1, 96, "bloco-fluxo-tubo");
            // Direction 1 makes _TuboComSeta point the arrow right; W is 96, above the 40px floor.
            blocoFluxoTubo.ToolTip = "Fluxo calculado";
            blocoFluxoGrid.Children.Add(blocoFluxoTubo);
            var blocoFluxoRot = new TextBlock
            {
                Text = "sai",
                FontSize = 12,
                Foreground = ArtemisTheme.NavTextoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0),
            };
            // The tube sits in column 0 by default, so only the label and strip need an explicit
            // column.
            Grid.SetColumn(blocoFluxoRot, 1);
            blocoFluxoGrid.Children.Add(blocoFluxoRot);
            // A tira do papel, alinhada a esquerda na terceira coluna.
            FrameworkElement blocoFluxoPapel = null;
            if (_papelPrevNeg != null)
            {
                // Only a height is set; the width comes from the star column it is placed in.
                var blocoFluxoRet = new Rectangle
                    { Height = ALTURA_PAPEL_FLUXO };
                // VisualBrush paints _papelPrevNeg.Papel's rendering. Stretch.Uniform keeps its
                // proportions and AlignmentX.Left pins it to the left edge of the strip.
                blocoFluxoRet.Fill = new VisualBrush(_papelPrevNeg.Papel)
                {
                    Stretch = Stretch.Uniform,
                    AlignmentX = AlignmentX.Left,
                };
                blocoFluxoRet.Tag = "bloco-fluxo-papel";
                blocoFluxoPapel = blocoFluxoRet;
            }
            // blocoFluxoPapel is non-null only when _papelPrevNeg existed above; otherwise the
            // third column stays empty.
            if (blocoFluxoPapel != null)
            {
                Grid.SetColumn(blocoFluxoPapel, 2);
                blocoFluxoGrid.Children.Add(blocoFluxoPapel);
            }
            blocoFluxoInv.Children.Add(blocoFluxoGrid);
            // Starts collapsed; only _AtualizarFluxoInvertidoNaTela makes it visible, and only
            // when there are conditions and a model is selected.
            _blocoFluxoInv = new Border
            {
                Margin = new Thickness(0, 12, 0, 0),
                Visibility = System.Windows.Visibility.Collapsed,
                ToolTip = "No tubo que casa com uma condição da lista "
                    + "Fluxo invertido, onde o fluxo calculado é → "
                    + "sai o tipo do sentido negativo (e onde é "
                    + "←, o do positivo)",
                Tag = "bloco-fluxo-invertido",
                Child = blocoFluxoInv,
            };
            return _blocoFluxoInv;
        }

        // A linha "Fluxo" do resumo: rotulo na primeira coluna e o texto
        //   "Invertido em <condicoes>" na segunda.
        private void _LinhaResumoFluxo(Grid res, int linha)
        {
            // Each call appends one Auto row, so the caller must pass the index of that new row as
            // linha.
            res.RowDefinitions.Add(new RowDefinition
                { Height = GridLength.Auto });
            var rotFluxo = _RotuloResumo("Fluxo");
            Grid.SetRow(rotFluxo, linha);
            res.Children.Add(rotFluxo);
            // The label and value are stored so the update can hide both together; the label stays
            // in column 0.
            _rotResFluxo = rotFluxo;
            _lblResFluxo = new TextBlock
            {
                FontSize = 12.5,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 4),
                Tag = "resumo-fluxo",
            };
            Grid.SetRow(_lblResFluxo, linha);
            Grid.SetColumn(_lblResFluxo, 1);
            res.Children.Add(_lblResFluxo);
        }

        // Atualiza a exibicao do Fluxo invertido: a pilula, o bloco e a linha
        //   "Fluxo" do resumo (rotulo e conteudo somem juntos quando nao ha
        //   fluxo invertido).
        internal void _AtualizarFluxoInvertidoNaTela()
        {
            // n is the number of inverted-flow conditions, and every visibility decision below
            // comes from n > 0.
            int n = _QtdFluxoInvertido;
            if (_lblFluxoInvertido != null)
            {
                // The pill label may not be built yet, so it is updated only when present; the
                // pill is still repainted and the top re-adjusted.
                _lblFluxoInvertido.Text = _TextoPilulaFluxo(n);
            }
            _PintarPilulaFluxo();
            // A failure while adjusting the top is swallowed, so the block and summary below are
            // still updated.
            try { _AjustarTopo(); }
            catch { }

            bool invertido = n > 0;
            if (_blocoFluxoInv != null)
            {
                // The block needs both conditions and a selected model. With n = 2 and no model
                // selected, it stays collapsed while the summary row shows.
                _blocoFluxoInv.Visibility = invertido
                    && _ModeloSelecionado() != null
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
                if (_lblBlocoFluxoInv != null)
                {
                    _lblBlocoFluxoInv.Text = _TextoCondicoes(n);
                }
            }
            // The summary label and value share one visibility, so the "Fluxo" row never shows a
            // label without a value.
            var vis = invertido
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            if (_rotResFluxo != null)
            {
                _rotResFluxo.Visibility = vis;
            }
            if (_lblResFluxo != null)
            {
                _lblResFluxo.Visibility = vis;
                // When there is no inversion the text is cleared as well as hidden, so stale
                // condition names cannot reappear.
                _lblResFluxo.Text = invertido
                    ? "Invertido em " + _TextoCondicoes(n)
                    : "";
            }
        }

        // Carrega a lista do fluxo invertido; em caso de erro cai no padrao
        //   de fabrica.
        private void _CarregarInversaoFluxo()
        {
            // Any exception while loading replaces the list with the factory one, so
            // _inversaoFluxo is never left unset here.
            try { _inversaoFluxo = InversaoFluxoTubo.Carregar(); }
            catch { _inversaoFluxo = InversaoFluxoTubo.Fabrica(); }
        }

        // Linhas do fluxo invertido a gravar: nada quando o arquivo nao tinha
        //   a chave e a lista continua igual a de fabrica.
        internal List<string> _LinhasInversaoParaSalvar(
            Dictionary<string, string> arquivoAntes)
        {
            var saida = new List<string>();
            // With no list loaded nothing is written.
            if (_inversaoFluxo == null) { return saida; }
            bool tinha = false;
            if (arquivoAntes != null)
            {
                // Looks for any key in the previous file that the inversion list recognises as its
                // own. One match is enough.
                foreach (string k in arquivoAntes.Keys)
                {
                    if (InversaoFluxoTubo.EhChave(k)) { tinha = true; break; }
                }
            }
            // A file that never had the key and a list still equal to factory produce no lines, so
            // factory defaults are not copied into it. If the file already had the key, the lines
            // are written even when equal to factory, which overwrites an older custom list.
            if (!tinha
                && InversaoFluxoTubo.IgualAFabrica(_inversaoFluxo))
            {
                return saida;
            }
            saida.AddRange(
                InversaoFluxoTubo.LinhasParaSalvar(_inversaoFluxo));
            return saida;
        }

        // Tubo com seta desenhado em codigo; o sentido (negativo = esquerda)
        //   define para que lado a seta aponta.
        internal static FrameworkElement _TuboComSeta(int sentido, double largura,
            string tag)
        {
            // Widths below 40 are raised to 40, so a call with 20 draws a 40px tube.
            double W = Math.Max((double)40, largura);
            var guia = new Grid
            {
                Width = W,
                Height = 20,
                Tag = tag,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Tubo preenchido (cano de 10px).
            guia.Children.Add(new Border
            {
                Height = 10,
                CornerRadius = new CornerRadius(5),
                Background = ArtemisTheme.InputBordaBrush,
                VerticalAlignment = VerticalAlignment.Center,
            });
            // Setinha: linha horizontal em y=10 com a cabeca de 6px na ponta.
            double sx = 7;
            // The arrow runs from x = 7 to x = W - 7 along the centre y = 10. For W = 96 that is 7
            // to 89.
            double fx = W - 7;
            double fy = 10;
            // Invariant culture keeps '.' as the decimal point so commas only separate
            // coordinates. Right (sentido >= 0, W = 96) gives "M 7,10 L 89,10 M 83,5 L 89,10 L
            // 83,15". Left gives "M 89,10 L 7,10 M 13,5 L 7,10 L 13,15". A sentido of 0 counts as
            // right.
            string dadosSetinha = sentido < 0
                ? string.Format(
                    CultureInfo.InvariantCulture,
                    "M {1},{2} L {0},{2} M {3},{4} L {0},{2} L {3},{5}",
                    sx, fx, fy, sx + 6, fy - 5, fy + 5)
                : string.Format(
                    CultureInfo.InvariantCulture,
                    "M {0},{2} L {1},{2} M {3},{4} L {1},{2} L {3},{5}",
                    sx, fx, fy, fx - 6, fy - 5, fy + 5);
            // Stretch.None with the grid's size keeps the path in the same coordinates as the 10px
            // tube behind it.
            guia.Children.Add(new Path
            {
                Data = Geometry.Parse(dadosSetinha),
                Stroke = _BrAzulTexto,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.None,
                Width = W,
                Height = 20,
                Tag = sentido >= 0 ? "seta-direita" : "seta-esquerda",
            });
            return guia;
        }

        // "Restaurar padroes" da pagina (Fluxo invertido incluso).
        public string NomeParteRestaurar
        {
            get { return "Tag de Tubo em Planta"; }
        }

        public bool PodeRestaurarParte
        {
            // Restoring is offered only after the page root exists.
            get { return _root != null; }
        }

        public string TextoRestaurarParte
        {
            get { return TextoSecaoRestaurar(); }
        }

        public void RestaurarParte()
        {
            // Restores just this section straight away, without the dialog that
            // _PerguntarRestaurar shows.
            _AplicarEscolhaRestaurar(EscolhaRestaurar.SoEstaSecao);
        }

        /// <summary>
        /// Neutral clickable pill: hovering swaps the background and border brushes, and leaving
        /// restores them.
        /// </summary>
        internal static Border _PilulaNeutra(string texto, string tag, Action acao)
        {
            var t = new TextBlock
            {
                Text = texto,
                FontSize = 12.5,
                Foreground = ArtemisTheme.NavTextoBrush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var p = new Border
            {
                Height = 32,
                Padding = new Thickness(14, 0, 14, 0),
                CornerRadius = new CornerRadius(16),
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Tag = tag,
                Child = t,
            };
            p.MouseEnter += (s, e) =>
            {
                p.Background = ArtemisTheme.FundoSecaoSutilBrush;
                p.BorderBrush = ArtemisTheme.NavTextoBrush;
            };
            p.MouseLeave += (s, e) =>
            {
                p.Background = ArtemisTheme.FundoCardBrush;
                p.BorderBrush = ArtemisTheme.InputBordaBrush;
            };
            p.MouseLeftButtonDown += (s, e) =>
            {
                // Marking the event handled stops the click from bubbling to parent elements. A
                // null acao makes the pill a no-op on click.
                e.Handled = true;
                if (acao != null) { acao(); }
            };
            return p;
        }

        // Texto do que "Restaurar padroes" reverte nesta secao: modelos,
        //   sessoes de fabrica, densidade das tags e Fluxo invertido.
        internal static string TextoSecaoRestaurar()
        {
            // Counts the factory models only from the fixed groups in ModelosTagTubo.GRUPOS, and a
            // group that builds to null adds nothing.
            var linhas = _LinhasDeFabrica();
            int qt = 0;
            foreach (string g in ModelosTagTubo.GRUPOS)
            {
                var l = ModelosTagTubo.MontarDeEntradas(
                    _EntradasDoPrefixo(linhas,
                        ModelosTagTubo.PrefixoGrupo(g)));
                if (l != null) { qt += l.Count; }
            }
            // A null session list becomes empty. Null sessions and blank names are dropped, and
            // the remaining names are trimmed.
            var nomesS = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
                System.Linq.Enumerable.Select(
                (SessoesTagTubo.MontarDeEntradas(
                    _EntradasDoPrefixo(linhas, "tag_tubo_sessao_"))
                    ?? new List<SessaoTagTubo>()),
                (s) => s == null ? "" : (s.Nome ?? "").Trim()),
                (n) => n.Length > 0));
            // No names leave the sessions out. One name gives "a sessão A", and three give "as
            // sessões A, B e C".
            string sp = nomesS.Count == 0
                ? ""
                : (nomesS.Count == 1
                    ? "a sessão " + nomesS[0]
                    : "as sessões " + string.Join(", ", nomesS
                        .Take(nomesS.Count - 1).ToArray()) + " e "
                        + nomesS[nomesS.Count - 1]);
            return "Os " + qt + " modelos de fábrica (Com e Sem inclinação)"
                + (sp.Length > 0 ? ", " + sp : "")
                + ", a densidade das tags e o Fluxo invertido de fábrica "
                + "(recalque / abastecimento / alimentação / bombeamento "
                + "/ recirculação). A troca só é gravada quando você "
                + "salvar.";
        }

        // Linhas do padrao de fabrica desta secao (modelos + sessoes +
        //   densidade das tags).
        private static Dictionary<string, string> _LinhasDeFabrica()
        {
            // Keys compare ignoring case. Density lines are added after the other lines, so on a
            // shared key the density value wins.
            var saida = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var par in PadraoFabricaTagTubo.Linhas())
            {
                saida[par.Key] = par.Value;
            }
            foreach (var par in PadraoFabricaTagTubo.LinhasDeDensidade())
            {
                saida[par.Key] = par.Value;
            }
            return saida;
        }

        /// <summary>
        /// Returns the entries whose key starts with the prefix, ignoring case, with the prefix
        /// removed. With prefix "tag_tubo_sessao_", the key "TAG_TUBO_SESSAO_x" becomes "x".
        /// </summary>
        private static Dictionary<string, string> _EntradasDoPrefixo(
            Dictionary<string, string> linhas, string prefixo)
        {
            var saida = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var par in linhas)
            {
                if (!par.Key.StartsWith(prefixo,
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // If two keys differ only in case after stripping, the later one overwrites the
                // earlier one.
                saida[par.Key.Substring(prefixo.Length)] = par.Value;
            }
            return saida;
        }

        // Pergunta o que restaurar (so esta secao ou tudo) e aplica a escolha.
        internal void _PerguntarRestaurar()
        {
            // The dialog gets the section text, the text for restoring everything, and whether an
            // AoRestaurarTudo handler exists.
            var escolha = RestaurarPadroesDialog.Perguntar(
                "Tag de Tubo em Planta", TextoSecaoRestaurar(),
                RestaurarPadroesCfg.TextoTudo(null),
                true, AoRestaurarTudo != null,
                _window);
            _AplicarEscolhaRestaurar(escolha);
        }

        internal void _AplicarEscolhaRestaurar(EscolhaRestaurar escolha)
        {
            // "Tudo" is delegated to the page's owner only when a handler exists. Without a
            // handler, it fails the check below and nothing happens.
            if (escolha == EscolhaRestaurar.Tudo
                && AoRestaurarTudo != null)
            {
                AoRestaurarTudo();
                return;
            }
            // Any choice other than section-only, such as closing the dialog, leaves everything as
            // it was.
            if (escolha != EscolhaRestaurar.SoEstaSecao)
            {
                return;
            }
            // Only memory changes here; the log line and the change notice just report it, and
            // disk is written on save.
            RestaurarSecaoNaMemoria();
            try
            {
                DiagAba.Linha("[TAG-TUBO] (D-335) Restaurar padroes: "
                    + "so esta secao - a memoria voltou ao padrao de "
                    + "fabrica (grava no Salvar)");
            }
            catch { }
            // Notifying through the root lets the surrounding settings screen mark the page as
            // changed.
            if (_root != null) { AjusteTagTuboUi.AvisarAlteracao(_root); }
        }

        // Restaura esta secao so na memoria: modelos das abas, sessoes,
        //   densidade das tags e Fluxo invertido voltam ao padrao de fabrica.
        //   Nada vai ao disco aqui; a troca so eh gravada ao salvar.
        internal void RestaurarSecaoNaMemoria()
        {
            Dictionary<string, string> padrao = _LinhasDeFabrica();
            // The dictionaries are created if missing so that the per-group writes below cannot
            // hit null.
            if (_listas == null)
            {
                _listas = new Dictionary<string, List<ModeloTagTubo>>();
            }
            if (_selecao == null)
            {
                _selecao = new Dictionary<string, int>();
            }
            // 1) as abas fixas (modelos e selecao no primeiro).
            foreach (string g in ModelosTagTubo.GRUPOS)
            {
                List<ModeloTagTubo> l = null;
                try
                {
                    l = ModelosTagTubo.MontarDeEntradas(
                        _EntradasDoPrefixo(padrao,
                            ModelosTagTubo.PrefixoGrupo(g)));
                }
                catch { l = null; }
                // A group whose factory entries fail to build or return null ends up with an empty
                // list, never with no entry at all.
                _listas[g] = l ?? new List<ModeloTagTubo>();
                // Selects the first model when the list has any, and -1 when it is empty.
                _selecao[g] = _listas[g].Count > 0 ? 0 : -1;
            }
            // 2) as sessoes (ou a semente) e a remocao das listas de sessoes
            //    que deixaram de existir.
            List<SessaoTagTubo> sess = null;
            // Session entries are read once and reused for both building the sessions and finding
            // the highest id.
            var mapaSess = _EntradasDoPrefixo(padrao, "tag_tubo_sessao_");
            try
            {
                sess = SessoesTagTubo.MontarDeEntradas(mapaSess);
            }
            catch { sess = null; }
            // When the factory entries yield no sessions, the seed sessions take their place.
            _sessoes = sess ?? SessoesTagTubo.Semente();
            // Keys are copied to a new list first, because removing from a Dictionary while
            // enumerating its Keys throws.
            foreach (string id in new List<string>(_listas.Keys))
            {
                // Drops the model lists and selections of session tabs whose session is not in the
                // restored set.
                if (SessoesTagTubo.EhIdDeSessao(id)
                    && _SessaoDe(id) == null)
                {
                    _listas.Remove(id);
                    _selecao.Remove(id);
                }
            }
            // The session id counter only rises here. It is the largest of its current value, the
            // last id in the factory entries, and each restored session's number, so ids already
            // handed out are not reused.
            int proximo = _ultimoIdSessao;
            try
            {
                proximo = Math.Max(proximo,
                    SessoesTagTubo.UltimoIdDeEntradas(mapaSess));
            }
            catch { }
            foreach (var s in _sessoes)
            {
                if (s == null) { continue; }
                List<ModeloTagTubo> lSess = null;
                try
                {
                    lSess = ModelosTagTubo.MontarDeEntradas(
                        _EntradasDoPrefixo(padrao,
                            ModelosTagTubo.PrefixoGrupo(s.Id)));
                }
                catch { lSess = null; }
                _listas[s.Id] = lSess ?? new List<ModeloTagTubo>();
                _selecao[s.Id] = _listas[s.Id].Count > 0 ? 0 : -1;
                // Each restored session raises the counter to its own number if that is higher.
                proximo = Math.Max(proximo,
                    SessoesTagTubo.NumeroDoId(s.Id));
            }
            _ultimoIdSessao = proximo;
            // 3) a densidade das tags do Tubo (limitada a 0..padrao).
            _densidadeTuboLida = null;
            string d;
            // The tube density is read from factory only when it is a valid integer. Otherwise
            // _densidadeTuboLida stays null.
            if (padrao.TryGetValue(CHAVE_DENSIDADE_TUBO, out d))
            {
                int dv;
                if (int.TryParse((d ?? "").Trim(), out dv))
                {
                    // Clamped to 0..DENSIDADE_TUBO_PADRAO, so a factory value of -3 becomes 0.
                    _densidadeTuboLida = Math.Max(0, Math.Min(
                        DENSIDADE_TUBO_PADRAO, dv));
                }
            }
            // A densidade por aba: cada uma de fabrica, caindo na do Tubo.
            _densidadePorAba = new Dictionary<string, int>(
                StringComparer.OrdinalIgnoreCase);
            // Per-tab densities and the set of touched tabs start over empty, with keys compared
            // ignoring case.
            _densidadeAbasMexidas = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (string id in _IdsDasAbas())
            {
                string cru;
                padrao.TryGetValue(
                    SessoesTagTubo.ChaveDensidade(id), out cru);
                // Each tab gets its own factory density. The tube density string, or null, is
                // passed as the fallback, and the key is normalised by NormalizarGrupo.
                _densidadePorAba[ModelosTagTubo.NormalizarGrupo(id)] =
                    SessoesTagTubo.DensidadeDaAba(cru,
                        _densidadeTuboLida.HasValue
                            ? _densidadeTuboLida.Value.ToString()
                            : null);
            }
            // 4) a marca do padrao D-284, o Fluxo invertido de fabrica e o
            //    contador de restauracoes.
            _padraoD284NaCarga = true;
            _avisoPadraoD284 = null;
            // The inversion list goes back to factory, which _LinhasInversaoParaSalvar later
            // writes if the file already had the key.
            _inversaoFluxo = InversaoFluxoTubo.Fabrica();
            // Counts how many times this section has been restored.
            _restauracoesSecao = _restauracoesSecao + 1;
            // When the current group no longer resolves to a tab index, the page falls back to the
            // "cominc" tab.
            if (_IndiceGrupo < 0)
            {
                _grupo = "cominc"; // aba "com inclinacao" quando a atual sumiu
            }
            try
            {
                // The UI is redrawn only when the page's list exists. The state above is already
                // reset, so a failure here still leaves memory restored.
                if (_lista != null)
                {
                    _MontarSeletor();
                    _AtualizarBarraSessao();
                    _RenderTudo();
                }
                // Re-runs the inverted-flow display so the pill, block and summary reflect the
                // factory list.
                _AtualizarFluxoInvertidoNaTela();
                if (_sliderDensidadeTubo != null)
                {
                    _SincronizarDensidadeComAba();
                }
            }
            catch { /* best-effort: a memoria ja voltou */ }
        }

        /// <summary>
        /// Fixed key names, kept in a static read-only array.
        /// </summary>
        private static readonly string[] _chavesLegadas = new string[]
        {
            "selfam_tubo", "seldisc_tubo", "seldiscmed_tubo", "seldisccmp_tubo",
        };

        /// <summary>
        /// Static, so shared by every page instance, and its keys compare case-sensitively by
        /// default.
        /// </summary>
        private static readonly Dictionary<string, Brush> _cacheBr =
            new Dictionary<string, Brush>();

        /// <summary>
        /// Static readonly rather than const, so its value is read at run time instead of being
        /// inlined.
        /// </summary>
        internal static readonly bool RESTAURAR_NA_PAGINA = false;

        /// <summary>
        /// Holds the elements of one UI row: the root border, the name text and the toggle.
        /// </summary>
        private sealed class LinhaUi
        {
            public Border Raiz;
            public TextBlock Nome;
            public Border Toggle;
        }

        // Popup que avisa quando abre ou fecha.
        internal sealed class PopupAviso : Popup
        {
            public Action<bool> AoMudarAberto;

            /// <summary>
            /// WPF calls this for every dependency property change, so the check below keeps only
            /// IsOpen.
            /// </summary>
            protected override void OnPropertyChanged(
                DependencyPropertyChangedEventArgs e)
            {
                base.OnPropertyChanged(e);
                if (e.Property == Popup.IsOpenProperty
                    && AoMudarAberto != null)
                {
                    // IsOpen is a bool property, so NewValue casts directly: true when opened,
                    // false when closed.
                    AoMudarAberto((bool)e.NewValue);
                }
            }
        }

        /// <summary>
        /// Runs an action when disposed, so a using block can undo a step on exit, even when an
        /// exception leaves the block.
        /// </summary>
        private sealed class _AoSair : IDisposable
        {
            private Action _acao;

            internal _AoSair(Action acao)
            {
                _acao = acao;
            }

            public void Dispose()
            {
                // The field is cleared before the call, so the action runs at most once even if
                // Dispose is called again or the action throws.
                var a = _acao;
                _acao = null;
                if (a != null) { a(); }
            }
        }
    }
}

namespace Artemis.FrontEnd.Familias.TagPeca
{
    /// <summary>
    /// Result of reading part conditions: the list plus counters and a screen warning. The fields
    /// are public and mutable.
    /// </summary>
    public sealed class LeituraCondicoesPeca
    {
        /// <summary>
        /// Starts as an empty list, so readers can enumerate Condicoes without a null check.
        /// </summary>
        public List<CondicaoPeca> Condicoes = new List<CondicaoPeca>();
        /// <summary>
        /// Like the int counters below it, this field keeps its language default (false, 0 or null)
        /// until set.
        /// </summary>
        public bool TinhaMarca;
        public int DoCfg;
        public int Entraram;
        public int Puladas;
        public int Atualizadas;
        public int Mantidas;
        public string AvisoTela;
    }
}
