/*
 * Builds a borderless, transparent WPF modal for naming a tube-tag session, in one of two modes.
 * In create mode it also shows a three-way "Usar em" segment selector; in rename mode it does not.
 * The constructor assembles the window, the shadowed card and its three grid rows (header, body,
 * footer), then paints the initial selection, and Mostrar shows it modally. Enter or the confirm
 * button run _Confirmar, which normalizes the name, asks the validation callback for an error, and
 * only on success stores Nome and Usar and closes with a true result. Escape, the X and Cancelar
 * go through _Fechar(false), which clears both properties.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Artemis.FrontEnd.Familias.TagConexao;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagTubo
{
    /// <summary>
    /// Diálogo "liquid glass" para criar ou renomear uma sessão da tag de tubo em planta. Reaproveita os estilos dos
    /// diálogos da tag de conexão: cabeçalho com ícone à esquerda e X à direita.
    /// Na criação, inclui o seletor "Usar em" (Com inclinação / Sem inclinação / Ambos).
    /// </summary>
    internal sealed class DialogoSessaoTagTubo
    {
        internal const string TITULO_JANELA = "Sessão da tag de tubo";

        private const double LARGURA = 480.0;
        /// <summary>
        /// The rename height is 72 pixels shorter because its body omits the "Usar em" label and
        /// segment row; header and footer rows stay fixed at 64 each.
        /// </summary>
        private const double ALTURA_NOVA = 340.0;
        private const double ALTURA_RENOMEAR = 268.0;
        private const double RAIO = 14.0;
        private const double MARGEM_SOMBRA = 12.0; // folga entre a borda da janela e o "cartão" (para a sombra)

        private readonly Window _janela;
        private readonly Func<string, string> _validar;
        /// <summary>
        /// Set by _Fechar and read by Mostrar as a fallback when ShowDialog does not report true,
        /// for example after _Fechar had to use Close instead of DialogResult.
        /// </summary>
        private bool _confirmou;
        /// <summary>
        /// Current selection, updated by the segment clicks; it keeps the constructor's value in
        /// rename mode and is copied to Usar only when _Confirmar succeeds.
        /// </summary>
        private string _usar;

        private readonly Grid _conteudo;
        internal TextBox _txtNome;
        internal TextBlock _lblErro;
        internal Border _btnConfirmar;
        internal Border _btnCancelar;
        internal Border _btnFechar;

        public string Nome { get; private set; }
        public string Usar { get; private set; }
        internal Window Janela { get { return _janela; } }

        /// <summary>
        /// Maps the keys "com", "sem" and "ambos" to their segment borders; it stays empty in
        /// rename mode, so _PintarUsar then paints nothing.
        /// </summary>
        internal readonly Dictionary<string, Border> _segsUsar = new Dictionary<string, Border>();

        internal DialogoSessaoTagTubo(Window dono, bool nova, string nome, string usar, Func<string, string> validar)
        {
            _validar = validar;
            // Normalized up front because _PintarUsar and the hover handlers compare _usar with
            // the segment keys by plain string equality.
            _usar = SessoesTagTubo.NormalizarUsar(usar);
            double alturaTotal = nova ? ALTURA_NOVA : ALTURA_RENOMEAR;

            _janela = new Window
            {
                Title = TITULO_JANELA,
                Width = LARGURA,
                Height = alturaTotal,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Arial"),
                UseLayoutRounding = true,
                SnapsToDevicePixels = true
            };
            // Tenta usar o Revit como dono para o diálogo centralizar sobre a janela do Revit.
            bool temDono = false;
            // Assigning Owner can throw; the exception is swallowed and temDono stays false, which
            // switches the startup location to CenterScreen below.
            if (dono != null)
            {
                try { _janela.Owner = dono; temDono = true; } catch { }
            }
            // Ajusta a renderização da janela ANTES de mostrar.
            RenderJanela.PorSoftware(_janela);
            // CenterOwner has nothing to centre on without an owner, so the window falls back to
            // the screen centre.
            if (!temDono)
            {
                _janela.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            TextOptions.SetTextFormattingMode(_janela, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(_janela, TextRenderingMode.ClearType);
            _janela.Resources = TagConexaoPage._EstilosDialogo(true);
            // Handled at window level, so Enter confirms even while the caret is in the name box,
            // and Escape cancels from anywhere.
            _janela.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) { e.Handled = true; _Fechar(false); }
                else if (e.Key == Key.Enter) { e.Handled = true; _Confirmar(); }
            };

            // The card is inset by MARGEM_SOMBRA inside the transparent window so the
            // DropShadowEffect has room to render; the shadow is stronger in the dark theme.
            var cartao = new Border
            {
                Background = ArtemisTheme.FundoConteudoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(RAIO),
                Margin = new Thickness(MARGEM_SOMBRA),
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black, ShadowDepth = 2, BlurRadius = 24,
                    Opacity = ArtemisTheme.IsEscuro ? 0.55 : 0.22
                },
                Tag = "dialogo-sessao"
            };
            _janela.Content = cartao;

            _conteudo = new Grid();
            _conteudo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });   // cabeçalho
            _conteudo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _conteudo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });   // rodapé
            cartao.Child = _conteudo;
            // Recorta o filho no mesmo raio do cartão: a sombra é dele e sobrevive.
            _AplicarClip(LARGURA - MARGEM_SOMBRA * 2 - 2, alturaTotal - MARGEM_SOMBRA * 2 - 2);
            // The first clip is an estimate made before layout: for a new session it is 480 − 2×12
            // − 2 = 454 by 340 − 24 − 2 = 314, removing the shadow margin on both sides and the
            // 1-pixel card border. Once layout runs, SizeChanged replaces it with the real size.
            _conteudo.SizeChanged += (s, e) => _AplicarClip(_conteudo.ActualWidth, _conteudo.ActualHeight);

            var cabecalho = _MontarCabecalho(nova);
            Grid.SetRow(cabecalho, 0);
            _conteudo.Children.Add(cabecalho);

            var corpo = _MontarCorpo(nova, nome);
            Grid.SetRow(corpo, 1);
            _conteudo.Children.Add(corpo);

            var rodape = _MontarRodape(nova);
            Grid.SetRow(rodape, 2);
            _conteudo.Children.Add(rodape);

            // Runs after the body is built so the segments exist. In rename mode the dictionary is
            // empty and this does nothing.
            _PintarUsar();

            // Focus and full selection wait for Loaded, so the user can type straight over the
            // existing name; any failure is ignored.
            _janela.Loaded += (s, e) =>
            {
                try { _txtNome.Focus(); _txtNome.SelectAll(); } catch { }
            };
        }

        /// <summary>
        /// Returns true only when the user confirmed and a name was stored; the caller then reads
        /// Nome and Usar.
        /// </summary>
        internal bool Mostrar()
        {
            // Sem dono definido, usa a janela principal do processo (Revit) como dono.
            try
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(_janela);
                // A native owner is set only when neither a WPF Owner nor an interop owner exists,
                // so the process main window is used as a last resort for modality and centring.
                if (_janela.Owner == null && helper.Owner == IntPtr.Zero)
                    helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch
            {
            }
            bool? r = _janela.ShowDialog();
            // Accepts either a true DialogResult or the _confirmou flag, but always requires Nome,
            // which the cancel path sets to null.
            return (r == true || _confirmou) && Nome != null;
        }

        private void _AplicarClip(double l, double a)
        {
            // Before layout, ActualWidth and ActualHeight can be zero, so non-positive sizes are
            // skipped. The corner radius of RAIO − 1 = 13 keeps the clip inside the card's 1-pixel
            // border.
            if (l <= 0 || a <= 0) return;
            try { _conteudo.Clip = new RectangleGeometry(new Rect(0, 0, l, a), RAIO - 1, RAIO - 1); } catch { }
        }

        // --------------------------------------------------------- cabeçalho

        private UIElement _MontarCabecalho(bool nova)
        {
            var cabecalho = new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(22, 0, RAIO, 0)
            };
            // WindowStyle.None removes the system title bar, so the header acts as the drag
            // handle.
            cabecalho.MouseLeftButtonDown += (s, e) => { try { _janela.DragMove(); } catch { } };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cabecalho.Child = grid;

            // Ícone à esquerda (caixa com ícone "tag de tubo em planta").
            var caixa = TagTuboPage._CaixaIcone("M 6.5,4 L 13.5,4 M 6.5,8 L 13.5,8 M 6.5,12 L 13.5,12 M 2.8,4 L 2.9,4 M 2.8,8 L 2.9,8 M 2.8,12 L 2.9,12", 34);
            caixa.CornerRadius = new CornerRadius(9);
            grid.Children.Add(caixa);

            var titulos = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(MARGEM_SOMBRA, 0, 0, 0) };
            titulos.Children.Add(new TextBlock
            {
                Text = nova ? "Nova sessão" : "Renomear sessão",
                FontSize = 16.5,
                FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                Tag = "sessao-titulo"
            });
            titulos.Children.Add(new TextBlock
            {
                Text = "Tag de Tubo em Planta",
                FontSize = 12,
                Foreground = ArtemisTheme.NavTextoBrush,
                Margin = new Thickness(0, 1, 0, 0)
            });
            Grid.SetColumn(titulos, 1);
            grid.Children.Add(titulos);

            var ico = TagTuboPage._Icone("M 4,4 L 12,12 M 12,4 L 4,12", ArtemisTheme.NavTextoBrush, 1.8, 16);
            _btnFechar = new Border
            {
                Width = 32, Height = 32, CornerRadius = new CornerRadius(8),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = "Fechar sem salvar",
                Tag = "sessao-fechar",
                VerticalAlignment = VerticalAlignment.Center,
                Child = ico
            };
            // Cancelar = X: fundo vermelho no hover com ícone branco.
            _btnFechar.MouseEnter += (s, e) => { _btnFechar.Background = TagTuboPage._Br("#E81123"); ico.Stroke = Brushes.White; };
            _btnFechar.MouseLeave += (s, e) => { _btnFechar.Background = Brushes.Transparent; ico.Stroke = ArtemisTheme.NavTextoBrush; };
            // Marked handled so the bubbling click does not also reach the header's DragMove
            // handler.
            _btnFechar.MouseLeftButtonDown += (s, e) => { e.Handled = true; _Fechar(false); };
            Grid.SetColumn(_btnFechar, 2);
            grid.Children.Add(_btnFechar);

            return cabecalho;
        }

        // ----------------------------------------------------------- corpo

        private UIElement _MontarCorpo(bool nova, string nome)
        {
            var corpo = new StackPanel { Margin = new Thickness(24, 16, 24, 0) };

            corpo.Children.Add(_Rotulo("Nome"));
            _txtNome = new TextBox
            {
                Height = 34,
                FontSize = 13.5,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(3, 0, 3, 0),
                Text = nome ?? "",
                MaxLength = 40,
                Tag = "sessao-nome"
            };
            // Any previous validation message disappears as soon as the user edits the name.
            _txtNome.TextChanged += (s, e) => { if (_lblErro != null) _lblErro.Text = ""; };
            corpo.Children.Add(_txtNome);

            _lblErro = new TextBlock
            {
                Height = 18,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.StatusErroTextoBrush,
                Margin = new Thickness(0, 4, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Tag = "sessao-erro"
            };
            corpo.Children.Add(_lblErro);

            // Rename mode stops here, so no segments are created and _segsUsar stays empty.
            if (!nova) return corpo;

            // "Usar em" — segmentado (Com inclinação / Sem inclinação / Ambos).
            var rotUsar = _Rotulo("Usar em");
            rotUsar.Margin = new Thickness(0, 8, 0, 6);
            corpo.Children.Add(rotUsar);
            var grid = new Grid();
            string[] chaves = { "com", "sem", "ambos" };
            string[] rotulosUsar = { "Com inclinação", "Sem inclinação", "Ambos" };
            for (int i = 0; i < chaves.Length; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // A per-iteration copy is needed because the lambdas below would otherwise all
                // capture the shared loop variable i and see its final value.
                string valor = chaves[i];
                var seg = EditorModeloTagTubo._Segmento(rotulosUsar[i], "usar-" + valor, i == 0);
                seg.MouseLeftButtonDown += (sSeg, eSeg) => { eSeg.Handled = true; _TrocarUsar(valor); };
                // Hover outlines only unselected segments; MouseLeave repaints every segment to
                // restore the correct selected and unselected look.
                seg.MouseEnter += (sSeg, eSeg) => { if (_usar != valor) seg.BorderBrush = TagTuboPage._BrAzulTexto; };
                seg.MouseLeave += (sSeg, eSeg) => _PintarUsar();
                Grid.SetColumn(seg, i);
                grid.Children.Add(seg);
                _segsUsar[valor] = seg;
            }
            corpo.Children.Add(grid);

            return corpo;
        }

        private static TextBlock _Rotulo(string texto)
        {
            return new TextBlock
            {
                Text = texto,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                Margin = new Thickness(0, 0, 0, 6)
            };
        }

        // --------------------------------------------------------- rodapé

        private UIElement _MontarRodape(bool nova)
        {
            var rodape = new Border
            {
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(22, 0, 22, 0)
            };
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rodape.Child = g;

            // Cancelar stays in column 0 and the confirm button goes to column 2; the star column
            // between them pushes the two buttons to opposite edges.
            _btnCancelar = TagTuboPage._BotaoContorno("Cancelar", null, "sessao-cancelar", () => _Fechar(false), 38, 13);
            _btnCancelar.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(_btnCancelar);

            // Only rename mode gets the pencil icon; create mode passes a null path.
            _btnConfirmar = TagTuboPage._BotaoPrimario(nova ? "Criar sessão" : "Renomear",
                nova ? (string)null : "M 3,13 L 3,10.5 L 10.5,3 L 13,5.5 L 5.5,13 Z M 9,4.5 L 11.5,7",
                "sessao-confirmar", _Confirmar);
            _btnConfirmar.Height = 38;
            _btnConfirmar.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_btnConfirmar, 2);
            g.Children.Add(_btnConfirmar);

            return rodape;
        }

        // ------------------------------------------------------ ações

        internal void _TrocarUsar(string usar)
        {
            // Re-normalized so a value that arrives by another route compares the same way as the
            // constructor's value.
            _usar = SessoesTagTubo.NormalizarUsar(usar);
            _PintarUsar();
        }

        private void _PintarUsar()
        {
            // Each segment is painted as selected only when its key equals _usar exactly.
            foreach (var kv in _segsUsar)
                EditorModeloTagTubo._PintarSegmento(kv.Value, kv.Key == _usar);
        }

        internal void _Confirmar()
        {
            // A missing text box is treated as an empty name.
            string nome = SessoesTagTubo.NormalizarNome(_txtNome != null ? _txtNome.Text : "");
            // A supplied validator decides alone, and a null result means accepted. Without one,
            // only an empty normalized name is rejected.
            string erro = _validar != null ? _validar(nome) : (nome.Length == 0 ? "Digite um nome para a sessão." : null);
            if (erro != null)
            {
                // On error the dialog stays open, shows the message and reselects the text for
                // correction; Nome and Usar are left untouched.
                _lblErro.Text = erro;
                try { _txtNome.Focus(); _txtNome.SelectAll(); } catch { }
                return;
            }
            // Nome and Usar are assigned only here, immediately before closing as confirmed.
            Nome = nome;
            Usar = _usar;
            _Fechar(true);
        }

        private void _Fechar(bool confirmou)
        {
            // The flag is recorded first so Mostrar can still read the outcome if the DialogResult
            // assignment below fails.
            _confirmou = confirmou;
            if (!confirmou) { Nome = null; Usar = null; }
            // Setting DialogResult on a modal window also closes it. If the window was not shown
            // through ShowDialog, this throws InvalidOperationException, and the window is then
            // closed directly.
            try { _janela.DialogResult = confirmou; }
            catch (InvalidOperationException)
            {
                try { _janela.Close(); } catch { }
            }
        }
    }
}
