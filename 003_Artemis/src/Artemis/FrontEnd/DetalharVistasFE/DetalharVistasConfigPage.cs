/*
 * Holds the state of a view-detailing settings page and builds the dimension ("cotas") section of
 * its adjustments popup. _LerPreferencias rebuilds the tag-type and sub-area defaults from stored
 * preferences, then calls _LerPreferenciasCotas to fill _prefCotas for the prefix that
 * _PrefixoDaVistaAtual picks. _AdicionarCotas appends one general row and one row per category to
 * _listaAjustes. Every checkbox and slider writes straight into _ajEdicao.Cotas, and each row's
 * repaint action goes into a shared list so that toggling the general box refreshes every row.
 * _DiferencaCotas later compares that edition with _prefCotas and keeps only the values that
 * differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Detalhamento;
using Artemis.Shared;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    public partial class DetalharVistasConfigPage
    {
        // Cotas que acompanham esta vista. _prefCotas guarda o que esta gravado nas Preferências Revit;
        // _cotasTravadas memoriza o bloqueio da etapa (lido uma vez, não a cada repintura).
        private CotasDaVista _prefCotas;
        /// <summary>
        /// When true, _AdicionarCotas disables the general checkbox, and every category's pintar
        /// treats the section as off, whatever Geral holds.
        /// </summary>
        private bool _cotasTravadas;

        // Prefixo da vista vindo de fora da página. Quando não veio, fica null e o
        // _PrefixoDaVistaAtual decide pelo tipo da vista do preview.
        internal string _prefixoVistaRig;

        // Painel de ajustes: popup ancorado no botão Ajustes.
        internal const double LARGURA_PAINEL_AJUSTES = 250;
        internal const string ICO_FECHAR_PEQ = "M2,2 L8,8 M8,2 L2,8"; // × pequeno (fechar no cabeçalho do painel)
        private Popup _popupAjustes;
        private FrameworkElement _ancoraAjustes;
        private Window _janelaDoPopup;
        private Button _btnAjustes;
        private Border _painelAjustes;
        private StackPanel _listaAjustes;
        /// <summary>
        /// Set only by _AlternarAjustes, which forces it false whenever _vistaPainelId is negative;
        /// the Ajustes button toggles from its current value.
        /// </summary>
        private bool _ajustesAbertos;
        /// <summary>
        /// Reset to false on every open or close done through _AlternarAjustes.
        /// </summary>
        private bool _ajustesEscondidos;
        /// <summary>
        /// While true, the density sliders' ValueChanged handlers return at once, so a slider value
        /// set from code is neither written into the edition nor marks the page as personalized.
        /// </summary>
        private bool _repintandoAjustes;
        /// <summary>
        /// Edition shown in the adjustments panel; its Cotas object is mutated in place by the
        /// checkbox and slider handlers built in _AdicionarCotas and _ItemCota.
        /// </summary>
        private TiposDaVista _ajEdicao;
        /// <summary>
        /// Keyed by tag type Id, case-insensitively, and rebuilt on every _LerPreferencias call.
        /// </summary>
        private Dictionary<string, bool> _prefLigado;
        /// <summary>
        /// Density per tag type Id: stored values are floored at 10, and types without density get
        /// 100.
        /// </summary>
        private Dictionary<string, int> _prefDensidade;
        private Canvas _camadaRegioes;
        internal Func<long, List<AmbienteNaMiniatura>> _fonteAmbientes;
        private Dictionary<long, List<AmbienteNaMiniatura>> _cacheAmbientes;
        /// <summary>
        /// Sub-area defaults per tag type Id, read from SubAreasCfg in _LerPreferencias; the
        /// dictionary ignores case.
        /// </summary>
        private Dictionary<string, bool> _subBaseLigado;
        private Dictionary<string, int> _subBaseDensidade;
        private readonly Document _doc;
        private readonly Autodesk.Revit.UI.UIDocument _uidoc;
        private readonly UIElement _root;

        // ─── Seleção de fonte de configurações (radiobuttons) ───
        private RadioButton _rbUsarSalva;
        private RadioButton _rbImportar;
        private Button _btnImportar;
        private bool _previewInicialFeito;
        private ListBoxItem _itemPreviewInicial;
        private Button _btnFonteConfig;

        // Caminho de origem (pasta/arquivo) da configuração ativa.
        private string _cfgImportadaPath;

        // ─── Lista de vistas ───
        private const string GLIFO_AVANCAR = "›";

        private Button _btnVerPrefSalva;
        private Button _btnVerPrefImportada;
        private TextBlock _lblConfigStatus;
        private TextBlock _lblImportStatus;
        private StackPanel _painelResumo;
        private TextBlock _lblConfigModo;
        private StackPanel _painelFonteConfig;
        private Button _btnExpandirFonte;
        private const string GLIFO_FECHADO = "▾";
        private const string GLIFO_ABERTO = "▴";
        private ListBox _lstVistas;
        private TextBlock _lblContadorVistas;
        private Border _previewArea;
        private Image _imgPreview;
        private TextBlock _lblPreviewNome;
        private TextBox _txtBusca;
        private bool _agruparPorPrancha;
        private ToggleButton _btnPrancha;
        private const long ID_FORA_DE_PRANCHA = -1;
        private bool _soRaltaTix;
        private Action _atualizarRotuloFiltros;

        // ─── Estado ───
        private View _vistaPreviewAtual;
        private View _vistaAtual;
        private string _caminhoConfigImportada; // null = campos exportados desativados
        private Dictionary<string, string> _valoresTemporarios; // apenas para Usar Configuração Salva
        private List<string> _linhasMultiTemporarias;
        private List<string> _chavesRemovidasTemporarias;
        private int _exportSeq; // incrementa a cada exportação para burlar cache de imagem
        private static Func<Dictionary<string, string>> _viewerTeste;

        // ─── Constantes ───
        private const double S1 = 4, S2 = 8, S3 = 12, S4 = 16, S6 = 24;
        /// <summary>
        /// Corner radii for cards, buttons and chips, in device-independent pixels.
        /// </summary>
        private const double RAIO_CARD = 12, RAIO_BTN = 8, RAIO_CHIP = 14;

        /// <summary>
        /// Static, so one cached menu-item style is shared by every instance of the page, together
        /// with the flag stored beside it.
        /// </summary>
        private static Style _estiloItemMenu;
        private static bool _estiloItemMenuEscuro;

        private const string ICO_ENGRENAGEM = "M12 8a4 4 0 100 8 4 4 0 000-8zm9.4 4a7.4 7.4 0 01-.1 1.2l2 1.6-2 3.4-2.4-1a7.5 7.5 0 01-2 1.2L16.5 21h-4l-.4-2.6a7.5 7.5 0 01-2-1.2l-2.4 1-2-3.4 2-1.6a7.4 7.4 0 010-2.4l-2-1.6 2-3.4 2.4 1a7.5 7.5 0 012-1.2L12.5 3h4l.4 2.6a7.5 7.5 0 012 1.2l2.4-1 2 3.4-2 1.6c.1.4.1.8.1 1.2z";
        private const string ICO_CAMADAS = "M12 3l9 5-9 5-9-5 9-5zm0 8.6l7-3.9 2 1.1-9 5-9-5 2-1.1 7 3.9zm0 4.4l7-3.9 2 1.1-9 5-9-5 2-1.1 7 3.9z";
        private const string ICO_OLHO = "M12 5C6.5 5 2.7 9.6 1.5 12c1.2 2.4 5 7 10.5 7s9.3-4.6 10.5-7c-1.2-2.4-5-7-10.5-7zm0 11.5a4.5 4.5 0 110-9 4.5 4.5 0 010 9zm0-2a2.5 2.5 0 100-5 2.5 2.5 0 000 5z";
        private const string ICO_MARCADOR = "M6 2h12a2 2 0 012 2v18l-8-4.6L4 22V4a2 2 0 012-2zm0 2v14.6l6-3.4 6 3.4V4H6z";
        internal const int LIMITE_BETA_VISTAS = 5;
        private bool _avisoLimiteAberto;

        // Ícone do botão Ajustes (três barras com controles deslizantes).
        internal const string ICO_AJUSTES = "F1 M1,1.9 L11,1.9 L11,3.1 L1,3.1 Z M1,5.4 L11,5.4 L11,6.6 L1,6.6 Z M1,8.9 L11,8.9 L11,10.1 L1,10.1 Z M2,2.5 A2,2 0 1 1 6,2.5 A2,2 0 1 1 2,2.5 Z M6,6 A2,2 0 1 1 10,6 A2,2 0 1 1 6,6 Z M3,9.5 A2,2 0 1 1 7,9.5 A2,2 0 1 1 3,9.5 Z";

        // Lê das Preferências Revit o estado das cotas para o tipo da vista atual.
        private void _LerPreferenciasCotas()
        {
            // Cleared first so that every early return leaves it null. Then _CotasEmEdicao returns
            // an empty set, _DiferencaCotas returns an empty difference, and _AdicionarCotas adds
            // nothing.
            _prefCotas = null;
            string prefixo = _PrefixoDaVistaAtual();
            string chaveGeral = Artemis.FrontEnd.Familias.Cotas.CotasPorVista.ChaveGeral(prefixo);
            string modo = Artemis.FrontEnd.Familias.Cotas.CotasPorVista.Modo(prefixo);
            // A null key or mode from CotasPorVista means this prefix has no dimension section.
            if (chaveGeral == null || modo == null) return;
            CotasDaVista pref = new CotasDaVista
            {
                ChaveGeral = chaveGeral, Modo = modo,
                Geral = Artemis.FrontEnd.Familias.Cotas.CotasPorVista.GeralNasPrefs(chaveGeral)
            };
            Dictionary<string, bool> ligado;
            Dictionary<string, int> densidade;
            // Values are copied entry by entry into pref's own dictionaries, so pref does not hold
            // the dictionaries returned here.
            Artemis.FrontEnd.Familias.Cotas.CotasPorVista.LerPrefs(modo, out ligado, out densidade);
            foreach (KeyValuePair<string, bool> kv in ligado) pref.Ligado[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, int> kv in densidade) pref.Densidade[kv.Key] = kv.Value;
            _prefCotas = pref;
            // The lock state is read only here, when preferences load, and repaints reuse it.
            _cotasTravadas = Artemis.FrontEnd.Familias.Cotas.CotasPorVista.GeralTravado(chaveGeral);
        }

        // Cópia das preferências com o que o plano da vista muda por cima (só se for da mesma chave).
        private CotasDaVista _CotasEmEdicao(CotasDaVista doPlano)
        {
            // With no preferences there is nothing to overlay, so the result is an empty set whose
            // ChaveGeral is null.
            if (_prefCotas == null) return new CotasDaVista();
            // The plan's overrides are written into the copy returned by Copia, and _prefCotas is
            // left as it was read.
            CotasDaVista ed = _prefCotas.Copia();
            // The key match ignores case, so "ABC" and "abc" match. A plan saved under another
            // general key is ignored entirely and the result is the plain preferences.
            if (doPlano != null && string.Equals(doPlano.ChaveGeral, ed.ChaveGeral, StringComparison.OrdinalIgnoreCase))
            {
                // A plan whose Geral is null keeps the preference value; any other value wins.
                if (doPlano.Geral.HasValue) ed.Geral = doPlano.Geral;
                foreach (KeyValuePair<string, bool> kv in doPlano.Ligado) ed.Ligado[kv.Key] = kv.Value;
                foreach (KeyValuePair<string, int> kv in doPlano.Densidade) ed.Densidade[kv.Key] = kv.Value;
            }
            return ed;
        }

        // Só o que a edição tem de diferente das preferências.
        private CotasDaVista _DiferencaCotas()
        {
            // Returned as is, with a null ChaveGeral, when there are no preferences or no edition.
            CotasDaVista dif = new CotasDaVista();
            CotasDaVista ed = _ajEdicao != null ? _ajEdicao.Cotas : null;
            if (_prefCotas == null || ed == null) return dif;
            dif.ChaveGeral = _prefCotas.ChaveGeral;
            dif.Modo = _prefCotas.Modo;
            // Example: preference Geral null (read as false) and edition Geral true give dif.Geral
            // = true. An edition Geral of null falls back to the preference, so dif.Geral stays
            // null.
            bool geral = ed.Geral.HasValue ? ed.Geral.Value : _prefCotas.Geral.GetValueOrDefault();
            if (geral != _prefCotas.Geral.GetValueOrDefault()) dif.Geral = geral;
            // Only the fixed category list is compared. A category the edition has no entry for,
            // or whose value equals the preference, is left out of the result.
            foreach (string cat in Artemis.FrontEnd.Familias.Cotas.CotasPorVista.Categorias)
            {
                bool ligadoPref = _prefCotas.Ligado[cat];
                int densidadePref = _prefCotas.Densidade[cat];
                bool lg;
                if (ed.Ligado.TryGetValue(cat, out lg) && lg != ligadoPref) dif.Ligado[cat] = lg;
                int dn;
                if (ed.Densidade.TryGetValue(cat, out dn) && dn != densidadePref) dif.Densidade[cat] = dn;
            }
            return dif;
        }

        private void _AdicionarCotas()
        {
            // Needs preferences, an edition and a built panel list; otherwise the section is
            // skipped.
            if (_prefCotas == null || _ajEdicao == null || _listaAjustes == null) return;
            // An edition with no cotas, or cotas with no key, is seeded from the preferences
            // alone, so the handlers below always have an object to mutate.
            if (_ajEdicao.Cotas == null || _ajEdicao.Cotas.ChaveGeral == null)
                _ajEdicao.Cotas = _CotasEmEdicao(null);
            CotasDaVista ed = _ajEdicao.Cotas;

            _listaAjustes.Children.Add(_Legenda("Cotas"));
            // Collects each category's pintar action, so a click on the general checkbox can
            // refresh every category row at once.
            List<Action> repintar = new List<Action>();

            // ── Geral ──────────────────────────────────────────────────────────────────
            Grid cote = new Grid { Margin = new Thickness(0, 0, 0, 12), Tag = "cota-geral" };
            cote.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cote.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock nomeG = new TextBlock
            {
                Text = Artemis.FrontEnd.Familias.Cotas.CotasPorVista.NomeGeral(_PrefixoDaVistaAtual()), FontSize = 13,
                FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
            };
            // A null Geral shows as unchecked. The box is disabled, not hidden, when the stage is
            // locked.
            CheckBox chkG = new CheckBox
            {
                IsChecked = ed.Geral ?? false, IsEnabled = !_cotasTravadas,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand, Tag = "cotas"
            };
            // If the modern template cannot be built, the checkbox keeps its default look.
            try { chkG.Template = _TemplateCheckModerno(); } catch { }
            // Etapa travada: a caixa fica desabilitada e o motivo vai no ToolTip.
            if (_cotasTravadas)
            {
                chkG.ToolTip = "Etapa travada nesta versão";
                // Without this, WPF shows no ToolTip on a disabled control and the reason would
                // never appear.
                ToolTipService.SetShowOnDisabled(chkG, true);
            }
            Grid.SetColumn(nomeG, 0); Grid.SetColumn(chkG, 1);
            cote.Children.Add(nomeG); cote.Children.Add(chkG);
            _listaAjustes.Children.Add(cote);

            Action pintarG = () =>
            {
                nomeG.Foreground = ed.Geral == true
                    ? (Brush)ArtemisTheme.TextoTituloBrush
                    : (Brush)ArtemisTheme.TextoDicaBrush;
            };
            pintarG();
            // The handler sets Geral from the box, marks the page as personalized, then repaints
            // the general label and every category, since each category's enabled state depends on
            // Geral.
            chkG.Click += (s, e) =>
            {
                ed.Geral = chkG.IsChecked == true;
                _MarcarPersonalizado();
                pintarG();
                foreach (Action r in repintar) r();
            };

            // ── Categorias de cota ──────────────────────────────────────────────────────
            string[] cats = Artemis.FrontEnd.Familias.Cotas.CotasPorVista.Categorias;
            string[] rots = Artemis.FrontEnd.Familias.Cotas.CotasPorVista.Rotulos;
            // When Rotulos is shorter than Categorias, the category id itself becomes the label.
            for (int i = 0; i < cats.Length; i++)
                _listaAjustes.Children.Add(_ItemCota(cats[i], i < rots.Length ? rots[i] : cats[i], ed, repintar));
        }

        // Uma categoria: nome + caixa de marcação + slider de densidade + porcentagem.
        // Quando o Geral está off (ou travado) a categoria aparece cinza, mas o estado
        // (`Ligado`/`Densidade`) fica guardado.
        private UIElement _ItemCota(string cat, string rotulo, CotasDaVista ed, List<Action> repintar)
        {
            // The Tag takes the form "cota-" plus the category id, and the row checkbox below uses
            // "cota_" plus the id.
            StackPanel item = new StackPanel { Margin = new Thickness(0, 0, 0, 12), Tag = "cota-" + cat };

            Grid linha = new Grid();
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock nome = new TextBlock
            {
                Text = rotulo, FontSize = 13, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
            };
            // Sem valor próprio na edição, parte do que está nas Preferências.
            if (!ed.Ligado.TryGetValue(cat, out bool lg)) { lg = _prefCotas.Ligado[cat]; ed.Ligado[cat] = lg; }
            // Seeding the edition here lets pintar index ed.Ligado and ed.Densidade by cat without
            // a missing key.
            if (!ed.Densidade.TryGetValue(cat, out int dn)) { dn = _prefCotas.Densidade[cat]; ed.Densidade[cat] = dn; }
            CheckBox chk = new CheckBox
            {
                IsChecked = lg, VerticalAlignment = VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand, Tag = "cota_" + cat
            };
            try { chk.Template = _TemplateCheckModerno(); } catch { }
            Grid.SetColumn(nome, 0); Grid.SetColumn(chk, 1);
            linha.Children.Add(nome); linha.Children.Add(chk);
            item.Children.Add(linha);

            Grid grade = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            // The slider starts at the edition's density, or at the preference value when the
            // edition had none.
            Slider slider = _SliderDensidade(dn);
            TextBlock lbl = new TextBlock { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

            // Recomputes the whole row from ed, so it can run after any change, including a change
            // to Geral made by another row.
            Action pintar = () =>
            {
                // The section counts as on only when Geral is true and the stage is not locked;
                // the checkbox follows this, and the slider also needs the category to be on.
                bool on = (ed.Geral == true) && !_cotasTravadas;
                bool lg2 = ed.Ligado[cat];
                int den = ed.Densidade[cat];

                lbl.Text = den + " %";
                // Example: preference 100 and slider at 60 give "60 %" in the accent brush and
                // semibold, and back at 100 it returns to the hint brush.
                bool mud = den != _prefCotas.Densidade[cat];
                lbl.Foreground = mud ? (Brush)ArtemisTheme.AccentSecundarioBrush : (Brush)ArtemisTheme.TextoDicaBrush;
                lbl.FontWeight = mud ? FontWeights.SemiBold : FontWeights.Normal;

                chk.IsEnabled = on;
                slider.IsEnabled = on && lg2;
                slider.Opacity = slider.IsEnabled ? 1.0 : 0.4;
                nome.Foreground = (on && lg2)
                    ? (Brush)ArtemisTheme.TextoTituloBrush
                    : (Brush)ArtemisTheme.TextoDicaBrush;
                chk.ToolTip = on ? null
                    : "Ligue " + Artemis.FrontEnd.Familias.Cotas.CotasPorVista.NomeGeral(_PrefixoDaVistaAtual()) + " para cotar esta categoria";
                // Lets the "turn on general" hint show while the checkbox is disabled.
                ToolTipService.SetShowOnDisabled(chk, true);
            };
            repintar.Add(pintar);

            slider.ValueChanged += (s, e) =>
            {
                if (_repintandoAjustes) return;
                // Slider values are rounded to whole percent before they are stored; 59.6 becomes
                // 60.
                ed.Densidade[cat] = (int)Math.Round(slider.Value);
                _MarcarPersonalizado(); // mudar densidade também é diferença da página
                pintar();
            };
            chk.Click += (s, e) => { ed.Ligado[cat] = chk.IsChecked == true; _MarcarPersonalizado(); pintar(); };

            // Runs once so the row opens already in its right enabled and colored state.
            pintar();
            Grid.SetColumn(slider, 0); Grid.SetColumn(lbl, 1);
            grade.Children.Add(slider); grade.Children.Add(lbl);
            item.Children.Add(grade);
            return item;
        }

        private string _PrefixoDaVistaAtual()
        {
            // A prefix supplied from outside the page overrides the preview view's type.
            if (_prefixoVistaRig != null) return _prefixoVistaRig;
            View v = _vistaPreviewAtual;
            // With no preview view, and for any view type not listed below, the plan prefix is
            // used.
            if (v == null) return "det_pb_";
            switch (v.ViewType)
            {
                case ViewType.ThreeD: return "det_3d_";
                case ViewType.Elevation: return "det_elev_";
                case ViewType.Section: return "det_corte_";
                default: return "det_pb_";
            }
        }

        // Aba de onde se lê/grava a memória de tags:
        // "det_pb_" → "pb"; "det_3d_" → "3d"; "det_elev_" → "elev"; "det_corte_" → "corte".
        private static string _Aba(string prefixo)
        {
            // Example: "det_elev_" loses "det_" to become "elev_", and TrimEnd gives "elev". A
            // null prefix is read as "det_pb_", which gives "pb".
            return (prefixo ?? "det_pb_").Replace("det_", "").TrimEnd('_');
        }

        // Lê uma opção booleana "true"/"false" da config, com padrão quando ausente.
        internal static bool LerBoolCfg(string chave, bool padrao)
        {
            // Whitespace and case are ignored, so " TRUE " reads as true. Any value other than 1,
            // 0, true or false, including an empty one, returns padrao.
            string v = (ArtemisConfig.GetRaw(chave, "") ?? "").Trim().ToLowerInvariant();
            if (v == "1" || v == "true") return true;
            if (v == "0" || v == "false") return false;
            return padrao;
        }
        // Lê o percentual de densidade SALVO (default 100 se nunca definido).
        internal static int LerDensidadeCfg(string chave)
        {
            int v;
            // Text that does not parse counts as 100, and the result is clamped to 10–100: "250"
            // gives 100, "5" gives 10, "abc" gives 100.
            if (!int.TryParse((ArtemisConfig.GetRaw(chave, "") ?? "").Trim(), out v)) v = 100;
            return Math.Max(10, Math.Min(100, v));
        }

        // Diz se a etapa está travada; em caso de erro, considera destravada.
        private static bool _Travado(string chave)
        {
            // Executa returning true means the stage may run, so it is negated. Any exception
            // counts as unlocked.
            try { return !TravaDetalhamento.Executa(chave, true); }
            catch { return false; }
        }

        // Carrega os estados padrão do plugin (o que está salvo nas Preferências).
        private void _LerPreferencias()
        {
            // Both dictionaries are recreated on each call, so nothing from a previous view's
            // preferences carries over.
            _subBaseLigado = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            _subBaseDensidade = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (TipoDeTagDV t in TiposDeTagDV.Todos)
            {
                _subBaseLigado[t.Id] = SubAreasCfg.Ligado(t.Id);
                _subBaseDensidade[t.Id] = SubAreasCfg.Densidade(t.Id);
            }

            // The prefix is computed once, so every tag type reads its on/off state from the same
            // tab.
            string prefixoVista = _PrefixoDaVistaAtual();
            _prefLigado = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            _prefDensidade = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (TipoDeTagDV t in TiposDeTagDV.Todos)
            {
                _prefLigado[t.Id] = ChavesDoTipoDV.LigadoNasPrefs(t.Id, _Aba(prefixoVista));
                // Stored density is floored at 10 with no upper clamp here. Types without density
                // get 100.
                _prefDensidade[t.Id] = ChavesDoTipoDV.TemDensidade(t.Id)
                    ? Math.Max(10, ChavesDoTipoDV.DensidadeNasPrefs(t.Id)) : 100;
            }
            // Dimensions load last and use the same prefix rule as the tag types above.
            _LerPreferenciasCotas();
        }

        // Botão "Ajustes": abre/fecha o painel de ajustes da vista escolhida.
        private Button _BuildBotaoAjustes()
        {
            _btnAjustes = _BotaoPlano("Ajustes", ICO_AJUSTES, false);
            _btnAjustes.ToolTip = "Ajustes de tags desta vista";
            _btnAjustes.Visibility = Visibility.Collapsed; // só aparece com uma vista escolhida (painel de ajustes)
            _btnAjustes.Click += (s, e) =>
            {
                // Any exception from opening or closing the panel is swallowed inside the click
                // handler.
                try { _AlternarAjustes(!_ajustesAbertos); }
                catch (Exception) { }
            };
            return _btnAjustes;
        }

        // Abre/fecha o painel e acende o botão.
        internal void _AlternarAjustes(bool abrir)
        {
            // A negative _vistaPainelId keeps the panel closed even when abrir is true.
            _ajustesAbertos = abrir && _vistaPainelId >= 0;
            _ajustesEscondidos = false;
            if (_btnAjustes != null)
            {
                // The Background is also copied to the template part named "bd" when the button's
                // template has one.
                Border bd = _btnAjustes.Template?.FindName("bd", _btnAjustes) as Border;
                _btnAjustes.Background = _ajustesAbertos
                    ? ArtemisTheme.NavAtivoFundoBrush : System.Windows.Media.Brushes.Transparent;
                if (bd != null) bd.Background = _btnAjustes.Background;
            }
            if (_popupAjustes != null)
            {
                // The panel takes the anchor's height only once the anchor has been measured
                // (ActualHeight above 0).
                if (_ajustesAbertos && _ancoraAjustes != null && _ancoraAjustes.ActualHeight > 0)
                    _painelAjustes.Height = _ancoraAjustes.ActualHeight;
                _popupAjustes.IsOpen = _ajustesAbertos;
                _SeguirJanela(_ajustesAbertos);
            }
            // Content for the view is reloaded only on opening; closing leaves the list as it is.
            if (_ajustesAbertos) _CarregarAjustesDaVista(_vistaPainelId);
            // Regions are repainted both on opening and on closing.
            _PintarRegioes();
        }

        public const string UI_NIVEL_PROCESSAMENTO = "dv_nivel_processamento";

        private Slider _sliderDesempenho;
        private TextBlock _lblVelocidadeNivel, _lblQualidadeNivel;
        private Popup _balaoNivel;
        private Border _bdBalaoNivel;
        private TextBlock _txtBalaoNivel;
        private Thumb _thumbNivel;
        private bool _arrastandoNivel, _ponteiroNoPontoNivel, _nivelInicializado, _relendoNivel;
        private Window _janelaDoBalao;
        private FrameworkElement _grupoNivelRodape;

        private PlanoPorVista _planoPorVista;
        private IFonteLayouts _fonteLayouts;
        private List<LayoutDaVista> _importadosSessao;
        private bool _soAlteradas;

        // === PAINEL DE AJUSTES POR VISTA ===
        private StackPanel _painelVista;
        private Button _btnLayoutVista;
        private TextBlock _lblLayoutVista;
        private CheckBox _chkUsarGlobal;
        private Grid _gradeNivelVista;
        private Slider _sliderVista;
        private TextBlock _lblVelocidadeVista, _lblQualidadeVista;
        private BalaoDoPontoDV _balaoVista;
        private bool _repintandoPainelVista;
        /// <summary>
        /// Uses the standard file-dialog filter syntax: each pair is a display text and its
        /// semicolon-separated patterns, joined by "|".
        /// </summary>
        internal const string FILTRO_ARQUIVO_LAYOUT =
            "RaltaTix (*.artemis;*.zip;*.cfg)|*.artemis;*.zip;*.cfg|Pacote RaltaTix (*.artemis)|*.artemis|Configuracoes (*.cfg)|*.cfg|Todos os arquivos (*.*)|*.*";
        internal const string ROTULO_PERSONALIZADO = "Personalizado";
        private Border _btnPreset;
        private TextBlock _lblPreset;

        private Dictionary<long, string> _presetDaVista;   // vista → rótulo do layout salvo vigente
        private HashSet<long> _personalizadas;             // vistas com ajustes próprios

        private const int PIXELS_FOLHA = 800;
        private long? _pranchaPreviewId;
        private string _assinaturaPreviewPrancha;
        private long _ultimoCliquePranchaTicks;

        private Dictionary<long, _CabecalhoPrancha> _cabecalhosPrancha;
    }
}
