/*
 * Builds the WPF rows of the sheet plan list and applies the edits made on them. _LinhaPlanoUI
 * turns one PlanoLinha into a bordered six-column grid: checkbox, model star, number, title,
 * exception flag and state icon. Its handlers look the line up again in _plano by Id and then call
 * _AtualizarCTA, _TornarModelo, _EditarCelula or the drag and selection helpers. _EditarCelula
 * swaps a cell's text for a TextBox and writes the trimmed result back as a manual override.
 * _CopiarModeloParaOutras and _UsarProximosLivres change the plan in bulk, and both finish by
 * calling _AtualizarCTA.
 */
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        // ==================================================================
        //  MONTA O PLANO: uma linha por prancha provável, por grupo e camada
        // ==================================================================
        private Border _LinhaPlanoUI(PlanoLinha l, bool modelo, bool selecionada)
        {
            // Selected rows get the active background. The tooltip joins Motivos with line breaks
            // and stays null when the list is null or empty, so no blank tooltip appears.
            var b = new Border
            {
                Background = selecionada ? ArtemisTheme.NavAtivoFundoBrush : Brushes.Transparent,
                CornerRadius = new CornerRadius(6), Padding = new Thickness(2, 3, 4, 3),
                Margin = new Thickness(0, 0, 0, 1), Cursor = Cursors.Hand,
                ToolTip = l.Motivos != null && l.Motivos.Count > 0 ? string.Join("\n", l.Motivos) : null
            };
            // Only the title column stretches. The order of these definitions must match the
            // SetColumn indexes 0 to 5 used below.
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(M_S6) });            // ☑
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TITULO_RESERVADO_MM) });             // ★
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });         // Nº
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });              // Título
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });         // !
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });         // estado

            // A line that already exists in Revit is shown checked and disabled whatever Marcada
            // says, so it cannot be toggled out.
            var cb = new CheckBox { IsChecked = l.Marcada || l.Existente != null, IsEnabled = l.Existente == null, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0), ToolTip = l.Existente != null ? "Já existe no Revit" : (l.Marcada ? "Entra no Criar" : "Fora do Criar") };
            // When _window is null or has no CheckBox style, the checkbox keeps its default look.
            var cbEstilo = _window?.TryFindResource(typeof(CheckBox)) as Style;
            if (cbEstilo != null) cb.Style = cbEstilo;
            // Handlers capture the Id rather than l and fetch the line again from _plano, so a
            // line that has left the plan is ignored.
            string idL = l.Id;
            cb.Click += (s, e) => { var x = _plano.Linha(idL); if (x == null) return; x.Marcada = cb.IsChecked == true; _AtualizarCTA(); };
            Grid.SetColumn(cb, 0); g.Children.Add(cb);

            var star = _IconePath(ICONE_ESTRELA, modelo ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaBrush, 16, 1.2);
            star.Fill = modelo ? ArtemisTheme.BotaoPrimarioBrush : Brushes.Transparent;
            star.IsHitTestVisible = true;
            star.Cursor = Cursors.Hand;
            star.VerticalAlignment = VerticalAlignment.Center;
            star.ToolTip = modelo ? "Prancha-modelo do grupo" : "Tornar esta a prancha-modelo";
            // Marking the event handled stops it from bubbling to the row Border, so clicking the
            // star neither starts a drag nor reselects the row.
            star.MouseLeftButtonDown += (s, e) => { e.Handled = true; _TornarModelo(_plano.Linha(idL)); };
            Grid.SetColumn(star, 1); g.Children.Add(star);

            // Unchecked and already-existing lines are drawn dimmed, but the selection colour
            // takes priority over dimming.
            var fosco = l.Estado == EstadoLinha.Desmarcada || l.Estado == EstadoLinha.JaExiste;
            var corTxt = selecionada ? ArtemisTheme.BotaoPrimarioBrush : (fosco ? ArtemisTheme.TextoDicaBrush : ArtemisTheme.TextoCorpoBrush);
            // Duplo clique na célula troca o texto pelo box de edição no lugar.
            var numCel = new Grid();
            // An empty number is shown as an em dash, and unchecked lines are struck through.
            var num = new TextBlock
            {
                Text = string.IsNullOrEmpty(l.Numero) ? "—" : l.Numero, FontSize = 11.5, FontFamily = M_FONTE, FontWeight = FontWeights.SemiBold,
                Foreground = corTxt, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(2, 0, 4, 0), TextDecorations = l.Estado == EstadoLinha.Desmarcada ? TextDecorations.Strikethrough : null
            };
            numCel.Children.Add(num);
            // The dot shares the grid cell with the text and sits at its top-right corner.
            if (l.NumeroManual) numCel.Children.Add(_PontoManual("Número editado à mão (a máscara não muda)"));
            // Only a double click on a line not yet in Revit opens the editor. Single clicks fall
            // through to the Border, which selects the row.
            num.MouseLeftButtonDown += (s, e) => { if (e.ClickCount < 2 || l.Existente != null) return; e.Handled = true; _EditarCelula(numCel, num, idL, true); };
            Grid.SetColumn(numCel, 2); g.Children.Add(numCel);
            var nomeCel = new Grid();
            var nome = new TextBlock
            {
                Text = l.Nome ?? "", FontSize = 11.5, FontFamily = M_FONTE, Foreground = corTxt, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 4, 0),
                TextDecorations = l.Estado == EstadoLinha.Desmarcada ? TextDecorations.Strikethrough : null
            };
            nomeCel.Children.Add(nome);
            if (l.NomeManual) nomeCel.Children.Add(_PontoManual("Nome editado à mão (a máscara não muda)"));
            nome.MouseLeftButtonDown += (s, e) => { if (e.ClickCount < 2 || l.Existente != null) return; e.Handled = true; _EditarCelula(nomeCel, nome, idL, false); };
            Grid.SetColumn(nomeCel, 3); g.Children.Add(nomeCel);

            // _BandeiraExcecao may return null, in which case column 4 stays empty but keeps its
            // width.
            var band = _BandeiraExcecao(l);
            if (band != null) { Grid.SetColumn(band, 4); g.Children.Add(band); }
            var est = _IconeEstado(l.Estado);
            est.VerticalAlignment = VerticalAlignment.Center;
            est.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(est, 5); g.Children.Add(est);

            b.Child = g;
            b.Tag = l.Id;
            // The hover highlight is wired only on unselected rows, so leaving the row never
            // clears the selected background. It is also skipped while a row is being dragged.
            if (!selecionada)
            {
                b.MouseEnter += (s, e) => { if (!_arrastandoLinha) b.Background = ArtemisTheme.FundoSecaoSutilBrush; };
                b.MouseLeave += (s, e) => { b.Background = Brushes.Transparent; };
            }
            // The drag start is recorded relative to _listaPlano before the row is selected.
            b.MouseLeftButtonDown += (s, e) => { e.Handled = true; _IniciarArrasteDeLinha(idL, e.GetPosition(_listaPlano)); _SelecionarLinha(idL); };
            return b;
        }

        /// Pontinho discreto avisando que algo desta linha foi editado à mão.
        private FrameworkElement _PontoManual(string dica)
        {
            var el = new Ellipse { Width = 5, Height = 5, Fill = ArtemisTheme.BotaoPrimarioBrush,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 0, 0), ToolTip = dica };
            return el;
        }

        /// <summary>
        /// Maps each line state to an icon and colour. Desmarcada and any state not listed fall to
        /// the default icon.
        /// </summary>
        private Path _IconeEstado(EstadoLinha e)
        {
            switch (e)
            {
                case EstadoLinha.Pronta:    return _IconePath(ICONE_CHECK,    ArtemisTheme.StatusOkTextoBrush,    16, 1.8);
                case EstadoLinha.Aviso:     return _IconePath(ICONE_ALERTA,   ArtemisTheme.AvisoTextoBrush,       16, 1.5);
                case EstadoLinha.Bloqueada: return _IconePath(ICONE_EST_ERRO, ArtemisTheme.StatusErroTextoBrush,  16, 1.5);
                case EstadoLinha.JaExiste:  return _IconePath(ICONE_EST_EXIST,ArtemisTheme.TextoDicaBrush,        16, 1.4);
                default:                    return _IconePath(ICONE_EST_FORA, ArtemisTheme.TextoDicaBrush,        16, 1.4);
            }
        }

        /// Duplo clique na célula troca o número ou o nome por um box in-line.
        /// Enter confirma, Esc cancela. Nome ou número preenchido = override manual.
        private void _EditarCelula(Grid celula, TextBlock alvo, string idLinha, bool numero)
        {
            var l = _plano.Linha(idLinha);
            // If the line has left the plan, no editor opens.
            if (l == null) return;
            var tb = new TextBox
            {
                Text = numero ? l.Numero : l.Nome,
                FontSize = 11.5, FontFamily = M_FONTE,
                Padding = new Thickness(3, 0, 3, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = ArtemisTheme.InputFundoBrush,
                Foreground = ArtemisTheme.InputTextoBrush,
                BorderBrush = ArtemisTheme.BotaoPrimarioBrush, BorderThickness = new Thickness(1)
            };
            // LostFocus can still fire after Enter or Esc has already closed the edit, so this
            // flag makes the write-back and refresh run at most once.
            bool fechado = false;
            // _editandoLinha stays true from here until fechar runs.
            _editandoLinha = true;
            Action<bool> fechar = confirma =>
            {
                if (fechado) return;
                fechado = true;
                _editandoLinha = false;
                if (confirma)
                {
                    // For example, typing "  A-101 " stores "A-101" and sets NumeroManual.
                    // Clearing the box sets the manual flag to false and leaves the previous value
                    // in place.
                    var txt = (tb.Text ?? "").Trim();
                    if (numero) { l.NumeroManual = txt.Length > 0; if (txt.Length > 0) l.Numero = txt; }
                    else        { l.NomeManual   = txt.Length > 0; if (txt.Length > 0) l.Nome   = txt; }
                }
                _AtualizarCTA();
                // The list is rebuilt on cancel, or when _listaPlanoSuja is set.
                if (_listaPlanoSuja || !confirma) _RefreshListaPlano();
            };
            // Losing focus counts as confirming the edit.
            tb.LostFocus += (s, e) => fechar(true);
            tb.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter) { e.Handled = true; fechar(true); }
                else if (e.Key == Key.Escape) { e.Handled = true; fechar(false); }
            };
            // Clique dentro do box mantém foco nele (e não move a linha).
            tb.PreviewMouseLeftButtonDown += (s, e) => { /* deixa passar ao TextBox */ };
            // Handling clicks inside the box keeps them from reaching the row Border, so they do
            // not start a drag.
            tb.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            // The text is hidden and the box is added to the same cell, so the editor appears in
            // place.
            alvo.Visibility = Visibility.Collapsed;
            celula.Children.Add(tb);
            tb.Focus();
            tb.SelectAll();
        }

        private void _CopiarModeloParaOutras()
        {
            // The source is the group of the selected line. Nothing happens without a selection,
            // without a group, or when that group's model sheet has no region assignments.
            var l = _LinhaSel(); if (l == null) return;
            var origem = _plano.Grupo(l.GrupoChave); if (origem == null) return;
            var modelo = _plano.ModeloDo(origem);
            if (modelo?.Prancha == null || modelo.Prancha.RegionAssignments.Count == 0) return;
            // The targets are every other group that has a non-empty key.
            var destinos = _plano.Grupos.Where(g => g != origem && !string.IsNullOrEmpty(g.Chave)).ToList();
            if (destinos.Count == 0) return;
            // Targets whose model already has assignments are listed in a single confirmation.
            // Cancelling aborts the copy for all targets.
            var sobrescrever = destinos.Where(g => _plano.ModeloDo(g)?.Prancha?.RegionAssignments.Count > 0).Select(g => g.Chave).ToList();
            if (sobrescrever.Count > 0 && !DialogoAviso.Confirmar(_DonoAviso(),
                "O modelo de " + string.Join(", ", sobrescrever) + " já tem vistas e será substituído pelo de " + origem.Chave + ".",
                "Substituir o modelo?", "Substituir", "Cancelar")) return;
            foreach (var dest in destinos)
            {
                // CopiarModelo returns the entries it could not copy. Each one becomes a warning
                // on that target, replacing its earlier AvisosCopia.
                var faltaram = MotorPlano.CopiarModelo(_plano, origem, dest, _allItems);
                dest.AvisosCopia = faltaram.Select(v => "copiado do modelo " + origem.Chave + " sem: " + v).ToList();
            }
            _AtualizarCTA();
            // Previews are requested for the items of every target's model sheet that has one.
            _PedirPrevias(destinos.Select(g => _plano.ModeloDo(g)?.Prancha).Where(x => x != null).SelectMany(x => x.Items).ToList());
        }

        private void _UsarProximosLivres()
        {
            // Numbers are trimmed and compared ignoring case, and the document's existing sheets
            // are reserved first.
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in _pranchasDoc ?? new List<PranchaExistente>())
                if (!string.IsNullOrEmpty(p.Numero)) usados.Add(p.Numero.Trim());
            // Descolidir os próprios números conflitantes primeiro: cada um é
            // renumerado por máscara e entra em 'usados'.
            var descolidas = new HashSet<string>(_plano.Linhas.Where(_EmConflitoDeNumero).Select(l => l.Id));
            // Numbers of non-conflicting lines that are checked or already exist are reserved.
            foreach (var l in _plano.Linhas)
                if (!descolidas.Contains(l.Id) && (l.Marcada || l.Existente != null) && !string.IsNullOrEmpty(l.Numero)) usados.Add(l.Numero.Trim());
            foreach (var g in _plano.Grupos)
            {
                // The sequence restarts at _plano.Inicio for each group and is shared by all
                // conflicting lines in that group.
                int seq = _plano.Inicio;
                foreach (var l in _plano.LinhasDo(g.Chave))
                {
                    if (!descolidas.Contains(l.Id)) continue;                  // só renumera o que conflita
                    string n; int guard = 0;
                    // For example, with Inicio 1, if the numbers expanded for seq 1 and 2 are
                    // taken, seq 3 is used and the next conflicting line starts at 4. The guard
                    // limits the attempts to IMG_2000, after which the last expansion is assigned
                    // even if it is already used.
                    do { n = MotorPlano.Expandir(_plano.MascaraNumero, g.Chave, seq++, l.Pavimento); }
                    while (usados.Contains(n) && ++guard < IMG_2000);
                    // The new number is marked manual and reserved, so later lines in any group
                    // skip it.
                    l.Numero = n; l.NumeroManual = true; usados.Add(n);
                }
            }
            _AtualizarCTA();
        }
    }
}
