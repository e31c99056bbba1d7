/*
 * Lets the user pick the carimbo for sheets and draws a scaled preview of it. It also logs how
 * long the UI thread stalls, and works out where views go when they sit outside the sheet.
 * _PaginaFamilias builds the page once; _RefreshPaginaFamilias rebuilds the list from
 * _carimbosMontar, resolves the chosen id through _CarimboEscolhidoId, then redraws the preview,
 * and each click in the list goes back through that same path. The stall watcher and
 * _FluidezMarcar share _marcasFluidez under one lock. Off-sheet placement packs items into a strip
 * to the right of the sheet through ArrumadorDeVistas.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CriarPranchasEngine;
using CriarVistas;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        private void _FolhaDoCarimbo(long id, out double w, out double h)
        {
            // Default size in mm. It is kept when the id is neither in _folhaPorCarimbo nor used
            // by any sheet of _retrato, including when both of those are null.
            w = 841;
            h = 594;
            double[] fx;
            // A cached entry wins over the project sheets. fx[0] is the width and fx[1] the
            // height, so each array needs at least two elements.
            if (_folhaPorCarimbo != null && _folhaPorCarimbo.TryGetValue(id, out fx))
            {
                w = fx[0];
                h = fx[1];
                return;
            }
            // Falls back to the first project sheet using this carimbo type. An id of -1 only
            // matches sheets whose CarimboTipoId is also -1.
            var f = _retrato?.Folhas.FirstOrDefault(x => x.CarimboTipoId == id);
            if (f != null)
            {
                w = f.FolhaWMm;
                h = f.FolhaHMm;
            }
        }

        /// <summary>
        /// Returns the display label of the loaded carimbo with this id, or an empty string when it
        /// is not in _carimbosMontar or the list is null.
        /// </summary>
        private string _NomeCarimboDoId(long id)
        {
            foreach (var c in _carimbosMontar ?? new List<(ElementId, string, string)>())
                if (c.id.ValorId() == id)
                    return _RotuloCarimbo(c.fam, c.tipo);
            return "";
        }

        /// <summary>
        /// Resolution order: the plan's chosen label, then the stored default "carimbo", both
        /// matched case-insensitively against labels; then the type used most by existing sheets;
        /// then the first loaded carimbo; otherwise -1.
        /// </summary>
        private long _CarimboEscolhidoId()
        {
            var carimbos = _carimbosMontar ?? new List<(ElementId, string, string)>();
            // A null _plano yields a null target, which IsNullOrEmpty skips, so the stored default
            // is tried next.
            foreach (var alvo in new[] { _plano?.CarimboEscolhido, _Padroes().Valor("carimbo", "") })
            {
                if (string.IsNullOrEmpty(alvo)) continue;
                foreach (var c in carimbos)
                    if (string.Equals(_RotuloCarimbo(c.fam, c.tipo), alvo, StringComparison.OrdinalIgnoreCase))
                        return c.id.ValorId();
            }
            // Only non-negative ids count. For sheets with ids 5, 5, 7 the result is 5. On a tie,
            // the group seen first wins, because GroupBy keeps first-appearance order and
            // OrderByDescending is stable. The id found here need not be in _carimbosMontar, in
            // which case no list entry is highlighted and the name shown is empty.
            var maisUsado = (_retrato?.Folhas ?? new List<FolhaDoProjeto>())
                .Where(f => f.CarimboTipoId >= 0)
                .GroupBy(f => f.CarimboTipoId)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault();
            if (maisUsado != null) return maisUsado.Key;
            // -1 means no carimbo at all, and the preview code tests for it with carimboId < 0.
            return carimbos.Count > 0 ? carimbos[0].id.ValorId() : -1;
        }

        // Escolher um carimbo para as pranchas montadas a seguir. Vale também
        // para o plano já desenhado: a folha em volta do título troca na hora.
        private void _EscolherCarimbo(string familia, string tipo)
        {
            // With no _plano the label is not stored here, so _CarimboEscolhidoId keeps resolving
            // through the default and the usage fallback.
            if (_plano != null) _plano.CarimboEscolhido = _RotuloCarimbo(familia, tipo);
            _SalvarRascunhoAgora();
            _RefreshPaginaFamilias();
        }

        private Grid _PaginaFamilias()
        {
            // Builds the visual tree once and keeps it in _pageFamilias. Later calls only refresh
            // its content.
            if (_pageFamilias == null)
            {
                var g = new Grid { Margin = new Thickness(16, 12, 16, 12) };
                // The left column has a fixed 340 px for the carimbo list, and the preview takes
                // the rest.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var esq = _CardMontar(new Thickness(12));
                var pilhaEsq = new Grid();
                pilhaEsq.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                pilhaEsq.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                pilhaEsq.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                var tituloCP = _TituloCard("Famílias", out _);
                Grid.SetRow(tituloCP, 0);
                pilhaEsq.Children.Add(tituloCP);
                var lblCarimbo = new TextBlock
                {
                    Text = "Folha da prancha (carimbo)",
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.TextoTituloBrush,
                    Margin = new Thickness(0, 12, 0, 8)
                };
                Grid.SetRow(lblCarimbo, 1);
                pilhaEsq.Children.Add(lblCarimbo);
                var scroll = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                };
                // Kept as a field because _RefreshPaginaFamilias refills it; until it exists, the
                // refresh returns early.
                _listaCarimbos = new StackPanel();
                scroll.Content = _listaCarimbos;
                Grid.SetRow(scroll, 2);
                pilhaEsq.Children.Add(scroll);
                esq.Child = pilhaEsq;
                Grid.SetColumn(esq, 0);
                g.Children.Add(esq);

                var dir = _CardMontar(new Thickness(12));
                dir.Margin = new Thickness(12, 0, 0, 0);
                var pilhaDir = new Grid();
                pilhaDir.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                pilhaDir.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                pilhaDir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                pilhaDir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                _lblFolhaFamilias = new TextBlock
                {
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.TextoTituloBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                pilhaDir.Children.Add(_lblFolhaFamilias);
                var vaiPrefs = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Visibility = _embedded ? Visibility.Visible : Visibility.Collapsed
                };
                var pillPrefs = _BotaoPill("Preferências", false, null, 11.5);
                pillPrefs.Padding = new Thickness(12, 4, 12, 4);
                pillPrefs.Margin = new Thickness(0, 0, 6, 0);
                pillPrefs.Click += (s, e) => _TrocarSecao(SECAO_PREFERENCIAS);
                vaiPrefs.Children.Add(pillPrefs);
                var pillPrancha = _BotaoPill("Pranchas", false, null, 11.5);
                pillPrancha.Padding = new Thickness(12, 4, 12, 4);
                pillPrancha.Click += (s, e) => _TrocarSecao("Agrupar");
                vaiPrefs.Children.Add(pillPrancha);
                Grid.SetColumn(vaiPrefs, 1);
                pilhaDir.Children.Add(vaiPrefs);
                _canvasFamilias = new Canvas
                {
                    Background = Brushes.Transparent,
                    ClipToBounds = true,
                    Margin = new Thickness(0, 8, 0, 0)
                };
                // The preview scale depends on the canvas ActualWidth and ActualHeight, so every
                // resize redraws it.
                _canvasFamilias.SizeChanged += (s, e) => _RefreshFolhaFamilias();
                Grid.SetRow(_canvasFamilias, 1);
                Grid.SetColumnSpan(_canvasFamilias, 2);
                pilhaDir.Children.Add(_canvasFamilias);
                dir.Child = pilhaDir;
                Grid.SetColumn(dir, 1);
                g.Children.Add(dir);
                _pageFamilias = g;
            }
            // Refreshes on each call, including the first, so the list matches the current choice
            // and _carimbosMontar.
            _RefreshPaginaFamilias();
            return _pageFamilias;
        }

        private void _RefreshPaginaFamilias()
        {
            // Does nothing before _PaginaFamilias has built the list.
            if (_listaCarimbos == null) return;
            _listaCarimbos.Children.Clear();
            // Resolved once, so every entry compares against the same id and the same value goes
            // to _GarantirCarimbo.
            long escolhaId = _CarimboEscolhidoId();
            foreach (var c in _carimbosMontar ?? new List<(ElementId, string, string)>())
            {
                long id = c.id.ValorId();
                // Per-iteration copies captured by the click handler below.
                string fam = c.fam, tipo = c.tipo;
                bool escolhido = id == escolhaId;
                var b = new Border
                {
                    Background = escolhido ? ArtemisTheme.NavAtivoFundoBrush : ArtemisTheme.FundoCardBrush,
                    BorderBrush = ArtemisTheme.BordaSutilBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 7, 10, 7),
                    Margin = new Thickness(0, 0, 0, 4),
                    Cursor = Cursors.Hand,
                    Tag = id
                };
                b.Child = new TextBlock
                {
                    Text = _RotuloCarimbo(fam, tipo),
                    FontSize = 11.5,
                    FontWeight = escolhido ? FontWeights.SemiBold : FontWeights.Normal,
                    FontFamily = M_FONTE,
                    Foreground = escolhido ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.TextoTituloBrush,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                b.MouseLeftButtonDown += (s, e) =>
                {
                    // Marks the click as handled so it does not go on to parent elements.
                    e.Handled = true;
                    _EscolherCarimbo(fam, tipo);
                };
                _listaCarimbos.Children.Add(b);
            }
            // An empty or null _carimbosMontar leaves the list empty, so a hint is shown in its
            // place.
            if (_listaCarimbos.Children.Count == 0)
                _listaCarimbos.Children.Add(new TextBlock
                {
                    Text = "O projeto não tem carimbo carregado.",
                    FontSize = 11,
                    FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.TextoDicaBrush
                });
            // Receives the resolved id, which is -1 when nothing could be resolved.
            _GarantirCarimbo(escolhaId);
            _RefreshFolhaFamilias();
        }

        private void _RefreshFolhaFamilias()
        {
            if (_canvasFamilias == null) return;
            _canvasFamilias.Children.Clear();
            // Resolved again here because this method also runs on its own from SizeChanged.
            long carimboId = _CarimboEscolhidoId();
            double fw, fh;
            _FolhaDoCarimbo(carimboId, out fw, out fh);
            // The label is updated even when the drawing below is skipped.
            if (_lblFolhaFamilias != null)
                _lblFolhaFamilias.Text = carimboId < 0 ? "Sem carimbo"
                    : _NomeCarimboDoId(carimboId) + "  ·  " + fw.ToString("0") + " x " + fh.ToString("0") + " mm";
            double cw = _canvasFamilias.ActualWidth, ch = _canvasFamilias.ActualHeight;
            // Skips drawing when the canvas is under 40 px on either side, for example with an
            // ActualWidth of 0 before layout, or when the sheet size is not positive.
            if (cw < 40 || ch < 40 || fw <= 0 || fh <= 0) return;
            // Fits the sheet into the canvas with 8 px on each side. For a 600x400 canvas and an
            // 841x594 sheet: min(584/841, 384/594) = 0.6465, so w ≈ 543.7, h ≈ 384, x ≈ 28.2, y =
            // 8.
            double s = Math.Min((cw - 16) / fw, (ch - 16) / fh);
            double w = fw * s, h = fh * s;
            double x = (cw - w) / 2, y = (ch - h) / 2;
            var folha = new Border
            {
                Width = w,
                Height = h,
                Background = Brushes.White,
                BorderBrush = ArtemisTheme.TextoDicaBrush,
                BorderThickness = new Thickness(1)
            };
            Canvas.SetLeft(folha, x);
            Canvas.SetTop(folha, y);
            _canvasFamilias.Children.Add(folha);
            // The image is requested at a size step taken from the drawn width. While it is null,
            // a centred hint is shown over the blank sheet.
            var bmp = _Imagem(_CaminhoCarimbo(carimboId), _DegrauDe(w));
            if (bmp != null)
            {
                var img = new Image { Source = bmp, Stretch = Stretch.Uniform, Width = w, Height = h };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                Canvas.SetLeft(img, x);
                Canvas.SetTop(img, y);
                _canvasFamilias.Children.Add(img);
            }
            else
            {
                var aviso = new TextBlock
                {
                    Text = carimboId < 0 ? "Escolha o carimbo ao lado." : "A imagem do carimbo chega quando o Revit estiver livre.",
                    FontSize = 11.5,
                    FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    Width = w,
                    TextAlignment = TextAlignment.Center
                };
                Canvas.SetLeft(aviso, x);
                // Subtracts 8 px so the single text line sits near the vertical centre of the
                // sheet.
                Canvas.SetTop(aviso, y + h / 2 - 8);
                _canvasFamilias.Children.Add(aviso);
            }
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds using the timer frequency, so it works on any
        /// Stopwatch resolution.
        /// </summary>
        private static double _MsDe(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        private static void _FluidezLinha(string s)
        {
            // Any logging failure is swallowed, so diagnostics cannot interrupt the caller.
            try
            {
                if (SaidaDeDados.Ligada) DiagVistas.Log("[FLUIDEZ] " + s);
            }
            catch { }
        }

        /// <summary>Marca um trabalho do Revit que ocupou o fio: rótulo + início + fim.
        /// Só o que a vigia ou o resumo leem é guardado — o log inteiro ficaria imenso.</summary>
        private void _FluidezMarcar(string rotulo, long t0)
        {
            // The end time is taken before waiting on the lock, so lock contention is not counted
            // in the job's duration.
            long t1 = Stopwatch.GetTimestamp();
            // The same lock guards the watcher's copy of the list in its Tick handler.
            lock (_TravaSolta())
            {
                _marcasFluidez ??= new List<MarcaFluidez>();
                _marcasFluidez.Add(new MarcaFluidez { Rotulo = rotulo, T0 = t0, T1 = t1 });
                // Não cresce sem fim: o que já saiu do último resumo não serve a nada.
                _marcasFluidez.RemoveAll(m => _MsDe(t1 - m.T1) > 30000);
            }
            // Only jobs of 100 ms or more are logged, together with the size of the preview queue.
            double ms = _MsDe(t1 - t0);
            if (ms >= 100) _FluidezLinha("job " + rotulo + " " + (long)ms + " ms | fila=" + (_filaPrevias?.Count ?? 0));
        }

        private void _FluidezIniciar()
        {
            // Starts a single watcher, and only when SaidaDeDados.Ligada is on at that moment.
            if (_vigiaFluidez != null || !SaidaDeDados.Ligada) return;
            _vigiaAntes = _vigiaResumo = Stopwatch.GetTimestamp();
            // Normal e não da prioridade do despachador: ele é prioridade MÁXIMA, e o
            // que ele conta é exatamente o quanto esse tipo de prioridade segura o resto
            // da fila — é ele o suspeito.
            _vigiaFluidez = new DispatcherTimer(global::System.Windows.Threading.DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromMilliseconds(30)
            };
            _vigiaFluidez.Tick += (s, e) =>
            {
                long agora = Stopwatch.GetTimestamp();
                long ini = _vigiaAntes;
                // Between ticks the expected gap is the 30 ms interval, and anything above that
                // counts as a stall. A tick arriving 210 ms after the last one gives 180 ms, which
                // passes the 150 ms threshold.
                double trava = _MsDe(agora - ini) - 30;
                if (trava >= 150)
                {
                    // Pode ser uma trava só, mas o que interessa é quando e o que acontecia.
                    _travadas++;
                    _travadasMs += trava;
                    List<MarcaFluidez> copia;
                    // Copies under the lock and filters outside it, keeping the lock short.
                    lock (_TravaSolta()) copia = _marcasFluidez == null ? new List<MarcaFluidez>() : new List<MarcaFluidez>(_marcasFluidez);
                    // Keeps marks whose time span overlaps the stalled window between the previous
                    // tick and now.
                    var durante = copia.Where(m => m.T1 > ini && m.T0 < agora).Select(m => m.Rotulo + " " + (long)_MsDe(m.T1 - m.T0) + " ms");
                    _FluidezLinha("TRAVADA " + (long)trava + " ms | gesto ha " + (long)(DateTime.UtcNow - _ultimoGesto).TotalMilliseconds
                        + " ms | durante: " + string.Join("; ", durante));
                }
                // Each tick starts the next measuring window, so one stall is counted only once.
                _vigiaAntes = agora;
                // Every 30 s writes a summary. It matches the 30 s pruning in _FluidezMarcar, so
                // marks older than one summary are dropped there.
                if (_MsDe(agora - _vigiaResumo) >= 30000)
                {
                    _vigiaResumo = agora;
                    _FluidezLinha("RESUMO 30s | travadas>=150ms=" + _travadas + " soma=" + (long)_travadasMs + " ms | pedidosAoRevit=" + _pedidosAoRevit
                        + " doDisco=" + _previasDoDisco + " vencidasAdiadas=" + _vencidasAdiadas
                        + " decode=" + _decodes + "x" + (long)_decodeMs + "ms fila=" + (_filaPrevias?.Count ?? 0));
                    // Only the stall and decode counters reset here; the request, disk and
                    // postponed counters are not reset in this method.
                    _travadas = 0;
                    _travadasMs = 0;
                    _decodes = 0;
                    _decodeMs = 0;
                }
            };
            _vigiaFluidez.Start();
        }

        /// <summary>
        /// The first field that is set, in this order, names the request; "*" marks priority and
        /// "vista" is the fallback.
        /// </summary>
        private static string _RotuloDe(PedidoPrevia p) =>
            (p.Prioritario ? "*" : "") + (p.PapelItem != null ? "papel" : p.LerFolhaId >= 0 ? "ler-folha"
            : p.EncaixesDaFolhaId >= 0 ? "encaixes" : p.ElementosDaChave != null ? "elementos" : p.FolhaImagemId >= 0 ? "folha-img"
            : p.CarimboFolhaId >= 0 ? "carimbo-folha" : p.CarimboId >= 0 ? "carimbo-tipo" : p.TipoTituloId >= 0 ? "titulo-tipo"
            : p.Larguras != null ? "colunas" : p.EscalaVistaId >= 0 ? "detalhe" : p.Tabela ? "tabela" : "vista");

        /// <summary>
        /// A view counts as off-sheet only when both checks agree.
        /// </summary>
        private bool _VistaForaDaFolha(PranchaTela p, VistaNaFolha v) =>
            EdicaoPranchas.ForaDaFolha(p, v) && _VistaNovaNaFolha(p, v);

        /// <summary>
        /// A null plate gives an empty list instead of throwing.
        /// </summary>
        private List<VistaNaFolha> _VistasForaDaFolha(PranchaTela p) =>
            p == null ? new List<VistaNaFolha>() : p.Vistas.Where(v => _VistaForaDaFolha(p, v)).ToList();

        /// <summary>Onde se põe cada item à direita da folha: as vistas que já estão fora
        /// dela entram como caixas ocupadas, e os itens novos vão às sobras com o espaço
        /// do título deles.</summary>
        private List<LugarDaVista> _LugaresForaDaFolha(PranchaTela p, IList<PlaceableItem> itens)
        {
            var lugares = new List<LugarDaVista>();
            // Returning early on empty input also keeps paraArrumar.Max below from throwing on an
            // empty sequence.
            if (itens == null || itens.Count == 0) return lugares;
            var paraArrumar = new List<VistaParaArrumar>();
            foreach (var item in itens)
            {
                double wi, hi;
                // Tables reserve no title space; every other item reserves TITULO_RESERVADO_MM.
                _TamanhoParaArrumar(item, _IdDe(item), out wi, out hi);
                paraArrumar.Add(new VistaParaArrumar
                {
                    Id = _IdDe(item),
                    WMm = wi,
                    HMm = hi,
                    TituloMm = _EhTabela(item) ? 0 : TITULO_RESERVADO_MM
                });
            }
            var jaNaFolha = new List<CaixaDeElo>();
            foreach (var v in _VistasForaDaFolha(p))
            {
                double wv, hv;
                _TamanhoNaFolha(v, _ItemDaVista(v.VistaId), out wv, out hv);
                // Existing off-sheet views become occupied boxes centred on their position,
                // stretched by the title space on the low-Y side.
                jaNaFolha.Add(new CaixaDeElo(v.XMm - wv / 2, v.YMm - hv / 2 - TITULO_RESERVADO_MM,
                    v.XMm + wv / 2, v.YMm + hv / 2, ""));
            }
            // Espaço à direita, onde o ArrumadorDeVistas pode meter mas que não conta como
            // dentro da folha — é por isso que a altura anunciada para o lado vazio tem de
            // ser a da folha toda: senão ele faz filas mais baixas do que as vistas que vai
            // pôr nelas, e o que se vê a seguir é que elas não cabem.
            double sobras = p.FolhaWMm + 20;
            // At least the full sheet height, or taller if an item plus its title needs more.
            double altura = Math.Max(p.FolhaHMm, paraArrumar.Max(x => x.HMm + x.TituloMm));
            // Item widths plus a 5 mm gap each, plus the occupied boxes, plus 10 mm. Two new items
            // 100 and 80 mm wide with nothing occupied give 105 + 85 + 10 = 200 mm.
            double largura = paraArrumar.Sum(x => x.WMm + 5) + jaNaFolha.Sum(o => o.X1 - o.X0 + 5) + 10;
            var barreira = new CaixaDeElo(sobras, 0, sobras + largura, altura, "");
            return ArrumadorDeVistas.Arrumar(paraArrumar, null, jaNaFolha, barreira, sobras, altura, null, out _);
        }

        /// <summary>Os sítios fora da folha para as vistas dadas. As que já estão na
        /// prancha saem dela durante o cálculo e voltam no fim.</summary>
        private List<LugarDaVista> _LugaresForaDaFolhaDe(PranchaTela p, IEnumerable<long> ids)
        {
            // Duplicate ids collapse into one.
            var quais = new HashSet<long>(ids);
            if (quais.Count == 0) return new List<LugarDaVista>();
            // Ids with no matching item are dropped and not placed.
            var itens = quais.Select(_ItemDaVista).Where(x => x != null).ToList();
            var dentro = p.Vistas.Where(v => quais.Contains(v.VistaId)).ToList();
            // Takes the views out so they are not counted as occupied boxes for themselves. The
            // finally block puts them back even on failure, but appended at the end of p.Vistas.
            foreach (var v in dentro) p.Vistas.Remove(v);
            try { return _LugaresForaDaFolha(p, itens); }
            finally { p.Vistas.AddRange(dentro); }
        }

        private void _ZoomVerFora(PranchaTela p)
        {
            var fora = _VistasForaDaFolha(p);
            // Leaves the view unchanged when nothing is off-sheet or the base geometry cannot be
            // used.
            if (fora.Count == 0 || _canvasFolha == null || !_geoBase.Valida || _geoBase.Escala <= 0) return;
            // Bounds start as the sheet rectangle and grow to include every off-sheet view and its
            // title space.
            double maxX = p.FolhaWMm, maxY = p.FolhaHMm, minY = 0;
            foreach (var v in fora)
            {
                double wi, hi;
                _TamanhoNaFolha(v, _ItemDaVista(v.VistaId), out wi, out hi);
                maxX = Math.Max(maxX, v.XMm + wi / 2);
                maxY = Math.Max(maxY, v.YMm + hi / 2);
                minY = Math.Min(minY, v.YMm - hi / 2 - TITULO_RESERVADO_MM);
            }
            double cw = _canvasFolha.ActualWidth, ch = _canvasFolha.ActualHeight;
            const double margemTela = 12;
            if (cw <= 0 || ch <= 0) return;
            // Fits the combined width and height into the canvas minus the margins, capped at 1 so
            // this never zooms in past the base scale.
            double z = Math.Min(1, Math.Min((cw - 2 * margemTela) / (maxX * _geoBase.Escala),
                                            (ch - 2 * margemTela) / ((maxY - minY) * _geoBase.Escala)));
            var z0 = _ZoomAtual(true);
            if (z0 == null) return;
            z0.Z = z;
            z0.Dx = margemTela - _geoBase.OX;
            // The offset takes into account how far content reaches past the sheet height, so the
            // area beyond the sheet stays on screen.
            z0.Dy = margemTela + (maxY - p.FolhaHMm) * _geoBase.Escala * z - _geoBase.OY;
            // Clears the in-progress zoom flag before redrawing with the new zoom values.
            _zoomEmCurso = false;
            _RenderFolha();
            _ZoomAtualizarRotulo();
        }
    }
}
