/*
 * Builds a WPF panel of −/+ rows that nudge a Revit view's bounds by 1 cm per step. It covers
 * section crop edges, cut line and far-clip depth, 3D section box faces, and plan crop edges and
 * view range planes. Definir stores the document and view, snapshots the original box, far clip
 * and origin, and turns the view into Linha rows whose Valor and Aplicar closures read and change
 * the model. In live mode each button applies a step on every timer tick while held; otherwise it
 * sums the steps and applies once on release. Apply methods return null on success and a reason
 * string otherwise, and CapturarOriginal with ReaplicarOriginal snapshot and restore a view's
 * geometry.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using Transform = Autodesk.Revit.DB.Transform;

namespace CriarVistas
{
    // Painel de "ajuste +/-": move/encolhe/aumenta UMA alca de corte por
    // vez, 1 cm por toque ou auto-repetindo enquanto segura.
    //
    //  - AoAjustarFaixa: avisa o chamador do id da planta cuja faixa Z
    //    foi ajustada.
    public sealed class PainelAjusteAmpliado
    {
        const double PASSO_M = 0.01;
        const double FT = 0.3048;

        /// <summary>
        /// Receives the plan view's id as a long after a view range change has been committed; an
        /// exception thrown by the handler is swallowed, so it cannot undo or report the already
        /// committed change.
        /// </summary>
        public System.Action<long> AoAjustarFaixa;

        /// <summary>
        /// Root element for the caller to host; collapsed until Montar receives at least one row.
        /// In live mode its fixed width is replaced by NaN.
        /// </summary>
        public Border Raiz { get; private set; }
        readonly StackPanel _linhas;
        readonly TextBlock _subtitulo;
        readonly TextBlock _rodape;
        readonly Border _btnConcluir;        // compacto no topo
        readonly Border _btnConcluirGrande;  // grande, visivel no modo ao vivo
        readonly Border _btnCancelarGrande;  // grande, visivel no modo ao vivo
        /// <summary>
        /// Set by Definir and cleared by DefinirParaRig; _AplicarAlca, _AplicarRecortePlanta and
        /// _AplicarFaixa answer "sem vista" when _doc is null, and _aposAplicar runs after each
        /// successful direct (non-dispatched) apply.
        /// </summary>
        Document _doc; View _vista; Action _aposAplicar;

        static readonly Color AZUL = Color.FromRgb(0x14, 0x64, 0xBE);
        static readonly Color NAVY = Color.FromRgb(0x0D, 0x2B, 0x57);
        /// <summary>
        /// Pairs each row with the TextBlock showing its value; rebuilt by Montar and searched by
        /// Chave in AplicarNoContexto and MostrarErro, so rows sharing a Chave resolve to the first
        /// one.
        /// </summary>
        readonly List<KeyValuePair<Linha, TextBlock>> _valores = new List<KeyValuePair<Linha, TextBlock>>();
        /// <summary>
        /// _despachar, when set, receives live steps as a PassoAjuste instead of the row's Aplicar
        /// being called, and it also changes the subtitle, the footer and whether a hold is wrapped
        /// in a TransactionGroup.
        /// </summary>
        Action _aoConcluir; Action _aoCancelar; Func<PassoAjuste, string> _despachar;
        /// <summary>
        /// Live mode: steps are applied while the button is held and the large Concluir button is
        /// shown; otherwise steps accumulate on screen and are applied once on release.
        /// </summary>
        bool _aoVivo;
        /// <summary>
        /// Reference for the deltas shown in each row; null when the view has no active crop or
        /// section box, in which case rows show only dimensions.
        /// </summary>
        BoundingBoxXYZ _caixaOriginal;
        /// <summary>
        /// Null when the view is not a section or has no far-clip parameter; the Profundidade row
        /// then shows only the absolute depth.
        /// </summary>
        double? _farClipOriginal;
        XYZ _origemOriginal;   // referencia para mostrar o deslocamento real da linha

        /// <summary>
        /// Builds the fixed layout once: header, subtitle, the row container, footer and the two
        /// large live-mode buttons. Definir later changes texts, visibility, size and rows instead
        /// of rebuilding, so the same instance can serve other views.
        /// </summary>
        public PainelAjusteAmpliado()
        {
            var painel = new StackPanel();

            var cabecalho = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            cabecalho.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cabecalho.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titulo = new TextBlock
            {
                Text = "Ajustar", FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(NAVY), VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titulo, 0); cabecalho.Children.Add(titulo);

            // oculto por padrao.
            _btnConcluir = new Border
            {
                Background = new SolidColorBrush(AZUL),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 6, 14, 7),
                Cursor = Cursors.Hand,
                Visibility = Visibility.Collapsed,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Voltar à janela do RaltaTix e re-renderizar a miniatura",
                Child = new TextBlock
                {
                    Text = "Concluir",
                    FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White
                }
            };
            // Marks the click handled so it does not bubble to parents, and logs a failing
            // completion callback instead of letting it escape the WPF event.
            _btnConcluir.MouseLeftButtonDown += (s2, e2) =>
            {
                e2.Handled = true;
                try { _aoConcluir?.Invoke(); }
                catch (Exception ex) { DiagVistas.Erro("PainelAjuste.Concluir", ex); }
            };
            Grid.SetColumn(_btnConcluir, 1); cabecalho.Children.Add(_btnConcluir);
            painel.Children.Add(cabecalho);

            _subtitulo = new TextBlock
            {
                Text = "1 cm por clique · segure para acelerar",
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x74, 0x8C)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 10)
            };
            painel.Children.Add(_subtitulo);

            _linhas = new StackPanel();
            painel.Children.Add(_linhas);

            _rodape = new TextBlock
            {
                Text = "A imagem é re-renderizada a cada aplicação.",
                FontSize = 9.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x92, 0xA6)),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0)
            };
            painel.Children.Add(_rodape);

            _btnConcluirGrande = new Border
            {
                Background = new SolidColorBrush(AZUL),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 11, 14, 12),
                Margin = new Thickness(0, 14, 0, 0),
                Cursor = Cursors.Hand,
                Visibility = Visibility.Collapsed,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb(0x0D, 0x2B, 0x57),
                    BlurRadius = 12, ShadowDepth = 2, Opacity = 0.25
                },
                Child = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Children =
                    {
                        new System.Windows.Shapes.Path
                        {
                            Data = System.Windows.Media.Geometry.Parse("M 3,8.5 L 6.5,12 L 13,4.5"),
                            Stroke = System.Windows.Media.Brushes.White,
                            StrokeThickness = 2,
                            Fill = System.Windows.Media.Brushes.Transparent,
                            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                            Stretch = System.Windows.Media.Stretch.None,
                            Width = 16, Height = 16,
                            Margin = new Thickness(0, 0, 8, 0),
                            VerticalAlignment = System.Windows.VerticalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = "Concluir e voltar",
                            FontSize = 13, FontWeight = FontWeights.SemiBold,
                            Foreground = System.Windows.Media.Brushes.White,
                            VerticalAlignment = System.Windows.VerticalAlignment.Center
                        }
                    }
                }
            };
            _btnConcluirGrande.MouseEnter += (s2, e2) =>
                _btnConcluirGrande.Background = new SolidColorBrush(Color.FromRgb(0x12, 0x56, 0xA6));
            _btnConcluirGrande.MouseLeave += (s2, e2) =>
                _btnConcluirGrande.Background = new SolidColorBrush(AZUL);
            _btnConcluirGrande.MouseLeftButtonDown += (s2, e2) =>
            {
                e2.Handled = true;
                try { _aoConcluir?.Invoke(); }
                catch (Exception ex) { DiagVistas.Erro("PainelAjuste.Concluir", ex); }
            };

            // botao secundario: descarta TODOS os ajustes do modo ao vivo,
            // volta pra janela com a pose original. Aparece so no ao vivo.
            _btnCancelarGrande = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                CornerRadius = new CornerRadius(10),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xDE, 0xF6)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 11, 14, 12),
                Margin = new Thickness(0, 8, 0, 0),
                Cursor = Cursors.Hand,
                Visibility = Visibility.Collapsed,
                ToolTip = "Desfaz TODOS os ajustes deste modo ao vivo e volta a janela",
                Child = new TextBlock
                {
                    Text = "Cancelar e voltar ao original",
                    FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(NAVY),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                }
            };
            _btnCancelarGrande.MouseEnter += (s2, e2) =>
                _btnCancelarGrande.Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xF3, 0xFC));
            _btnCancelarGrande.MouseLeave += (s2, e2) =>
                _btnCancelarGrande.Background = System.Windows.Media.Brushes.White;
            // Only calls back; restoring the view's geometry is up to the aoCancelar handler.
            _btnCancelarGrande.MouseLeftButtonDown += (s2, e2) =>
            {
                e2.Handled = true;
                try { _aoCancelar?.Invoke(); }
                catch (Exception ex) { DiagVistas.Erro("PainelAjuste.Cancelar", ex); }
            };

            painel.Children.Add(_btnConcluirGrande);
            painel.Children.Add(_btnCancelarGrande);

            Raiz = new Border
            {
                Width = 236,
                Background = new SolidColorBrush(Color.FromRgb(0xFC, 0xFD, 0xFF)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xEA, 0xED, 0xF4)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 18, 18, 18),
                VerticalAlignment = VerticalAlignment.Top,
                Visibility = Visibility.Collapsed,
                Child = painel
            };
        }

        // aoConcluir: chamado pelos botoes "Concluir" (modo ao vivo)
        public void Definir(Document doc, View vista, Action aposAplicar, Action aoConcluir = null, bool aoVivo = false, Action aoCancelar = null, Func<PassoAjuste, string> despachar = null)
        {
            // Order matters: the originals must be captured before Montar runs, because the Valor
            // closures compare the current view with them when each row is first drawn.
            _doc = doc; _vista = vista; _aposAplicar = aposAplicar; _aoConcluir = aoConcluir;
            _aoCancelar = aoCancelar; _aoVivo = aoVivo; _despachar = despachar;
            // caixa original (sem tocar nela depois): referencia dos deltas mostrados
            _caixaOriginal = _CaixaDe(vista);
            try
            {
                // Only sections get a far-clip reference; a section without the parameter also
                // leaves null, which makes the Profundidade row skip the delta.
                _farClipOriginal = vista is ViewSection
                    ? _FarClip((ViewSection)vista)   // pode ser null = sem parametro
                    : null;
            }
            catch { _farClipOriginal = null; }
            // Origin original: referencia do deslocamento da linha de corte
            try { _origemOriginal = vista?.Origin; } catch { _origemOriginal = null; }

            // The compact header button stays collapsed in both modes; live mode shows the large
            // Concluir, and Cancelar only when a cancel callback was supplied.
            _btnConcluir.Visibility = Visibility.Collapsed;
            _btnConcluirGrande.Visibility = aoVivo ? Visibility.Visible : Visibility.Collapsed;
            _btnCancelarGrande.Visibility = (aoVivo && aoCancelar != null) ? Visibility.Visible : Visibility.Collapsed;
            _subtitulo.Text = aoVivo
                ? (despachar != null
                    ? "Ao vivo no Revit: cada clique aplica · zoom e pan livres no modelo · segure e acelera"
                    : "Ao vivo no Revit: cada clique aplica e a vista redesenha · segure e ela acompanha")
                : "1 cm por clique · segure para acelerar";
            _rodape.Text = aoVivo
                ? (despachar != null
                    ? "Concluir ou Cancelar traz a janela do RaltaTix de volta, com a miniatura re-renderizada."
                    : "A vista está aberta no Revit, atrás desta paleta. Ao concluir, a miniatura é re-renderizada.")
                : "A imagem é re-renderizada a cada aplicação.";

            // NaN lets WPF size the panel to its container in live mode; otherwise it is a fixed
            // 236-wide side card with an outer margin.
            Raiz.Width = aoVivo ? double.NaN : 236;      // janela larga/longa: ocupa o espaco
            Raiz.Margin = aoVivo ? new Thickness(0) : new Thickness(0, 18, 18, 18);

            var linhas = new List<Linha>();
            // If enumeration throws, the error is logged and the empty list is kept, which
            // collapses the panel instead of failing Definir.
            try { linhas = _LinhasDe(vista); }
            catch (Exception ex) { DiagVistas.Erro("PainelAjusteAmpliado.Definir", ex); }
            Montar(linhas);
        }

        /// <summary>
        /// Returns the box that deltas are measured against: the section box of a 3D view when
        /// active, else the crop box when cropping is on. A 3D view without an active section box
        /// gives null even if cropped, and any API failure also gives null.
        /// </summary>
        static BoundingBoxXYZ _CaixaDe(View vista)
        {
            try
            {
                var v3 = vista as View3D;
                if (v3 != null) return v3.IsSectionBoxActive ? v3.GetSectionBox() : null;
                if (vista != null && vista.CropBoxActive) return vista.CropBox;
            }
            catch { }
            return null;
        }

        // Monta o painel a partir de uma lista de linhas que nao sai de uma
        // vista do Revit (rig de prova, sem doc). Zera _doc/_vista e as
        // referencias originais.
        internal void DefinirParaRig(List<Linha> linhas)
        {
            _doc = null;
            _vista = null;
            _caixaOriginal = null;
            _farClipOriginal = null;
            _origemOriginal = null;
            Montar(linhas);
        }

        /// <summary>
        /// Replaces every row; clearing _valores too keeps AtualizarValores and the Chave lookups
        /// away from rows of a previous view. An empty or null list hides the whole panel.
        /// </summary>
        void Montar(List<Linha> linhas)
        {
            _linhas.Children.Clear(); _valores.Clear();
            Raiz.Visibility = linhas == null || linhas.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (linhas == null) return;
            foreach (var l in linhas) _linhas.Children.Add(_LinhaUI(l));
        }

        // ---- enumeração de alças ----

        List<Linha> _LinhasDe(View vista)
        {
            // Each branch builds closures over the typed view and a per-iteration copy of the key,
            // so each row keeps pointing at its own handle after the loop. Section and 3D rows
            // come from _AlcasAtuais, plan rows from fixed lists, and other view types yield no
            // rows.
            var L = new List<Linha>();
            if (vista == null || _doc == null) return L;
            var vs = vista as ViewSection;
            var v3 = vista as View3D;
            var vp = vista as ViewPlan;
            if (vs != null && vs.CropBoxActive)
            {
                // Maps handle labels to display names, showing an unmapped label as it is;
                // elevations get their own name for the cut line.
                var rotulos = new Dictionary<string, string>
                {
                    { "Topo", "Topo" }, { "Base", "Base" }, { "Esquerda", "Limite esquerdo" },
                    { "Direita", "Limite direito" }, { "Profundidade", "Profundidade" },
                    { "Linha", ElevacaoRevitCV.EhElevacao(vs) ? "Linha da elevação" : "Linha de corte" }
                };
                foreach (var alca in _AlcasAtuais())
                {
                    var any = alca.Rotulo;
                    // Aplicar goes through _AplicarAlcaFresca by label, not through the handle
                    // object read here. Base passes the step negated, so a + press of about 0.0328
                    // ft reaches the handle as −0.0328 ft, in line with the hint shown for Base.
                    L.Add(new Linha
                    {
                        Rotulo = rotulos.ContainsKey(any) ? rotulos[any] : any,
                        Chave = any,
                        Dica = any == "Base" ? "Base da caixa (+ sobe, − desce)" : alca.Dica,
                        Valor = () => _ValorCorte(vs, any),
                        Aplicar = pes => _AplicarAlcaFresca(any, any == "Base" ? -pes : pes)
                    });
                }
            }
            else if (v3 != null && v3.IsSectionBoxActive)
            {
                // Same scheme as sections, with compass names for the four side faces of the 3D
                // box.
                var rotulos = new Dictionary<string, string>
                {
                    { "Topo", "Topo" }, { "Base", "Base" }, { "N", "Norte" }, { "S", "Sul" },
                    { "L", "Leste" }, { "O", "Oeste" }
                };
                foreach (var alca in _AlcasAtuais())
                {
                    var any = alca.Rotulo;
                    L.Add(new Linha
                    {
                        Rotulo = rotulos.ContainsKey(any) ? rotulos[any] : any,
                        Chave = any,
                        Dica = any == "Base" ? "Base da caixa (+ sobe, − desce)" : alca.Dica,
                        Valor = () => _Valor3D(v3, any),
                        Aplicar = pes => _AplicarAlcaFresca(any, any == "Base" ? -pes : pes)
                    });
                }
            }
            else if (vp != null)
            {
                // Plantas: alcas do recorte (movem a caixa de recorte) e alcas
                // da FAIXA Z. As da faixa mexem no view range, nao na geometria:
                // caem num caminho separado (ver _AplicarRecortePlanta e
                // _AplicarFaixa).
                if (vp.CropBoxActive)
                    foreach (var borda in new[] { "Esquerda", "Direita", "Superior", "Inferior" })
                    {
                        var dir = borda; // captura por iteracao
                        // The "recorte:" prefix keeps these keys apart from the "faixa:" view
                        // range keys, e.g. "recorte:Esquerda".
                        L.Add(new Linha
                        {
                            Rotulo = "Limite " + dir.ToLowerInvariant(),
                            Chave = "recorte:" + dir,
                            Dica = "Move o limite " + dir.ToLowerInvariant() + " do recorte (+ = para fora)",
                            Valor = () => _ValorRecortePlanta(vp, dir),
                            Aplicar = pes => _AplicarRecortePlanta(vp, dir, pes)
                        });
                    }

                // The four view range planes, listed top to bottom; each Chave uses the enum name,
                // e.g. "faixa:CutPlane".
                var planos = new[]
                {
                    new { P = PlanViewPlane.TopClipPlane, R = "Topo (faixa)" },
                    new { P = PlanViewPlane.CutPlane, R = "Plano de corte" },
                    new { P = PlanViewPlane.BottomClipPlane, R = "Fundo" },
                    new { P = PlanViewPlane.ViewDepthPlane, R = "Profundidade" },
                };
                foreach (var pl in planos)
                {
                    var plano = pl.P; // captura por iteracao
                    L.Add(new Linha
                    {
                        Rotulo = pl.R,
                        Chave = "faixa:" + plano.ToString(),
                        Dica = "Deslocamento do plano na faixa de vista (+ = sobe)",
                        Valor = () => _ValorFaixa(vp, plano),
                        Aplicar = pes => _AplicarFaixa(vp, plano, pes)
                    });
                }
            }
            return L;
        }

        /// <summary>
        /// Feet to metres with two decimals; 10 ft gives "3.05 m".
        /// </summary>
        static string M(double pes) => (pes * 0.3048).ToString("0.00") + " m";

        /// <summary>
        /// Signed metres with a typographic minus; −0.5 ft gives "−0.15 m", and zero shows as
        /// "+0.00 m".
        /// </summary>
        static string _Delta(double pes) =>
            (pes >= 0 ? "+" : "−") + Math.Abs(pes * 0.3048).ToString("0.00") + " m";

        static double _Face(BoundingBoxXYZ b, int eixo, bool max, Transform refOrig)
        {
            // coordenada {min,max} no eixo pedido, EXPRESSA no referencial
            // original (refOrig); sem ele, no referencial da propria caixa
            Transform t = null;
            // A box whose transform cannot be read is treated as untransformed.
            try { t = b.Transform; } catch { }
            t = t ?? Transform.Identity;
            // For eixo 0 and max, the point is (Max.X, mid Y, mid Z) in box coordinates; OfPoint
            // moves it to model space and the dot with the reference basis gives its position on
            // that axis, so boxes with different transforms are compared along the same axis.
            double x = eixo == 0 ? (max ? b.Max.X : b.Min.X) : (b.Min.X + b.Max.X) / 2;
            double y = eixo == 1 ? (max ? b.Max.Y : b.Min.Y) : (b.Min.Y + b.Max.Y) / 2;
            double z = eixo == 2 ? (max ? b.Max.Z : b.Min.Z) : (b.Min.Z + b.Max.Z) / 2;
            var p = t.OfPoint(new XYZ(x, y, z));
            var th = refOrig ?? t;
            XYZ basis = (eixo == 0 ? th.BasisX : eixo == 1 ? th.BasisY : th.BasisZ);
            return p.DotProduct(basis);
        }

        double _DeltaFace(BoundingBoxXYZ agora, int eixo, bool max, bool aoLongoDoEixo = false)
        {
            var ori = _caixaOriginal;
            if (ori == null || agora == null) return 0;
            Transform t0 = null;
            try { t0 = ori.Transform; } catch { }
            // aoLongoDoEixo: mede o deslocamento no sentido do eixo, sem
            // inverter o sinal da face minima.
            double d = _Face(agora, eixo, max, t0) - _Face(ori, eixo, max, t0);
            // Minimum faces are negated so outward growth reads positive: if Min.X goes from 0 to
            // −1 ft, d is −1 and the result is +1. With aoLongoDoEixo a raised minimum reads
            // positive instead. Returns 0 when either box is missing.
            return max || aoLongoDoEixo ? d : -d;
        }

        string _ValorCorte(ViewSection vs, string alca)
        {
            try
            {
                var cb = vs.CropBox;
                var ori = _caixaOriginal;
                if (alca == "Linha")
                {
                    // posicao real da linha: Origin vs Origin ORIGINAL capturado
                    if (_origemOriginal == null) return null;
                    var n = vs.ViewDirection.Normalize().Negate(); // mesma conjugacao do ajuste
                    // Projects the origin's movement on the direction opposite to ViewDirection; a
                    // 0.5 ft move that way shows "+0.15 m · para dentro".
                    double d = (vs.Origin - _origemOriginal).DotProduct(n);
                    return _Delta(d) + " · para dentro";
                }
                // Depth uses the far-clip offset when the parameter exists, else the crop box
                // depth along its own Z; 10 ft reads "fundo 3.05 m".
                if (alca == "Profundidade")
                {
                    // dimensao absoluta junto do Delta quando ha ORIGINAL
                    double cur = _FarClip(vs) ?? (cb.Max.Z - cb.Min.Z);
                    string abs = "fundo " + M(cur);
                    if (!_farClipOriginal.HasValue) return abs;
                    return _Delta(cur - _farClipOriginal.Value) + " · " + abs;
                }
                // Topo and Base rows show the crop height (Y extent), side rows the width (X
                // extent), so Esquerda and Direita share the same dimension text.
                string dims = (alca == "Topo" || alca == "Base")
                    ? "altura " + M(cb.Max.Y - cb.Min.Y)
                    : "largura " + M(cb.Max.X - cb.Min.X);
                if (ori == null) return dims;
                // Topo is the max Y face, Base is measured along Y so raising it reads positive,
                // Esquerda is the min X face and any other label is the max X face.
                return _Delta(alca == "Topo" ? _DeltaFace(cb, 1, true)
                    : alca == "Base" ? _DeltaFace(cb, 1, false, true)
                    : alca == "Esquerda" ? _DeltaFace(cb, 0, false)
                    : _DeltaFace(cb, 0, true)) + " · " + dims;
            }
            catch { return null; }
        }

        string _Valor3D(View3D v3, string alca)
        {
            try
            {
                var sb = v3.GetSectionBox();
                var ori = _caixaOriginal;
                // Labels map to box faces: Topo/Base on Z, N/S on Y, L/O on X, with N and L taken
                // as max faces and S and O as min faces; dimensions come from the current box's
                // own extents.
                string dim = alca == "Topo" || alca == "Base"
                    ? "altura " + M(sb.Max.Z - sb.Min.Z)
                    : alca == "N" || alca == "S"
                        ? "N–S " + M(sb.Max.Y - sb.Min.Y)
                        : "L–O " + M(sb.Max.X - sb.Min.X);
                if (ori == null) return dim;
                bool aoLongoZ = alca == "Topo" || alca == "Base";
                bool aoLongoY = alca == "N" || alca == "S";
                // medir a projecao nos eixos do ORIGINAL
                int eixo = aoLongoZ ? 2 : (aoLongoY ? 1 : 0);
                // Deltas go through _DeltaFace on the original box's axes, so a current box with
                // another transform is still compared on the starting axis.
                return _Delta(aoLongoZ
                    ? (alca == "Topo" ? _DeltaFace(sb, eixo, true) : _DeltaFace(sb, eixo, false, true))
                    : (alca == "N" || alca == "L" ? _DeltaFace(sb, eixo, true) : _DeltaFace(sb, eixo, false)))
                    + " · " + dim;
            }
            catch { return null; }
        }

        // Planta: medidas do RECORTE (largura x altura) e deslocamento da
        // borda em relacao ao original.
        string _ValorRecortePlanta(ViewPlan vp, string borda)
        {
            try
            {
                var cb = vp.CropBox;
                var ori = _caixaOriginal;
                // Plan crop size as width × height; a 20 by 10 ft crop reads "6.10 m × 3.05 m".
                string dim = M(cb.Max.X - cb.Min.X) + " × " + M(cb.Max.Y - cb.Min.Y);
                if (ori == null) return dim;
                // Superior is the max Y face, and any name other than Esquerda, Direita or
                // Superior is treated as the min Y face.
                return _Delta(borda == "Esquerda" ? _DeltaFace(cb, 0, false)
                    : borda == "Direita" ? _DeltaFace(cb, 0, true)
                    : borda == "Superior" ? _DeltaFace(cb, 1, true)
                    : _DeltaFace(cb, 1, false)) + " · " + dim;
            }
            catch { return null; }
        }

        // FarClip (recorte distante) da vista de corte; null = sem parametro
        static double? _FarClip(ViewSection vs)
        {
            try
            {
                var p = vs.get_Parameter((BuiltInParameter)(-1005104)); // deslocamento do recorte distante
                // A missing parameter gives null rather than zero, so callers can tell a view
                // without far clip from a zero offset.
                return p == null ? null : p.AsDouble();
            }
            catch { return null; }
        }

        // Offset de um plano do view range das PLANTAS, em metros com sinal.
        static string _ValorFaixa(ViewPlan vp, PlanViewPlane plano)
        {
            try
            {
                // Offset of the plane from its associated level; −1.2 ft shows "−0.37 m".
                double pes = vp.GetViewRange().GetOffset(plano);
                const double FT = 0.3048;
                string s = pes >= 0 ? "+" : "−";
                double m = Math.Abs(pes * FT);
                return s + m.ToString("0.00") + " m";
            }
            catch { return null; }
        }

        /// <summary>
        /// Asks AjusteVista for the handles of the current box on every call, so results follow the
        /// latest crop or section box; other views, inactive boxes or errors give an empty list.
        /// </summary>
        List<AlcaAjuste> _AlcasAtuais()
        {
            var vs = _vista as ViewSection;
            var v3 = _vista as View3D;
            try
            {
                if (vs != null && vs.CropBoxActive)
                    return AjusteVista.AlcasCorte(vs.CropBox, vs.ViewDirection, 100.0, 100.0);
                if (v3 != null && v3.IsSectionBoxActive)
                {
                    var ori = v3.GetOrientation();
                    return AjusteVista.AlcasCaixa3D(v3.GetSectionBox(), ori.ForwardDirection, ori.UpDirection, 100.0, 100.0);
                }
            }
            catch (Exception ex) { DiagVistas.Erro("PainelAjusteAmpliado._AlcasAtuais", ex); }
            return new List<AlcaAjuste>();
        }

        string _AplicarAlcaFresca(string rotulo, double pes)
        {
            // re-enumera a lista ANTES de aplicar: a caixa pode ter mudado
            // depois que as alcas foram montadas.
            AlcaAjuste fresca = null;
            // Matches by label, first match wins; a label absent from the fresh list returns a
            // message instead of applying.
            foreach (var a in _AlcasAtuais())
                if (a.Rotulo == rotulo) { fresca = a; break; }
            if (fresca == null) return "a alca \"" + rotulo + "\" nao existe mais nesta vista.";
            return _AplicarAlca(fresca, pes);
        }

        /// <summary>
        /// Applies one step to a fresh handle: one with VetorMover moves the section's marker
        /// element, otherwise NovaCaixa gives the new crop or section box, or null when it would be
        /// under 1 cm. Each refusal rolls the transaction back, and the view signature is recorded
        /// before and after.
        /// </summary>
        string _AplicarAlca(AlcaAjuste a, double pes)
        {
            if (_doc == null || _vista == null) return "sem vista";
            var vs = _vista as ViewSection;
            var v3 = _vista as View3D;
            // A profundidade do corte nao eh parte do CropBox: eh o parametro
            // do recorte distante, com caminho proprio.
            if (vs != null && a.Rotulo == "Profundidade") return _AplicarProfundidadeCorte(vs, pes);
            try
            {
                // assinatura da vista antes e depois do ajuste
                if (v3 != null) AssinaturaVista.Registrar(_doc, v3, "AJUSTE +/- ANTES (" + a.Rotulo + ")");
                if (vs != null) AssinaturaVista.RegistrarCorte(_doc, vs, "AJUSTE +/- ANTES (" + a.Rotulo + ")");

                using (var t = new Transaction(_doc, "RaltaTix — Ajustar " + a.Rotulo.ToLowerInvariant()))
                {
                    t.Start();
                    bool movido = false;
                    if (a.VetorMover != null)
                    {
                        // Without a marker the transaction is rolled back before returning, so
                        // nothing partial is kept.
                        var markId = MarcadorDoCorte(_doc, vs);
                        if (markId == null) { t.RollBack(); return "nao achei o marcador deste corte no projeto."; }
                        ElementTransformUtils.MoveElement(_doc, markId, a.VetorMover(pes));
                        movido = true;
                    }
                    else
                    {
                        var nova = a.NovaCaixa(pes);
                        if (nova == null) { t.RollBack(); return "a caixa ficaria com menos de 1 cm."; }
                        if (vs != null) { vs.CropBox = nova; movido = true; }
                        else if (v3 != null) { v3.SetSectionBox(nova); movido = true; }
                    }
                    // Regeneration failure is ignored and the change is still committed; when
                    // nothing was moved the transaction is rolled back with a message.
                    if (movido)
                    {
                        try { _doc.Regenerate(); } catch { }
                        t.Commit();
                    }
                    else { t.RollBack(); return "tipo de vista sem ajuste."; }
                }

                if (v3 != null) AssinaturaVista.Registrar(_doc, v3, "AJUSTE +/- DEPOIS (" + a.Rotulo + ")");
                if (vs != null) AssinaturaVista.RegistrarCorte(_doc, vs, "AJUSTE +/- DEPOIS (" + a.Rotulo + ")");

                DiagVistas.Log("[ajuste +/-] " + a.Rotulo + " "
                    + AjusteVista.Metros(pes, true) + " em \"" + _vista.Name + "\"");
                return null;
            }
            catch (Exception ex)
            {
                DiagVistas.Erro("PainelAjusteAmpliado._AplicarAlca", ex);
                // Errors are logged and turned into the text shown in the row; an exception with a
                // blank message falls back to its type name.
                return string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message.Trim();
            }
        }

        // Elemento marcador do corte (ou da elevacao), usado para deslocar
        // a linha com ElementTransformUtils.MoveElement. null = nao achado.
        internal static ElementId MarcadorDoCorte(Document doc, ViewSection vs)
        {
            if (doc == null || vs == null) return null;
            // Elevacao: o marcador eh o ElevationMarker, com lookup dedicado.
            if (ElevacaoRevitCV.EhElevacao(vs))
            {
                // Elevations use the dedicated lookup; not finding one returns null without
                // falling through to the name scan.
                var em = ElevacaoRevitCV.MarcadorDaElevacao(doc, vs.Id);
                if (em == null) return null;
                return em.Id;
            }
            try
            {
                // Other sections are found by scanning viewer elements and comparing VIEW_NAME
                // with the view name, ordinal and case-sensitive; the first match wins and
                // elements that fail to read the parameter are skipped.
                foreach (var el in new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Viewers).WhereElementIsNotElementType())
                {
                    try
                    {
                        var p = el.get_Parameter(BuiltInParameter.VIEW_NAME);
                        if (p != null && string.Equals(p.AsString(), vs.Name, StringComparison.Ordinal))
                            return el.Id;
                    }
                    catch { /* marcador sem esse param: segue */ }
                }
            }
            catch (Exception ex) { DiagVistas.Erro("MarcadorDoCorte", ex); }
            return null;
        }

        // Profundidade (alcance da vista em corte/elevacao) = parametro do
        // recorte distante da vista. Liga o recorte distante se estiver
        // desligado.
        string _AplicarProfundidadeCorte(ViewSection vs, double pes)
        {
            try
            {
                var p = vs.get_Parameter((BuiltInParameter)(-1005104)); // deslocamento do recorte distante
                // Refusals return before any transaction starts, so nothing is opened for a
                // missing or read-only parameter.
                if (p == null) return "esta vista nao expoe o recorte distante.";
                if (p.IsReadOnly) return "o modelo de vista controla o recorte distante desta vista.";
                double novo = p.AsDouble() + pes;
                // The minimum depth is 1 cm in feet (0.01 × 3.2808 ≈ 0.0328 ft); a 0.02 ft depth
                // with a −1 cm step is refused.
                if (novo < (0.01 * 3.280839895013123)) return "a profundidade ficaria com menos de 1 cm.";
                using (var t = new Transaction(_doc, "RaltaTix — Ajustar profundidade do corte"))
                {
                    t.Start();
                    try
                    {
                        var fp = vs.get_Parameter((BuiltInParameter)(-1005110)); // recorte distante ativo
                        // Switches the far-clip flag on only when it reads 0 and is writable; a
                        // failure here is ignored and the offset is still set.
                        if (fp != null && !fp.IsReadOnly && fp.AsInteger() == 0) fp.Set(1);
                    }
                    catch { }
                    p.Set(novo);
                    try { _doc.Regenerate(); } catch { }
                    t.Commit();
                }
                DiagVistas.Log("[ajuste +/-] Profundidade (recorte distante) "
                    + AjusteVista.Metros(pes, true) + " -> " + AjusteVista.Metros(novo, true) + " em \"" + ((View)vs).Name + "\"");
                return null;
            }
            catch (Exception ex)
            {
                DiagVistas.Erro("PainelAjusteAmpliado._AplicarProfundidadeCorte", ex);
                return string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message.Trim();
            }
        }

        // Ajuste de recorte de PLANTA: desloca a borda pedida no plano da
        // vista (+ = para fora) e regrava a caixa de recorte, preservando
        // o Transform.
        string _AplicarRecortePlanta(ViewPlan vp, string borda, double pes)
        {
            if (_doc == null) return "sem vista";
            try
            {
                var cb = vp.CropBox;
                double minX = cb.Min.X, minY = cb.Min.Y, maxX = cb.Max.X, maxY = cb.Max.Y;
                // Positive steps move the edge outward: Esquerda lowers minX and Inferior lowers
                // minY, while Direita and Superior raise the max; any other name is treated as
                // Inferior.
                if (borda == "Esquerda") minX -= pes;
                else if (borda == "Direita") maxX += pes;
                else if (borda == "Superior") maxY += pes;
                else minY -= pes;
                // Both sides must stay at least 1 cm (≈0.0328 ft); the check runs before any
                // transaction is opened.
                if (maxX - minX < 0.01 * 3.280839895013123 || maxY - minY < 0.01 * 3.280839895013123)
                    return "o recorte ficaria com menos de 1 cm.";
                var nova = new BoundingBoxXYZ
                {
                    Min = new XYZ(minX, minY, cb.Min.Z),
                    Max = new XYZ(maxX, maxY, cb.Max.Z)
                };
                // The new box keeps the Z extents and the current transform, so only X and Y
                // change in the crop's own coordinates.
                try { nova.Transform = cb.Transform; } catch { }
                using (var t = new Transaction(_doc, "RaltaTix — Ajustar recorte"))
                {
                    t.Start();
                    vp.CropBox = nova;
                    try { _doc.Regenerate(); } catch { }
                    t.Commit();
                }
                DiagVistas.Log("[ajuste +/-] recorte " + borda + " " + AjusteVista.Metros(pes, true) + " em \"" + ((View)vp).Name + "\"");
                return null;
            }
            catch (Exception ex)
            {
                DiagVistas.Erro("PainelAjusteAmpliado._AplicarRecortePlanta", ex);
                return string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message.Trim();
            }
        }

        // Alca de FAIXA Z de planta: desloca o plano no ViewRange
        // (SetOffset) e regrava. Exige Topo >= Plano de corte >= Fundo >=
        // Profundidade; fora disso o SetViewRange estoura e o erro sobe sem
        // commitar.
        string _AplicarFaixa(ViewPlan vp, PlanViewPlane plano, double pes)
        {
            if (_doc == null) return "sem vista";
            try
            {
                // SetViewRange runs inside the transaction; if it throws, the uncommitted
                // transaction is disposed and the offset change is discarded.
                using (var t = new Transaction(_doc, "RaltaTix — Ajustar faixa de vista"))
                {
                    t.Start();
                    var range = vp.GetViewRange();
                    // Offsets add to the current value; a cut plane at 4.0 ft with +0.0328 ft
                    // becomes 4.0328 ft.
                    range.SetOffset(plano, range.GetOffset(plano) + pes);
                    vp.SetViewRange(range); // estoura aqui se a faixa vira invalida
                    try { _doc.Regenerate(); } catch { }
                    t.Commit();
                }
                // avisa o chamador de que a faixa desta planta mudou
                try { AoAjustarFaixa?.Invoke(ElementIdCompat.ValorId(vp.Id)); } catch { }
                DiagVistas.Log("[ajuste +/-] faixa " + plano.ToString() + " "
                    + AjusteVista.Metros(pes, true) + " em \"" + vp.Name + "\"");
                return null;
            }
            catch (Exception ex)
            {
                DiagVistas.Erro("PainelAjusteAmpliado._AplicarFaixa", ex);
                return (string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message.Trim())
                    + "\n\nA faixa exige Topo ≥ Plano de corte ≥ Fundo ≥ Profundidade; "
                    + "ou o modelo de vista controla a faixa.";
            }
        }

        // ---- UI de cada alça ------------------------------------------------

        FrameworkElement _LinhaUI(Linha l)
        {
            // Each row is a three-column grid: label and value text stretch, then the − and +
            // buttons. The value TextBlock is registered in _valores so later refreshes and error
            // messages can find it.
            var g = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            textos.Children.Add(new TextBlock
            {
                Text = l.Rotulo, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(NAVY),
                TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = l.Dica
            });
            var valor = new TextBlock
            {
                FontSize = 10.5, Foreground = new SolidColorBrush(Color.FromRgb(0x4A, 0x56, 0x70)),
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0)
            };
            // A missing or failing Valor leaves the text empty instead of breaking the row.
            try { valor.Text = l.Valor?.Invoke() ?? ""; } catch { valor.Text = ""; }
            _valores.Add(new KeyValuePair<Linha, TextBlock>(l, valor));
            textos.Children.Add(valor);
            Grid.SetColumn(textos, 0);
            g.Children.Add(textos);

            // container sem fundo, so com a linha divisoria embaixo.
            var wrapper = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xEA, 0xED, 0xF4)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(2, 8, 2, 8)
            };
            wrapper.Child = g;

            var menos = _Botao("M 4.5,8 L 11.5,8",
                "− 1 cm");
            var mais = _Botao("M 4.5,8 L 11.5,8 M 8,4.5 L 8,11.5",
                "+ 1 cm");

            mais.Margin = new Thickness(6, 0, 0, 0);
            // Each button gets its own hold state; the sign sets the direction of every step it
            // sends.
            _LigarRepeticao(menos, -1, l, valor);
            _LigarRepeticao(mais, +1, l, valor);
            Grid.SetColumn(menos, 1); g.Children.Add(menos);
            Grid.SetColumn(mais, 2); g.Children.Add(mais);
            return wrapper;
        }

        /// <summary>
        /// The icon path ignores hit testing so presses land on the Border, which owns the mouse
        /// handlers and the capture.
        /// </summary>
        static Border _Botao(string data, string dica)
        {
            var b = new Border
            {
                Width = 32, Height = 32,
                CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xF3, 0xFC)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xDE, 0xF6)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, ToolTip = dica,
                VerticalAlignment = VerticalAlignment.Center
            };
            b.Child = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(data),
                Stroke = new SolidColorBrush(AZUL), StrokeThickness = 1.8,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                Stretch = System.Windows.Media.Stretch.None,
                Width = 16, Height = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            return b;
        }

        /// <summary>Toque = 1 cm. Segurar = repete, primeiro apos 350 ms e
        /// depois com intervalo cada vez menor; o passo acelera a partir do
        /// 7o tick.</summary>
        void _LigarRepeticao(Border btn, int sinal, Linha l, TextBlock valor)
        {
            // 1 cm em pes = 0,01 / 0,3048
            double passoBase = 0.01 / 0.3048 * sinal;
            // State private to this button and shared by the closures below: ticks counts timer
            // ticks of the current hold, acum sums non-live steps, segurando marks a hold in
            // progress, and aplicando stops a tick from starting while a step is still being
            // applied.
            int ticks = 0; double acum = 0; bool segurando = false; bool aplicando = false;
            // Value text before the hold, put back by _Aplicar if the final apply fails.
            string valorAntes = null;
            // Live hold without dispatcher: opened at press and assimilated at release, so the
            // whole hold becomes one undo entry.
            TransactionGroup grupoGesto = null;

            // The first repeat waits 350 ms; later intervals shrink with each tick.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            // ticks 1..6 em velocidade normal; depois rampa suave (+15%/tick)
            double PassoNoTick(int t) => passoBase * Math.Min(6.0, 1.0 + Math.Max(0, t - 6) * 0.15);
            // Steps stay at 1 cm up to tick 6, tick 7 gives 1.15 cm, tick 10 gives 1.6 cm and from
            // tick 40 on it is capped at 6 cm. Live intervals are 99 ms at tick 1, about 65 ms at
            // tick 5 and hit the 40 ms floor at tick 10; non-live ones start at 81 ms and hit 45
            // ms at tick 7.
            double Intervalo(int t, double ini, double piso) =>
                Math.Max(piso, ini * Math.Pow(0.90, t));

            // Declared before the tick handler so the handler can call the release logic assigned
            // further down.
            Action soltar = null;
            timer.Tick += (s, e) =>
            {
                if (!segurando) { timer.Stop(); return; }
                // A tick arriving while a step is still being applied is dropped instead of
                // queued.
                if (aplicando) return;
                // Polling the physical button catches a release that raised no MouseUp, ending the
                // hold through the same path.
                if (Mouse.LeftButton != MouseButtonState.Pressed) { soltar(); return; }
                double pes = PassoNoTick(++ticks);
                if (_aoVivo)
                {
                    timer.Interval = TimeSpan.FromMilliseconds(Intervalo(ticks, 110, 40));
                    aplicando = true;
                    try
                    {
                        // On failure the message replaces the value and repeats stop, but the hold
                        // itself ends only on release.
                        var msg = _AplicarSilencioso(l, pes, valor);
                        if (msg != null) { valor.Text = msg; timer.Stop(); }
                    }
                    finally { aplicando = false; }
                    // If the hold ended while the step was being applied, the timer is stopped
                    // here as well.
                    if (!segurando) timer.Stop();
                }
                else
                {
                    // Non-live holds leave the model untouched and only show the sum; after eight
                    // ticks it is 6 + 1.15 + 1.3 = 8.45 cm, shown as "+0.08 m (segurando)".
                    acum += pes;
                    timer.Interval = TimeSpan.FromMilliseconds(Intervalo(ticks, 90, 45));
                    valor.Text = (acum >= 0 ? "+" : "−")
                        + Math.Abs(acum * 0.3048).ToString("0.00") + " m (segurando)";
                }
            };

            btn.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                if (segurando) return;                     // clique extra: uma por vez
                // Resets the per-hold counters and remembers the shown value in case the final
                // apply fails.
                segurando = true; ticks = 0; acum = 0; valorAntes = valor.Text;
                // Capturing the mouse makes the release arrive here even if the pointer leaves the
                // button; losing capture also ends the hold.
                btn.CaptureMouse();
                btn.Background = new SolidColorBrush(Color.FromRgb(0xD6, 0xE6, 0xFB));
                timer.Interval = TimeSpan.FromMilliseconds(350);
                timer.Start();
                // Live mode applies the first 1 cm at once on press; the timer only adds the
                // repeats.
                if (_aoVivo && _doc != null)
                {
                    // sem despachador: o gesto inteiro (segurar o botao) vira um
                    // unico TransactionGroup, assimilado ao soltar.
                    if (_despachar == null)
                    {
                        try
                        {
                            // If the group cannot start it stays null, and steps are still applied
                            // as separate transactions.
                            grupoGesto = new TransactionGroup(_doc, "RaltaTix — " + l.Rotulo);
                            grupoGesto.Start();
                        }
                        catch (Exception ex) { DiagVistas.Erro("grupoGesto.Start", ex); grupoGesto = null; }
                    }
                    aplicando = true;
                    try
                    {
                        var msg = _AplicarSilencioso(l, passoBase, valor);
                        if (msg != null) valor.Text = msg;
                    }
                    finally { aplicando = false; }
                    if (!segurando) timer.Stop();
                }
            };

            soltar = () =>
            {
                // Guard against a second run: ReleaseMouseCapture below raises LostMouseCapture,
                // which calls soltar again.
                if (!segurando) return;
                segurando = false; timer.Stop();
                btn.ReleaseMouseCapture();
                btn.Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xF3, 0xFC));
                if (_aoVivo)
                {
                    if (_despachar == null)
                    {
                        try { if (grupoGesto != null && grupoGesto.HasStarted()) grupoGesto.Assimilate(); }
                        catch (Exception ex) { DiagVistas.Erro("grupoGesto.Assimilate", ex); }
                    }
                    grupoGesto = null;
                    // o valor mostrado volta pro estado real do Revit
                    AtualizarValores();
                    return;
                }
                double pes = ticks == 0 ? passoBase : acum;   // clique rapido (so toque)
                // Non-live holds apply as a single step: a tap sends 1 cm, a longer hold sends the
                // accumulated sum.
                _Aplicar(l, pes, valor, valorAntes);
            };

            btn.MouseLeftButtonUp += (s, e) => { e.Handled = true; soltar(); };
            btn.LostMouseCapture += (s, e) => soltar();
        }

        // Sem MessageBox: com despachador, o passo vai para ele; sem, aplica
        // direto, atualiza o valor e chama aposAplicar.
        // Retorno: null = aplicado; texto = deu erro (motivo pra mostrar na UI).
        string _AplicarSilencioso(Linha l, double pes, TextBlock valor)
        {
            if (_despachar != null)
            {
                // A dispatched step carries the row's Chave and the step in feet; its text is not
                // refreshed here, but soltar refreshes all rows on release.
                try { return _despachar(new PassoAjuste { Chave = l.Chave, Pes = pes }); }
                catch (Exception ex) { return ex.Message; }
            }
            string erro = null;
            try { erro = l.Aplicar != null ? l.Aplicar(pes) : "sem acao"; }
            catch (Exception ex) { erro = ex.Message; }
            if (erro != null) return erro;

            // After a direct apply the row's own text is refreshed right away, so a live hold
            // shows progress.
            try { valor.Text = l.Valor?.Invoke() ?? ""; } catch { /* ignora */ }
            try { _aposAplicar?.Invoke(); }
            catch (Exception ex) { DiagVistas.Erro("PainelAjusteAmpliado.aposAplicar", ex); }
            return null;
        }

        void _Aplicar(Linha l, double pes, TextBlock valor, string valorAntes)
        {
            // Non-live counterpart with feedback: on failure the old text returns and a dialog on
            // the panel's window says the view was not changed. On success all rows are refreshed,
            // since moving one edge also changes the shared width or height shown on other rows.
            string erro = null;
            try { erro = l.Aplicar != null ? l.Aplicar(pes) : "sem acao"; }
            catch (Exception ex) { erro = ex.Message; }
            if (erro != null)
            {
                valor.Text = valorAntes ?? "";
                try
                {
                    Artemis.FrontEnd.Shared.DialogoAviso.Alerta(System.Windows.Window.GetWindow(Raiz),
                        "Não consegui aplicar \"" + l.Rotulo + "\": " + erro
                        + "\n\nA vista não foi alterada.", "Ajuste não aplicado");
                }
                catch { }
                return;
            }
            AtualizarValores();
            try { _aposAplicar?.Invoke(); }
            catch (Exception ex) { DiagVistas.Erro("PainelAjusteAmpliado.aposAplicar", ex); }
        }

        // Aplica um passo pela chave da alca, sem mexer em controles visuais.
        public string AplicarNoContexto(string chave, double pes)
        {
            // Finds the row by Chave among the rows on display and calls its Aplicar directly,
            // without refreshing texts or calling aposAplicar; null means applied, and an unknown
            // key returns the same message as a vanished handle.
            foreach (var kv in _valores)
                if (kv.Key.Chave == chave)
                {
                    try { return kv.Key.Aplicar != null ? kv.Key.Aplicar(pes) : "sem acao"; }
                    catch (Exception ex) { return string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message.Trim(); }
                }
            return "a alca \"" + chave + "\" nao existe mais nesta vista.";
        }

        // Mostra uma falha no texto da alca indicada.
        public void MostrarErro(string chave, string msg)
        {
            // Writes into the first row with that key; an unknown key is ignored.
            foreach (var kv in _valores)
                if (kv.Key.Chave == chave)
                {
                    try { kv.Value.Text = msg ?? ""; } catch { }
                    break;
                }
        }

        // Tira o painel do pai pra re-adicionar (WPF nao aceita UIElement
        // com parent duplicado). Cobre Panel/ContentControl/Decorator e,
        // sem Parent logico, tambem o pai visual.
        public static void SoltarDoPai(FrameworkElement el)
        {
            if (el == null) return;
            // Prefers the logical parent and falls back to the visual one; a parent of any other
            // kind is left as it is, and the element stays attached.
            var pai = el.Parent ?? System.Windows.Media.VisualTreeHelper.GetParent(el);
            var panel = pai as Panel;
            if (panel != null) { panel.Children.Remove(el); return; }
            var cc = pai as ContentControl;
            if (cc != null && cc.Content == el) { cc.Content = null; return; }
            var dec = pai as Decorator;
            if (dec != null && dec.Child == el) { dec.Child = null; return; }
        }

        // ============================================================
        // Snapshot da geometria original da vista (recorte, origem,
        // recorte distante, caixa de corte 3D e faixa de vista), para
        // poder reaplicar esse estado depois com ReaplicarOriginal.
        // ============================================================
        public static GeometriaOriginalVista CapturarOriginal(View v)
        {
            // Each part is read in its own try, so a failing read leaves only that part empty:
            // null points, null far clip, false flags or missing dictionaries.
            var g = new GeometriaOriginalVista();
            if (v == null) return g;

            // CropBox (todas as views)
            try
            {
                g.CropAtivo = v.CropBoxActive;
                var b = v.CropBox;
                if (b != null)
                {
                    g.CropMin = b.Min;
                    g.CropMax = b.Max;
                    try { g.CropTransform = b.Transform; } catch { }
                }
            }
            catch { }

            // Origin
            try { g.Origem = v.Origin; } catch { }

            // FarClip (só ViewSection)
            if (v is ViewSection vs)
            {
                // Null when the section has no far-clip parameter, which makes ReaplicarOriginal
                // skip that part.
                g.FarClipCorte = _FarClip(vs);
            }

            // SectionBox (só View3D)
            if (v is View3D v3)
            {
                try
                {
                    g.TemSectionBox = v3.IsSectionBoxActive;
                    var sb = v3.GetSectionBox();
                    if (sb != null)
                    {
                        g.SbMin = sb.Min;
                        g.SbMax = sb.Max;
                        try { g.SbTransform = sb.Transform; } catch { }
                    }
                }
                catch { }
            }

            // Faixa de vista (só ViewPlan) — offsets e niveis dos planos
            if (v is ViewPlan vp)
            {
                try
                {
                    var vr = vp.GetViewRange();
                    // Stored per plane: if reading a plane's offset throws, neither dictionary
                    // gets it; if only its level id throws, the offset is kept without a level.
                    g.FaixaOffsets = new Dictionary<PlanViewPlane, double>();
                    g.FaixaNiveis = new Dictionary<PlanViewPlane, ElementId>();
                    foreach (var plano in new[] {
                        PlanViewPlane.TopClipPlane, PlanViewPlane.CutPlane,
                        PlanViewPlane.BottomClipPlane, PlanViewPlane.ViewDepthPlane })
                    {
                        try
                        {
                            g.FaixaOffsets[plano] = vr.GetOffset(plano);
                            g.FaixaNiveis[plano] = vr.GetLevelId(plano);
                        }
                        catch { }
                    }
                }
                catch { }
            }

            return g;
        }

        // ============================================================
        // Reaplica o snapshot original na view dentro de uma unica
        // Transaction.
        // ============================================================
        public static void ReaplicarOriginal(Document doc, View v, GeometriaOriginalVista g)
        {
            // Null inputs do nothing. Each part is restored in its own try inside one transaction,
            // so a failing part is logged while the others are still applied and committed
            // together as one undo step.
            if (doc == null || v == null || g == null) return;

            using (var t = new Transaction(doc, "RaltaTix — Cancelar ajuste ao vivo"))
            {
                t.Start();

                // Origin
                try
                {
                    if (g.Origem != null)
                    {
                        // The origin is restored by moving the marker by the difference, skipping
                        // differences under 1e-9 ft; when no marker is found the view's own id is
                        // moved.
                        var delta = g.Origem - v.Origin;
                        var markId = MarcadorDoCorte(doc, v as ViewSection) ?? v.Id;
                        if (delta.GetLength() > 1e-9)
                            ElementTransformUtils.MoveElement(doc, markId, delta);
                    }
                }
                catch (Exception ex) { DiagVistas.Erro("ReaplicarOriginal.Origin", ex); }

                // FarClip (corte)
                try
                {
                    if (v is ViewSection vs && g.FarClipCorte.HasValue)
                    {
                        var p = vs.get_Parameter((BuiltInParameter)(-1005104)); // deslocamento do recorte distante
                        if (p != null && !p.IsReadOnly) p.Set(g.FarClipCorte.Value);
                    }
                }
                catch (Exception ex) { DiagVistas.Erro("ReaplicarOriginal.FarClip", ex); }

                // Faixa de vista (planta)
                try
                {
                    if (v is ViewPlan vp && g.FaixaOffsets != null)
                    {
                        var vr = vp.GetViewRange();
                        foreach (var kv in g.FaixaOffsets)
                        {
                            // Level ids are set before offsets because an offset is measured from
                            // its plane's level; a stored invalid id keeps the current level.
                            if (g.FaixaNiveis != null && g.FaixaNiveis.TryGetValue(kv.Key, out var nivel)
                                && nivel != ElementId.InvalidElementId)
                            {
                                vr.SetLevelId(kv.Key, nivel);
                            }
                            vr.SetOffset(kv.Key, kv.Value);
                        }
                        // The whole range is written once, after every stored plane has been
                        // updated.
                        vp.SetViewRange(vr);
                    }
                }
                catch (Exception ex) { DiagVistas.Erro("ReaplicarOriginal.Faixa", ex); }

                // CropBox
                try
                {
                    if (g.CropMin != null && g.CropMax != null)
                    {
                        // Reuses the captured points and transform, then restores the crop flag
                        // after the box so the box is set even when cropping ends up off.
                        var cb = new BoundingBoxXYZ { Min = g.CropMin, Max = g.CropMax };
                        if (g.CropTransform != null)
                        {
                            try { cb.Transform = g.CropTransform; } catch { }
                        }
                        v.CropBox = cb;
                        v.CropBoxActive = g.CropAtivo;
                    }
                }
                catch (Exception ex) { DiagVistas.Erro("ReaplicarOriginal.CropBox", ex); }

                // SectionBox (3D)
                try
                {
                    if (v is View3D v3 && g.SbMin != null && g.SbMax != null)
                    {
                        var sb = new BoundingBoxXYZ { Min = g.SbMin, Max = g.SbMax };
                        if (g.SbTransform != null)
                        {
                            try { sb.Transform = g.SbTransform; } catch { }
                        }
                        v3.SetSectionBox(sb);
                        v3.IsSectionBoxActive = g.TemSectionBox;
                    }
                }
                catch (Exception ex) { DiagVistas.Erro("ReaplicarOriginal.SectionBox", ex); }

                try { doc.Regenerate(); } catch { }
                t.Commit();
            }
        }

        /// <summary>
        /// Re-reads every row from the model; a failing Valor keeps the previous text.
        /// </summary>
        public void AtualizarValores()
        {
            foreach (var kv in _valores)
            {
                try { kv.Value.Text = kv.Key.Valor?.Invoke() ?? ""; } catch { }
            }
        }

        /// <summary>
        /// One adjustable row: Rotulo and Dica are shown, Valor returns the display text (null
        /// shown as empty), and Aplicar takes a step in feet and returns null on success or a
        /// reason to show.
        /// </summary>
        public sealed class Linha
        {
            public string Rotulo; public string Dica;
            public string Chave;  // rotulo sem normalizacao --- despacho (PassoAjuste.Chave)
            public Func<string> Valor;
            public Func<double, string> Aplicar;
        }
    }
}
