/*
 * Shows a borderless, rounded modal WPF window for editing the filter list (conditions or
 * exceptions) of one dimension category. The constructor builds three rows: a draggable header
 * with a close button, a body hosting a PainelExcecoes loaded with a clone of the incoming list,
 * and a footer with Cancel and Apply. Mostrar makes sure the window has an owner, then blocks in
 * ShowDialog. Apply copies the panel's filters into Resultado and closes with confirmation.
 * Escape, the close button and Cancel all go through _Fechar(false), which clears Resultado, so
 * the caller only gets a list back after Apply.
 */
using System; // tipos base do .NET: números, textos, datas e exceções
using System.Collections.Generic; // listas, dicionários e coleções
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Familias.TagConexao;

namespace Artemis.FrontEnd.Familias.Cotas
{
    internal sealed class DialogoListaCota
    {
        private const double LARGURA = 640d;
        private const double ALTURA = 540d;
        private const double RAIO = 14d;
        /// <summary>
        /// A transparent margin around the visible border that leaves room for the drop shadow. The
        /// body's bottom padding and the header text spacing reuse it.
        /// </summary>
        private const double MARGEM_SOMBRA = 12d;
        /// <summary>
        /// When set, every new dialog opens without taking focus (ShowActivated false).
        /// </summary>
        internal static bool NaoAtivarTeste;
        readonly Window _janela;
        readonly Grid _conteudo;
        readonly bool _condicoes;
        /// <summary>
        /// Records the user's choice in case DialogResult could not be set and the window had to be
        /// closed with Close instead.
        /// </summary>
        bool _confirmou;
        internal Artemis.FrontEnd.Familias.Siglas.PainelExcecoes _painel;
        internal Border _btnAplicar;
        internal Border _btnCancelar;
        internal Border _btnFechar;
        public List<FiltroIgnorar> Resultado { get; private set; }
        internal Window Janela { get { return _janela; } }
        internal DialogoListaCota(Window dono, Autodesk.Revit.DB.Document doc, bool condicoes, string prefixo,
            Autodesk.Revit.DB.BuiltInCategory categoria, string sujeito, string rotuloCategoria, string rotuloModo, List<FiltroIgnorar> lista)
        {
            // Janela compacta, sem redimensionar, sem barra do Windows.
            _condicoes = condicoes;
            _janela = new Window
            {
                Title = (condicoes ? "Condições" : "Exceções") + " da cota - " + rotuloCategoria,
                Width = LARGURA, Height = ALTURA,
                WindowStyle = WindowStyle.None, AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Arial"),
                UseLayoutRounding = true, SnapsToDevicePixels = true
            };
            if (DialogoListaCota.NaoAtivarTeste) { _janela.ShowActivated = false; }
            // Setting Owner can throw, so success is tracked. Without an owner the window is
            // centred on the screen, because CenterOwner would have nothing to centre on.
            bool temDono = false;
            if (dono != null)
            {
                try
                {
                    _janela.Owner = dono;
                    temDono = true;
                }
                catch
                {
                }
            }
            RenderJanela.PorSoftware(_janela);
            if (!temDono) { _janela.WindowStartupLocation = WindowStartupLocation.CenterScreen; }
            TextOptions.SetTextFormattingMode(_janela, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(_janela, TextRenderingMode.ClearType);
            _janela.Resources = TagConexao.TagConexaoPage._EstilosDialogo(true);
            // Escape closes without applying, the same as Cancel.
            _janela.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    _Fechar(false);
                }
            };
            var fundo = new Border
            {
                Background = ArtemisTheme.FundoConteudoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(RAIO), Margin = new Thickness(MARGEM_SOMBRA),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black, ShadowDepth = 2, BlurRadius = 24,
                    Opacity = ArtemisTheme.IsEscuro ? 0.55 : 0.22
                },
                Tag = "dialogo-lista-cota"
            };
            _janela.Content = fundo;
            _conteudo = new Grid();
            // Rows are a 64-unit header, a body that takes the remaining height, and a 64-unit
            // footer.
            _conteudo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });
            _conteudo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _conteudo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });
            fundo.Child = _conteudo;
            // O miolo é recortado pelo raio da borda, para nada do conteúdo sair do contorno nos cantos.
            _AplicarClip(LARGURA - 2 * MARGEM_SOMBRA - 2, ALTURA - 2 * MARGEM_SOMBRA - 2);
            // Keeps the clip matched to the real size once layout has run.
            _conteudo.SizeChanged += (s, e) => _AplicarClip(_conteudo.ActualWidth, _conteudo.ActualHeight);
            var cabecalho = _MontarCabecalho(condicoes ? "Condições" : "Exceções", rotuloCategoria + " · " + rotuloModo);
            _conteudo.Children.Add(cabecalho);
            // The panel gets the window through a lambda, so it can reach this dialog when opening
            // its own windows.
            _painel = new Artemis.FrontEnd.Familias.Siglas.PainelExcecoes(prefixo, categoria, doc, () => _janela, sujeito, Textos(condicoes), null);
            // The panel receives Clonar's copy of the list, never the caller's list object itself.
            _painel.Definir(InversaoFluxoTubo.Clonar(lista));
            var corpo = new Border { Padding = new Thickness(24, 18, 24, MARGEM_SOMBRA), Child = _painel.Raiz };
            Grid.SetRow(corpo, 1);
            _conteudo.Children.Add(corpo);
            var rodape = _MontarRodape();
            Grid.SetRow(rodape, 2);
            _conteudo.Children.Add(rodape);
        } // fim do método DialogoListaCota
        /// <summary>
        /// Condition mode reads as an allow list (empty means everyone gets a dimension). Exception
        /// mode reads as a block list (a match means no dimension).
        /// </summary>
        internal static Artemis.FrontEnd.Familias.Siglas.TextosPainelExcecoes Textos(bool condicoes)
        {
            if (condicoes)
            {
                return new Artemis.FrontEnd.Familias.Siglas.TextosPainelExcecoes
                {
                    Titulo = "Condições", Frase = "Só recebe cota quem casar com uma condição. Vazio = todos.", Adicionar = "+  Adicionar condição", DicaAdicionar = "Abre a janela de condições: só o que casar recebe cota",
                    Vazio = "Nenhuma condição.", VazioDica = "Todos recebem cota.", PrefixoResumo = "cota se ", Remover = "Remover a condição"
                };
            }
            return new Artemis.FrontEnd.Familias.Siglas.TextosPainelExcecoes
            {
                Titulo = "Exceções", Frase = "Quem casar com uma exceção não recebe cota.", Adicionar = "+  Adicionar exceção", DicaAdicionar = "Abre a janela de condições: o que casar não recebe cota",
                Vazio = "Nenhuma exceção.", VazioDica = "Todos recebem cota.", PrefixoResumo = "ignora se ", Remover = "Remover a exceção"
            };
        } // fim do método Textos
        internal bool Mostrar()
        {
            // Sem Owner a janela pode aparecer atrás do Revit.
            Artemis.FrontEnd.Shared.DonoRevit.Garantir(_janela, _janela.Owner);
            // If neither a WPF owner nor a native owner is set, the process main window becomes
            // the native owner. Any failure here is ignored.
            try { var ih = new System.Windows.Interop.WindowInteropHelper(_janela); if (_janela.Owner == null && ih.Owner == IntPtr.Zero) { ih.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } } catch { }
            _janela.ShowDialog();
            // Cancel sets Resultado to null, so this returns true only after Apply, whichever way
            // the window actually closed.
            return (_janela.DialogResult == true || _confirmou) && Resultado != null;
        } // fim do método Mostrar
        void _AplicarClip(double l, double a)
        {
            // Before layout the actual sizes are 0, and a clip built from them would hide
            // everything, so such calls are skipped.
            if (l <= 0 || a <= 0) { return; }
            // A corner radius of RAIO − 1 (13) keeps the clip just inside the 14-radius border
            // stroke.
            try { _conteudo.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, l, a), RAIO - 1, RAIO - 1); } catch { }
        } // fim do método _AplicarClip
        private UIElement _MontarCabecalho(string titulo, string sub)
        {
            // The right padding equals the corner radius, which keeps the close button clear of
            // the rounded corner.
            var borda = new Border { Background = Brushes.Transparent, BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(22, 0, RAIO, 0) };
            // DragMove throws when the left button is no longer pressed, so the exception is
            // swallowed.
            borda.MouseLeftButtonDown += (s, e) => { try { _janela.DragMove(); } catch { } };
            var grade = new Grid();
            // The columns are the icon, the title text stretching, and the close button.
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            borda.Child = grade;
            var selo = Artemis.FrontEnd.Familias.TagTubo.TagTuboPage._CaixaIcone("M 2.5,3.5 L 13.5,3.5 L 9.3,8.5 L 9.3,13 L 6.7,11.7 L 6.7,8.5 Z", 34);
            selo.CornerRadius = new CornerRadius(9);
            grade.Children.Add(selo);
            var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(MARGEM_SOMBRA, 0, 0, 0) };
            textos.Children.Add(new TextBlock { Text = titulo, FontSize = 16.5, FontWeight = FontWeights.Bold, Foreground = ArtemisTheme.TextoTituloBrush, Tag = "lista-cota-titulo" });
            textos.Children.Add(new TextBlock { Text = "Cotas · " + sub, FontSize = 12, Foreground = ArtemisTheme.NavTextoBrush, Margin = new Thickness(0, 1, 0, 0) });
            Grid.SetColumn(textos, 1);
            grade.Children.Add(textos);
            var ico = Artemis.FrontEnd.Familias.TagTubo.TagTuboPage._Icone("M 4,4 L 12,12 M 12,4 L 4,12", ArtemisTheme.NavTextoBrush, 1.8, 16);
            _btnFechar = new Border
            {
                Width = 32, Height = 32, CornerRadius = new CornerRadius(8), Background = Brushes.Transparent,
                Cursor = Cursors.Hand, ToolTip = "Fechar sem aplicar", Tag = "lista-cota-fechar",
                VerticalAlignment = VerticalAlignment.Center, Child = ico
            };
            // On hover the close button turns to the error colours and goes back when the mouse
            // leaves.
            _btnFechar.MouseEnter += (s, e) => { _btnFechar.Background = ArtemisTheme.StatusErroFundoBrush; ico.Stroke = ArtemisTheme.StatusErroTextoBrush; };
            _btnFechar.MouseLeave += (s, e) => { _btnFechar.Background = Brushes.Transparent; ico.Stroke = ArtemisTheme.NavTextoBrush; };
            // Marking the event handled stops it bubbling to the header's drag handler after the
            // window has started closing.
            _btnFechar.MouseLeftButtonDown += (s, e) => { e.Handled = true; _Fechar(false); };
            Grid.SetColumn(_btnFechar, 2);
            grade.Children.Add(_btnFechar);
            return borda;
        } // fim do método _MontarCabecalho
        private UIElement _MontarRodape()
        {
            // The star-sized middle column pushes Cancel to the left edge and Apply to the right.
            var borda = new Border { BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(22, 0, 22, 0) };
            var grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            borda.Child = grade;
            _btnCancelar = Artemis.FrontEnd.Familias.TagTubo.TagTuboPage._BotaoContorno("Cancelar", null, "lista-cota-cancelar", () => _Fechar(false), 38d, 13d);
            _btnCancelar.VerticalAlignment = VerticalAlignment.Center;
            grade.Children.Add(_btnCancelar);
            _btnAplicar = Artemis.FrontEnd.Familias.TagTubo.TagTuboPage._BotaoPrimario("Aplicar", null, "lista-cota-aplicar", _Aplicar);
            _btnAplicar.Height = 38d;
            _btnAplicar.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_btnAplicar, 2);
            grade.Children.Add(_btnAplicar);
            return borda;
        } // fim do método _MontarRodape
        internal void _Aplicar()
        {
            // Resultado is set before closing, so Mostrar sees a non-null list and returns true.
            Resultado = InversaoFluxoTubo.Clonar(_painel != null ? _painel.Filtros : null);
            _Fechar(true);
        } // fim do método _Aplicar
        void _Fechar(bool confirmou)
        {
            _confirmou = confirmou;
            if (!confirmou) { Resultado = null; }
            // Setting DialogResult closes a modal window but throws InvalidOperationException when
            // the window was not shown as a dialog. In that case it is closed directly.
            try { _janela.DialogResult = confirmou; } catch (InvalidOperationException) { try { _janela.Close(); } catch { } }
        } // fim do método _Fechar
    }
}
