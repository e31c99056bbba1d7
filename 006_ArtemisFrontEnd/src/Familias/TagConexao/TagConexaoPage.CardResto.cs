/*
 * Builds the card for the exception entry of the tag page, the always-last entry that takes
 * whatever no active rule matches, and reports whether any such rule exists. _CardResto creates
 * _resto on first use, lays out a label row, a fixed explanatory note and a row with prefix, digit
 * count and a live example, and writes each edit straight back into _resto. When _restoEditavel is
 * false, the label, prefix and digit controls are locked and a grey note is added. Two labels are
 * kept in fields that outlive the card, and each prefix or digit edit ends by calling
 * _AtualizarRodapeResto.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;
namespace Artemis.FrontEnd.Familias.TagConexao
{
    public partial class TagConexaoPage : ITagPage, IPaginaReaproveitavel, IParteRestauravel
    {
        // --- PAPEL 4.2: card da Exceção (resto) -----------------------------
        // Badge "EXCEÇÃO" + Rótulo no topo, observação da condição, e a linha de
        // baixo com Enumerar + prefixo + dígitos + resultado ao vivo. Quando o
        // resto não é editável, prefixo e dígitos ficam fixos e aparece a nota cinza.
        Border _CardResto()
        {
            // A default is created on first use so the controls below always have an object to
            // bind to; r holds that instance, so the event handlers keep writing to it even if
            // _resto is later replaced.
            if (_resto == null) _resto = RestoEnumeracao.Padrao();
            var r = _resto;

            var card = new Border {
                Background      = BR_CARD,
                BorderBrush     = BR_BORDA,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(10),
                Padding         = new Thickness(14, 12, 14, 13),
                Margin          = new Thickness(0, 0, 0, 10),
                Tag             = "excecao"
            };
            // The card carries the dialog styles as its own resources so the controls inside it
            // can pick them up.
            card.Resources = _EstilosDialogo();

            var pilha = new StackPanel();
            card.Child = pilha;

            // ---- linha do topo: badge EXCEÇÃO + Rótulo ----
            var topo = new Grid();
            // An Auto column sizes to the badge, and a star column gives the label all the
            // remaining width.
            topo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var badge = new Border {
                Background   = BR_GRUPO, CornerRadius = new CornerRadius(3),
                Padding      = new Thickness(7, 2, 7, 3),
                Margin       = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip      = "Sempre a última: vale para o que não casar com nenhuma regra ativa. Não sai da lista e não muda de lugar.",
                Child        = new TextBlock {
                    Text = "EXCEÇÃO", FontSize = 10, FontWeight = FontWeights.SemiBold,
                    Foreground = BR_ACC
                }
            };
            Grid.SetColumn(badge, 0); topo.Children.Add(badge);

            var txtRotulo = new TextBox {
                Style = null, Text = r.Rotulo ?? "",
                FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Arial"), FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = BR_NAVY, BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                CaretBrush = BR_ACC, SelectionBrush = BR_ACC,
                FocusVisualStyle = null,
                VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0),
                ToolTip = "Nome da exceção (só para você se achar; não entra na tag)"
            };
            // The label is made read-only rather than disabled, so it keeps its colours; the arrow
            // cursor hides the text-edit look.
            if (!_restoEditavel) {
                txtRotulo.IsReadOnly = true;
                txtRotulo.Cursor     = Cursors.Arrow;
                txtRotulo.ToolTip    = TOOLTIP_RESTO_FIXO;
            }
            // The label is stored directly in r on each change and does not go through atualizar,
            // so editing it neither refreshes the example nor the footer.
            txtRotulo.TextChanged += (s, e) => { r.Rotulo = txtRotulo.Text; };
            Grid.SetColumn(txtRotulo, 1); topo.Children.Add(txtRotulo);

            pilha.Children.Add(topo);

            // ---- observação causa (I25): o que a exceção tem de diferente nesta família ----
            var obs = new Border {
                Background      = BR_FUNDO,
                BorderBrush     = BR_BORDA,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(12, 9, 11, 9),
                Margin          = new Thickness(0, 11, 0, 0),
                ToolTip         = "A exceção não tem condição: recebe o que sobrar."
            };
            // An Auto column holds the icon and a star column lets the sentence wrap in the
            // remaining width.
            var rowObs = new Grid();
            rowObs.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowObs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            obs.Child = rowObs;

            // The icon's shape comes from the FILTRO path string, drawn with rounded strokes in
            // the soft colour.
            var seta = new System.Windows.Shapes.Path {
                Data = Geometry.Parse(FILTRO), Stroke = BR_SUAVE, StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(seta, 0); rowObs.Children.Add(seta);

            var textoObs = new TextBlock {
                Text = "O que não casar com nenhuma regra ativa", FontSize = 12.5,
                Foreground = BR_TEXTO, VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(textoObs, 1); rowObs.Children.Add(textoObs);

            pilha.Children.Add(obs);

            // ---- linha de baixo: "Enumerar" + prefixo + "dígitos" + combo + resultado ----
            var rowDig = new Grid { Margin = new Thickness(0, 11, 0, 0) };
            // Four Auto columns hold "Enumerar", the prefix box, "dígitos" and the combo; the
            // fifth, star-sized column gives the example label the rest of the row, which is where
            // its character ellipsis takes effect.
            for (int c = 0; c < 4; c++)
                rowDig.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowDig.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var tbEnumerar = new TextBlock {
                Text = "Enumerar", FontSize = 11.5, Foreground = BR_SUAVE,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(tbEnumerar, 0); rowDig.Children.Add(tbEnumerar);

            // Prefixo da sobra: negrito acento (cinza quando fixo).
            var txtPref = new TextBox {
                Text = r.Prefixo ?? "", Width = 52, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = BR_ACC,
                TextAlignment = TextAlignment.Center,
                Padding = new Thickness(4, 5, 4, 5),
                ToolTip = "Prefixo literal da exceção. Vazio volta a G."
            };
            // Locked prefix is read-only and shown in the soft grey instead of the accent colour.
            if (!_restoEditavel) {
                txtPref.IsReadOnly = true;                // fixo nesta versão (I25 alinhado)
                txtPref.Cursor     = Cursors.Arrow;
                txtPref.Foreground = BR_SUAVE;
                txtPref.ToolTip    = TOOLTIP_RESTO_FIXO;
            }
            Grid.SetColumn(txtPref, 1); rowDig.Children.Add(txtPref);

            var tbDig = new TextBlock {
                Text = "dígitos", FontSize = 11.5, Foreground = BR_SUAVE,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 6, 0)
            };
            Grid.SetColumn(tbDig, 2); rowDig.Children.Add(tbDig);

            // Mín. 1 dígito (G1, G2); 2 dá G01, G02; 3 dá G001, G002.
            var cmbDig = new ComboBox { Width = 58, FontSize = 12.5, ToolTip = "Mínimo de dígitos: 1 dá G1, G2;  2 dá G01, G02." };
            for (int i = 1; i <= 3; i++) cmbDig.Items.Add(i.ToString());
            // The combo holds "1" to "3", so the index is digits minus one, clamped to 0..2;
            // DigitosEfetivos 5 gives min(2, 4) = 2, which shows "3", and 0 gives max(0, -1) = 0,
            // which shows "1".
            cmbDig.SelectedIndex = Math.Max(0, Math.Min(2, r.DigitosEfetivos - 1));
            if (!_restoEditavel) {
                cmbDig.IsEnabled = false;
                // Disabled WPF controls normally show no tooltip, so ShowOnDisabled is needed for
                // the explanation to appear.
                cmbDig.ToolTip   = TOOLTIP_RESTO_FIXO;     // exibido mesmo desabilitado
                ToolTipService.SetShowOnDisabled(cmbDig, true);
            }
            Grid.SetColumn(cmbDig, 3); rowDig.Children.Add(cmbDig);

            var lblEx = new TextBlock {
                FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = BR_TEXTO,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(lblEx, 4); rowDig.Children.Add(lblEx);

            pilha.Children.Add(rowDig);

            // ---- nota cinza (I25): resto sem campo editável neste contexto ----
            if (!_restoEditavel) {
                pilha.Children.Add(new TextBlock {
                    Text = "Prefixo e dígitos da exceção fixos nesta versão.",
                    FontSize = 11, Foreground = BR_SUAVE,
                    Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap
                });
            }

            // ---- aviso de conflito da sobra (oculto até haver conflito) ----
            _lblRestoConflito = new TextBlock {
                FontSize = 11, Foreground = BR_VERM,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed
            };
            // The conflict label starts collapsed so it takes no space; it is kept in a field so
            // it can be shown after the card is built.
            pilha.Children.Add(_lblRestoConflito);

            // ---- regra viva da Exceção: o que a exceção faz ao Enumerar ----
            _lblRegraResto = new TextBlock {
                FontSize  = 11, Foreground = BR_SUAVE,
                Margin    = new Thickness(0, 9, 0, 0), TextWrapping = TextWrapping.Wrap
            };
            // Kept in a field, like the conflict label, so the rule text can be rewritten after
            // the card is built.
            pilha.Children.Add(_lblRegraResto);

            // atualizar is the single path from prefix and digit controls back into r: it trims
            // the prefix, turns the combo index into a digit count, rebuilds the example and
            // refreshes the footer; a blank prefix adds the note that G applies.
            Action atualizar = () => {
                r.Prefixo = (txtPref.Text ?? "").Trim();
                r.Digitos = cmbDig.SelectedIndex + 1;
                lblEx.Text = "→  " + r.Exemplo() + (string.IsNullOrWhiteSpace(r.Prefixo) ? "   (vazio vale G)" : "");
                _AtualizarRodapeResto();
            };
            // Both the prefix box and the combo share the same refresh, so the example always
            // reflects the pair together.
            txtPref.TextChanged += (s, e) => atualizar();
            cmbDig.SelectionChanged += (s, e) => atualizar();

            // The first call fills the example and footer before the card is shown, and it also
            // overwrites r with the control values, so a stored prefix gets trimmed and a digit
            // count outside 1..3 is replaced by the clamped combo value even if the user edits
            // nothing.
            atualizar();
            return card;
        }

        /// <summary>
        /// Counts a rule as active only when it is non-null, flagged Ativa and has a non-blank
        /// prefix.
        /// </summary>
        internal bool _HaRegraAtiva()
        {
            // A missing rule list, like an empty one, means no active rule.
            if (_regras == null) return false;
            foreach (var rg in _regras)
                if (rg != null && rg.Ativa && !string.IsNullOrWhiteSpace(rg.Prefixo)) return true;
            return false;
        }
    }
}
