/*
 * Builds the position-adjustment group for one side of the tube tag: the supplied paper preview
 * sits on the left, and a column with an up box and a down box sits on the right. A click on
 * either box goes through Clicar. Clicar asks the model provider for the current model and shifts
 * that side's offset by a number of steps. It then passes the before and after values to the
 * callback and raises a routed Click from the pressed box when the value changed. Pintar dims the
 * boxes from the model's offset. MoverOuPedir first tries to move the tag on the preview itself
 * and calls the supplied request action when that fails.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;
using Path = System.Windows.Shapes.Path;

namespace Artemis.FrontEnd.Familias.TagTubo
{
    /// <summary>
    /// O grupo de ajuste de posicao: caixinhas de seta (cima/baixo) ao lado do papel do sentido.
    /// </summary>
    internal sealed class AjusteTagTuboUi
    {
        /// <summary>
        /// Root element that the caller places in its own layout. Column 0 holds the paper, column
        /// 1 is a fixed gap and column 2 holds the arrow boxes.
        /// </summary>
        internal readonly Grid Raiz;
        internal readonly Border Cima;
        internal readonly Border Baixo;
        internal readonly PapelNoTubo PapelUi;
        /// <summary>
        /// Side role derived from the direction, where a negative value means the Negative side. It
        /// is passed to every model call and chooses the tag suffixes and tooltip names.
        /// </summary>
        internal readonly int Papel;

        /// <summary>
        /// Called again on every click and repaint, so each action works on whatever model is
        /// current at that moment.
        /// </summary>
        private readonly Func<ModeloTagTubo> _modelo;
        private readonly Action<int, double, double> _aplicado;

        internal AjusteTagTuboUi(PapelNoTubo papel, int sentido, double alturaPapel, Thickness margem,
                                 string prefixoTag, Func<ModeloTagTubo> modelo,
                                 Action<int, double, double> aplicado)
        {
            PapelUi = papel;
            Papel = Artemis.FrontEnd.Shared.PosicaoTagTubo.PapelDoSentido(sentido);
            _modelo = modelo;
            _aplicado = aplicado;
            // A null prefix becomes empty, so the tags read, for example,
            // "previa-com-ajuste-positivo".
            string prefixo = prefixoTag ?? "";
            string sentidoTag = Papel < 0 ? "negativo" : "positivo";
            string nome = Papel < 0 ? "Negativo" : "Positivo";
            Raiz = new Grid
            {
                Margin = margem,
                Tag = prefixo + "previa-com-ajuste-" + sentidoTag,
            };
            Raiz.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Raiz.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            Raiz.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LARGURA_BOTAO) });

            papel.Papel.Margin = new Thickness(0);
            Grid.SetColumn(papel.Papel, 0);
            Raiz.Children.Add(papel.Papel);

            var coluna = new StackPanel
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Top,
                Tag = prefixo + "offset-par-" + sentidoTag,
            };
            Cima = BotaoCaixa(ICO_CIMA, "Subir um pouco a tag do " + nome, prefixo + "offset-cima-" + sentidoTag,
                              false, () => Clicar(+1));
            Baixo = BotaoCaixa(ICO_BAIXO, "Descer um pouco a tag do " + nome, prefixo + "offset-baixo-" + sentidoTag,
                               false, () => Clicar(-1));
            // Example: with a paper height of 60, each box is (60 - 4) / 2 = 28 tall. The two
            // boxes plus the 4 margin above Baixo then fill exactly 60.
            double alturaBotao = AlturaBotao(alturaPapel);
            foreach (Border b in new[] { Cima, Baixo })
            {
                // Overrides the 34x34 size set in BotaoCaixa.
                b.Width = LARGURA_BOTAO;
                b.Height = alturaBotao;
            }
            Baixo.Margin = new Thickness(0, FOLGA_BOTOES, 0, 0);
            coluna.Children.Add(Cima);
            coluna.Children.Add(Baixo);
            Grid.SetColumn(coluna, 2);
            Raiz.Children.Add(coluna);
        }

        internal const double LARGURA_BOTAO = 28;
        internal const double FOLGA_BOTOES = 4;
        internal const double FOLGA_PAPEL = 6;

        /// <summary>Cada caixinha abraca METADE da altura do papel: cima e baixo preenchem a coluna em cheio.</summary>
        internal static double AlturaBotao(double alturaPapel) => (alturaPapel - FOLGA_BOTOES) / 2.0;

        internal const double OPACIDADE_APAGADO = 0.45;

        internal const string ICO_CIMA = "M 3.5,10.5 L 8,6 L 12.5,10.5";
        internal const string ICO_BAIXO = "M 3.5,5.5 L 8,10 L 12.5,5.5";
        internal const string ICO_ZERAR = "M 3.6,8 A 4.4,4.4 0 1 0 5,4.8 M 5,2.2 L 5,4.8 L 7.6,4.8";

        /// <summary>Ajusta o offset do sentido em passos; sem modelo, so repinta as caixinhas.</summary>
        internal bool Clicar(int passos)
        {
            // A failing provider is treated like a missing model, because _Modelo swallows the
            // exception.
            ModeloTagTubo m = _Modelo();
            if (m == null) { Pintar(); return false; }
            double antes, depois;
            // A refused adjustment returns false without calling the callback.
            if (!m.AjustarOffset(Papel, passos, out antes, out depois)) return false;
            if (_aplicado != null) _aplicado(Papel, antes, depois);
            // Positive steps raise Click from Cima and any other step count raises it from Baixo.
            // An ancestor listening for ButtonBase.ClickEvent can then react to the change.
            if (depois != antes) AvisarAlteracao(passos > 0 ? Cima : Baixo);
            return true;
        }

        private ModeloTagTubo _Modelo()
        {
            try { return _modelo == null ? null : _modelo(); } catch { return null; }
        }

        internal static void AvisarAlteracao(UIElement origem)
        {
            if (origem == null) return;
            // Any exception from the handlers is swallowed, so a failing listener does not undo an
            // adjustment that was already applied.
            try { origem.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, origem)); } catch { }
        }
        internal void Pintar()
        {
            ModeloTagTubo m = _Modelo();
            bool tem = m != null && m.SentidoTemTipo(Papel);
            double off = m != null ? m.OffsetDoSentidoMm(Papel) : 0;
            // Dimming only changes opacity, and clicks still reach Clicar. Example: an offset of 5
            // dims Cima and keeps Baixo at full opacity. With no model, or no type on that side,
            // both boxes are dimmed.
            Cima.Opacity = !tem || off >= 5 ? OPACIDADE_APAGADO : 1;
            Baixo.Opacity = !tem || off <= -5 ? OPACIDADE_APAGADO : 1;
        }

        internal bool MoverOuPedir(double novoMm, string quem, Action pedir)
        {
            PapelNoTubo papel = PapelUi;
            // On success, the shift in pixels is computed from the layers' perpendicular. Without
            // layers it falls back to (0, 1), which is straight down the Y axis.
            if (papel != null && papel.MoverTag(novoMm))
            {
                CamadasTubo c = papel.Camadas;
                double dx, dy;
                CamadasTubo.Deslocamento(novoMm, c != null ? c.PerpX : 0, c != null ? c.PerpY : 1, out dx, out dy);
                // The invariant culture keeps a dot as the decimal separator in the logged pixel
                // values.
                DiagAba.Linha(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "   TagTubo {0}: ajuste do {1} {2} - so a camada da tag andou ({3:0.##}, {4:0.##} px), sem Revit (D-242)",
                    quem,
                    Papel < 0 ? "Negativo" : "Positivo",
                    Artemis.FrontEnd.Shared.PosicaoTagTubo.TextoOffsetMm(novoMm),
                    dx,
                    dy));
                return true;
            }
            // Used when the preview could not move the tag. The method returns false whether or
            // not a request action was given.
            if (pedir != null) pedir();
            return false;
        }

        /// <summary>
        /// Caixinha com o icone desenhado no TextoTituloBrush do tema; ao passar o mouse realca o fundo, a moldura e
        /// o traco (vermelho quando perigo). O clique esquerdo executa a acao.
        /// </summary>
        internal static Border BotaoCaixa(string icone, string dica, string tag, bool perigo, Action acao)
        {
            Path ico = TagTuboPage._Icone(icone, ArtemisTheme.TextoTituloBrush, 1.5, 16);
            var b = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(8),
                Background = ArtemisTheme.InputFundoBrush,
                BorderBrush = ArtemisTheme.InputBordaBrush, BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, ToolTip = dica, Tag = tag,
                Child = ico
            };
            b.MouseEnter += (s, e) =>
            {
                b.Background = perigo ? ArtemisTheme.StatusErroFundoBrush : ArtemisTheme.NavAtivoFundoBrush;
                b.BorderBrush = perigo ? ArtemisTheme.StatusErroTextoBrush : TagTuboPage._BrAzulTexto;
                ico.Stroke = perigo ? ArtemisTheme.StatusErroTextoBrush : TagTuboPage._BrAzulTexto;
            };
            b.MouseLeave += (s, e) =>
            {
                b.Background = ArtemisTheme.InputFundoBrush;
                b.BorderBrush = ArtemisTheme.InputBordaBrush;
                ico.Stroke = ArtemisTheme.TextoTituloBrush;
            };
            // Handling the event on mouse press keeps the press from bubbling further, and the
            // action runs on press, not on release.
            b.MouseLeftButtonDown += (s, e) => { e.Handled = true; if (acao != null) acao(); };
            return b;
        }
    }
}
