/*
 * A WPF panel that shows the selected view's navigator path and lets the user edit its name and
 * title, each in its own field with an error line and a back button. Mostrar loads an
 * EstadoNomeTitulo, and the first keystroke in a field copies that state into the field's
 * snapshot, which marks a pending draft. Enter or losing focus passes the text to
 * NomeTituloVistaRegra for a plan; _Executar then calls the Gravar delegate, re-shows the applied
 * state and notifies AposGravar. Escape restores the shown value, and the back button plans a
 * return to the generated value. The _programatico flag keeps text written by code from starting a
 * draft.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;

namespace CriarVistas
{
    /// <summary>Estado pedido para o bloco de nome e título. Id=0 deixa os campos desabilitados.</summary>
    public sealed class EstadoNomeTitulo
    {
        /// <summary>
        /// Besides enabling the fields, the Id is compared with each snapshot's Id to tell whether
        /// a pending draft belongs to the view now shown.
        /// </summary>
        public long Id;
        public string Nome = "";
        public string Titulo = "";

        /// <summary>O nome do parâmetro que leva o título nesta vista.</summary>
        public string ParamTitulo = "";

        public string Extra = "";

        public List<string> Pastas = new List<string>();
        public string Organizacao = "";

        public bool NavegadorLido;
        public bool ForaDoNavegador;

        public bool TemParamTitulo;

        public bool TituloSomenteLeitura;
        /// <summary>
        /// This drives whether the title field is enabled, which reason its tooltip gives and
        /// whether its back button can appear.
        /// </summary>
        public bool TituloEditavel { get { return TemParamTitulo && !TituloSomenteLeitura; } }

        public bool TemMarca;
        public string Mae;

        public EstadoNomeTitulo Copia()
        {
            // MemberwiseClone shares reference fields, so the list is rebuilt to keep the
            // snapshot's folders apart from the live state; the strings can be shared because they
            // are immutable.
            var copia = (EstadoNomeTitulo)MemberwiseClone();
            // A null folder list in the source becomes an empty list in the copy.
            copia.Pastas = new List<string>(Pastas ?? new List<string>());
            return copia;
        }
    }

    /// <summary>
    /// An Erro stops the flow before anything is saved, and NadaMudou ends it without calling
    /// Gravar; any other plan is handed to Gravar.
    /// </summary>
    public sealed class PlanoNomeTitulo
    {
        public long Id;
        public string Erro;
        public bool NadaMudou;
        public string NomeNovo;
        public string TituloNovo;
        public string ExtraNovo;
        public string ParamTitulo;
        public string Transacao;
    }

    /// <summary>
    /// A non-null Erro is shown under the field and Detalhe becomes its tooltip; a null result is
    /// treated as success.
    /// </summary>
    public sealed class ResultadoNomeTitulo
    {
        public string Erro;
        public string Detalhe;
    }

    /// <summary>
    /// O nome e o título da vista ajustados vista a vista, no lugar de ir aos parâmetros dela um
    /// por um.
    /// </summary>
    public sealed class BlocoNomeTituloCV
    {
        /// <summary>Nomes estáveis dos campos.</summary>
        public const string CAMPO_NOME = "nome";
        public const string CAMPO_TITULO = "titulo";

        /// <summary>
        /// Path geometry for the icon drawn inside both back buttons.
        /// </summary>
        private const string ICONE_VOLTAR = "M 2,2.5 L 2,6 L 5.5,6 M 2.3,5.6 A 4.2,4.2 0 1 1 3.2,9.3";

        /// <summary>Grava de fato; devolve uma falha legível.</summary>
        public Func<PlanoNomeTitulo, ResultadoNomeTitulo> Gravar { get; set; }

        /// <summary>Avisa, com o Id da vista, que a gravação foi concluída.</summary>
        public Action<long> AposGravar { get; set; }

        private readonly Grid _raiz;
        public FrameworkElement Raiz { get { return _raiz; } }
        private EstadoNomeTitulo _estado;
        public EstadoNomeTitulo Estado { get { return _estado; } }

        /// <summary>
        /// A non-null snapshot means the field holds an unsaved draft; it keeps the state as it was
        /// before the first keystroke.
        /// </summary>
        private EstadoNomeTitulo _snapNome;
        private EstadoNomeTitulo _snapTitulo;

        /// <summary>
        /// Set only while _PorTexto writes Text, so _AoDigitar ignores those changes.
        /// </summary>
        private bool _programatico;

        /// <summary>O foco dos campos, injetável para o teste; a janela usa o de verdade.</summary>
        private Func<TextBox, bool> _temFoco;

        private TextBlock _lblCaminho;
        private Border _bxNome;
        private Border _bxTitulo;
        private TextBox _txtNome;
        private TextBox _txtTitulo;
        private TextBlock _lblErroNome;
        private TextBlock _lblErroTitulo;
        private Button _btnVoltarNome;
        private Button _btnVoltarTitulo;

        /// <summary>
        /// A test can inject its own focus predicate through _temFoco; without one, keyboard focus
        /// within the box counts. A null box never has focus.
        /// </summary>
        private bool _Foco(TextBox t) { return t != null && (_temFoco == null ? t.IsKeyboardFocusWithin : _temFoco(t)); }
        private bool _habilitado = true;

        public BlocoNomeTituloCV()
        {
            // Three columns hold the label, the stretching field and the back button. The five
            // rows hold the navigator line, name, name error, title and title error.
            _raiz = new Grid { Margin = new Thickness(14, 2, 14, 8) };
            _raiz.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _raiz.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _raiz.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int i = 0; i < 5; i++) _raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _Rotulo("Navegador", 0, VerticalAlignment.Top, new Thickness(0, 1, 10, 4));
            _lblCaminho = new TextBlock
            {
                FontSize = 12,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 34,
                Margin = new Thickness(0, 0, 0, 4),
                VerticalAlignment = VerticalAlignment.Top
            };
            // The path spans the field and button columns because this row has no back button.
            Grid.SetRow(_lblCaminho, 0); Grid.SetColumn(_lblCaminho, 1); Grid.SetColumnSpan(_lblCaminho, 2);
            _raiz.Children.Add(_lblCaminho);

            _Rotulo("Nome", 1, VerticalAlignment.Center, new Thickness(0, 0, 10, 0));
            _txtNome = _Campo(CAMPO_NOME, 1, FontWeights.SemiBold, out _bxNome);
            _btnVoltarNome = _BotaoVoltar(CAMPO_NOME, 1);
            _lblErroNome = _LinhaErro(2);

            _Rotulo("Título", 3, VerticalAlignment.Center, new Thickness(0, 0, 10, 0));
            _txtTitulo = _Campo(CAMPO_TITULO, 3, FontWeights.Normal, out _bxTitulo);
            _btnVoltarTitulo = _BotaoVoltar(CAMPO_TITULO, 3);
            _lblErroTitulo = _LinhaErro(4);

            // With null state both fields are emptied and disabled and both back buttons are
            // hidden.
            Mostrar(null);
        }

        private void _Rotulo(string texto, int linha, VerticalAlignment va, Thickness m)
        {
            var t = new TextBlock
            {
                Text = texto,
                FontSize = 11,
                Foreground = ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = va,
                Margin = m
            };
            Grid.SetRow(t, linha); Grid.SetColumn(t, 0); _raiz.Children.Add(t);
        }

        private TextBox _Campo(string campo, int linha, FontWeight peso, out Border caixa)
        {
            var txt = new TextBox
            {
                FontSize = 12,
                FontWeight = peso,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = ArtemisTheme.InputTextoBrush,
                CaretBrush = ArtemisTheme.InputTextoBrush,
                Padding = new Thickness(7, 4, 7, 4),
                VerticalContentAlignment = VerticalAlignment.Center
            };

            var borda = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = ArtemisTheme.InputBordaBrush,
                Background = ArtemisTheme.InputFundoBrush,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 2, 0, 2),
                Child = txt
            };
            // Encostando no contorno, sem esperar o clique cair exatamente em cima do texto.
            borda.MouseLeftButtonDown += (s, e) =>
            {
                // When the box is disabled or already focused the click is left alone, so a normal
                // click can still place the caret.
                if (!txt.IsEnabled || txt.IsKeyboardFocusWithin) return;
                txt.Focus(); e.Handled = true;
            };
            Grid.SetRow(borda, linha); Grid.SetColumn(borda, 1); _raiz.Children.Add(borda);
            caixa = borda;

            // Typing only opens a draft; nothing is saved until _Confirmar.
            txt.TextChanged += (s, e) => _AoDigitar(campo);
            txt.KeyDown += (s, e) =>
            {
                // Enter saves and Escape reverts; marking them handled keeps the key from going
                // further.
                if (e.Key == Key.Enter) { e.Handled = true; _Confirmar(campo); }
                else if (e.Key == Key.Escape) { e.Handled = true; _Cancelar(campo); }
            };
            // Leaving the field also saves. After a successful Enter the snapshot is already null,
            // so this second call returns at once; after a failed plan the draft stays and is
            // tried again.
            txt.LostFocus += (s, e) => _Confirmar(campo);

            // A borda reflete o foco.
            txt.GotKeyboardFocus += (s, e) => _PintarCaixa(campo);
            txt.LostKeyboardFocus += (s, e) => _PintarCaixa(campo);

            ListaSuspensa.SelecionarTudoAoFocar(txt);
            return txt;
        }

        private Button _BotaoVoltar(string campo, int linha)
        {
            // The template's rounded Border binds its Background to the button's, so the colour
            // that pintar sets is what shows.
            var template = new ControlTemplate(typeof(Button));
            var fundo = new FrameworkElementFactory(typeof(Border), "bg");
            fundo.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            fundo.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var conteudo = new FrameworkElementFactory(typeof(ContentPresenter));
            conteudo.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            conteudo.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            fundo.AppendChild(conteudo);
            template.VisualTree = fundo;
            var icone = new Path
            {
                Data = Geometry.Parse(ICONE_VOLTAR),
                Stroke = ArtemisTheme.TextoDicaBrush,
                StrokeThickness = 1.4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 12, Height = 12, Stretch = Stretch.None
            };
            var b = new Button
            {
                Template = template,
                Content = icone,
                Width = 24, Height = 24,
                Margin = new Thickness(4, 0, 0, 0),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Focusable = true,
                IsTabStop = true,
                FocusVisualStyle = null,
                Visibility = Visibility.Hidden,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Ergue o corpo quando o mouse ou o foco do teclado está no botão.
            Action pintar = () =>
            {
                bool erguido = b.IsMouseOver || b.IsKeyboardFocused;
                b.Background = erguido ? ArtemisTheme.FundoSecaoSutilBrush : Brushes.Transparent;
                icone.Stroke = erguido ? ArtemisTheme.TextoTituloBrush : ArtemisTheme.TextoDicaBrush;
            };
            b.MouseEnter += (s, e) => pintar();
            b.MouseLeave += (s, e) => pintar();
            b.GotKeyboardFocus += (s, e) => pintar();
            b.LostKeyboardFocus += (s, e) => pintar();
            // Handling the mouse press here runs _Voltar and stops the button's own press
            // handling. Click is still wired for keyboard activation.
            b.PreviewMouseLeftButtonDown += (s, e) => { e.Handled = true; _Voltar(campo); };
            b.Click += (s, e) => _Voltar(campo);
            Grid.SetRow(b, linha); Grid.SetColumn(b, 2); _raiz.Children.Add(b);
            return b;
        }

        private TextBlock _LinhaErro(int linha)
        {
            // The line starts collapsed; _Erro shows it when there is a message.
            var t = new TextBlock { FontSize = 11, Foreground = ArtemisTheme.StatusErroTextoBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4), Visibility = Visibility.Collapsed };
            Grid.SetRow(t, linha); Grid.SetColumn(t, 1); Grid.SetColumnSpan(t, 2); _raiz.Children.Add(t);
            return t;
        }

        public bool Habilitado
        {
            get { return _habilitado; }
            // Changing the flag reapplies enabling, tooltips and back-button visibility at once.
            set { _habilitado = value; _AtualizarControles(); }
        }

        public void Mostrar(EstadoNomeTitulo e)
        {
            _estado = e;

            // O campo em edição na mesma vista fica com o rascunho enquanto tiver o foco.
            bool passouPorAqui = e != null && _snapNome != null && _snapNome.Id == e.Id && _Foco(_txtNome);
            bool passouPorAquiTit = e != null && _snapTitulo != null && _snapTitulo.Id == e.Id && _Foco(_txtTitulo);
            if (!passouPorAqui)
            {
                _snapNome = null;
                // Going through _PorTexto keeps this reset from being taken as typing.
                _PorTexto(_txtNome, e != null ? e.Nome : "");
                _Erro(CAMPO_NOME, null, null);
            }
            if (!passouPorAquiTit)
            {
                _snapTitulo = null;
                _PorTexto(_txtTitulo, e != null ? e.Titulo : "");
                _Erro(CAMPO_TITULO, null, null);
            }

            // The tooltip is set only when there is text, so the full path can still be read after
            // trimming at the 34-pixel height.
            _lblCaminho.Text = e != null ? NomeTituloVistaRegra.TextoNavegador(e) : "";
            _lblCaminho.ToolTip = string.IsNullOrEmpty(_lblCaminho.Text) ? null : _lblCaminho.Text;
            _AtualizarControles();
        }

        /// <summary>Foca o nome e seleciona o texto.</summary>
        public void FocarNome()
        {
            // Does nothing when the field is disabled, e.g. with no view selected or Id 0.
            if (!_txtNome.IsEnabled) return;
            _txtNome.Focus();
            Keyboard.Focus(_txtNome);
            _txtNome.SelectAll();
        }

        private void _AtualizarControles()
        {
            var e = _estado;
            bool selEdita = e != null && e.Id != 0;
            _txtNome.IsEnabled = _habilitado && selEdita;
            // Short-circuit keeps e.TituloEditavel from being read when e is null, because
            // selEdita is false then.
            _txtTitulo.IsEnabled = _habilitado && selEdita && e.TituloEditavel;

            // With no editable view there is no tooltip; the notice is added only when the name
            // differs from the generated one.
            _txtNome.ToolTip = !selEdita ? null
                : !NomeTituloVistaRegra.NomeEditado(e) ? e.Nome
                : e.Nome + "\n\nNome alterado à mão. O RaltaTix reconhece esta vista pela marca dela, não pelo nome: prosseguir de novo na Criação não cria outra.";

            string motivo = null;
            if (selEdita)
            {
                // The reason is checked in order: missing parameter first, then read-only,
                // otherwise the parameter name with the current title when there is one.
                if (!e.TemParamTitulo) motivo = "Esta vista não tem o parâmetro \"" + e.ParamTitulo + "\".";
                else if (e.TituloSomenteLeitura) motivo = "\"" + e.ParamTitulo + "\" está somente leitura nesta vista.";
                else motivo = "\"" + e.ParamTitulo + "\"" + (string.IsNullOrEmpty(e.Titulo) ? "" : ": " + e.Titulo);
            }
            _bxTitulo.ToolTip = motivo;
            _txtTitulo.ToolTip = motivo;
            // Lets the reason show when hovering the border even while the title field is
            // disabled.
            ToolTipService.SetShowOnDisabled(_bxTitulo, true);

            // Só mostra o voltar onde de fato mudou.
            string nomeGerado = selEdita && NomeTituloVistaRegra.NomeEditado(e) ? NomeTituloVistaRegra.NomeGerado(e) : null;
            string tituloGerado = (selEdita && e.TituloEditavel && NomeTituloVistaRegra.TituloEditado(e)) ? NomeTituloVistaRegra.TituloGerado(e) : null;
            // Hidden rather than Collapsed keeps the Auto column's width, so the fields do not
            // shift when a button appears. A disabled panel never shows the buttons.
            _btnVoltarNome.Visibility = _habilitado && nomeGerado != null ? Visibility.Visible : Visibility.Hidden;
            _btnVoltarNome.ToolTip = nomeGerado != null ? "Voltar ao gerado: " + nomeGerado : null;
            _btnVoltarTitulo.Visibility = _habilitado && tituloGerado != null ? Visibility.Visible : Visibility.Hidden;
            // An empty generated title is shown as "(em branco)" so the tooltip isn't left ending
            // in a colon.
            _btnVoltarTitulo.ToolTip = tituloGerado != null ? "Voltar ao gerado: " + (tituloGerado.Length == 0 ? "(em branco)" : tituloGerado) : null;

            _PintarCaixa(CAMPO_NOME);
            _PintarCaixa(CAMPO_TITULO);
        }

        private void _PorTexto(TextBox t, string valor)
        {
            _programatico = true;
            // The finally clears the flag even if setting Text throws, so later typing still opens
            // drafts.
            try { t.Text = valor ?? ""; }
            finally { _programatico = false; }
        }

        /// <summary>A caixa reflete o que tem o foco, com a falha como um vermelho só dela.</summary>
        private void _PintarCaixa(string campo)
        {
            bool ehNome = campo == CAMPO_NOME;
            var caixa = ehNome ? _bxNome : _bxTitulo;
            var txt = ehNome ? _txtNome : _txtTitulo;
            var erro = ehNome ? _lblErroNome : _lblErroTitulo;
            if (caixa == null || txt == null) return;

            // A visible error's red wins over the focus colour, which wins over the default
            // border; a disabled field is also dimmed to 0.6.
            if (erro != null && erro.Visibility == Visibility.Visible) caixa.BorderBrush = ArtemisTheme.StatusErroTextoBrush;
            else if (_Foco(txt)) caixa.BorderBrush = ArtemisTheme.BotaoPrimarioBrush;
            else caixa.BorderBrush = ArtemisTheme.InputBordaBrush;
            caixa.Opacity = txt.IsEnabled ? 1 : 0.6;
        }

        /// <summary>O texto por extenso, a caixa em vermelho e o detalhe técnico como tooltip.</summary>
        private void _Erro(string campo, string msg, string detalhe)
        {
            bool ehNome = campo == CAMPO_NOME;
            var erro = ehNome ? _lblErroNome : _lblErroTitulo;
            if (erro == null) return;
            erro.Text = msg ?? "";
            erro.ToolTip = string.IsNullOrEmpty(detalhe) ? null : detalhe;
            // A null or empty message hides the line, so _Erro(campo, null, null) is the way to
            // clear an error.
            erro.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
            _PintarCaixa(campo);
        }

        private void _AoDigitar(string campo)
        {
            // Only the first real keystroke copies the state, so the snapshot keeps the values
            // from before editing began.
            if (_programatico || _estado == null) return;
            if (campo == CAMPO_NOME) { if (_snapNome == null) _snapNome = _estado.Copia(); }
            else { if (_snapTitulo == null) _snapTitulo = _estado.Copia(); }
        }

        private void _Confirmar(string campo)
        {
            bool ehNome = campo == CAMPO_NOME;
            var snap = ehNome ? _snapNome : _snapTitulo;
            // With no draft there is nothing to confirm.
            if (snap == null) return;
            var txt = ehNome ? _txtNome : _txtTitulo;
            // The plan uses the live state when it is still the same view, otherwise the snapshot.
            var atual = _estado != null && _estado.Id == snap.Id ? _estado : snap;
            var plano = ehNome ? NomeTituloVistaRegra.PlanejarNome(atual, txt.Text) : NomeTituloVistaRegra.PlanejarTitulo(atual, txt.Text);
            _Executar(campo, plano, atual);
        }

        private void _Cancelar(string campo)
        {
            bool ehNome = campo == CAMPO_NOME;
            // Escape drops the draft, puts back the shown value, clears the error and selects the
            // text for a fresh attempt.
            if (ehNome) _snapNome = null; else _snapTitulo = null;
            var txt = ehNome ? _txtNome : _txtTitulo;
            _PorTexto(txt, _estado == null ? "" : (ehNome ? _estado.Nome : _estado.Titulo));
            _Erro(campo, null, null);
            txt.SelectAll();
        }

        private void _Voltar(string campo)
        {
            if (!_habilitado || _estado == null) return;
            bool ehNome = campo == CAMPO_NOME;
            // The draft is dropped before planning so a later LostFocus does not also save the
            // typed text.
            if (ehNome) _snapNome = null; else _snapTitulo = null;
            var plano = ehNome ? NomeTituloVistaRegra.PlanejarVoltarNome(_estado) : NomeTituloVistaRegra.PlanejarVoltarTitulo(_estado);

            // Não há o que voltar.
            if (plano == null) return;

            _Executar(campo, plano, _estado);
        }

        private void _Executar(string campo, PlanoNomeTitulo plano, EstadoNomeTitulo baseEdicao)
        {
            bool ehNome = campo == CAMPO_NOME;
            if (plano == null) return;
            // A planning error is shown under the field and the draft is kept, so the user can
            // correct it and confirm again.
            if (plano.Erro != null) { _Erro(campo, plano.Erro, null); return; }

            // Nada a gravar: só desfaz qualquer rascunho e segue, sem transação vazia.
            if (plano.NadaMudou)
            {
                // With nothing to save, the draft is dropped and the field rewritten from the
                // shown state, but only if it is still the same view.
                if (ehNome) _snapNome = null;
                else _snapTitulo = null;
                if (_estado != null && _estado.Id == baseEdicao.Id) _PorTexto(ehNome ? _txtNome : _txtTitulo, ehNome ? _estado.Nome : _estado.Titulo);
                _Erro(campo, null, null);
                return;
            }
            // A disabled panel refuses to save and keeps the draft, so the edit can be confirmed
            // later.
            if (!_habilitado) { _Erro(campo, "Termine o ajuste em curso antes de alterar.", null); return; }

            ResultadoNomeTitulo r;
            // A missing Gravar becomes a generic failure, and a thrown exception becomes the same
            // message with the exception's type and text as the tooltip detail.
            try { r = Gravar != null ? Gravar(plano) : new ResultadoNomeTitulo { Erro = "Não foi possível gravar." }; }
            catch (Exception ex) { r = new ResultadoNomeTitulo { Erro = "Não foi possível gravar.", Detalhe = ex.GetType().Name + ": " + ex.Message }; }
            if (r != null && r.Erro != null) { _Erro(campo, r.Erro, r.Detalhe); return; }

            // Only after a successful save are the draft and the error cleared.
            if (ehNome) _snapNome = null;
            else _snapTitulo = null;
            _Erro(campo, null, null);

            // The panel refreshes only if it still shows the saved view; the snapshot is already
            // null here, so Mostrar rewrites the field from the applied state.
            if (_estado != null && _estado.Id == plano.Id) Mostrar(NomeTituloVistaRegra.Aplicado(_estado, plano));
            // Exceptions from the listener are swallowed, so a failing listener can't turn a
            // completed save into an error.
            if (AposGravar != null) { try { AposGravar(plano.Id); } catch { } }
        }
    }
}
