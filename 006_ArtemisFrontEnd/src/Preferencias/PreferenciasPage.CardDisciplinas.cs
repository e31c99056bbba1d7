/*
 * Builds the Disciplines card for the preferences page: a header with the title, a count pill and
 * a "+" button, a thin separator, one compact row per discipline, and a footer shortcut that also
 * creates a discipline. Each row pairs a visible switch with a hidden CheckBox stored in
 * _toggleFields under the discipline's ChaveAtiva key. The hidden box holds the state: it is
 * seeded from _valoresSalvos when a saved value exists, otherwise from d.Ativa, and it is reused
 * if one is already registered. Clicking the switch copies its state into the hidden box, repaints
 * the colored dot and strikes or restores the name. Clicking elsewhere on a row stores its Sigla
 * in _discSel and switches to the "Vistas" section.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.Acesso;
using Artemis.Core;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Preferencias
{
    public partial class PreferenciasPage : IParteRestauravel
    {
        // Card compacto das disciplinas cadastradas (Preferências -> Vistas), em forma de lista densa.
        private Border _CardDisciplinas(List<DisciplinaVistaDef> discs, DisciplinaVistaDef sel)
        {
            // Padding is only at the bottom, so the header, separator and rows span the card edge
            // to edge while the footer keeps space beneath it.
            Border card = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(0, 0, 0, 10),
                VerticalAlignment = VerticalAlignment.Top
            };

            StackPanel pilha = new StackPanel();

            // Cabeçalho do card: título, contador e o "+" (criar disciplina).
            Grid cab = new Grid { Margin = new Thickness(16, 14, 12, 8) };
            // Title and counter are sized to their content, and the star column takes the
            // remaining width, which pushes the "+" in the last column to the right edge; this
            // third column holds no child.
            cab.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cab.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cab.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cab.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock titulo = new TextBlock
            {
                Text = "Disciplinas",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titulo, 0);
            cab.Children.Add(titulo);

            // Contador de disciplinas (pílula discreta).
            Border contador = new Border
            {
                Background = ArtemisTheme.NavAtivoFundoBrush,
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(7, 1, 7, 2),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = discs.Count.ToString(),
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = ArtemisTheme.TextoTituloBrush
                }
            };
            Grid.SetColumn(contador, 1);
            cab.Children.Add(contador);

            // The header "+" and the footer shortcut both lead to _CriarDisciplina.
            Button btnNova = _BotaoQuadrado("+", "Criar nova disciplina");
            btnNova.Click += (s, e) => _CriarDisciplina();
            Grid.SetColumn(btnNova, 3);
            cab.Children.Add(btnNova);

            pilha.Children.Add(cab);

            // Faixa decorativa discreta separando o cabeçalho da lista.
            pilha.Children.Add(new Border
            {
                Height = 1,
                Background = ArtemisTheme.BordaSutilBrush
            });

            // Linhas compactas.
            foreach (DisciplinaVistaDef d in discs)
                pilha.Children.Add(_LinhaDisciplina(d, d.Sigla == sel.Sigla));

            // Rodapé: atalho "+ Criar nova disciplina" em destaque.
            Border criar = new Border
            {
                Margin = new Thickness(12, 10, 12, 0),
                Padding = new Thickness(0, 9, 0, 9),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(ArtemisTheme.IsEscuro ? Color.FromRgb(74, 80, 112) : Color.FromRgb(176, 160, 216)),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = "+  Criar nova disciplina",
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.AccentSecundarioBrush,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };
            // Marking the press as handled stops it from bubbling to ancestor handlers; the hover
            // pair switches between the active nav background and transparent.
            criar.MouseLeftButtonDown += (s, e) => { e.Handled = true; _CriarDisciplina(); };
            criar.MouseEnter += (s, e) => criar.Background = ArtemisTheme.NavAtivoFundoBrush;
            criar.MouseLeave += (s, e) => criar.Background = Brushes.Transparent;
            pilha.Children.Add(criar);

            card.Child = pilha;
            return card;
        }

        // Atualiza o visual "desabilitado" do nome de uma disciplina: riscado + esmaecido quando está
        // DESMARCADA (desativada pra vistas novas), restaurado quando marcada, para que o estado da
        // marcação fique à vista no próprio nome.
        private static void _AtualizarRotuloDisciplina(TextBlock nome, bool ligada)
        {
            // Guards against a null TextBlock, since the row's click closure passes in a captured
            // reference.
            if (nome == null) return;
            // An enabled discipline gets no decoration and full opacity; a disabled one is struck
            // through at 0.6 opacity.
            nome.TextDecorations = ligada ? null : TextDecorations.Strikethrough;
            nome.Opacity = ligada ? 1.0 : 0.6;
        }

        /// <summary>
        /// ativa marks the selected row, which the caller finds by comparing Sigla with sel.Sigla,
        /// so sel must be non-null whenever the list has items; enabled or disabled state comes
        /// from the hidden CheckBox instead.
        /// </summary>
        private Border _LinhaDisciplina(DisciplinaVistaDef d, bool ativa)
        {
            // It is declared before the handlers so the switch's Click closure can capture it, and
            // it is assigned once the name TextBlock is built further down.
            TextBlock nomeDaLinha = null; // texto do nome desta linha, preenchido na construção (ver _AtualizarRotuloDisciplina)
            // Linha fina, alinhada pela esquerda. Colunas: [checkbox + ponto] nome ... [sigla] [editar] [remover].
            Border linha = new Border
            {
                Padding = new Thickness(16, 9, 8, 9),
                Background = ativa ? ArtemisTheme.NavAtivoFundoBrush : Brushes.Transparent,
                BorderThickness = new Thickness(3, 0, 0, 0),
                BorderBrush = ativa ? d.Pincel : Brushes.Transparent,
                Cursor = Cursors.Hand
            };

            Grid grade = new Grid();
            // There are five columns: switch plus dot, a star column for the name (trimmed with an
            // ellipsis), the sigla badge, edit, and remove, which stays empty for protected
            // disciplines.
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            CheckBox chkAtiva;
            string chave = d.ChaveAtiva;
            _RegistrarChave(chave);
            // When the row is built again, the existing hidden CheckBox is found and reused, so a
            // toggle that has not been saved yet survives the rebuild.
            if (!_toggleFields.TryGetValue(chave, out chkAtiva))
            {
                // A saved value of "1" means enabled and any other saved string means disabled;
                // with no saved entry, d.Ativa decides. For example, a stored "0" gives unchecked
                // even when d.Ativa is true.
                bool ativaSalva = _valoresSalvos.ContainsKey(chave) ? _valoresSalvos[chave] == "1" : d.Ativa;
                // It stays collapsed and is never added to this row's visual tree; it only carries
                // the state.
                chkAtiva = new CheckBox { IsChecked = ativaSalva, Visibility = Visibility.Collapsed };
                _toggleFields[chave] = chkAtiva;
            }

            // Ponto colorido da disciplina. Vazio (borda na cor) quando desativada.
            Ellipse ponto = new Ellipse
            {
                Width = 10, Height = 10, Stroke = d.Pincel, StrokeThickness = 2,
                Margin = new Thickness(6, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };

            // Liga/desliga visível (estilo "ModernCheckBox") sincronizado com o checkbox de estado
            // (chkAtiva, mantido invisível, é ele que persiste). Desativada, a disciplina continua
            // aparecendo no Criar Vistas, mas nasce DESMARCADA nos cartões.
            CheckBox chkVisivel = new CheckBox { IsChecked = chkAtiva.IsChecked == true, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, Focusable = false };
            chkVisivel.Loaded += (s, e) =>
            {
                // TryFindResource searches up the element tree, so the lookup runs on Loaded. The
                // style is applied only if the resource is found and no style was set already.
                Style sw = chkVisivel.TryFindResource("ModernCheckBox") as Style;
                if (sw != null && chkVisivel.Style == null) chkVisivel.Style = sw;
            };

            // When enabled, the dot is filled with d.Pincel at full opacity. When disabled, it
            // becomes a hollow ring at 0.55 opacity. The tooltip text switches with the same
            // state.
            Action pintarPonto = () =>
            {
                bool on = chkAtiva.IsChecked == true;
                ponto.Fill = on ? d.Pincel : Brushes.Transparent;
                ponto.Opacity = on ? 1.0 : 0.55;
                chkVisivel.ToolTip = on
                    ? "Disciplina ATIVA. Desmarque para desativar: ela continua aqui e continua aparecendo no Criar Vistas, mas nasce DESMARCADA nos cartões."
                    : "Disciplina DESATIVADA: nasce desmarcada nos cartões do Criar Vistas. Marque para ativar.";
            };
            // The first paint makes the dot and tooltip match the seeded state before any click.
            pintarPonto();
            chkVisivel.Click += (s, e) =>
            {
                // The hidden box must be updated first, because pintarPonto and the label update
                // read chkAtiva, not chkVisivel.
                chkAtiva.IsChecked = chkVisivel.IsChecked == true;
                pintarPonto();
                // Nome risca/esmaece ao vivo (sem esperar o "Salvar Preferências"): desliga = passa a nascer desmarcada.
                _AtualizarRotuloDisciplina(nomeDaLinha, chkAtiva.IsChecked == true);
            };

            StackPanel painelAtivo = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            painelAtivo.Children.Add(chkVisivel);
            painelAtivo.Children.Add(ponto);
            Grid.SetColumn(painelAtivo, 0);
            grade.Children.Add(painelAtivo);

            // Bold weight and title color mark the selected row; the strike-through applied below
            // reflects enabled state, so a selected row can still appear struck.
            TextBlock nome = new TextBlock
            {
                Text = d.Nome,
                FontSize = 12,
                FontWeight = ativa ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = ativa ? ArtemisTheme.TextoTituloBrush : ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nomeDaLinha = nome;
            _AtualizarRotuloDisciplina(nome, chkAtiva.IsChecked == true);
            Grid.SetColumn(nome, 1);
            grade.Children.Add(nome);

            Border selo = _SeloSigla(d);
            selo.Margin = new Thickness(8, 0, 6, 0);
            Grid.SetColumn(selo, 2);
            grade.Children.Add(selo);

            // Each action captures this row's d, so edit and remove act on that discipline's
            // definition.
            Border editar = _AcaoLinhaDisc("editar", "Editar a disciplina " + d.Sigla, () => _EditarDisciplina(d));
            Grid.SetColumn(editar, 3);
            grade.Children.Add(editar);

            // Protected disciplines get no remove action, which leaves column 4 empty.
            if (!d.Protegida)
            {
                Border remover = _AcaoLinhaDisc("remover", "Remover a disciplina " + d.Sigla, () => _RemoverDisciplina(d));
                Grid.SetColumn(remover, 4);
                grade.Children.Add(remover);
            }

            linha.Child = grade;

            // Selecionar a disciplina (separado do checkbox: clicar no CheckBox não dispara isto) e reabrir a seção Vistas.
            linha.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                // Clicking the row that is already selected returns early, without calling
                // _TrocarSecao.
                if (_discSel == d.Sigla)
                    return;
                _discSel = d.Sigla;
                _TrocarSecao("Vistas");
            };

            // Only unselected rows get hover feedback; on the selected row, MouseLeave would
            // otherwise reset the active background to transparent.
            if (!ativa)
            {
                linha.MouseEnter += (s, e) => linha.Background = ArtemisTheme.FundoSecaoSutilBrush;
                linha.MouseLeave += (s, e) => linha.Background = Brushes.Transparent;
            }
            return linha;
        }
    }
}
