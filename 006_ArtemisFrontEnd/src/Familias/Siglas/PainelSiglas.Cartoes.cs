/*
 * Builds the WPF cards of the sigla rules panel in code. Each rule gets either a one-line
 * collapsed card or a full editing card, and a fixed exception card collects whatever no active
 * rule matches. Every card writes its edits straight into its RegraSigla or into Tabela.Excecao
 * and then calls _AtualizarAvisos, so the warnings follow each keystroke. The collapsed and
 * expanded cards for the same index share the _selos and _avisos slots, so whichever card was
 * built last owns them. AtualizarFamiliaGeral pushes a new family list to the registered
 * callbacks, and the helpers at the end build the labels and tooltips for the general family and
 * the legacy per-system families.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Familias.TagConexao;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using FontFamily = System.Windows.Media.FontFamily;
using SystemColors = System.Windows.SystemColors;
using CornerRadius = System.Windows.CornerRadius;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using VirtualizingStackPanel = System.Windows.Controls.VirtualizingStackPanel;

namespace Artemis.FrontEnd.Familias.Siglas
{
    // As cartas das siglas, montadas em código: carta recolhida (uma linha: alça, ativa, selo...),
    // carta expandida (rótulo, condições, sigla → tag; para coluna, os sentidos) e o cartão da exceção.
    public sealed partial class PainelSiglas : IParteRestauravel
    {
        // -------- cartões --------

        // Carta recolhida: alça, ativa?, selo, rótulo, sigla empurrada à direita, nº de condições, tag
        // própria (se houver), seta e as ações que aparecem ao passar o mouse. Clicar abre o cartão.
        private Border _LinhaRecolhida(RegraSigla r, int idx)
        {
            // An inactive rule is drawn at 0.55 opacity, so it stays in the list but reads as
            // switched off. The string Tag lets other code tell a collapsed card apart from an
            // "expandida" or "excecao" card.
            var card = new Border
            {
                Background = BR_CARD,
                BorderBrush = BR_BORDA,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, 6),
                MinHeight = 40,
                Cursor = Cursors.Hand,
                Tag = "linha",
                Opacity = r.Ativa ? 1.0 : 0.55,
                ToolTip = null,
            };

            var conteudo = new StackPanel();
            card.Child = conteudo;

            // There are six columns: handle, active toggle, seal, label, side info and actions.
            // Only the label column is star-sized, so it absorbs the free width and pushes the
            // count, tag icon and chevron to the right edge.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var alca = _Alca(card, idx);
            Grid.SetColumn(alca, 0);
            grid.Children.Add(alca);

            var ativa = _Ativa(r, card);
            Grid.SetColumn(ativa, 1);
            grid.Children.Add(ativa);

            var selo = _Selo(r);
            // This records the collapsed card's seal under its index. An expanded card built later
            // for the same index replaces the entry with its own border around the sigla box.
            _selos[idx] = selo;
            Grid.SetColumn(selo, 2);
            grid.Children.Add(selo);

            // A null label shows as empty text. The tooltip repeats the full label only when it is
            // not blank, because character ellipsis can cut a long label short in the narrow
            // column.
            var tbRotulo = new TextBlock
            {
                Text = r.Rotulo ?? "",
                FontSize = 12.5,
                Foreground = BR_TEXTO,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 8, 0),
                ToolTip = string.IsNullOrWhiteSpace(r.Rotulo) ? null : r.Rotulo,
            };
            Grid.SetColumn(tbRotulo, 3);
            grid.Children.Add(tbRotulo);

            var lado = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The condition count comes from the rule's root node. The tooltip picks singular or
            // plural: 1 gives "1 condição" and 3 gives "3 condições".
            int nCond = TagConexaoPage._ContarCondicoes(r.Raiz);
            lado.Children.Add(new TextBlock
            {
                Text = nCond.ToString(),
                FontSize = 11,
                Foreground = BR_SUAVE,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = nCond == 1 ? "1 condição" : nCond + " condições",
                Margin = new Thickness(0, 0, 8, 0),
            });
            // The tag icon appears only when the rule carries its own tag. Its tooltip comes from
            // _DicaTagPropria, which lists one line per direction in the column category.
            if (r.TemTag)
            {
                var mini = _Icone(ICONE_TAG, BR_ACC, 1.4, new Thickness(0, 0, 8, 0));
                mini.ToolTip = _DicaTagPropria(r);
                lado.Children.Add(mini);
            }
            lado.Children.Add(_Icone(CHEVRON, BR_SUAVE, 1.6, new Thickness(0, 0, 2, 0)));
            Grid.SetColumn(lado, 4);
            grid.Children.Add(lado);

            // The action buttons are built for the collapsed state at size 24 and start hidden.
            // The MouseEnter and MouseLeave handlers below show them and switch the border to the
            // accent colour only while the pointer is over the card.
            var acoes = _Acoes(idx, false, 24);
            acoes.Visibility = Visibility.Collapsed;
            Grid.SetColumn(acoes, 5);
            grid.Children.Add(acoes);

            card.MouseEnter += (s, e) => { acoes.Visibility = Visibility.Visible; card.BorderBrush = BR_ACC; };
            card.MouseLeave += (s, e) => { acoes.Visibility = Visibility.Collapsed; card.BorderBrush = BR_BORDA; };

            conteudo.Children.Add(grid);

            var avisosCarta = _NovoAviso();
            // The warning area is stored by index so that _AtualizarAvisos can fill in this card's
            // messages later without rebuilding it.
            _avisos[idx] = avisosCarta;
            conteudo.Children.Add(avisosCarta);

            card.MouseLeftButtonDown += (s, e) =>
            {
                // Marking the click as handled stops the routed event from reaching ancestor
                // handlers before the card is replaced by its expanded form.
                e.Handled = true;
                _Expandir(idx);
            };
            return card;
        }

        // Carta expandida: rótulo, ativa?, condições, sigla → tag (e, para coluna, os sentidos).
        private Border _CartaoExpandido(RegraSigla r, int idx)
        {
            // The expanded card always has the accent border and a larger radius and padding than
            // the collapsed one. It keeps the same inactive dimming.
            var card = new Border
            {
                Background = BR_CARD,
                BorderBrush = BR_ACC,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 13),
                Margin = new Thickness(0, 0, 0, 10),
                Tag = "expandida",
                Opacity = r.Ativa ? 1.0 : 0.55,
            };

            var conteudo = new StackPanel();
            card.Child = conteudo;

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var alca = _Alca(card, idx);
            Grid.SetColumn(alca, 0);
            grid.Children.Add(alca);

            var ativa = _Ativa(r, card);
            Grid.SetColumn(ativa, 1);
            grid.Children.Add(ativa);

            // Clearing Style and the border, together with the transparent background, makes the
            // label editor look like a heading rather than an input box.
            var txtRotulo = new TextBox
            {
                Style = null,
                Text = r.Rotulo ?? "",
                FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Arial"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = BR_NAVY,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                CaretBrush = BR_ACC,
                SelectionBrush = BR_ACC,
                FocusVisualStyle = null,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0),
                ToolTip = "Nome da linha (só para você se achar; não entra na tag)",
            };
            // Every keystroke writes the raw text into r.Rotulo with no trimming. The tooltip says
            // the label never reaches the generated tag.
            txtRotulo.TextChanged += (s, e) => r.Rotulo = txtRotulo.Text;
            Grid.SetColumn(txtRotulo, 2);
            grid.Children.Add(txtRotulo);

            var acoes = _Acoes(idx, true, 28);
            Grid.SetColumn(acoes, 3);
            grid.Children.Add(acoes);

            conteudo.Children.Add(grid);

            // Condições
            conteudo.Children.Add(_LinhaCondicao(r));

            // Sigla → tag
            var tag = new Grid { Margin = new Thickness(0, 11, 0, 0) };
            // The fixed 46-pixel first column holds the "Sigla" caption. The same width is used in
            // the exception card so both sigla rows line up.
            tag.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            tag.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tag.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tag.Children.Add(_Rotulo("Sigla"));

            var selo = new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(0),
            };
            var txtSigla = new TextBox
            {
                Text = r.Sigla ?? "",
                Width = 64,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = BR_ACC,
                TextAlignment = TextAlignment.Center,
                Padding = new Thickness(4, 5, 4, 5),
                Tag = "sigla",
                ToolTip = "Texto literal da tag (maiúsculas como digitar). Vazio = esta linha só escolhe a tag.",
            };
            selo.Child = txtSigla;
            // This replaces the collapsed card's seal for this index with the border wrapped
            // around the sigla box. Its transparent brush leaves room for a border colour to be
            // set later without changing the layout.
            _selos[idx] = selo;
            Grid.SetColumn(selo, 1);
            tag.Children.Add(selo);

            var seta = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = BR_TEXTO,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(seta, 2);
            tag.Children.Add(seta);

            // The preview trims only for display. For example, "  AB " shows "→  AB" while r.Sigla
            // keeps the spaces. An empty or all-space sigla shows the "só escolhe a tag" text in
            // the soft colour and normal weight.
            Action atualizarSeta = () =>
            {
                var s = (txtSigla.Text ?? "").Trim();
                seta.Text = s.Length == 0 ? "esta linha só escolhe a tag" : "→  " + s;
                seta.Foreground = s.Length == 0 ? BR_SUAVE : BR_TEXTO;
                seta.FontWeight = s.Length == 0 ? FontWeights.Normal : FontWeights.SemiBold;
            };
            // The model is updated first, then the preview, then the panel warnings, so the
            // warnings always see the new r.Sigla.
            txtSigla.TextChanged += (s, e) => { r.Sigla = txtSigla.Text ?? ""; atualizarSeta(); _AtualizarAvisos(); };
            // This first call fills the preview before any edit, because TextChanged has not fired
            // yet.
            atualizarSeta();

            conteudo.Children.Add(tag);

            // In the column category the single tag picker is replaced by the per-direction rows.
            // Otherwise one picker offers ITEM_HERDAR, and its callback stores family and type
            // together before refreshing the warnings.
            if (_cat == CategoriaSigla.Coluna)
            {
                conteudo.Children.Add(_LinhaSentidosColuna(r));
            }
            else
            {
                conteudo.Children.Add(_LinhaTag(r.TagFamilia, r.TagTipo, ITEM_HERDAR, (fam, tipo) =>
                {
                    r.TagFamilia = fam;
                    r.TagTipo = tipo;
                    _AtualizarAvisos();
                }, false));
            }

            // contagem de casamento
            int nCasa = _ContarCasadas(r);
            if (nCasa >= 0)
            {
                conteudo.Children.Add(_Nota(nCasa == 0
                        ? "Nenhum(a) " + _NomeItens + " deste projeto casa com esta linha."
                        : nCasa + " " + _NomeItens + " deste projeto casam com esta linha.", BR_SUAVE, 9));
            }

            var avisos = _NovoAviso();
            // The expanded card takes over the warning slot for this index, just as it took over
            // the seal slot.
            _avisos[idx] = avisos;
            conteudo.Children.Add(avisos);
            return card;
        }

        // A exceção: cartão fixo que vale para tudo que sobrar. Tem nome e tag como qualquer linha,
        // mas nenhuma condição.
        private Border _CartaoExcecao()
        {
            // The exception is created on demand with its default values and stored back into
            // Tabela, so edits made on this card always land in the table and never in a throwaway
            // object.
            var exc = Tabela.Excecao ?? (Tabela.Excecao = ExcecaoSigla.Padrao());

            var card = new Border
            {
                Background = BR_CARD,
                BorderBrush = BR_BORDA,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 13),
                Margin = new Thickness(0, 4, 0, 10),
                Tag = "excecao",
            };
            var conteudo = new StackPanel();
            card.Child = conteudo;

            var cab = new Grid();
            cab.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cab.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The EXCEÇÃO badge has no handle or actions. Its tooltip states that this card is
            // always last and can be neither removed nor moved.
            var tagExc = new Border
            {
                Background = BR_GRUPO,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(7, 2, 7, 3),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Sempre a última: vale para o que não casar com nenhuma regra ativa. Não sai da lista e não muda de lugar.",
                Child = new TextBlock { Text = "EXCEÇÃO", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = BR_ACC },
            };
            cab.Children.Add(tagExc);
            var txtRotulo = new TextBox
            {
                Style = null,
                Text = exc.Rotulo ?? "",
                FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Arial"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = BR_NAVY,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                CaretBrush = BR_ACC,
                SelectionBrush = BR_ACC,
                FocusVisualStyle = null,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0),
                ToolTip = "Nome da exceção (só para você se achar; não entra na tag)",
            };
            // The label edit writes directly into exc.Rotulo, the same way a rule's label editor
            // does.
            txtRotulo.TextChanged += (s, e) => exc.Rotulo = txtRotulo.Text;
            Grid.SetColumn(txtRotulo, 1);
            cab.Children.Add(txtRotulo);
            conteudo.Children.Add(cab);

            // O contrato fixo: sem condições.
            var cond = new Border
            {
                Background = BR_FUNDO,
                BorderBrush = BR_BORDA,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 9, 11, 9),
                Margin = new Thickness(0, 11, 0, 0),
                ToolTip = "A exceção não tem condição: recebe o que sobrar.",
            };
            var condGrid = new Grid();
            condGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            condGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            condGrid.Children.Add(_Icone(FILTRO, BR_SUAVE, 1.6, new Thickness(0, 0, 10, 0)));
            var resumoCond = new TextBlock
            {
                Text = "O que não casar com nenhuma regra ativa",
                FontSize = 12.5,
                Foreground = BR_TEXTO,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetColumn(resumoCond, 1);
            condGrid.Children.Add(resumoCond);
            cond.Child = condGrid;
            conteudo.Children.Add(cond);

            // Sigla da exceção. Vazio = G.
            Func<string> dicaSigla = () => _cat == CategoriaSigla.Coluna
                ? "Prefixo do nome da coluna que não casar com nenhuma regra ativa: " + exc.SiglaEfetiva + "01, " + exc.SiglaEfetiva + "02... (menos a de sistema com sigla própria no mapeamento antigo, que fica com ela). Vazio volta a G."
                : "Sigla do que não casar. Vazio volta a G.";

            var copia = new Grid { Margin = new Thickness(0, 11, 0, 0) };
            copia.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            copia.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            copia.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            copia.Children.Add(_Rotulo("Sigla"));
            var txtSigla = new TextBox
            {
                Text = exc.Sigla ?? "",
                Width = 64,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = BR_ACC,
                TextAlignment = TextAlignment.Center,
                Padding = new Thickness(4, 5, 4, 5),
                Tag = "sigla-excecao",
                ToolTip = dicaSigla(),
            };
            Grid.SetColumn(txtSigla, 1);
            copia.Children.Add(txtSigla);
            var seta = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = BR_TEXTO,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
            };
            Grid.SetColumn(seta, 2);
            copia.Children.Add(seta);
            // The preview reads exc.SiglaEfetiva and not the text box. It therefore reflects
            // whatever value the exception derives after the trimmed text has been stored.
            Func<string> textoSeta = () => _cat == CategoriaSigla.Coluna ? "→  " + exc.SiglaEfetiva + "01, " + exc.SiglaEfetiva + "02…" : "→  " + exc.SiglaEfetiva;
            // The sigla is stored trimmed, unlike a rule's sigla, before the tooltip and preview
            // are recomputed. A blank value appends "(vazio vale G)" to the preview. In the column
            // category the inherited-value callbacks are refreshed too.
            Action atualizar = () =>
            {
                exc.Sigla = (txtSigla.Text ?? "").Trim();
                txtSigla.ToolTip = dicaSigla();
                seta.Text = textoSeta() + (string.IsNullOrWhiteSpace(exc.Sigla) ? "   (vazio vale G)" : "");
                _AtualizarAvisos();
                if (_cat == CategoriaSigla.Coluna)
                {
                    _AtualizarHerdados();
                }
            };
            txtSigla.TextChanged += (s, e) => { atualizar(); };
            // The initial preview is set directly, without running atualizar, so building the card
            // does not trigger the warning and inheritance refreshes.
            seta.Text = textoSeta();
            conteudo.Children.Add(copia);

            // Sentidos (coluna) ou tag de família (projeto).
            if (_cat == CategoriaSigla.Coluna)
            {
                // In the column category the exception gets an explanatory note and per-direction
                // rows. Otherwise it gets one labelled tag picker whose note shows the family
                // chosen in Preferências, or "—" when that family is blank.
                conteudo.Children.Add(_NotaExcecaoColuna(exc));
                conteudo.Children.Add(_LinhaSentidosExcecaoColuna(exc));
            }
            else
            {
                Func<string> aviso = () =>
                {
                    var fam = _FamiliaDasPreferencias();
                    return "(família das Preferências: " + (string.IsNullOrWhiteSpace(fam) ? "—" : fam) + ")";
                };
                conteudo.Children.Add(_LinhaTagRotulada("Tag", exc.TagFamilia, exc.TagTipo, aviso(), (fam, tipo) =>
                {
                    exc.TagFamilia = fam;
                    exc.TagTipo = tipo;
                    _AtualizarAvisos();
                }, false, aviso, null, null, false, null, null, null, null, null));
            }

            // The exception's warning area is kept in its own field rather than in the indexed
            // _avisos, because the exception has no rule index.
            _avisoExcecao = _NovoAviso();
            conteudo.Children.Add(_avisoExcecao);
            return card;
        }
        // -------- atualizações --------
        public void AtualizarFamiliaGeral()
        {
            // A lista de famílias mudou; os combos chaveados nela atualizam-se por aqui.
            var novaLista = _Familias();
            if (novaLista != null)
            {
                // Iterating over a copy keeps the loop valid even if a callback adds to or removes
                // from _listasDeFamilia. Each call is wrapped in its own catch, so one failing
                // callback does not stop the rest.
                foreach (var avisar in _listasDeFamilia.ToArray())
                {
                    try { avisar(novaLista); }
                    catch { /* um card indo embora não derruba o aviso dos outros */ }
                }
            }

            _AtualizarHerdados();
            _AtualizarAvisos();
        }

        // Tooltip do ícone "tag própria" de uma carta recolhida: por sentido quando a categoria é coluna.
        private string _DicaTagPropria(RegraSigla r)
        {
            // Outside the column category the tooltip is a single line: the family, plus " / tipo"
            // when a type is set.
            if (_cat != CategoriaSigla.Coluna)
            {
                return "Tag própria: " + r.TagFamilia + (string.IsNullOrWhiteSpace(r.TagTipo) ? "" : " / " + r.TagTipo);
            }

            var sb = new System.Text.StringBuilder("Tag própria:");
            var ordem = new[] { "Sobe", "Passa", "Desce" };
            foreach (var sentido in ordem)
            {
                string fam = (r.FamiliaDoSentido(sentido) ?? "").Trim();
                string tipo = (r.TipoDoSentido(sentido) ?? "").Trim();
                // "Passa" with no family of its own is shown as inheriting whenever Sobe or Desce
                // has a family. For example, Sobe="A" with Passa and Desce blank gives Sobe: A,
                // Passa: TEXTO_PASSA_PELO_SENTIDO, Desce: em branco.
                bool passa_heranca = sentido == "Passa" && fam.Length == 0 && (!string.IsNullOrWhiteSpace(r.TagFamiliaSobe) || !string.IsNullOrWhiteSpace(r.TagFamiliaDesce));
                sb.Append('\n').Append(sentido).Append(": ").Append(passa_heranca ? TEXTO_PASSA_PELO_SENTIDO : fam.Length == 0 ? "em branco (sem tag desta condição)" : fam + (tipo.Length == 0 ? "" : " / " + tipo));
            }
            return sb.ToString();
        }

        private void _AtualizarHerdados()
        {
            // This uses the same snapshot-and-isolate pattern as the family push: each registered
            // refresh runs on its own, and an exception in one is swallowed.
            foreach (var a in _herdados.ToArray())
            {
                try { a(); }
                catch { /* um heranca indo embora não derruba o aviso dos outros */ }
            }
        }

        // O rótulo do item "Geral" do herdar: a família das Preferências, com o prefixo legado quando
        // este painel tem sistemas legados com família diferente.
        private string _RotuloGeral()
        {
            var fam = _FamiliaDasPreferencias();
            // The prefix changes to PREFIXO_GERAL_LEGADO as soon as at least one legacy system has
            // a different family. A blank family from Preferências shows as "—".
            return (_LegadasDiferentes().Count > 0 ? PREFIXO_GERAL_LEGADO : PREFIXO_GERAL) + (string.IsNullOrWhiteSpace(fam) ? "—" : fam.Trim());
        }

        // O rótulo do item "sem tag": a família das Preferências com o prefixo próprio.
        private string _RotuloSemTag()
        {
            var fam = _FamiliaDasPreferencias();
            return PREFIXO_SEM_TAG + (string.IsNullOrWhiteSpace(fam) ? "—" : fam.Trim());
        }

        // Tem alguma linha ativa ABAIXO desta com tag própria?
        private bool _AlgumaAbaixoComTag(RegraSigla r)
        {
            var lista = Tabela.Regras;
            // A rule that is not in Tabela.Regras gets -1 here and is reported as having nothing
            // below it.
            int pos = lista.IndexOf(r);
            if (pos < 0)
            {
                return false;
            }
            // Only the entries after this rule are checked. Null entries and inactive rules are
            // skipped, and the first active rule with its own tag ends the search.
            for (int k = pos + 1; k < lista.Count; k++)
            {
                if (lista[k] != null && lista[k].Ativa && lista[k].TemTag)
                {
                    return true;
                }
            }
            return false;
        }

        // O "não pôs tag": vazio = a família GERAL, a escolhida na lista de famílias à esquerda;
        // os sistemas legados com família própria entram no tooltip.
        private string _DicaGeral()
        {
            var fam = _FamiliaDasPreferencias();
            string txt = "Em branco = a família GERAL (a escolhida na lista à esquerda): " + (string.IsNullOrWhiteSpace(fam) ? "—" : fam.Trim()) + ".";
            var legadas = _LegadasDiferentes();
            // The legacy exception sentence is appended only when _LegadasDiferentes returns at
            // least one system, formatted by _ListaLegadas.
            if (legadas.Count > 0)
            {
                txt += "\n* Exceto nos sistemas com família própria no mapeamento antigo (o arquivo de preferências ainda o tem; a tela não o mostra desde 23/09): " + _ListaLegadas(legadas) + ".";
            }
            return txt;
        }

        // Os sistemas legados deste painel (só coluna) com família DIFERENTE da que as Preferências
        // escolheram agora, como "sistema: família".
        private List<string> _LegadasDiferentes()
        {
            var diferentes = new List<string>();
            // An empty list is returned for any category other than column, when no legacy
            // provider is set, when the provider throws, and when it returns null.
            if (_cat != CategoriaSigla.Coluna || FamiliasPorSistemaLegadas == null)
            {
                return diferentes;
            }

            IList<KeyValuePair<string, string>> legadas = null;
            try { legadas = FamiliasPorSistemaLegadas(); }
            catch { /* legada indo embora: nada disso vale mais */ }
            if (legadas == null)
            {
                return diferentes;
            }

            // A legacy family is kept only when it is non-blank and differs, ignoring case, from
            // the current family. With current "Geral", the pairs S1→"geral", S2→"X" and S3→""
            // yield just "S2: X".
            string atual = (_FamiliaDasPreferencias() ?? "").Trim();
            foreach (var kv in legadas)
            {
                string fam = (kv.Value ?? "").Trim();
                if (fam.Length == 0 || string.Equals(fam, atual, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                diferentes.Add((kv.Key ?? "").Trim() + ": " + fam);
            }
            return diferentes;
        }
    }
}
