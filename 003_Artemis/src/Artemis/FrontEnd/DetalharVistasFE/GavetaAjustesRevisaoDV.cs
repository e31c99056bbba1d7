/*
 * A drawer that slides up from the bottom to edit one view's adjustment during batch detailing
 * review: the detailing model, each tag type's on/off state and density, and an option to erase
 * existing details. Carregar fills a working copy from the preferences, overlays the given
 * adjustment on it and rebuilds the type list. Each user edit then calls _Guardar, which sends
 * SessaoRevisaoDV.GuardarAjuste only what differs from the preferences, built by _Ajuste and
 * _Diferenca. The _repintando flag stops those saves while Carregar refills the controls. Subir
 * and Recolher animate a shared TranslateTransform and the opacity, and _Parar freezes a running
 * animation before the next one starts.
 */
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    internal sealed class GavetaAjustesRevisaoDV : Border
    {
        private const double LARGURA = 312;
        /// <summary>
        /// Passed as the last argument to the EstiloRevisaoDV button factories for the header
        /// buttons.
        /// </summary>
        private const double ESCONDIDO_ATRAS = 26;
        private const double DUR_MS = 260;

        /// <summary>
        /// LimitarAltura subtracts this from the available height to cap the type list. For
        /// example, 600 available gives a list cap of 300, 800 gives min(430, 500) = 430, and 250
        /// gives max(0, -50) = 0.
        /// </summary>
        private const double ALTURA_FORA_DA_LISTA = 300;

        private readonly StackPanel _lista = new StackPanel();
        private readonly StackPanel _conteudo = new StackPanel();
        private readonly List<LayoutDaVista> _layouts = new List<LayoutDaVista>();
        private readonly TranslateTransform _desloca = new TranslateTransform();

        private readonly ComboBox _cmbModelo = new ComboBox { Height = 32, Margin = new Thickness(0, 4, 0, 12) };
        private readonly CheckBox _chkApagar = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand
        };

        /// <summary>
        /// Snapshot of the preferences taken by Carregar, with case-insensitive keys. _Diferenca
        /// compares against it and pintar highlights densities that differ from it. Carregar
        /// replaces it rather than clearing it.
        /// </summary>
        private Dictionary<string, bool> _prefLigado = new Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, int> _prefDens = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Working copy that the checkboxes and sliders write to: the preferences with the loaded
        /// adjustment laid over them.
        /// </summary>
        private TiposDaVista _edicao = new TiposDaVista();
        /// <summary>
        /// Adjustment from the batch plan for the current view. It supplies the fallback layout,
        /// the Nivel value and the target of Restaurar.
        /// </summary>
        private AjusteDaVista _doLote = new AjusteDaVista();
        /// <summary>
        /// A negative value means no view is loaded yet, and _Guardar and _Restaurar then do
        /// nothing.
        /// </summary>
        private long _vista = -1;
        /// <summary>
        /// Tab key derived from the view type and passed to the preference lookups LigadoNasPrefs
        /// and Travado.
        /// </summary>
        private string _aba = "pb";
        /// <summary>
        /// True while Carregar refills the controls, so the change handlers it triggers do not save
        /// anything back.
        /// </summary>
        private bool _repintando;

        private ScrollViewer _rolagem;

        /// <summary>
        /// Sections of the drawer exposed to outside code. The constructor assigns them.
        /// </summary>
        internal FrameworkElement AlvoModelo;
        internal FrameworkElement AlvoTipos;
        internal FrameworkElement AlvoApagar;
        internal FrameworkElement AlvoRecalcular;
        internal FrameworkElement AlvoPreferencias;

        public GavetaAjustesRevisaoDV()
        {
            Width = LARGURA;
            HorizontalAlignment = HorizontalAlignment.Right;
            VerticalAlignment = VerticalAlignment.Bottom;
            // The drawer's render transform is _desloca, so the slide animations move the whole
            // drawer. It starts hidden until Subir.
            RenderTransform = _desloca;
            Visibility = Visibility.Hidden;

            Grid cabecalho = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            cabecalho.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cabecalho.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            cabecalho.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            cabecalho.Children.Add(new TextBlock
            {
                Text = "Ajustes desta vista",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                VerticalAlignment = VerticalAlignment.Center
            });
            Button btnConfig = EstiloRevisaoDV.Botao(
                EstiloRevisaoDV.ComIcone(
                    "M 3,5 L 13,5 M 3,11 L 13,11 M 6,3 L 6,7 M 10,9 L 10,13",
                    "Preferências",
                    ArtemisTheme.AcaoLinkBrush),
                false, () => SessaoRevisaoDV.AbrirPreferencias(), ESCONDIDO_ATRAS);
            btnConfig.FontSize = 11.5;
            btnConfig.Padding = new Thickness(8, 0, 8, 0);
            btnConfig.Foreground = ArtemisTheme.AcaoLinkBrush;
            btnConfig.ToolTip = "Abrir as Preferências do RaltaTix";
            btnConfig.Margin = new Thickness(0, 0, 6, 0);
            Grid.SetColumn(btnConfig, 1);
            cabecalho.Children.Add(btnConfig);
            AlvoPreferencias = btnConfig;
            Button btnFechar = EstiloRevisaoDV.BotaoIcone(
                "M 1,1 L 9,9 M 9,1 L 1,9",
                "Fechar ajustes",
                () => { Recolher(); SessaoRevisaoDV.GavetaFechada(); },
                ESCONDIDO_ATRAS);
            Grid.SetColumn(btnFechar, 2);
            cabecalho.Children.Add(btnFechar);
            _conteudo.Children.Add(cabecalho);

            StackPanel linhaModelo = new StackPanel();
            linhaModelo.Children.Add(new TextBlock { Text = "Modelo de detalhamento", FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush });
            EstiloRevisaoDV.FonteDaLista(_cmbModelo);
            linhaModelo.Children.Add(_cmbModelo);
            _conteudo.Children.Add(linhaModelo);
            AlvoModelo = linhaModelo;
            // Carregar clears and refills the items and sets SelectedIndex, which raises this
            // event. The guard keeps that refill from saving.
            _cmbModelo.SelectionChanged += (s, e) => { if (!_repintando) _Guardar(); };

            // The 430 cap is the largest value LimitarAltura will later give this list.
            ScrollViewer rolagem = new ScrollViewer { Content = _lista, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 430 };
            _rolagem = rolagem;
            _conteudo.Children.Add(rolagem);
            AlvoTipos = rolagem;

            _conteudo.Children.Add(EstiloRevisaoDV.Fio(6, 10));
            StackPanel linhaApagar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14), Cursor = Cursors.Hand, Background = System.Windows.Media.Brushes.Transparent };
            // If the template cannot be built, the checkbox keeps its default look.
            try { _chkApagar.Template = DetalharVistasConfigPage._TemplateCheckModerno(); } catch { }
            linhaApagar.Children.Add(_chkApagar);
            linhaApagar.Children.Add(new TextBlock
            {
                Text = "Apagar detalhes existentes",
                FontSize = 13,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            // A click anywhere on the row toggles the checkbox. The check is skipped when the
            // original source is the CheckBox itself, which already toggles on its own. The flag
            // is not saved through _Guardar; it is only read when Recalcular is pressed.
            linhaApagar.MouseLeftButtonUp += (s, e) =>
            {
                if (!(e.OriginalSource is CheckBox)) _chkApagar.IsChecked = !(_chkApagar.IsChecked ?? false);
            };
            _conteudo.Children.Add(linhaApagar);
            AlvoApagar = linhaApagar;

            Grid acoes = new Grid();
            TextBlock restaurar = new TextBlock
            {
                Text = "Restaurar",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                ToolTip = "Volta ao que o detalhamento usou nesta vista"
            };
            restaurar.MouseLeftButtonUp += (s, e) => _Restaurar();
            acoes.Children.Add(restaurar);
            Button recalcular = EstiloRevisaoDV.Botao("Recalcular", true,
                () => SessaoRevisaoDV.Recalcular(_Ajuste(), _chkApagar.IsChecked ?? false), 38);
            recalcular.Width = 150;
            recalcular.HorizontalAlignment = HorizontalAlignment.Right;
            acoes.Children.Add(recalcular);
            _conteudo.Children.Add(acoes);
            AlvoRecalcular = recalcular;

            // Only the top corners are rounded and there is no bottom border, because the card
            // sits flush against the bottom edge.
            Border cartao = EstiloRevisaoDV.Cartao(_conteudo, ArtemisTheme.NavAtivoFundoBrush, ArtemisTheme.BordaSutilBrush, new CornerRadius(14, 14, 0, 0));
            cartao.Padding = new Thickness(16, 16, 16, 54);
            cartao.BorderThickness = new Thickness(1, 1, 1, 0);
            cartao.VerticalAlignment = VerticalAlignment.Bottom;
            Child = cartao;
        }

        /// <summary>
        /// Hides at once, without animation and without notifying the session.
        /// </summary>
        public void FecharPeloCodigo() => Hide();

        /// <summary>
        /// Stops any animation and resets the offset and opacity, so the next Subir starts from a
        /// known state.
        /// </summary>
        public void Hide()
        {
            _Parar();
            _desloca.Y = 0;
            Opacity = 1;
            Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Caps the whole drawer at the available height and the list at that height minus the
        /// space the other sections use. Errors are swallowed.
        /// </summary>
        public void LimitarAltura(double disponivel)
        {
            try
            {
                MaxHeight = System.Math.Max(0, disponivel);
                if (_rolagem != null) _rolagem.MaxHeight = System.Math.Max(0, System.Math.Min(430, disponivel - ALTURA_FORA_DA_LISTA));
            }
            catch { }
        }

        /// <summary>
        /// Known view type names map to their tab keys. Anything else, including "Planta", falls
        /// back to "pb".
        /// </summary>
        private static string _AbaDoTipo(string tipo)
        {
            switch (tipo)
            {
                case "Corte": return "corte";
                case "3D": return "3d";
                case "Elevação": return "elev";
                default: return "pb";
            }
        }

        /// <summary>
        /// Loads one view. The order matters: the preferences are read first, then the adjustment
        /// is laid over them, then the model combo is filled, and last the list is rebuilt with
        /// _repintando set, so none of these steps saves. Passing null as the adjustment means
        /// preferences only.
        /// </summary>
        public void Carregar(long vista, AjusteDaVista ajuste)
        {
            _repintando = true;
            try
            {
                // The erase option is cleared only when switching to a different view. Reloading
                // the same view keeps it.
                if (vista != _vista) _chkApagar.IsChecked = false;
                _vista = vista;
                ResultadoRevisaoVista ficha = RevisaoDoLote.Obter(vista);
                // A view with no review record is treated as "Planta", which gives the "pb" tab.
                _aba = _AbaDoTipo(ficha != null ? ficha.Tipo : "Planta");
                // Without a batch context or plan, the batch adjustment is an empty AjusteDaVista.
                _doLote = SessaoRevisaoDV.ContextoDoLote != null && SessaoRevisaoDV.ContextoDoLote.Plano != null
                    ? SessaoRevisaoDV.ContextoDoLote.Plano.De(vista) : new AjusteDaVista();
                AjusteDaVista aj = ajuste ?? new AjusteDaVista();

                _prefLigado = new Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);
                _prefDens = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
                _edicao = new TiposDaVista();
                foreach (TipoDeTagDV tipo in TiposDeTagDV.Todos)
                {
                    bool lig = false; int den = 100;
                    try { lig = ChavesDoTipoDV.LigadoNasPrefs(tipo.Id, _aba); } catch { }
                    try { den = ChavesDoTipoDV.TemDensidade(tipo.Id) ? System.Math.Max(0, ChavesDoTipoDV.DensidadeNasPrefs(tipo.Id)) : 100; } catch { }
                    _prefLigado[tipo.Id] = lig; _prefDens[tipo.Id] = den;
                    _edicao.Ligado[tipo.Id] = lig; _edicao.Densidade[tipo.Id] = den;
                }
                if (aj.Tipos != null)
                {
                    foreach (KeyValuePair<string, bool> kv in aj.Tipos.Ligado) _edicao.Ligado[kv.Key] = kv.Value;
                    foreach (KeyValuePair<string, int> kv in aj.Tipos.Densidade) _edicao.Densidade[kv.Key] = kv.Value;
                    _edicao.SubAreas = aj.Tipos.SubAreas.Copia();
                    // If the adjustment has no types, SubAreas and Cotas keep the fresh values
                    // from new TiposDaVista.
                    _edicao.Cotas = aj.Tipos.Cotas == null ? new CotasDaVista() : aj.Tipos.Cotas.Copia();
                }

                // Combo entry 0 is always the preferences entry, followed by the layouts from the
                // folder.
                _layouts.Clear();
                _cmbModelo.Items.Clear();
                _cmbModelo.Items.Add(EstiloRevisaoDV.ItemDaLista("Preferências do RaltaTix", null));
                // If listing the folder fails, the list stays empty, and only the current layout,
                // if any, is added below.
                try { foreach (LayoutDaVista l in new FonteLayoutsPasta().Listar()) _layouts.Add(l); } catch { }
                LayoutDaVista atual = aj.Layout ?? _doLote.Layout;
                // The current layout is the adjustment's own, or else the batch's. It is matched
                // by IdDaCamada, and if it is missing from the folder it is placed first. For
                // example, folder A, B with current C gives C, A, B and selects index 1, while
                // current B selects index 3.
                if (atual != null && !_layouts.Exists(x => x.IdDaCamada == atual.IdDaCamada)) _layouts.Insert(0, atual);
                foreach (LayoutDaVista l in _layouts)
                    _cmbModelo.Items.Add(EstiloRevisaoDV.ItemDaLista(l.Nome, l.DescricaoChaves()));
                int indice = 0;
                if (atual != null)
                {
                    int i = _layouts.FindIndex(x => x.IdDaCamada == atual.IdDaCamada);
                    if (i >= 0) indice = i + 1;
                }
                _cmbModelo.SelectedIndex = indice;

                _Reconstruir();
            }
            finally { _repintando = false; }
        }

        /// <summary>
        /// Goes through the types in order. The "TAG DE TUBOS" heading goes before the first tube
        /// type and "OUTRAS TAGS" before the first other type, each heading once. The separator is
        /// added only if the tube heading has already appeared.
        /// </summary>
        private void _Reconstruir()
        {
            _lista.Children.Clear();
            bool legenda1 = false, legenda2 = false;
            foreach (TipoDeTagDV t in TiposDeTagDV.Todos)
            {
                if (t.DaTagDeTubos && !legenda1)
                {
                    legenda1 = true;
                    _lista.Children.Add(EstiloRevisaoDV.Legenda("TAG DE TUBOS"));
                }
                if (!t.DaTagDeTubos && !legenda2)
                {
                    legenda2 = true;
                    if (legenda1) _lista.Children.Add(EstiloRevisaoDV.Fio(2, 4));
                    _lista.Children.Add(EstiloRevisaoDV.Legenda("OUTRAS TAGS"));
                }
                _lista.Children.Add(_Item(t));
            }
        }

        /// <summary>
        /// Builds one type row: a name with an on/off checkbox, and beneath it a density slider
        /// with a percent label. The row reads and writes _edicao, so Carregar must have filled it
        /// for this id first.
        /// </summary>
        private UIElement _Item(TipoDeTagDV t)
        {
            bool travado = false;
            // If a lookup fails, the type is treated as not locked and without density.
            try { travado = ChavesDoTipoDV.Travado(t.Id, _aba); } catch { }
            bool temDens = false;
            try { temDens = ChavesDoTipoDV.TemDensidade(t.Id); } catch { }

            StackPanel caixa = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };

            Grid topo = new Grid();
            topo.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });
            topo.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            TextBlock nome = new TextBlock
            {
                Text = t.Nome,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A locked type's checkbox shows its saved state but cannot be changed.
            CheckBox chk = new CheckBox { IsChecked = _edicao.Ligado[t.Id], IsEnabled = !travado, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand };
            try { chk.Template = DetalharVistasConfigPage._TemplateCheckModerno(); } catch { }
            if (travado) { chk.ToolTip = "Etapa travada nesta versão"; System.Windows.Controls.ToolTipService.SetShowOnDisabled(chk, true); }
            topo.Children.Add(nome);
            Grid.SetColumn(chk, 1);
            topo.Children.Add(chk);
            caixa.Children.Add(topo);

            Grid linha = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(40) });
            Slider slider;
            try { slider = DetalharVistasConfigPage._CriarSliderNivel(100); }
            catch { slider = new Slider { Maximum = 100 }; }
            slider.Minimum = 0;
            // The slider range is 0 to 100, so an out-of-range stored density is shown clamped
            // while _edicao keeps the raw value until the slider moves.
            slider.Value = System.Math.Max(0, System.Math.Min(100, _edicao.Densidade[t.Id]));
            slider.MinWidth = 60;
            TextBlock lbl = new TextBlock { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

            // Repaints the row from _edicao. The label is tinted and bold when the density differs
            // from the preferences. The slider works only for a type that is on and has density,
            // and a type that is off has its name dimmed.
            System.Action pintar = () =>
            {
                int v = _edicao.Densidade[t.Id];
                bool lig = _edicao.Ligado[t.Id];
                lbl.Text = temDens ? v.ToString() + " %" : "";
                bool mudou = temDens && v != _prefDens[t.Id];
                lbl.Foreground = mudou ? ArtemisTheme.AccentSecundarioBrush : ArtemisTheme.TextoDicaBrush;
                lbl.FontWeight = mudou ? FontWeights.SemiBold : FontWeights.Normal;
                slider.IsEnabled = lig && temDens;
                slider.Opacity = slider.IsEnabled ? 1 : 0.4;
                nome.Foreground = lig ? ArtemisTheme.TextoTituloBrush : ArtemisTheme.TextoDicaBrush;
            };
            // Hidden rather than Collapsed, so rows without density keep the same height.
            if (!temDens) linha.Visibility = Visibility.Hidden;

            slider.ValueChanged += (s, e) =>
            {
                if (_repintando) return;
                // The slider value is rounded to a whole percent before it is stored.
                _edicao.Densidade[t.Id] = (int)System.Math.Round(slider.Value);
                pintar();
                _Guardar();
            };
            // Click is a user action and is not raised by setting IsChecked, so it needs no
            // _repintando guard.
            chk.Click += (s, e) =>
            {
                _edicao.Ligado[t.Id] = chk.IsChecked ?? false;
                pintar();
                _Guardar();
            };
            pintar();

            linha.Children.Add(slider);
            Grid.SetColumn(lbl, 1);
            linha.Children.Add(lbl);
            caixa.Children.Add(linha);

            return caixa;
        }

        /// <summary>
        /// Keeps only the entries that are missing from the preference snapshot or differ from it.
        /// For example, a preference density of 100 edited to 60 is kept, while a type that is on
        /// in both is left out. Densities of types without density are skipped. SubAreas and Cotas
        /// are copied whole every time.
        /// </summary>
        private TiposDaVista _Diferenca()
        {
            TiposDaVista t = new TiposDaVista();
            foreach (KeyValuePair<string, bool> kv in _edicao.Ligado)
            {
                bool lig;
                if (!_prefLigado.TryGetValue(kv.Key, out lig) || lig != kv.Value) t.Ligado[kv.Key] = kv.Value;
            }
            foreach (KeyValuePair<string, int> kv in _edicao.Densidade)
            {
                int pref; bool temDens = false;
                try { temDens = ChavesDoTipoDV.TemDensidade(kv.Key); } catch { }
                if (!temDens) continue;
                if (!_prefDens.TryGetValue(kv.Key, out pref) || pref != kv.Value) t.Densidade[kv.Key] = kv.Value;
            }
            t.SubAreas = _edicao.SubAreas.Copia();
            t.Cotas = _edicao.Cotas == null ? new CotasDaVista() : _edicao.Cotas.Copia();
            return t;
        }

        /// <summary>
        /// Combo index 0 is the "Preferências do RaltaTix" entry, so layouts sit at index + 1.
        /// Index 0, −1 or out of range yields a null Layout. Nivel is always taken from the batch
        /// plan. An empty type difference becomes null.
        /// </summary>
        private AjusteDaVista _Ajuste()
        {
            AjusteDaVista a = new AjusteDaVista();
            int i = _cmbModelo.SelectedIndex;
            a.Layout = i > 0 && i - 1 < _layouts.Count ? _layouts[i - 1] : null;
            a.Nivel = _doLote.Nivel;
            TiposDaVista t = _Diferenca();
            a.Tipos = t.Vazio ? null : t;
            return a;
        }

        /// <summary>
        /// Every edit sends the whole recalculated adjustment for the loaded view.
        /// </summary>
        private void _Guardar()
        {
            if (_vista < 0) return;
            SessaoRevisaoDV.GuardarAjuste(_vista, _Ajuste());
        }

        /// <summary>
        /// Reloads the view with the batch adjustment so the controls show it, then stores that
        /// adjustment itself rather than a difference. Carregar saves nothing, so the explicit call
        /// is needed. The erase option is cleared even when the view is unchanged.
        /// </summary>
        private void _Restaurar()
        {
            if (_vista < 0) return;
            _chkApagar.IsChecked = false;
            Carregar(_vista, _doLote);
            SessaoRevisaoDV.GuardarAjuste(_vista, _doLote);
        }

        /// <summary>
        /// Disables and dims the content, but the drawer itself stays visible.
        /// </summary>
        public void Travar(bool sim)
        {
            _conteudo.IsEnabled = !sim;
            _conteudo.Opacity = sim ? 0.45 : 1.0;
        }

        public void Encaixar(Window balao) { }

        /// <summary>
        /// UpdateLayout runs after the drawer becomes visible so ActualHeight is measured. 600 is
        /// used if the height is still zero. The slide starts one full height below and ends at 0,
        /// and the opacity reaches 1 within 65 ms.
        /// </summary>
        public void Subir()
        {
            _Parar();
            Visibility = Visibility.Visible;
            UpdateLayout();
            double h = ActualHeight > 0 ? ActualHeight : 600;
            _desloca.Y = 0;
            Opacity = 1;
            _Animar(h, 0, true, null);
        }

        /// <summary>
        /// Does nothing if the drawer is not visible. The start is read after _Parar, so a drawer
        /// caught halfway through opening collapses from where it is. When the slide finishes, Hide
        /// resets its state.
        /// </summary>
        public void Recolher()
        {
            if (Visibility != Visibility.Visible) return;
            double de = _desloca.Y;
            _Parar();
            de = _desloca.Y;
            double baixo = ActualHeight > 0 ? ActualHeight : 600;
            _Animar(de, baixo, false, () =>
            {
                try { Hide(); } catch { }
            });
        }

        /// <summary>
        /// Removing an animation makes the property return to its base value. Capturing the current
        /// animated values first and assigning them back keeps the drawer where it was.
        /// </summary>
        private void _Parar()
        {
            try
            {
                double y = _desloca.Y;
                double o = Opacity;
                _desloca.BeginAnimation(TranslateTransform.YProperty, null);
                BeginAnimation(OpacityProperty, null);
                _desloca.Y = y;
                Opacity = o;
            }
            catch { }
        }

        /// <summary>
        /// Both animations use FillBehavior.Stop, so the properties fall back to their base values
        /// when the animations end. Subir sets those to offset 0 and opacity 1, and when closing,
        /// the completion callback calls Hide. When closing, the opacity stays at 1 until 195 ms
        /// and fades to 0 at 260 ms.
        /// </summary>
        private void _Animar(double de, double ate, bool abrindo, System.Action fim)
        {
            try
            {
                Duration dur = new Duration(System.TimeSpan.FromMilliseconds(DUR_MS));
                DoubleAnimation anim = new DoubleAnimation(de, ate, dur) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop };
                DoubleAnimationUsingKeyFrames op = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
                if (abrindo)
                {
                    op.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(System.TimeSpan.Zero)));
                    op.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(System.TimeSpan.FromMilliseconds(65))));
                }
                else
                {
                    op.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(System.TimeSpan.FromMilliseconds(195))));
                    op.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(System.TimeSpan.FromMilliseconds(DUR_MS))));
                }
                // Only the slide animation triggers the callback. The opacity animation ends at
                // the same 260 ms.
                if (fim != null) anim.Completed += (s, e) => { try { fim(); } catch { } };
                _desloca.BeginAnimation(TranslateTransform.YProperty, anim);
                BeginAnimation(OpacityProperty, op);
            }
            catch
            {
                // If the animation cannot start, the drawer jumps to its end state and the
                // callback still runs.
                _desloca.Y = ate;
                Opacity = abrindo ? 1 : 0;
                if (fim != null) try { fim(); } catch { }
            }
        }
    }
}
