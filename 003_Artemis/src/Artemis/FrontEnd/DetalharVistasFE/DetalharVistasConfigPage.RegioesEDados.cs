/*
 * Sets up the view-detailing configuration page and its per-view adjustment panel. At construction
 * it loads the document's non-template views of accepted types and builds a grid with a settings
 * card, a view list card and a preview column. The panel edits `_ajEdicao` through per-type
 * checkboxes and density sliders, which store only values that differ from a base. Applying stores
 * the difference from the preferences in `_Plano` for the view in `_vistaPainelId`, and restoring
 * clears it. Sub-area outlines, read from callout rectangles and cached per view id, are drawn as
 * dashed polygons on a canvas laid over the preview image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Core;
using Artemis.FrontEnd.Shared;
using Artemis.BackEnd.Detalhamento;
using Artemis.Acesso;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    public partial class DetalharVistasConfigPage
    {
        /// <summary>
        /// Builds the small group heading for the type list. The text is uppercased with the
        /// invariant culture, so the result does not depend on the user's locale.
        /// </summary>
        private static System.Windows.Controls.TextBlock _Legenda(string texto)
        {
            return new System.Windows.Controls.TextBlock
            {
                Text = texto.ToUpperInvariant(),
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(0, 8, 0, 4)
            };
        }

        private void _AdicionarTipos(Func<TipoDeTagDV, UIElement> item, System.Windows.Controls.Panel destino = null)
        {
            var painel = destino ?? _listaAjustes;
            bool mostrouTubos = false, mostrouOutras = false;
            foreach (var t in TiposDeTagDV.Todos)
            {
                if (t.DaTagDeTubos && !mostrouTubos) { painel.Children.Add(_Legenda("Tag de Tubos")); mostrouTubos = true; }
                if (!t.DaTagDeTubos && !mostrouOutras) { painel.Children.Add(_Legenda("Outras tags")); mostrouOutras = true; }
                painel.Children.Add(item(t));
            }
        }

        /// <summary>
        /// Builds one type's block in the sub-area editor: the name and a checkbox on top, and a
        /// density slider with a percentage label below. Edits go to `_ajEdicao.SubAreas`, which
        /// keeps only values that differ from `_subBaseLigado`/`_subBaseDensidade`. With no
        /// override, the indexers read the base, so both base dictionaries must hold every type id.
        /// </summary>
        private UIElement _ItemTipoSub(TipoDeTagDV t, bool travado)
        {
            bool temDens = ChavesDoTipoDV.TemDensidade(t.Id);
            var sub = _ajEdicao.SubAreas;
            // These are closures, so `pintar` and the handlers re-read the current override each
            // time instead of a value captured when the block was built.
            Func<bool> lig = () => sub.Ligado.TryGetValue(t.Id, out var v) ? v : _subBaseLigado[t.Id];
            Func<int> dens = () => sub.Densidade.TryGetValue(t.Id, out var v) ? v : _subBaseDensidade[t.Id];

            var bloco = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 0, 0, 12), Tag = "sub" };
            var linha = new System.Windows.Controls.Grid();
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var nome = new TextBlock { Text = t.Nome, FontSize = 13, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            var chk = new System.Windows.Controls.CheckBox { IsChecked = lig(), IsEnabled = !travado,
                VerticalAlignment = VerticalAlignment.Center, Cursor = System.Windows.Input.Cursors.Hand, Tag = t.Id };
            // If building the custom template throws, the exception is swallowed and the checkbox
            // keeps its default look.
            try { chk.Template = _TemplateCheckModerno(); } catch { }
            // A locked type gets a disabled checkbox. ShowOnDisabled is needed because WPF does
            // not show tooltips on disabled elements by default.
            if (travado)
            {
                chk.ToolTip = "Etapa travada nesta versão";
                System.Windows.Controls.ToolTipService.SetShowOnDisabled(chk, true);
            }
            System.Windows.Controls.Grid.SetColumn(nome, 0);
            System.Windows.Controls.Grid.SetColumn(chk, 1);
            linha.Children.Add(nome);
            linha.Children.Add(chk);
            bloco.Children.Add(linha);

            var grid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 2, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            var slider = _SliderDensidade(dens());
            var lbl = new TextBlock { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center };
            // Repaints the block from the current values. The label shows "v %" only for types
            // with density. It turns accent-coloured and semibold when the density differs from
            // the sub-area base: with base 50 and the slider at 70, it shows "70 %" highlighted.
            // The slider is usable only when the type is on and has density, and the name dims
            // when the type is off.
            Action pintar = () =>
            {
                bool l = lig(); int v = dens();
                lbl.Text = temDens ? v + " %" : "";
                bool alterada = temDens && v != _subBaseDensidade[t.Id];
                lbl.Foreground = alterada ? ArtemisTheme.AccentSecundarioBrush : ArtemisTheme.TextoDicaBrush;
                lbl.FontWeight = alterada ? FontWeights.SemiBold : FontWeights.Normal;
                slider.IsEnabled = l && temDens; slider.Opacity = slider.IsEnabled ? 1.0 : 0.4;
                nome.Foreground = l ? ArtemisTheme.TextoTituloBrush : ArtemisTheme.TextoDicaBrush;
            };
            // Types without density hide the whole slider row, but the slider still exists so that
            // `pintar` can update it.
            if (!temDens) grid.Visibility = Visibility.Collapsed;
            slider.ValueChanged += (s, e) =>
            {
                // Value changes that occur while `_repintandoAjustes` is set do not write
                // overrides.
                if (_repintandoAjustes) return;
                // The slider value is rounded to an int. Returning to the base removes the key
                // rather than storing it. For example, with base 50, a value of 49.6 rounds to 50
                // and drops the override, so SubAreas holds nothing for types left at base.
                int d = (int)Math.Round(slider.Value);
                if (d == _subBaseDensidade[t.Id]) sub.Densidade.Remove(t.Id);
                else sub.Densidade[t.Id] = d;
                pintar();
            };
            chk.Click += (s, e) =>
            {
                bool l = chk.IsChecked == true;
                // The same rule applies to on/off: going back to the base state removes the
                // override.
                if (l == _subBaseLigado[t.Id]) sub.Ligado.Remove(t.Id);
                else sub.Ligado[t.Id] = l;
                pintar();
            };
            // Runs once before the slider and label are placed, so the first render already shows
            // the stored values.
            pintar();
            System.Windows.Controls.Grid.SetColumn(slider, 0);
            System.Windows.Controls.Grid.SetColumn(lbl, 1);
            grid.Children.Add(slider);
            grid.Children.Add(lbl);
            bloco.Children.Add(grid);
            return bloco;
        }

        /// <summary>
        /// Builds the adjustment to store for the view as a difference from the user preferences.
        /// `Ligado`, and `Densidade` only for types with density, are included just where the
        /// edited value differs from `_prefLigado`/`_prefDensidade`. Sub-areas come from `Copia()`
        /// and `Cotas` from `_DiferencaCotas`. Without editing state or preferences, it returns an
        /// empty `TiposDaVista`. The indexers require every type id in `_ajEdicao` and in both
        /// preference dictionaries.
        /// </summary>
        internal TiposDaVista _DiferencaDasPreferencias()
        {
            var d = new TiposDaVista();
            if (_ajEdicao == null || _prefLigado == null) return d;
            foreach (var t in TiposDeTagDV.Todos)
            {
                if (_ajEdicao.Ligado[t.Id] != _prefLigado[t.Id])
                    d.Ligado[t.Id] = _ajEdicao.Ligado[t.Id];
                if (ChavesDoTipoDV.TemDensidade(t.Id) && _ajEdicao.Densidade[t.Id] != _prefDensidade[t.Id])
                    d.Densidade[t.Id] = _ajEdicao.Densidade[t.Id];
            }
            d.SubAreas = _ajEdicao.SubAreas.Copia();
            d.Cotas = _DiferencaCotas();
            return d;
        }

        /// <summary>
        /// Stores the difference for the view shown in the panel. `Alterada` is read before
        /// `DefinirTipos`, so `_AtualizarMarcaDaLinha` receives the state from before the change.
        /// The panel is then reloaded from the plan. A negative id, initially -1, means no view is
        /// in the panel.
        /// </summary>
        internal void _OnAplicarAjustes()
        {
            long id = _vistaPainelId;
            if (id < 0 || _ajEdicao == null) return;
            bool avisada = _Plano.Alterada(id);
            _Plano.DefinirTipos(id, _DiferencaDasPreferencias());
            _AtualizarMarcaDaLinha(id, avisada);
            _CarregarAjustesDaVista(id);
        }

        /// <summary>
        /// Restores the view: it removes the view's preset and personalised entries, sets its types
        /// in `_Plano` to null, updates the row mark with the previous `Alterada` state and reloads
        /// the panel.
        /// </summary>
        internal void _OnRestaurarAjustes()
        {
            long id = _vistaPainelId;
            if (id < 0) return;
            _PresetDaVista.Remove(id);
            _Personalizadas.Remove(id);
            bool avisada = _Plano.Alterada(id);
            _Plano.DefinirTipos(id, null);
            _AtualizarMarcaDaLinha(id, avisada);
            _CarregarAjustesDaVista(id);
        }

        // As regiões de sub-área ficam numa camada por cima da imagem da planta.
        // Se a imagem ainda não tem tamanho quando o painel é montado, o
        // _PintarRegioes() do SizeChanged cobre a primeira pintura.
        internal void _AnexarCamadaRegioes()
        {
            // Cleared first, so if no image or Border is found, `_PintarRegioes` finds no layer
            // and draws nothing.
            _camadaRegioes = null;
            var imagem = _AcharImagem(_previewArea?.Child);
            if (imagem == null) return;
            var casca = imagem.Parent as System.Windows.Controls.Border;
            if (casca == null) return;
            // The image is detached from its Border before it joins the new Grid, because a WPF
            // element can have only one logical parent. The Grid stacks the image and the canvas
            // in one cell, so the canvas covers the image's area.
            casca.Child = null;
            var grade = new System.Windows.Controls.Grid();
            grade.Children.Add(imagem);
            // ClipToBounds keeps polygons inside the image area. Turning off hit testing lets
            // mouse input reach the elements underneath.
            var camada = new System.Windows.Controls.Canvas { ClipToBounds = true, IsHitTestVisible = false };
            grade.Children.Add(camada);
            casca.Child = grade;
            _camadaRegioes = camada;
            camada.SizeChanged += (s, e) => _PintarRegioes();
            _PintarRegioes();
        }

        /// <summary>
        /// Searches depth-first through Panel children and Border.Child and returns the first Image
        /// found. Other container types are not descended, so an image inside them yields null.
        /// </summary>
        private static System.Windows.Controls.Image _AcharImagem(object no)
        {
            if (no is System.Windows.Controls.Image img) return img;
            if (no is System.Windows.Controls.Panel p)
                foreach (var filho in p.Children)
                {
                    var achou = _AcharImagem(filho);
                    if (achou != null) return achou;
                }
            if (no is System.Windows.Controls.Border b) return _AcharImagem(b.Child);
            return null;
        }

        private static Brush _FundoSubArea()
        {
            // Clones the theme brush so that setting Opacity does not alter the shared brush. A
            // WPF Clone is modifiable even when the source is frozen.
            var pincel = ArtemisTheme.AccentSecundarioBrush.Clone();
            pincel.Opacity = 0.14;
            return pincel;
        }

        /// <summary>
        /// Redraws every region polygon. Outline points are fractions of the thumbnail, scaled by
        /// the canvas's actual size: (0.25, 0.5) on a 400×300 canvas lands at (100, 150). The
        /// canvas is left empty when there is no view or before it has a size.
        /// </summary>
        private void _PintarRegioes()
        {
            var camada = _camadaRegioes;
            if (camada == null) return;
            camada.Children.Clear();
            if (_vistaPainelId < 0) return;
            double w = camada.ActualWidth, h = camada.ActualHeight;
            if (w <= 0 || h <= 0) return;
            // fora dos ajustes só interessa o que de fato foge do padrão
            if (!_ajustesAbertos)
            {
                var precisa = _Plano.De(_vistaPainelId).Tipos;
                if (precisa == null || precisa.SubAreas.Vazio) return;
            }
            foreach (var amb in _AmbientesDaVista(_vistaPainelId))
            {
                var pts = new PointCollection();
                foreach (var p in amb.Contorno)
                    pts.Add(new System.Windows.Point(p.X * w, p.Y * h));
                // Outlines with fewer than three points cannot form a polygon and are skipped.
                if (pts.Count < 3) continue;
                camada.Children.Add(new System.Windows.Shapes.Polygon
                {
                    Points = pts,
                    Stroke = ArtemisTheme.AccentSecundarioBrush,
                    StrokeThickness = 1.6,
                    StrokeDashArray = new DoubleCollection { 4, 2 },
                    Fill = _FundoSubArea()
                });
            }
        }

        /// <summary>
        /// Returns the view's outlines, cached by view id. An injected `_fonteAmbientes` takes
        /// priority over reading the document. An exception or a null result becomes an empty list,
        /// which is also cached, so the read is not repeated for that id. A negative id returns a
        /// fresh empty list that is not cached.
        /// </summary>
        internal List<AmbienteNaMiniatura> _AmbientesDaVista(long id)
        {
            if (id < 0) return new List<AmbienteNaMiniatura>();
            if (_cacheAmbientes == null) _cacheAmbientes = new Dictionary<long, List<AmbienteNaMiniatura>>();
            if (_cacheAmbientes.TryGetValue(id, out var feito)) return feito;
            List<AmbienteNaMiniatura> lista;
            try { lista = _fonteAmbientes != null ? _fonteAmbientes(id) : _LerAmbientesDoDocumento(id); }
            catch { lista = null; }
            if (lista == null) lista = new List<AmbienteNaMiniatura>();
            _cacheAmbientes[id] = lista;
            return lista;
        }

        // Os ambientes saem dos retângulos dos callouts do FiltroPlantaBaixaLocal,
        // convertidos para o enquadramento da miniatura.
        private List<AmbienteNaMiniatura> _LerAmbientesDoDocumento(long id)
        {
            var lista = new List<AmbienteNaMiniatura>();
            if (_doc == null) return lista;
            // Only ViewPlan views are read; any other element gives an empty list.
            var vista = _doc.GetElement(ElementIdCompat.DeId(id)) as ViewPlan;
            if (vista == null) return lista;
            List<double[]> retangulos;
            try { retangulos = FiltroPlantaBaixaLocal.RetangulosDosCallouts(_doc, vista); }
            catch { return lista; }
            if (retangulos == null || retangulos.Count == 0) return lista;
            // `Outline` is the view's extent in paper space, and multiplying by the view scale
            // gives model lengths. For example, scale 50 and an outline width of 0.4 give 20 of
            // model width. A scale of 0 or less is treated as 1.
            var crop = vista.Outline;
            double escala = vista.Scale > 0 ? vista.Scale : 1;
            var direita = vista.RightDirection;
            var cima = vista.UpDirection;
            var origem = vista.Origin;
            double minU = crop.Min.U * escala, minV = crop.Min.V * escala;
            double larguraP = (crop.Max.U - crop.Min.U) * escala;
            double alturaP = (crop.Max.V - crop.Min.V) * escala;
            // A degenerate crop would make the divisions below blow up, so it returns empty.
            if (larguraP <= 1e-9 || alturaP <= 1e-9) return lista;
            int i = 0;
            foreach (var r in retangulos)
            {
                // Ids are numbered from 1 in the order the callouts are returned.
                var a = new AmbienteNaMiniatura { Id = ++i };
                // r[0],r[1] and r[2],r[3] are taken as opposite corners, and the four corners are
                // added in order around the rectangle.
                foreach (var c in new[] { new[] { r[0], r[1] }, new[] { r[2], r[1] }, new[] { r[2], r[3] }, new[] { r[0], r[3] } })
                {
                    // Each corner is placed at the origin's Z, taken relative to the view origin,
                    // projected onto the right and up directions, shifted by the crop minimum and
                    // divided by the crop size. V is flipped because image Y grows downward: in a
                    // 20×10 crop starting at 0, the point u=5, v=2.5 becomes (0.25, 0.75).
                    var p = new XYZ(c[0], c[1], origem.Z) - origem;
                    double u = p.DotProduct(direita) - minU;
                    double v = p.DotProduct(cima) - minV;
                    a.Contorno.Add(new System.Windows.Point(u / larguraP, 1 - v / alturaP));
                }
                lista.Add(a);
            }
            return lista;
        }

        public int NivelProcessamento { get; private set; } = 100;
        public Action OnHideWindow { get; set; }
        public Action OnShowWindow { get; set; }

        /// <summary>
        /// These return the fields themselves, so callers see later changes and can modify the
        /// collections directly.
        /// </summary>
        public Dictionary<string, string> ValoresTemporarios { get { return _valoresTemporarios; } }
        public List<string> LinhasMultiTemporarias { get { return _linhasMultiTemporarias; } }
        public List<string> ChavesRemovidasTemporarias { get { return _chavesRemovidasTemporarias; } }

        private Dictionary<ViewType, System.Windows.Controls.Primitives.ToggleButton> _filtrosTipo = new Dictionary<ViewType, System.Windows.Controls.Primitives.ToggleButton>();

        // --- Checklist de Pranchas ---
        private List<_PranchaInfo> _pranchas = new List<_PranchaInfo>();
        private HashSet<long> _vistasEmAlgumaPrancha = new HashSet<long>();
        private HashSet<long> _pranchasAbertas = new HashSet<long>();
        private List<View> _vistasRecolhidas = new List<View>();
        /// <summary>
        /// -1 means no view is in the side panel; the methods above return early for any negative
        /// id.
        /// </summary>
        private long _vistaPainelId = -1;
        private HashSet<long> _idsRaltaTix = new HashSet<long>();

        // Estados das vistas em memória
        private List<View> _vistasDisponiveis = new List<View>();
        /// <summary>
        /// Checkbox state per view, keyed by the numeric id value; `ObterVistasSelecionadas` reads
        /// it.
        /// </summary>
        private Dictionary<long, bool> _checkStates = new Dictionary<long, bool>();
        private readonly Dictionary<long, System.Windows.Media.Imaging.BitmapImage> _thumbnailCache = new Dictionary<long, System.Windows.Media.Imaging.BitmapImage>();

        public DetalharVistasConfigPage(Document doc, UIDocument uidoc)
        {
            _doc = doc;
            _uidoc = uidoc;

            _CarregarVistas();

            _root = _Build();

            // Seleciona a primeira vista carregada no painel assim que a tela
            // terminar de carregar, para já mostrar a pré-visualização.
            if (_itemPreviewInicial != null && !_previewInicialFeito)
            {
                // The flag is set before scheduling, so the initial selection is queued at most
                // once.
                _previewInicialFeito = true;
                var alvo = _itemPreviewInicial;
                try
                {
                    // Selection is deferred to Loaded priority so that it runs after the tree has
                    // loaded. Errors in scheduling and in selecting are both swallowed.
                    alvo.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
                    {
                        try { alvo.IsSelected = true; }
                        catch { }
                    }));
                }
                catch { }
            }
        }

        public UIElement GetContent()
        {
            return _root;
        }

        // -------------------------
        // DADOS DAS VISTAS
        // -------------------------

        private static bool _TipoVistaValido(ViewType vt)
        {
            // Accepted view types. Templates are also excluded by the callers, both for the list
            // and for tracking the active view.
            return vt == ViewType.FloorPlan || vt == ViewType.CeilingPlan
                || vt == ViewType.Section
                || vt == ViewType.ThreeD || vt == ViewType.Elevation
                || vt == ViewType.AreaPlan
                || vt == ViewType.Detail
                || vt == ViewType.EngineeringPlan;
        }

        private void _CarregarVistas()
        {
            // Pega a vista atual do Revit apenas para rastreio interno
            try
            {
                var active = _doc.ActiveView;
                if (active != null && !active.IsTemplate && _TipoVistaValido(active.ViewType))
                    _vistaAtual = active;
            }
            catch { }

            // Sorts by the ViewType name as text, then by view name, so the groups follow the
            // alphabetical order of the type names, not the enum order.
            _vistasDisponiveis = new FilteredElementCollector(_doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate && _TipoVistaValido(v.ViewType))
                .OrderBy(v => v.ViewType.ToString())
                .ThenBy(v => v.Name)
                .ToList();

            // Must run after `_vistasDisponiveis` is filled, because the marked ids are
            // intersected with that list.
            _idsRaltaTix = _LerVistasRaltaTix();
        }

        // Carrega as vistas com o marcador do projeto. Se a leitura falhar,
        // segue sem o marcador em vez de derrubar a carga da lista.
        private HashSet<long> _LerVistasRaltaTix()
        {
            // Timed across the whole read, so both the success log and the error log include the
            // elapsed milliseconds.
            var sw = Stopwatch.StartNew();
            try
            {
                var marcadas = new List<long>();
                foreach (ElementId idM in Artemis.Shared.MarcadorVistaRaltaTix.VistasRaltaTix(_doc))
                    marcadas.Add(idM.ValorId());
                var naLista = new List<long>();
                foreach (View v in _vistasDisponiveis)
                {
                    // A view whose id cannot be read is left out of the comparison.
                    try { naLista.Add(v.Id.ValorId()); } catch { }
                }
                var ids = FiltroVistasDV.RaltaTixNaLista(marcadas, naLista);
                // Logging failures are swallowed so that they never change the returned set.
                try { global::CriarVistas.DiagVistas.Log("Detalhar Vistas: marcador RaltaTix - " + ids.Count
                    + " vista(s) na lista (" + marcadas.Count + " marcada(s) no projeto, lista de "
                    + naLista.Count + ") em " + sw.ElapsedMilliseconds + " ms"); } catch { }
                return ids;
            }
            catch (Exception ex)
            {
                try { global::CriarVistas.DiagVistas.Erro("Detalhar Vistas/marcador RaltaTix ("
                    + sw.ElapsedMilliseconds + " ms)", ex); } catch { }
                return new HashSet<long>();
            }
        }

        /// <summary>
        /// Returns the ElementIds of the views to process. It first maps id values to Views from
        /// the ListBoxItem tags of `_lstVistas`, then from `_vistasRecolhidas`, keeping the first
        /// View for a duplicate id. It then keeps, in the order `FiltroVistasDV.Selecionadas`
        /// returns them, only the ids found in that map. Items that are not ListBoxItems or have no
        /// View tag are skipped, and a null `_lstVistas` gives an empty list.
        /// </summary>
        public List<ElementId> ObterVistasSelecionadas()
        {
            var ids = new List<ElementId>();
            if (_lstVistas == null) return ids;

            // Mapear View -> ElementId por ValorId
            var mapa = new Dictionary<long, View>();
            foreach (var item in _lstVistas.Items)
            {
                var viLocal = item as ListBoxItem;
                var v = (viLocal != null ? viLocal.Tag : null) as View;
                if (v != null)
                {
                    try
                    {
                        long val = v.Id.ValorId();
                        if (!mapa.ContainsKey(val)) mapa[val] = v;
                    }
                    catch { }
                }
            }

            // Recolhidas das pranchas que saíram da lista também entram no mapa.
            if (_vistasRecolhidas != null)
                foreach (var v in _vistasRecolhidas)
                {
                    if (v == null) continue;
                    try
                    {
                        long val = v.Id.ValorId();
                        if (!mapa.ContainsKey(val)) mapa[val] = v;
                    }
                    catch { }
                }

            // O que entra na lista de processamento é só o que está marcado na
            // tela: as vistas visíveis mais as das pranchas recolhidas.
            foreach (var id in FiltroVistasDV.Selecionadas(_checkStates, _EstadosVisiveis(), _IdsRecolhidos()))
            {
                if (mapa.TryGetValue(id, out var v))
                    ids.Add(v.Id);
            }

            return ids;
        }

        // -------------------------
        // LAYOUT
        // -------------------------

        private UIElement _Build()
        {
            // Two star columns split the width left after the 12-pixel gutter 66:34. With 1000 to
            // share, the preview column gets 340, which lies inside its 300–460 bounds.
            var root = new System.Windows.Controls.Grid
            {
                Margin = new Thickness(S4, 12, S4, 12)
            };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34, GridUnitType.Star), MinWidth = 300, MaxWidth = 460 });

            // Nitidez: texto em modo Display com ClearType, alinhamento em pixel
            // inteiro e a fonte da interface herdada pela árvore
            // (os TextBlock do código-atrás não declaram a fonte).
            TextOptions.SetTextFormattingMode(root, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(root, TextRenderingMode.ClearType);
            RenderOptions.SetClearTypeHint(root, ClearTypeHint.Enabled);
            root.UseLayoutRounding = true;
            root.SnapsToDevicePixels = true;

            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // The font is set on the root so that descendant text inherits it through property
            // inheritance.
            root.SetValue(System.Windows.Documents.TextElement.FontFamilyProperty, FONTE_UI);

            // Carregar nível ao montar a UI
            _InicializarNivelProcessamento();

            var cardConfig = _BuildCardConfig();
            System.Windows.Controls.Grid.SetRow(cardConfig, 0);
            System.Windows.Controls.Grid.SetColumn(cardConfig, 0);
            root.Children.Add(cardConfig);

            var cardVistas = _BuildCardVistas();
            System.Windows.Controls.Grid.SetRow(cardVistas, 2);
            System.Windows.Controls.Grid.SetColumn(cardVistas, 0);
            root.Children.Add(cardVistas);

            var colPreview = _BuildColPreview();
            System.Windows.Controls.Grid.SetRow(colPreview, 0);
            // The preview column spans all three rows, beside both the settings card and the view
            // list.
            System.Windows.Controls.Grid.SetRowSpan(colPreview, 3);
            System.Windows.Controls.Grid.SetColumn(colPreview, 2);
            root.Children.Add(colPreview);

            return root;
        }
    }
}
