using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace Artemis.FrontEnd.ExportarPranchasFE
{
    public partial class ExportarPranchasModerna : Window
    {
        // PDF/DWG marcados: o bloco de modos só aparece com os dois; o rótulo da pasta diz de qual formato ela é.
        private void _AtualizarSecaoPastasPorModo()
        {
            bool pdf = _chkPdf?.IsChecked == true, dwg = _chkDwg?.IsChecked == true;
            if (_bdOpcoesPastas != null) _bdOpcoesPastas.Visibility = pdf && dwg ? Visibility.Visible : Visibility.Collapsed;
            if (_rowDwgUnico != null) _rowDwgUnico.Visibility = dwg ? Visibility.Visible : Visibility.Collapsed;
            // The label follows the formats checked. DWG only gives "(DWG)". Both checked, in any
            // mode but Separadas, gives the plain label because the one folder holds both. PDF
            // only, or both with Separadas, gives "(PDF)".
            if (_lblPastaPrincipal != null)
                _lblPastaPrincipal.Text = dwg && !pdf ? "Pasta de Destino (DWG):"
                    : pdf && dwg && _dwgModo != DwgPastaModo.Separadas ? "Pasta de Destino:" : "Pasta de Destino (PDF):";
            _AtualizarVisibilidadeLinhaDwg();
            _AtualizarPreview();
        }

        // Repinta os cards de modo (Tag = { modo, ponto }) pelo _dwgModo atual.
        private void _AtualizarCardsModo()
        {
            foreach (Border bd in _cardsModo)
            {
                // Every card in _cardsModo must carry an object[] Tag with a DwgPastaModo at [0]
                // and an Ellipse at [1], or these casts throw.
                var tag = (object[])bd.Tag;
                bool sel = (DwgPastaModo)tag[0] == _dwgModo;
                bd.Background = sel ? _RoxoSubtle() : _BgCard();
                bd.BorderBrush = sel ? _Roxo() : _BordaForte();
                bd.BorderThickness = new Thickness(sel ? 2 : 1);
                ((Ellipse)tag[1]).Visibility = sel ? Visibility.Visible : Visibility.Collapsed;
            }
            // The folder label depends on _dwgModo, so the section is refreshed after every
            // repaint.
            _AtualizarSecaoPastasPorModo();
        }

        // Editor do padrão de nomenclatura; o padrão só muda ao confirmar.
        private void _AbrirConstrutor()
        {
            var dlg = new NamingPatternWindow(_doc, _txtPattern.Text) { Owner = this };
            if (dlg.ShowDialog() == true) _txtPattern.Text = dlg.FinalPattern;
        }

        // Card de escolha do diálogo da pasta DWG (Tag = { escolha, selecionado }); clicar seleciona só ele.
        private Border _CriarCardEscolha(string titulo, string detalhe, string caminho, DwgPastaEscolha escolha,
            List<Border> cards, bool selecionado = false)
        {
            var bd = new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 8), Cursor = Cursors.Hand, Tag = new object[] { escolha, selecionado }
            };
            var textos = new StackPanel();
            textos.Children.Add(new TextBlock { Text = titulo, Foreground = _Texto(), FontSize = 12.5, FontWeight = FontWeights.SemiBold });
            textos.Children.Add(new TextBlock { Text = detalhe, Foreground = _TextoDica(), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            if (!string.IsNullOrEmpty(caminho))
                textos.Children.Add(new TextBlock { Text = caminho, Foreground = _TextoDica(), FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) });
            bd.Child = textos;
            cards.Add(bd);
            // The handler captures the shared list, so a click repaints every card in it,
            // including cards added after this one. Exactly the clicked card ends up selected.
            bd.MouseLeftButtonUp += (s, e) => { foreach (Border c in cards) _PintarCardEscolha(c, c == bd); };
            _PintarCardEscolha(bd, selecionado);
            return bd;
        }

        private void _PintarCardEscolha(Border c, bool sel)
        {
            ((object[])c.Tag)[1] = sel;
            c.Background = sel ? _RoxoSubtle() : _BgCard();
            c.BorderBrush = sel ? _Roxo() : _BordaForte();
            c.BorderThickness = new Thickness(sel ? 2 : 1);
        }

        /// <summary>
        /// Returns the choice of the first card flagged as selected, or null when none is,
        /// including for an empty list.
        /// </summary>
        private static DwgPastaEscolha? _SelecionadoEm(List<Border> cards)
        {
            foreach (Border c in cards)
                if (c.Tag is object[] t && (bool)t[1]) return (DwgPastaEscolha)t[0];
            return null;
        }
    }
}
