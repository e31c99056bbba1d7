/*
 * Builds and runs a borderless WPF dialog that edits one view type's link rules, which are an
 * ordered list of conditions plus a fallback "para o resto" row, and shows a live preview of what
 * those rules decide for each link in the open model. Editar creates a Sessao, which clones the
 * incoming rules, builds the window and its rows, and then hands the window to the replaceable
 * MostrarModal hook. Every edit writes directly into the clone, then either rebuilds all rows
 * through _Reconstruir or only refreshes the preview through _AtualizarPrevia. Only Concluir fills
 * Resultado, through RegrasVinculosVista.Compactar; Cancelar or any other way of closing leaves it
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;
using DB = Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Preferencias
{
    /// <summary>
    /// Editor das REGRAS de vínculos de uma vista, por tipo (planta / corte /
    /// elevação / vista 3D...). Diálogo personalizado (sem decoração), pintado
    /// com ArtemisTheme: janela transparente, faixa superior sólida na cor do
    /// tema, corpo com rolagem só no meio e rodapé com os botões.
    ///
    /// Trabalha sobre um CLONE das regras: o chamador recebe o resultado em
    /// <see cref="Editar"/> e só então grava no preset.
    /// </summary>
    internal static class VinculosVistaDialog
    {
        // Regras no dialeto do preset; null = cancelou.
        public static RegrasVinculos Editar(Window dono, Entrada e)
        {
            // A missing Entrada returns null, the same value a cancel produces, and no window is
            // built.
            if (e == null) return null;
            // The Sessao constructor already builds the whole window, including its rows and the
            // Owner assignment, so the centering below acts on a finished window.
            var s = new Sessao(dono, e);
            // Sem dono, a janela se centra sobre o Revit.
            if (dono == null)
            {
                // Centering on Revit runs only without an owner, and any exception it throws is
                // swallowed. The window then keeps the CenterScreen startup location that
                // _MontarJanela set for the no-owner case.
                try { RevitWindowCentering.CentralizarNoRevit(s.Janela); }
                catch { /* cai no ShowDialog normal */ }
            }
            // MostrarModal defaults to ShowDialog and blocks until the window closes, so Resultado
            // is read after Concluir or Cancelar has run. A non-blocking replacement would get
            // whatever Resultado holds at that moment, which is null until Concluir.
            MostrarModal(s.Janela);
            return s.Resultado;
        }

        // Sessão sem dono, para quem monta e mostra a janela por conta própria.
        internal static Sessao MontarParaRig(Entrada e)
        {
            // No owner is given here, so the window starts at CenterScreen and no Revit centering
            // is tried. The caller shows the window itself and reads Resultado or calls Ler.
            return new Sessao(null, e);
        }

        // Vínculos Revit (prefixo "r|") e importações CAD (prefixo "c|") do
        // modelo, sem repetir nomes dentro de cada grupo.
        internal static System.Collections.Generic.List<ItemVinculo> ItensDoModelo(DB.Document doc)
        {
            // A missing document gives null rather than an empty list. The preview relies on that
            // difference to tell "Nenhum modelo aberto" (null) from "Nenhum vínculo neste modelo"
            // (empty).
            if (doc == null) return null;
            var l = new System.Collections.Generic.List<ItemVinculo>();
            // The key is prefixed by kind and compared case-insensitively. A Revit link and a CAD
            // import with the same name both appear, while two placements of "Estrutura.rvt"
            // collapse into the first one found, which keeps that instance's Id.
            var vistos = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Any failure while collecting is swallowed, and the items gathered so far are still
            // sorted and returned. The sort key is 0 for Revit items not ending in ".ifc", 1 for
            // Revit items ending in ".ifc" and 2 for CAD items, with ties broken by name.
            try
            {
                // Revit link instances, including those whose name ends in ".ifc", are marked Rvt
                // = true. The sort and the preview icon separate the ".ifc" ones from the rest
                // later.
                foreach (var el in new DB.FilteredElementCollector(doc).OfClass(typeof(DB.RevitLinkInstance)))
                {
                    string nome = VinculosRevit.NomeDoVinculo(doc, el);
                    if (!vistos.Add("r|" + nome)) continue;
                    l.Add(new ItemVinculo { Id = DB.ElementIdCompat.ValorId(el.Id), Rvt = true, Nome = nome });
                }
                // Import instances are marked Rvt = false, and the type combo and preview treat
                // them as CAD.
                foreach (var el in new DB.FilteredElementCollector(doc).OfClass(typeof(DB.ImportInstance)))
                {
                    string nome = VinculosRevit.NomeDoVinculo(doc, el);
                    if (!vistos.Add("c|" + nome)) continue;
                    l.Add(new ItemVinculo { Id = DB.ElementIdCompat.ValorId(el.Id), Rvt = false, Nome = nome });
                }
            }
            catch { }
            // Revit primeiro, depois IFC, por fim CAD; dentro de cada grupo, por nome
            return l.OrderBy(it => it.Rvt ? ((it.Nome ?? "").EndsWith(".ifc",
                        System.StringComparison.OrdinalIgnoreCase) ? 1 : 0) : 2)
                    .ThenBy(it => it.Nome, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Thin pass-through that exposes VinculosRevit.ModeloControla from this class without
        /// adding any logic.
        /// </summary>
        internal static void ModeloControlaVinculos(DB.Document doc, string nomeModelo, out bool rvt, out bool cad)
        {
            VinculosRevit.ModeloControla(doc, nomeModelo, out rvt, out cad);
        }

        // Como a janela é mostrada; por padrão, modal.
        internal static Action<Window> MostrarModal = w => w.ShowDialog();

        // Dados de entrada do editor.
        internal sealed class Entrada
        {
            /// <summary>
            /// View type key. It is passed to Eh3D, Decidir, FabricaPura and Compactar, so it
            /// shapes the columns, the preview and the stored result.
            /// </summary>
            public string Tipo;
            /// <summary>
            /// Shown in the header after "Vínculos – ".
            /// </summary>
            public string Rotulo;
            /// <summary>
            /// Rules to edit. Sessao clones them, and null starts the editor from an empty
            /// RegrasVinculos.
            /// </summary>
            public RegrasVinculos Regras;
            /// <summary>
            /// Used by "Restaurar padrão". When it is null, RegrasVinculosVista.FabricaPura(Tipo)
            /// supplies the defaults.
            /// </summary>
            public RegrasVinculos Padrao;
            /// <summary>
            /// Links of the open model that feed the preview. Null and an empty list show different
            /// messages.
            /// </summary>
            public List<ItemVinculo> NoModelo;
            /// <summary>
            /// Together with a 3D view type, this makes TextoInfo non-empty, which adds the info
            /// icon to the header.
            /// </summary>
            public bool ModeloControla;
            /// <summary>
            /// Passed to TextoInfo alongside ModeloControla.
            /// </summary>
            public bool ModeloControlaCad;

            /// <summary>
            /// Read once in the Sessao constructor into _d3. It decides whether the transparency
            /// column exists in every grid row.
            /// </summary>
            public bool Eh3D => RegrasVinculosVista.Eh3D(Tipo);
        }

        // Sessão do editor. O estado é a própria RegrasVinculos (Condicoes +
        // Resto); as linhas são RECRIADAS ao mudar algo, lidas ao confirmar
        // (Ler()). A prévia mostra, para cada vínculo do modelo aberto, o que a
        // regra decidiria e o n.º da condição que o pegou.
        internal sealed class Sessao
        {
            // Largura do card inteiro (moldura do diálogo, rodapé, janela) — fixa.
            private const double LARG = 780;

            /// <summary>
            /// Fixed column widths. Each row grid has a star name column, two COL_MARCA columns
            /// (visible, halftone), a COL_PCT column only in 3D, and a COL_X column for the delete
            /// button or the condition badge.
            /// </summary>
            private const double COL_MARCA = 78;
            private const double COL_PCT   = 96;
            private const double COL_X     = 34;
            /// <summary>
            /// Each condition row is this 44-high grid inside a Border with a 1-pixel bottom rule,
            /// so a laid-out row measures 45. That is the fallback height IndiceAlvo uses.
            /// </summary>
            private const double H_LINHA   = 44;   // altura fixa das linhas de dados
            /// <summary>
            /// Height of the column header row and of every preview row.
            /// </summary>
            private const double H_PREVIA  = 30;
            /// <summary>
            /// Beyond this height the preview list scrolls inside its own ScrollViewer instead of
            /// stretching the card.
            /// </summary>
            private const double MAX_PREVIA = 240;
            /// <summary>
            /// Private drag format used by the row handles. Drag handlers ignore data without it,
            /// and its payload is the source condition index as an int.
            /// </summary>
            private const string FORMATO_ARRASTE = "RaltaTix.VinculoCondicao";

            /// <summary>
            /// Path geometries given to Geometry.Parse. G_CHECK marks "yes" cells in the preview,
            /// and G_X draws each condition's delete button.
            /// </summary>
            private const string G_CHECK = "M2.4,6.4 L5,9 L9.8,3.4";
            private const string G_X = "M2.5,2.5 L9.5,9.5 M9.5,2.5 L2.5,9.5";
            /// <summary>
            /// G_RVT, G_IFC and G_DWG are chosen per preview row by the link's kind and name.
            /// </summary>
            private const string G_RVT = "M3.5,1.8 H10.5 A1,1 0 0 1 11.5,2.8 V12.8 H2.5 V2.8 A1,1 0 0 1 3.5,1.8 Z M5,5 H6 M8,5 H9 M5,7.6 H6 M8,7.6 H9 M6,12.8 V10.4 H8 V12.8";
            private const string G_IFC = "M7,1.6 L12,4.2 V9.8 L7,12.4 L2,9.8 V4.2 Z M2,4.2 L7,6.8 L12,4.2 M7,6.8 V12.4";
            private const string G_DWG = "M3.2,1.8 H8.4 L11,4.4 V12.2 H3.2 Z M8.2,1.9 V4.6 H10.9 M5,8.6 L6.6,7 L8,8.4 L9.2,7.4";

            /// <summary>
            /// Built once in the constructor. Editar shows it, or the caller of MontarParaRig shows
            /// it.
            /// </summary>
            public readonly Window Janela;
            /// <summary>
            /// Null until Concluir stores the compacted rules. Cancelar sets it back to null.
            /// </summary>
            public RegrasVinculos Resultado;

            private readonly Entrada _e;
            /// <summary>
            /// Working rules. Every row handler mutates this object or its conditions directly, and
            /// the field is readonly, so RestaurarPadrao replaces its contents instead of the
            /// object.
            /// </summary>
            private readonly RegrasVinculos _r;
            private readonly bool _d3;              // vista 3D: coluna de transparência
            private StackPanel _linhas;             // container das condições
            private StackPanel _previa;             // container da prévia
            /// <summary>
            /// Index of the condition whose handle is pressed. -1 means no drag is pending, and the
            /// value is cleared on button release and after DoDragDrop returns.
            /// </summary>
            private int _arrastandoDe = -1;
            /// <summary>
            /// Press position in _linhas coordinates, compared against the system minimum drag
            /// distances before a drag starts.
            /// </summary>
            private Point _arrastePartida;
            /// <summary>
            /// Holder whose Child is replaced with a fresh "para o resto" row on every rebuild.
            /// </summary>
            private Border _resto;                  // container da linha "para o resto"

            public Sessao(Window dono, Entrada e)
            {
                _e = e;
                _d3 = e.Eh3D;
                // Edits go to the object returned by Clonar rather than to e.Regras. A null Regras
                // starts from a new empty RegrasVinculos.
                _r = (e.Regras ?? new RegrasVinculos()).Clonar();
                // Built last because _MontarJanela reads _e and _d3, and its final _Reconstruir
                // needs _r.
                Janela = _MontarJanela(dono);
            }

            // Casca da janela: transparente + Border raiz com raio 14 e sombra,
            // Clip que acompanha o raio no SizeChanged. Cabeçalho, corpo com
            // rolagem só no meio, rodapé [Restaurar padrão] … [Cancelar][Concluir],
            // altura máxima pelo espaço útil da tela.
            private Window _MontarJanela(Window dono)
            {
                // The width is LARG plus 20 because the root border has a 10-unit margin on each
                // side, which leaves room for the drop shadow inside the transparent window. The
                // height follows the content up to the MaxHeight set later.
                var win = new Window
                {
                    Width = LARG + 20, SizeToContent = SizeToContent.Height,
                    WindowStyle = WindowStyle.None, AllowsTransparency = true,
                    Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false, UseLayoutRounding = true,
                    WindowStartupLocation = dono != null
                        ? WindowStartupLocation.CenterOwner
                        : WindowStartupLocation.CenterScreen
                };
                // An exception while assigning the owner is swallowed.
                if (dono != null) { try { win.Owner = dono; } catch { } }
                // The text rendering settings and the font fallback list are set on the window, so
                // every descendant inherits them.
                TextOptions.SetTextFormattingMode(win, TextFormattingMode.Display);
                TextOptions.SetTextRenderingMode(win, TextRenderingMode.ClearType);
                win.SetValue(TextElement.FontFamilyProperty,
                             new FontFamily("Segoe UI Variable Display, Segoe UI, Arial"));

                // Moldura com raio 14 e sombra difusa de card; Clip acompanha o raio.
                var raiz = new Border
                {
                    Width = LARG,
                    Background = ArtemisTheme.FundoJanelaBrush,
                    BorderBrush = ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(14),
                    Margin = new Thickness(10),
                    Effect = new DropShadowEffect
                    {
                        Color = Colors.Black, BlurRadius = 18, ShadowDepth = 2, Opacity = 0.30
                    }
                };
                // The clip is rebuilt on each size change to the current size with radius 14. This
                // lets the square-cornered header and footer backgrounds be cut to the rounded
                // frame.
                raiz.SizeChanged += (s, a) => raiz.Clip = new RectangleGeometry(
                    new Rect(0, 0, raiz.ActualWidth, raiz.ActualHeight), 14, 14);

                // Three rows: header and footer are Auto, and the body is Star. When MaxHeight
                // caps the window, only the star row shrinks, so the header and footer stay
                // visible and the body's ScrollViewer takes up the overflow.
                var raizGrid = new Grid();
                raizGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });       // cabeçalho
                raizGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // corpo
                raizGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });       // rodapé

                // ---- cabeçalho sólido, arrastável ----------------------
                var cab = new Border
                {
                    Background = ArtemisTheme.CabecalhoBrush,
                    BorderBrush = ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(22, 14, 18, 13)
                };
                var cabDock = new DockPanel { LastChildFill = true };
                // The icon is added first and _Info docks it right, so the title TextBlock fills
                // the remaining space. It appears only when TextoInfo returns non-empty text.
                if (TextoInfo(_e.ModeloControla, _e.ModeloControlaCad, _d3).Length > 0)
                    cabDock.Children.Add(_Info());
                cabDock.Children.Add(new TextBlock
                {
                    Text = "Vínculos – " + _e.Rotulo,
                    FontSize = 15, FontWeight = FontWeights.Bold,
                    Foreground = ArtemisTheme.TextoCabecalhoBrush,
                    VerticalAlignment = VerticalAlignment.Center
                });
                cab.Child = cabDock;
                // With WindowStyle.None there is no title bar, so pressing the header drags the
                // window. Exceptions from DragMove are swallowed.
                cab.MouseLeftButtonDown += (s, a) => { try { win.DragMove(); } catch { } };
                Grid.SetRow(cab, 0);
                raizGrid.Children.Add(cab);

                // ---- corpo com rolagem só no meio -----------------------
                var corpo = new Border
                {
                    Padding = new Thickness(18, 14, 18, 14),
                    Child = _Tabela()
                };
                // Not focusable, so Tab skips the scroller itself. Horizontal scrolling is
                // disabled so the body width follows the fixed card width.
                var scroll = new ScrollViewer
                {
                    Content = corpo, Focusable = false,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                };
                Grid.SetRow(scroll, 1);
                raizGrid.Children.Add(scroll);

                // ---- rodapé: [Restaurar padrão] ………… [Cancelar] [Concluir] ----
                var rodape = _Rodape(win);
                Grid.SetRow(rodape, 2);
                raizGrid.Children.Add(rodape);

                raiz.Child = raizGrid;
                win.Content = raiz;

                // Altura máxima pela altura útil da tela onde a janela mora.
                win.SourceInitialized += (s, a) =>
                {
                    // The usable height comes from the owner's monitor when there is an owner,
                    // otherwise from this window's own. By SourceInitialized the window already
                    // has a handle.
                    double util = _AlturaUtilDip(dono ?? win);
                    // NaN, infinity (no handle or an error) and values under 200 DIP leave
                    // MaxHeight unset, so the window just sizes to its content.
                    if (!double.IsNaN(util) && !double.IsInfinity(util) && util >= 200)
                        win.MaxHeight = util;
                };

                // Enter/Esc no Preview para pegar o foco dos controles internos.
                win.PreviewKeyDown += (s, a) =>
                {
                    // An open combo dropdown takes precedence, so Esc closes that list and Enter
                    // picks its item instead of closing the dialog.
                    bool lista = _ListaAberta();
                    if (a.Key == Key.Escape)
                    {
                        // Esc with no open list is consumed and cancels the dialog, even when
                        // focus is inside a text field.
                        if (lista) return; // Esc fecha a lista do combo
                        a.Handled = true;
                        _Cancelar(win);
                        return;
                    }
                    if (a.Key == Key.Enter)
                    {
                        // Foco num botão: o próprio botão responde ao Enter.
                        if (lista || ((Keyboard.FocusedElement as DependencyObject) is Button)) return;
                        a.Handled = true;
                        // Enter anywhere else, including inside the name and percentage fields,
                        // concludes with the current rules.
                        _Concluir(win);
                    }
                };

                // First fill of condition rows, the rest row and the preview. It must come after
                // _Tabela, which creates _linhas, _resto and _previa.
                _Reconstruir();
                return win;
            }

            private bool _ListaAberta()
            {
                // Null before _Tabela has run. Otherwise the visual tree of all condition rows is
                // walked on each key press to find an open dropdown.
                if (_linhas == null) return false;
                foreach (var cmb in _Descendentes<ComboBox>(_linhas))
                    if (cmb.IsDropDownOpen) return true;
                return false;
            }

            // Altura útil do monitor da janela de referência, em DIPs; sem
            // handle (ou em erro) = +infinito.
            private static double _AlturaUtilDip(Window referencia)
            {
                try
                {
                    // Converts the monitor's working-area height from device pixels to DIPs with
                    // the window's device-to-DIP vertical scale. For example, a 1040-pixel working
                    // height at 150% scaling gives 1040 × (1/1.5) ≈ 693 DIP.
                    IntPtr handle = new WindowInteropHelper(referencia).Handle;
                    // A window without a handle returns +infinity, which the SourceInitialized
                    // check rejects.
                    if (handle == IntPtr.Zero) return double.PositiveInfinity;
                    var area = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
                    var fonte = PresentationSource.FromVisual(referencia);
                    double escala = fonte != null && fonte.CompositionTarget != null
                        ? fonte.CompositionTarget.TransformFromDevice.M22 : 1.0;
                    return area.Height * escala;
                }
                catch { return double.PositiveInfinity; }
            }

            // Ícone de informação no cabeçalho, com a explicação na dica.
            private FrameworkElement _Info()
            {
                // The tooltip shows the same TextoInfo text that decided whether this icon exists.
                var dica = new ToolTip
                {
                    Content = TextoInfo(_e.ModeloControla, _e.ModeloControlaCad, _d3),
                    Background = ArtemisTheme.SidebarBrush,
                    Foreground = ArtemisTheme.TextoSobreAcentoBrush,
                    BorderThickness = new Thickness(0),
                    FontSize = 11,
                    Padding = new Thickness(11, 7, 11, 7)
                };
                var info = new Border
                {
                    Width = 24, Height = 24, Background = Brushes.Transparent,
                    Cursor = Cursors.Help, VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = dica
                };
                info.Child = new Path
                {
                    Data = Geometry.Parse("M7,1.4 A5.6,5.6 0 1 1 6.99,1.4 Z M7,6.3 V10 M7,4.2 V4.25"),
                    Stroke = ArtemisTheme.FaixaTintaBrush, StrokeThickness = 1.5,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    Stretch = Stretch.None, Width = 14, Height = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The tooltip appears after 200 ms instead of the default delay.
                ToolTipService.SetInitialShowDelay(info, 200);
                AutomationProperties.SetAutomationId(info, "vinc.info");
                // Docked right so the header title takes the remaining width.
                DockPanel.SetDock(info, Dock.Right);
                return info;
            }

            /// <summary>
            /// Returns the message only when the view template controls Revit links in a 3D view.
            /// Every other combination gives an empty string, which the header reads as "no info
            /// icon".
            /// </summary>
            internal static string TextoInfo(bool rvt, bool cad, bool d3)
            {
                if (rvt && d3)
                    return "O modelo de vista controla os vínculos Revit: a Transparência não vale.";
                return "";
            }

            // Grade comum às linhas: nome | visível | meio-tom | [%] | X
            private Grid _Grade(double altura)
            {
                // Every row (column header, conditions, rest, preview) uses this grid with the
                // same margins and column widths, so their columns line up vertically.
                var g = new Grid { Height = altura, Margin = new Thickness(14, 0, 10, 0) };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(COL_MARCA) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(COL_MARCA) });
                // The transparency column exists only in 3D, which shifts the last column from
                // index 3 to 4. _ColX follows that shift.
                if (_d3)
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(COL_PCT) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(COL_X) });
                return g;
            }

            private int _ColX => _d3 ? 4 : 3;

            /// <summary>
            /// Column 0 content keeps its own alignment. Content in the fixed columns is centered
            /// both ways.
            /// </summary>
            private static void _Em(Grid g, UIElement e, int col)
            {
                Grid.SetColumn(e, col);
                var fe = e as FrameworkElement;
                if (fe != null && col > 0)
                {
                    fe.HorizontalAlignment = HorizontalAlignment.Center;
                    fe.VerticalAlignment = VerticalAlignment.Center;
                }
                g.Children.Add(e);
            }

            /// <summary>
            /// Draws separator rules from the border color. The default is a bottom rule only, and
            /// the preview passes baixo = false for its last row.
            /// </summary>
            private static Border _Fio(Border b, bool cima = false, bool baixo = true)
            {
                b.BorderBrush = ArtemisTheme.BordaBrush;
                b.BorderThickness = new Thickness(0, cima ? 1 : 0, 0, baixo ? 1 : 0);
                return b;
            }

            // Card das condições: cabeçalho, condições numeradas, "+ Nova
            // condição", linha do resto e a prévia do modelo aberto.
            private Border _Tabela()
            {
                // Card holding the conditions, the rest row and the preview. The clip below
                // follows its 12-radius corners the same way the root does.
                var cartao = new Border
                {
                    Background = ArtemisTheme.FundoCardBrush,
                    BorderBrush = ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12)
                };
                cartao.SizeChanged += (s, a) => cartao.Clip = new RectangleGeometry(
                    new Rect(0, 0, cartao.ActualWidth, cartao.ActualHeight), 12, 12);

                var box0 = new StackPanel();

                Func<string, TextBlock> rotulo = t => new TextBlock
                {
                    Text = t, FontSize = 9.5, FontWeight = FontWeights.Bold,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The column header row uses the shorter preview height. The transparency label
                // exists only in 3D, matching _Grade.
                var cabecalho = _Grade(H_PREVIA);
                _Em(cabecalho, rotulo("CONDIÇÕES"), 0);
                _Em(cabecalho, rotulo("VISÍVEL"), 1);
                _Em(cabecalho, rotulo("MEIO-TOM"), 2);
                if (_d3) _Em(cabecalho, rotulo("TRANSPARÊNCIA"), 3);
                box0.Children.Add(_Fio(new Border { Child = cabecalho }, false, true));

                // The transparent background makes the whole panel hit-testable, so drops between
                // rows reach these handlers.
                _linhas = new StackPanel { AllowDrop = true, Background = Brushes.Transparent };
                AutomationProperties.SetAutomationId(_linhas, "vinc.condicoes");
                // Only drags carrying FORMATO_ARRASTE are accepted as Move. Any other data is left
                // unhandled.
                _linhas.PreviewDragOver += (s, a) =>
                {
                    if (!a.Data.GetDataPresent(FORMATO_ARRASTE)) return;
                    a.Effects = DragDropEffects.Move;
                    a.Handled = true;
                };
                _linhas.PreviewDrop += (s, a) =>
                {
                    if (!a.Data.GetDataPresent(FORMATO_ARRASTE)) return;
                    a.Handled = true;
                    // The payload is the index captured at drag start. The target index comes from
                    // the drop point's Y, translated by IndiceAlvo.
                    int de = (int)a.Data.GetData(FORMATO_ARRASTE);
                    MoverCondicao(de, IndiceAlvo(a.GetPosition(_linhas).Y));
                };
                box0.Children.Add(_linhas);

                var novaCond = new Button
                {
                    Content = "+ Nova condição",
                    FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.AcaoLinkBrush,
                    Cursor = Cursors.Hand, Height = 26,
                    Padding = new Thickness(11, 0, 11, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Template = _TemplateTracejado()
                };
                // Adds a condition through NovaCondicao, which also rebuilds the rows and focuses
                // a field in the new row.
                novaCond.Click += (s, a) => NovaCondicao();
                AutomationProperties.SetAutomationId(novaCond, "vinc.nova");
                box0.Children.Add(_Fio(new Border
                { Height = 40, Padding = new Thickness(14, 0, 10, 0), Child = novaCond },
                    false, true));

                // Kept in a field so _Reconstruir can swap its Child without rebuilding the card.
                _resto = new Border { Background = ArtemisTheme.FundoSecaoSutilBrush };
                box0.Children.Add(_Fio(_resto, false, true));

                box0.Children.Add(new Border
                {
                    Height = 26, Background = ArtemisTheme.FundoSecaoSutilBrush,
                    Padding = new Thickness(14, 0, 14, 0),
                    BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = rotulo("NO MODELO ABERTO")
                });

                _previa = new StackPanel();
                AutomationProperties.SetAutomationId(_previa, "vinc.previa");
                // MaxHeight caps the preview at MAX_PREVIA. The thin scrollbar template replaces
                // the default only when it parsed, otherwise the standard template stays.
                var scrollPrevia = new ScrollViewer
                {
                    Content = _previa, MaxHeight = MAX_PREVIA, Focusable = false,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                };
                { var fina = _TemplateRolagemFina(); if (fina != null) scrollPrevia.Template = fina; }
                AutomationProperties.SetAutomationId(scrollPrevia, "vinc.previa.rolagem");
                box0.Children.Add(scrollPrevia);

                cartao.Child = box0;
                return cartao;
            }

            private void _Reconstruir()
            {
                // All condition rows are discarded and recreated. Each row's handlers therefore
                // capture the current index and the current CondicaoVinculo, which keeps delete,
                // drag and numbering correct after a move or removal.
                _linhas.Children.Clear();
                for (int i = 0; i < _r.Condicoes.Count; i++)
                    _linhas.Children.Add(_LinhaCondicao(i));
                // The rest row is recreated too, because its halftone and transparency cells
                // depend on its visibility.
                _resto.Child = _LinhaResto();
                _AtualizarPrevia();
            }

            // Linha de uma condição: alça, número, tipo, "nome contém" + campo,
            // marcas de visível/meio-tom, transparência (3D) e X.
            private UIElement _LinhaCondicao(int i)
            {
                // The live condition object from _r. Every control in this row writes directly
                // into it.
                var c = _r.Condicoes[i];
                // Automation ids are 1-based, like the number shown in the row's badge.
                string aid = "vinc.cond." + (i + 1);
                var grade = _Grade(H_LINHA);

                var dock = new DockPanel { LastChildFill = true, VerticalAlignment = VerticalAlignment.Center };
                dock.Children.Add(_Alca(i));
                dock.Children.Add(new Border
                {
                    Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                    Margin = new Thickness(8, 0, 8, 0),
                    Background = ArtemisTheme.NavAtivoFundoBrush,
                    BorderBrush = ArtemisTheme.InputBordaBrush,
                    BorderThickness = new Thickness(1),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = (i + 1).ToString(), FontSize = 10.5, FontWeight = FontWeights.Bold,
                        Foreground = ArtemisTheme.AcaoLinkBrush,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                });

                var cmb = new ComboBox();
                // Shared styling from PreferenciasPage, then sizes specific to this row.
                PreferenciasPage._EstilizarCombo(cmb);
                cmb.Width = 118;
                cmb.Height = 28;
                cmb.FontSize = 11.5;
                foreach (var op in new[]
                {
                    Tuple.Create("todos", "Todos"),
                    Tuple.Create("rvt", "Revit/IFC"),
                    Tuple.Create("cad", "CAD")
                })
                    cmb.Items.Add(new ComboBoxItem { Content = op.Item2, Tag = op.Item1, FontSize = 11.5 });
                // The stored type is normalized before matching the items' Tags. If the normalized
                // value matches no Tag, the combo starts with nothing selected.
                string tipo = RegrasVinculosVista.NormalizarTipo(c.Tipo);
                foreach (ComboBoxItem it in cmb.Items)
                {
                    if ((string)it.Tag == tipo) { cmb.SelectedItem = it; break; }
                }
                // Attached after the initial selection, so building the row never triggers it. A
                // user change writes c.Tipo and defers the rebuild with BeginInvoke, so the combo
                // is not removed from the tree while its own event is still running.
                cmb.SelectionChanged += (s, a) =>
                {
                    var sel = cmb.SelectedItem as ComboBoxItem;
                    if (sel == null) return;
                    c.Tipo = (string)sel.Tag;
                    Janela.Dispatcher.BeginInvoke(new Action(_Reconstruir));
                };
                AutomationProperties.SetAutomationId(cmb, aid + ".tipo");
                dock.Children.Add(cmb);
                dock.Children.Add(new TextBlock
                {
                    Text = "nome contém", FontSize = 11.5,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 8, 0)
                });
                // Text field bound to c.Texto. It refreshes only the preview, so typing never
                // rebuilds the row.
                dock.Children.Add(_CampoTexto(c, i));
                _Em(grade, dock, 0);

                var vis = _Marca(c.Visivel, aid + ".vis");
                // Toggling visibility rebuilds because this row's halftone and transparency cells
                // depend on c.Visivel.
                _AoMarcar(vis, on => { c.Visivel = on; _Reconstruir(); });
                _Em(grade, vis, 1);

                // A hidden condition shows a dash instead of a halftone checkbox, so halftone
                // cannot be edited while the condition is hidden.
                if (c.Visivel)
                {
                    var ht = _Marca(c.MeioTom, aid + ".ht");
                    // Halftone changes affect no other cell of the row, so only the preview is
                    // refreshed.
                    _AoMarcar(ht, on => { c.MeioTom = on; _AtualizarPrevia(); });
                    _Em(grade, ht, 2);
                }
                else
                {
                    _Em(grade, _Traco(), 2);
                }

                if (_d3)
                {
                    if (!c.Visivel || RegrasVinculosVista.NormalizarTipo(c.Tipo) == "cad")
                        _Em(grade, _Traco(), 3);
                    else
                        _Em(grade, _CampoPct(c, aid + ".pct"), 3);
                }

                var apagar = new Button
                {
                    Width = 24, Height = 24, Cursor = Cursors.Hand, ToolTip = null,
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    Content = new Path
                    {
                        Data = Geometry.Parse(G_X),
                        Stroke = ArtemisTheme.TextoDicaBrush, StrokeThickness = 1.5,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                        Stretch = Stretch.None, Width = 12, Height = 12
                    }
                };
                apagar.Template = _TemplateIcone();
                // Captures this row's index. Rows are rebuilt after every delete, so the captured
                // index stays current.
                int capI = i;
                apagar.Click += (s, a) => ApagarCondicao(capI);
                AutomationProperties.SetAutomationId(apagar, aid + ".x");
                // The delete button sits in the last column, which is 3 or 4 depending on _d3.
                _Em(grade, apagar, _ColX);

                // The transparent background makes the whole row hit-testable. The bottom rule
                // separates it from the next row.
                var linha = _Fio(new Border { Child = grade, Background = Brushes.Transparent }, false, true);
                AutomationProperties.SetAutomationId(linha, aid);
                return linha;
            }

            private UIElement _LinhaResto()
            {
                // The fallback rule from _r. It is edited like a condition but has no type, name,
                // handle or delete button.
                var resto = _r.Resto;
                var grade = _Grade(H_LINHA);
                _Em(grade, new TextBlock
                {
                    Text = "Para o resto", FontSize = 12, FontWeight = FontWeights.Bold,
                    Foreground = ArtemisTheme.TextoTituloBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(18, 0, 0, 0)
                }, 0);

                var vis = _Marca(resto.Visivel, "vinc.resto.vis");
                // Toggling the rest's visibility rebuilds so its halftone and transparency cells
                // appear or become dashes.
                _AoMarcar(vis, on => { resto.Visivel = on; _Reconstruir(); });
                _Em(grade, vis, 1);

                if (resto.Visivel)
                {
                    var ht = _Marca(resto.MeioTom, "vinc.resto.ht");
                    _AoMarcar(ht, on => { resto.MeioTom = on; _AtualizarPrevia(); });
                    _Em(grade, ht, 2);
                }
                else
                {
                    _Em(grade, _Traco(), 2);
                }

                // In 3D the rest row gets a percentage field when visible and a dash when hidden.
                // It has no type check because it has no type.
                if (_d3)
                    _Em(grade, resto.Visivel ? _CampoPct(resto, "vinc.resto.pct") : _Traco(), 3);
                // Returns the bare grid. The _resto border around it supplies the background and
                // the bottom rule.
                return grade;
            }

            // Campo "nome contém" com texto de dica quando vazio.
            private System.Windows.UIElement _CampoTexto(CondicaoVinculo c, int i)
            {
                // Caps the field at 220 wide so the type combo and label keep their space in the
                // dock.
                var grid = new Grid { Height = 28, VerticalAlignment = VerticalAlignment.Center };
                grid.ColumnDefinitions.Add(new ColumnDefinition
                    { Width = new GridLength(1, GridUnitType.Star), MaxWidth = 220 });
                var campo = new TextBox
                {
                    Text = c.Texto ?? "",
                    FontSize = 11.5, VerticalContentAlignment = VerticalAlignment.Center,
                    Foreground = ArtemisTheme.InputTextoBrush, CaretBrush = ArtemisTheme.InputTextoBrush,
                    Background = ArtemisTheme.InputFundoBrush, BorderBrush = ArtemisTheme.InputBordaBrush,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(7, 0, 7, 0),
                };
                campo.Template = _TemplateCampo();
                // The placeholder is overlaid on the TextBox and is not hit-testable, so clicks
                // reach the field. It shows only while the text is empty.
                var ph = new TextBlock
                {
                    Text = "todos", FontSize = 11.5,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0),
                    Visibility = string.IsNullOrEmpty(c.Texto) ? Visibility.Visible : Visibility.Collapsed
                };
                // Each keystroke stores the text, with null as "", toggles the placeholder and
                // refreshes the preview. It does not rebuild, because a rebuild would replace this
                // TextBox and lose the caret.
                campo.TextChanged += (s, a) =>
                {
                    c.Texto = campo.Text ?? "";
                    ph.Visibility = string.IsNullOrEmpty(campo.Text)
                        ? Visibility.Visible : Visibility.Collapsed;
                    _AtualizarPrevia();
                };

                AutomationProperties.SetAutomationId(campo, "vinc.cond." + (i + 1) + ".nome");
                grid.Children.Add(campo);
                grid.Children.Add(ph);
                return grid;
            }

            // Campo de transparência (%): vazio = sem transparência.
            private UIElement _CampoPct(CondicaoVinculo c, string aid)
            {
                var moldura = new Border
                {
                    Width = 62, Height = 28, CornerRadius = new CornerRadius(8),
                    Background = ArtemisTheme.InputFundoBrush,
                    BorderBrush = ArtemisTheme.InputBordaBrush,
                    BorderThickness = new Thickness(1)
                };
                var pilha = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Starts from the stored value, or empty when there is none. Empty means no
                // transparency.
                var campo = new TextBox
                {
                    Text = c.Transparencia.HasValue ? c.Transparencia.Value.ToString() : "",
                    MinWidth = 14, FontSize = 11.5,
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Foreground = ArtemisTheme.InputTextoBrush, CaretBrush = ArtemisTheme.InputTextoBrush,
                    HorizontalContentAlignment = HorizontalAlignment.Right,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(0)
                };
                var pct = new TextBlock
                {
                    Text = "%", FontSize = 10.5,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    Margin = new Thickness(3, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Visibility = c.Transparencia.HasValue ? Visibility.Visible : Visibility.Collapsed
                };

                // Ao sair do campo, normaliza o texto para o valor lido.
                Action confirmar = () =>
                {
                    // On focus loss the text is parsed again and rewritten in the form of the
                    // parsed value. When LerPercentual returns no value, the field is emptied and
                    // the "%" sign hidden.
                    c.Transparencia = RegrasVinculosVista.LerPercentual(campo.Text);
                    string normal = c.Transparencia.HasValue ? c.Transparencia.Value.ToString() : "";
                    // Text is set only when it differs, because setting it raises TextChanged,
                    // which parses and refreshes the preview again.
                    if (campo.Text != normal) campo.Text = normal;
                    pct.Visibility = c.Transparencia.HasValue ? Visibility.Visible : Visibility.Collapsed;
                    _AtualizarPrevia();
                };
                // While typing, each change is parsed into c.Transparencia and the preview
                // refreshed. The "%" sign follows whether the text is non-blank, so it can show
                // before the text parses; confirmar aligns it on focus loss.
                campo.TextChanged += (s, a) =>
                {
                    c.Transparencia = RegrasVinculosVista.LerPercentual(campo.Text);
                    pct.Visibility = string.IsNullOrWhiteSpace(campo.Text)
                        ? Visibility.Collapsed : Visibility.Visible;
                    _AtualizarPrevia();
                };
                campo.LostFocus += (s, a) => confirmar();
                // Shared helper applied so focusing the field selects its content.
                PreferenciasPage._SelecionarAoFocar(campo);
                AutomationProperties.SetAutomationId(campo, aid);

                pilha.Children.Add(campo);
                pilha.Children.Add(pct);
                moldura.Child = pilha;
                // The field is narrow (MinWidth 14) inside a 62-wide frame, so a press anywhere on
                // the frame moves focus into it.
                moldura.MouseLeftButtonDown += (s, a) =>
                {
                    campo.Focus();
                    a.Handled = true;
                };
                return moldura;
            }

            // Aplica a mudança fora do evento do checkbox (as linhas podem ser recriadas).
            private void _AoMarcar(CheckBox cb, Action<bool> aplicar)
            {
                // The state is read at once, but the change is applied later through the
                // dispatcher. The applied action may call _Reconstruir, which removes this
                // CheckBox while its Checked or Unchecked event is still being raised.
                RoutedEventHandler h = (s, a) =>
                {
                    bool on = cb.IsChecked.GetValueOrDefault();
                    Janela.Dispatcher.BeginInvoke(new Action(() => aplicar(on)));
                };
                // Checked and Unchecked share the handler, and IsChecked null counts as false.
                cb.Checked += h;
                cb.Unchecked += h;
            }

            private static TextBlock _Traco()
            {
                return new TextBlock
                {
                    Text = "–", FontSize = 13,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    Opacity = 0.7,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }

            private static CheckBox _Marca(bool marcado, string aid)
            {
                // The template is built as XAML text with theme colors spliced in. Checked swaps
                // the box to the primary color and shows the check path.
                var cb = new CheckBox { IsChecked = marcado, Cursor = Cursors.Hand, Focusable = true };
                string xaml =
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='CheckBox'>" +
                    "<Border x:Name='bd' Width='17' Height='17' CornerRadius='5' BorderThickness='1.5' Background='" + ArtemisTheme.InputFundoHex + "' BorderBrush='" + ArtemisTheme.InputBordaHex + "'>" +
                    "<Path x:Name='ck' Data='M2.4,6.4 L5,9 L9.8,3.4' Stroke='" + ArtemisTheme.TextoSobreAcentoHex + "' StrokeThickness='2' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' Stretch='None' Width='12' Height='12' HorizontalAlignment='Center' VerticalAlignment='Center' Margin='0,0,0,0' Visibility='Collapsed'/>" +
                    "</Border><ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'>" +
                    "<Setter TargetName='bd' Property='Background' Value='" + ArtemisTheme.BotaoPrimarioHex + "'/>" +
                    "<Setter TargetName='bd' Property='BorderBrush' Value='" + ArtemisTheme.BotaoPrimarioHex + "'/>" +
                    "<Setter TargetName='ck' Property='Visibility' Value='Visible'/>" +
                    "</Trigger></ControlTemplate.Triggers></ControlTemplate>";
                // If parsing fails, the CheckBox keeps its default template but still works and
                // keeps its automation id.
                try { cb.Template = (ControlTemplate)XamlReader.Parse(xaml); } catch { }
                AutomationProperties.SetAutomationId(cb, aid);
                return cb;
            }

            private static ControlTemplate _TemplateRolagemFina()
            {
                // Keeps the PART_ScrollContentPresenter and PART_VerticalScrollBar names that
                // ScrollViewer looks for, and binds the bar to ScrollableHeight, ViewportHeight
                // and VerticalOffset. It has no horizontal bar; the preview disables horizontal
                // scrolling. Returns null if parsing fails.
                string xaml =
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ScrollViewer'>" +
                    "<Grid Background='{TemplateBinding Background}'>" +
                    "<ScrollContentPresenter x:Name='PART_ScrollContentPresenter' CanContentScroll='{TemplateBinding CanContentScroll}' Content='{TemplateBinding Content}' ContentTemplate='{TemplateBinding ContentTemplate}'/>" +
                    "<ScrollBar x:Name='PART_VerticalScrollBar' Orientation='Vertical' Width='5' MinWidth='5' Margin='0,3,3,3' HorizontalAlignment='Right' Cursor='Arrow' Maximum='{TemplateBinding ScrollableHeight}' ViewportSize='{TemplateBinding ViewportHeight}' Value='{Binding VerticalOffset, Mode=OneWay, RelativeSource={RelativeSource TemplatedParent}}' Visibility='{TemplateBinding ComputedVerticalScrollBarVisibility}'>" +
                    "<ScrollBar.Template><ControlTemplate TargetType='ScrollBar'><Border CornerRadius='3' Background='" + ArtemisTheme.BordaSutilHex + "'>" +
                    "<Track x:Name='PART_Track' IsDirectionReversed='True'><Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='Thumb'>" +
                    "<Border CornerRadius='3' MinHeight='24' Background='" + ArtemisTheme.InputBordaHex + "'/>" +
                    "</ControlTemplate></Thumb.Template></Thumb></Track.Thumb></Track></Border></ControlTemplate></ScrollBar.Template></ScrollBar></Grid></ControlTemplate>";
                try { return (ControlTemplate)XamlReader.Parse(xaml); }
                catch { return null; }
            }

            private static ControlTemplate _TemplateCampo()
            {
                try
                {
                    // Rounded TextBox template. PART_ContentHost is the named part where TextBox
                    // places its editable text. Returns null if parsing fails.
                    return (ControlTemplate)XamlReader.Parse(
                        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='TextBox'>" +
                        "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='8'>" +
                        "<ScrollViewer x:Name='PART_ContentHost' VerticalAlignment='Center' Focusable='False' HorizontalScrollBarVisibility='Hidden' VerticalScrollBarVisibility='Hidden'/>" +
                        "</Border></ControlTemplate>");
                }
                catch { return null; }
            }

            private static ControlTemplate _TemplateTracejado()
            {
                // Dashed-outline button template with a hover veil on top. The veil is not
                // hit-testable, so clicks still reach the button. Returns null if parsing fails.
                string xaml =
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Grid>" +
                    "<Rectangle x:Name='bd' RadiusX='8' RadiusY='8' Stroke='" + ArtemisTheme.InputBordaHex + "' StrokeThickness='1' StrokeDashArray='3 2' Fill='Transparent'/>" +
                    "<Border Padding='{TemplateBinding Padding}' TextElement.Foreground='{TemplateBinding Foreground}'><ContentPresenter VerticalAlignment='Center'/></Border>" +
                    "<Border x:Name='veu' CornerRadius='8' Background='#14000000' Opacity='0' IsHitTestVisible='False'/>" +
                    "</Grid><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='veu' Property='Opacity' Value='1'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";
                try { return (ControlTemplate)XamlReader.Parse(xaml); }
                catch { return null; }
            }

            private static ControlTemplate _TemplateIcone()
            {
                try
                {
                    // Bare icon button template with a rounded hover veil behind the content.
                    // Returns null if parsing fails.
                    return (ControlTemplate)XamlReader.Parse(
                        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Grid>" +
                        "<Border x:Name='veu' CornerRadius='5' Background='#14000000' Opacity='0'/>" +
                        "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                        "</Grid><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='veu' Property='Opacity' Value='1'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
                }
                catch { return null; }
            }

            // Alça (6 pontos) à esquerda de cada condição — arrasta a linha
            // para reordenar.
            private Border _Alca(int idx)
            {
                // Three rows of two dots. Each 2.3 dot is offset by 1.15, half its size, so its
                // center lands on the listed coordinates.
                var pontos = new Canvas { Width = 10, Height = 14 };
                foreach (double y in new[] { 3.0, 7.0, 11.0 })
                {
                    foreach (double x in new[] { 2.6, 7.4 })
                    {
                        var p = new Ellipse { Width = 2.3, Height = 2.3, Fill = ArtemisTheme.InputBordaBrush };
                        Canvas.SetLeft(p, x - 1.15);
                        Canvas.SetTop(p, y - 1.15);
                        pontos.Children.Add(p);
                    }
                }
                var alca = new Border
                {
                    Child = pontos, Background = Brushes.Transparent,
                    Cursor = Cursors.SizeAll, VerticalAlignment = VerticalAlignment.Center
                };
                alca.PreviewMouseLeftButtonDown += (s, a) =>
                {
                    // The press is marked handled and only records the row index and start point.
                    // The drag itself starts in the move handler.
                    a.Handled = true;
                    _arrastandoDe = idx;
                    _arrastePartida = a.GetPosition(_linhas);
                };
                alca.PreviewMouseMove += (s, a) =>
                {
                    // Acts only while a press recorded here is pending and the left button is
                    // still down.
                    if (_arrastandoDe < 0 || a.LeftButton != MouseButtonState.Pressed) return;
                    var pos = a.GetPosition(_linhas);
                    // A drag starts only after the pointer moves past the system minimum drag
                    // distance on at least one axis, so a simple click on the handle never starts
                    // one.
                    if (Math.Abs(pos.Y - _arrastePartida.Y) < SystemParameters.MinimumVerticalDragDistance &&
                        Math.Abs(pos.X - _arrastePartida.X) < SystemParameters.MinimumHorizontalDragDistance)
                        return;
                    // The row is looked up by index in case the panel has fewer children than
                    // expected. It is faded during the drag.
                    UIElement linha = idx < _linhas.Children.Count ? _linhas.Children[idx] : null;
                    try
                    {
                        if (linha != null) linha.Opacity = 0.55;
                        // DoDragDrop blocks until drop or cancel, and the drop handler on _linhas
                        // may rebuild the rows before it returns. The finally block then restores
                        // the old row's opacity and clears the pending index either way.
                        DragDrop.DoDragDrop(alca, new DataObject(FORMATO_ARRASTE, _arrastandoDe), DragDropEffects.Move);
                    }
                    finally
                    {
                        if (linha != null) linha.Opacity = 1;
                        _arrastandoDe = -1;
                    }
                };
                // Releasing without dragging clears the pending index.
                alca.PreviewMouseLeftButtonUp += (s, a) => _arrastandoDe = -1;
                return alca;
            }

            // Índice de destino pela altura y dentro de _linhas (meio de cada linha).
            internal int IndiceAlvo(double y)
            {
                // Walks the rows, accumulating their heights, and returns the first row whose
                // vertical midpoint lies below y. For example, with 45-high rows, y = 60 passes
                // row 0's midpoint of 22.5, then lies before row 1's midpoint of 67.5, giving 1.
                double topo = 0;
                for (int i = 0; i < _linhas.Children.Count; i++)
                {
                    var fe = _linhas.Children[i] as FrameworkElement;
                    if (fe == null) continue;
                    // Rows not yet laid out count as 45, the height of a laid-out condition row.
                    double h = fe.ActualHeight > 0 ? fe.ActualHeight : 45;
                    if (y < topo + h / 2) return i;
                    topo += h;
                }
                // A y past every midpoint targets the position after the last condition.
                return _r.Condicoes.Count;
            }

            internal void MoverCondicao(int de, int para)
            {
                // Mover reports whether the list changed, and only then are the rows rebuilt.
                if (RegrasVinculosVista.Mover(_r.Condicoes, de, para))
                    _Reconstruir();
            }

            internal void NovaCondicao()
            {
                // The new condition comes from RegrasVinculosVista.NovaCondicao(_r), is appended
                // to the end and rebuilt into a row like every other.
                _r.Condicoes.Add(RegrasVinculosVista.NovaCondicao(_r));
                _Reconstruir();
                try
                {
                    // Finds the first TextBox in the visual tree of the last row. Focus is
                    // deferred through the dispatcher, and any error here is swallowed, so adding
                    // still succeeds.
                    var tb = _Descendentes<TextBox>(_linhas.Children[_linhas.Children.Count - 1]).FirstOrDefault();
                    if (tb != null)
                        Janela.Dispatcher.BeginInvoke(new Action(() => { try { tb.Focus(); } catch { } }));
                }
                catch { }
            }

            internal void ApagarCondicao(int i)
            {
                // Out-of-range indexes are ignored without rebuilding.
                if (i < 0 || i >= _r.Condicoes.Count) return;
                _r.Condicoes.RemoveAt(i);
                _Reconstruir();
            }

            // Prévia: o que a regra decide para cada vínculo do modelo aberto.
            private void _AtualizarPrevia()
            {
                // Null while _Tabela has not yet created the panel. Every edit handler and
                // _Reconstruir call this, so the preview is always rebuilt from scratch.
                if (_previa == null) return;
                _previa.Children.Clear();
                var itens = _e.NoModelo;
                // Null and empty item lists show different messages in a fixed 64-high block
                // instead of rows.
                if (itens == null || itens.Count == 0)
                {
                    _previa.Children.Add(new TextBlock
                    {
                        Text = itens == null ? "Nenhum modelo aberto" : "Nenhum vínculo neste modelo",
                        FontSize = 11.5, Foreground = ArtemisTheme.TextoDicaBrush,
                        Height = 64, TextAlignment = TextAlignment.Center,
                        Padding = new Thickness(0, 23, 0, 0)
                    });
                    return;
                }

                // 1-based counter used in the automation ids and to drop the bottom rule on the
                // last row.
                int n = 0;
                foreach (var it in itens)
                {
                    n++;
                    // Decidir evaluates the working rules for this link's name, kind and the view
                    // type. Its Condicao is the number shown in the badge.
                    var dec = RegrasVinculosVista.Decidir(_r, it.Nome, it.Rvt, _e.Tipo);
                    var grade = _Grade(H_PREVIA);

                    var dock = new DockPanel { LastChildFill = true, VerticalAlignment = VerticalAlignment.Center };
                    // Non-Revit items get the DWG icon. Revit items whose trimmed name ends in
                    // ".ifc" (any case) get the IFC icon, and all others get the Revit icon.
                    string icone = !it.Rvt ? G_DWG
                        : (it.Nome ?? "").Trim().EndsWith(".ifc", StringComparison.OrdinalIgnoreCase) ? G_IFC : G_RVT;
                    dock.Children.Add(new Path
                    {
                        Data = Geometry.Parse(icone),
                        Stroke = ArtemisTheme.FaixaTintaBrush, StrokeThickness = 1.4,
                        StrokeLineJoin = PenLineJoin.Round,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                        Stretch = Stretch.None, Width = 15, Height = 15,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 8, 0)
                    });
                    dock.Children.Add(new TextBlock
                    {
                        Text = it.Nome, FontSize = 12,
                        Foreground = ArtemisTheme.InputTextoBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        ToolTip = it.Nome
                    });
                    _Em(grade, dock, 0);
                    _Em(grade, _Resultado(dec.Visivel), 1);
                    // Halftone is shown as yes only when the link is also visible.
                    _Em(grade, _Resultado(dec.Visivel && dec.MeioTom), 2);
                    if (_d3)
                    {
                        TextBlock transp;
                        // Without a decided transparency the cell shows a dash. Otherwise it shows
                        // the value followed by " %".
                        if (!dec.Transparencia.HasValue)
                            transp = _Traco();
                        else
                            transp = new TextBlock
                            {
                                Text = dec.Transparencia.Value + " %",
                                FontSize = 11.5,
                                Foreground = ArtemisTheme.InputTextoBrush
                            };
                        _Em(grade, transp, 3);
                    }
                    // The number of the deciding condition appears in the last column only when
                    // Condicao is above 0. Other values show no badge.
                    if (dec.Condicao > 0)
                    {
                        _Em(grade, new Border
                        {
                            Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                            Background = ArtemisTheme.BordaSutilBrush,
                            Child = new TextBlock
                            {
                                Text = dec.Condicao.ToString(), FontSize = 9.5, FontWeight = FontWeights.Bold,
                                Foreground = ArtemisTheme.FaixaTintaBrush,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        }, _ColX);
                    }

                    // Every row but the last gets a bottom rule. The card's own border closes the
                    // list.
                    var linha = _Fio(new Border { Child = grade }, false, n < itens.Count);
                    AutomationProperties.SetAutomationId(linha, "vinc.previa." + n);
                    // The automation name packs the row as
                    // name|visible|halftone|transparency|condition, with 1/0 flags and "-" for no
                    // transparency. For example: "Estrutura.rvt|1|0|-|2".
                    AutomationProperties.SetName(linha,
                        it.Nome + "|" + (dec.Visivel ? 1 : 0) + "|" + (dec.Visivel && dec.MeioTom ? 1 : 0) + "|" +
                        (dec.Transparencia.HasValue ? dec.Transparencia.Value.ToString() : "-") + "|" +
                        dec.Condicao);
                    _previa.Children.Add(linha);
                }
            }

            private static UIElement _Resultado(bool sim)
            {
                // A "no" result shows a dash. A "yes" result shows the check path.
                if (!sim) return _Traco();
                return new Path
                {
                    Data = Geometry.Parse(G_CHECK),
                    Stroke = ArtemisTheme.FaixaTintaBrush, StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Stretch = Stretch.None, Width = 12, Height = 12
                };
            }

            private Border _Rodape(Window win)
            {
                var rodape = new Border
                {
                    Background = ArtemisTheme.FundoRodapeBrush,
                    BorderBrush = ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(18, 10, 18, 10)
                };
                // LastChildFill is false, so no button stretches. Concluir is added before
                // Cancelar with both docked right, which places Cancelar to the left of Concluir,
                // while Restaurar stays at the left edge.
                var dock = new DockPanel { LastChildFill = false };
                var restaurar = _Botao("Restaurar padrão", 0);
                var cancelar = _Botao("Cancelar", 1);
                var concluir = _Botao("Concluir", 2);
                restaurar.Margin = new Thickness(-10, 0, 0, 0);
                cancelar.Margin = new Thickness(0, 0, 8, 0);
                DockPanel.SetDock(restaurar, Dock.Left);
                DockPanel.SetDock(concluir, Dock.Right);
                DockPanel.SetDock(cancelar, Dock.Right);
                // Restore, cancel and conclude go through the same methods the keyboard handler
                // and automation use.
                restaurar.Click += (s, a) => RestaurarPadrao();
                cancelar.Click += (s, a) => _Cancelar(win);
                concluir.Click += (s, a) => _Concluir(win);
                AutomationProperties.SetAutomationId(restaurar, "vinc.restaurar");
                AutomationProperties.SetAutomationId(cancelar, "vinc.cancelar");
                AutomationProperties.SetAutomationId(concluir, "vinc.concluir");
                dock.Children.Add(restaurar);
                dock.Children.Add(concluir);
                dock.Children.Add(cancelar);
                rodape.Child = dock;
                return rodape;
            }

            // tipo: 0 = link, 1 = secundário, 2 = primário.
            private static Button _Botao(string texto, int tipo)
            {
                // Padding, background, foreground and border come from tipo: link buttons are
                // transparent, secondary buttons use the card color with a border, and primary
                // buttons use the accent color.
                var b = new Button
                {
                    Content = texto, FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Cursor = Cursors.Hand,
                    Padding = tipo == 0 ? new Thickness(10, 7, 10, 8) : new Thickness(18, 7, 18, 8),
                    Background = tipo == 2 ? ArtemisTheme.BotaoPrimarioBrush
                               : tipo == 1 ? ArtemisTheme.FundoCardBrush : Brushes.Transparent,
                    Foreground = tipo == 2 ? ArtemisTheme.TextoSobreAcentoBrush
                               : tipo == 1 ? ArtemisTheme.TextoCorpoBrush : ArtemisTheme.AcaoLinkBrush,
                    BorderBrush = tipo == 1 ? ArtemisTheme.BordaBrush : Brushes.Transparent,
                    BorderThickness = new Thickness(1)
                };
                // The hover veil is light over the primary button and dark over the others. The
                // template binds everything else to the button's own properties.
                string veu = tipo == 2 ? "#22FFFFFF" : "#14000000";
                string xaml =
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Grid>" +
                    "<Border x:Name='bd' CornerRadius='8' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' Padding='{TemplateBinding Padding}' TextElement.Foreground='{TemplateBinding Foreground}'>" +
                    "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
                    "<Border x:Name='veu' CornerRadius='8' Background='" + veu + "' Opacity='0' IsHitTestVisible='False'/>" +
                    "</Grid><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='veu' Property='Opacity' Value='1'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";
                // If parsing fails, the button keeps its default template but keeps its colors and
                // click handling.
                try { b.Template = (ControlTemplate)XamlReader.Parse(xaml); } catch { }
                return b;
            }

            internal void RestaurarPadrao()
            {
                // The defaults come from Padrao, or from FabricaPura for this view type, and are
                // cloned before use, so restoring twice starts from the same defaults both times.
                var padrao = (_e.Padrao ?? RegrasVinculosVista.FabricaPura(_e.Tipo)).Clonar();
                // The conditions and rest are replaced on _r instead of replacing _r itself,
                // because _r is readonly and Ler compacts _r.
                _r.Condicoes = padrao.Condicoes;
                _r.Resto = padrao.Resto;
                _Reconstruir();
            }

            private void _Cancelar(Window win)
            {
                // Cancelling clears any earlier result, so the caller sees null.
                Resultado = null;
                // Setting DialogResult throws when the window was not opened with ShowDialog, for
                // example through a replaced MostrarModal. The error is swallowed and Close still
                // runs.
                try { win.DialogResult = false; } catch { }
                try { win.Close(); } catch { }
            }

            private void _Concluir(Window win)
            {
                // Resultado is computed before closing, so it is ready when ShowDialog returns.
                Resultado = Ler();
                try { win.DialogResult = true; } catch { }
                try { win.Close(); } catch { }
            }

            internal RegrasVinculos Ler()
            {
                // The returned rules are the compacted output for this view type, not _r itself.
                // Further edits to _r do not change an already stored Resultado.
                return RegrasVinculosVista.Compactar(_r, _e.Tipo);
            }

            internal static IEnumerable<T> _Descendentes<T>(DependencyObject raiz) where T : DependencyObject
            {
                // A null root yields nothing. Otherwise the walk is depth-first and lists each
                // match before its own descendants.
                if (raiz == null) yield break;
                // Only visual children count, so controls whose templates have not been applied
                // yet contribute no inner parts.
                int n = VisualTreeHelper.GetChildrenCount(raiz);
                for (int i = 0; i < n; i++)
                {
                    var filho = VisualTreeHelper.GetChild(raiz, i);
                    if (filho is T t) yield return t;
                    foreach (var d in _Descendentes<T>(filho)) yield return d;
                }
            }
        }
    }
}
