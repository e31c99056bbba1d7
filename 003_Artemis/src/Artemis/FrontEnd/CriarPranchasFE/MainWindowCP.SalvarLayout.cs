/*
 * Runs the "Salvar layout" flow for the selected sheet and manages the links ("elos") between
 * elements drawn on that sheet. The flow builds a package from the sheet, fills it in (through the
 * Revit context, or through the rig callback when there is no Revit), checks it, and shows a
 * borderless dialog. Only when that dialog closes with Salvou set does it turn the package into a
 * LayoutTemplate, copy images into the package folder, and save the template to the library;
 * legends and tables are then exported through Revit. Shared fields carry state between calls:
 * _janelaSalvarLayout blocks a second dialog, _eloListaFilho and _eloListaEl track the open link
 * list, and _eloRealces holds the highlight rectangles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE;

public partial class MainWindowCP
{
    /// <summary>
    /// Does nothing when no sheet is selected, the sheet is deleted, or a save dialog is already
    /// open. When _DepoisDeLerFolha returns true, it stops here and passes itself as the action to
    /// run afterward.
    /// </summary>
    private void _AbrirSalvarLayout()
    {
        PranchaTela p = _edicao?.Prancha(_chaveSel);
        if (p == null || p.Apagada || _janelaSalvarLayout != null) return;
        if (_DepoisDeLerFolha(p, _AbrirSalvarLayout, true)) return;
        // Besides the package, this fills two maps keyed by item key: imagens holds image file
        // paths and vistaDoItem holds long ids. The save step and the Revit export both use them
        // later.
        PacoteDeLayout pac = _MontarPacoteDaPrancha(p, out Dictionary<string, string> imagens, out Dictionary<string, long> vistaDoItem);
        // buscar fills termos and mostrar reads it through ConferenciaDoLayout.Conferir, so buscar
        // has to run first.
        var termos = new List<string>();
        long folhaId = _IdDaFolha(p);

        // Uses LeitorDoLayout.Completar when a document is open. Otherwise it calls the rig
        // callback, if one is set.
        Action buscar = () =>
        {
            if (_doc != null) LeitorDoLayout.Completar(_doc, pac, vistaDoItem, folhaId, termos);
            else _rigCompletarLayout?.Invoke(pac, termos);
        };
        // An exception while building or showing the dialog becomes an error notice instead of
        // propagating.
        Action mostrar = () =>
        {
            try
            {
                _MostrarSalvarLayout(p, pac, imagens, vistaDoItem, termos, folhaId);
            }
            catch (Exception ex)
            {
                DialogoAviso.Erro(_window, "Tente de novo.", "Não foi possível abrir",
                    new OpcoesAviso { Detalhes = ex.Message });
            }
        };

        // A conferência casa os links do modelo, então lê o Revit PRIMEIRO. O
        // rig não tem Revit; ali mostra o que há, fiel pelas contagens da
        // fixture.
        if (_SemRevitNemPonte)
        {
            // A failure while filling in the package is ignored, so the dialog still opens with
            // whatever the package already holds.
            try { buscar(); } catch { }
            mostrar();
            return;
        }
        // Runs buscar inside the Revit context, then mostrar.
        _NoContextoRevit(buscar, mostrar, "completar layout");
    }

    /// <summary>
    /// Builds and shows the dialog. The Closed handler attached here is the only place that
    /// triggers the actual save.
    /// </summary>
    private void _MostrarSalvarLayout(PranchaTela p, PacoteDeLayout pac,
        Dictionary<string, string> imagens, Dictionary<string, long> vistaDoItem,
        List<string> termos, long folhaId)
    {
        // Warnings come from the package plus the terms collected by buscar.
        List<AvisoDoLayout> avisos = ConferenciaDoLayout.Conferir(pac, termos);
        string inteira = null;

        // Gets the title-block image path for the sheet; the out value is not used.
        string carimbo = _CaminhoDoCarimboDaPrancha(p, out _);
        // A negative folhaId means there is no sheet id, so no whole-sheet image is looked up and
        // inteira stays null.
        if (folhaId >= 0)
            _imagensFolha?.TryGetValue(folhaId, out inteira);

        // Uses the library's template names, with null names turned into "". Falls back to an
        // empty list when there is no manager or no template list.
        IEnumerable<string> layouts = _layoutManager?.Templates?.Select(x => x.Name ?? "")
            ?? new List<string>();
        var tela = new TelaSalvarLayout(this, pac, avisos,
            p.Numero + "  " + p.Nome, inteira, carimbo, imagens, layouts);
        Window janela = _JanelaDoSalvarLayout(tela);
        // Both fields are set before the dialog opens. While _janelaSalvarLayout is non-null,
        // _AbrirSalvarLayout returns at once.
        _telaSalvarLayout = tela;
        _janelaSalvarLayout = janela;
        janela.Closed += (_, _) =>
        {
            // Clearing the field here allows the dialog to be opened again.
            _janelaSalvarLayout = null;
            // Só grava se o usuário clicou em Salvar. Assim "Fechar" ou "Editar
            // no Revit" nunca cria layout fantasma na biblioteca.
            if (tela.Salvou) _GravarLayoutCompleto(p, pac, imagens, vistaDoItem, folhaId, carimbo, inteira);
        };
        // The rig callback is only set in rig mode, so its presence selects this non-modal,
        // off-screen path.
        if (_rigCompletarLayout != null)
        {
            // Modo rig: mostra a janela sem ativar, fora da área visível.
            janela.ShowActivated = false;
            janela.WindowStartupLocation = WindowStartupLocation.Manual;
            janela.Left = -6000;
            janela.Top = CARIMBO_MIN_PX;
            janela.Show();
            janela.Left = -6000; // de novo, com o tamanho dela
        }
        else janela.ShowDialog();
    }

    // A janela é uma das nossas: tira a caixinha do sistema e pinta a tela nova
    // dentro.
    private Window _JanelaDoSalvarLayout(TelaSalvarLayout tela)
    {
        // The size is capped by the work area minus 24 px. For example, a 1200-px-wide work area
        // gives a width of 1176 instead of 1264.
        Rect area = SystemParameters.WorkArea;
        FrameworkElement raiz = tela.Raiz;
        var borda = new Border
        {
            Background = ArtemisTheme.FundoConteudoBrush,
            BorderBrush = ArtemisTheme.BordaBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(M_RAIO_CHIP),
            Margin = new Thickness(12),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { Color = Colors.Black, BlurRadius = 24, ShadowDepth = 0, Opacity = 0.30 },
            Child = raiz,
        };
        // AllowsTransparency works only with WindowStyle.None in WPF. Together with the
        // transparent background, this lets the rounded border and its shadow show around the
        // content.
        var win = new Window
        {
            Title = "Salvar layout",
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Width = Math.Min(1264, area.Width - 24),
            Height = Math.Min(824, area.Height - 24),
            Content = borda,
            FontFamily = M_FONTE,
            UseLayoutRounding = true,
        };
        TextOptions.SetTextFormattingMode(win, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(win, TextRenderingMode.ClearType);
        // Reusa os recursos do aplicativo.
        if (_window != null)
        {
            // Merging the main window's resources lets theme resources used inside the dialog
            // resolve the same way.
            win.Resources.MergedDictionaries.Add(_window.Resources);
            // The dialog is owned and centered on the main window only while that window is
            // visible. Otherwise the check below centers it on the screen.
            if (_window.IsVisible)
            {
                win.Owner = _window;
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }
        if (win.Owner == null) win.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Arredonda a área do conteúdo por dentro.
        Action cortar = () =>
        {
            // ActualWidth is 0 before the first layout pass, so the clip waits until there is a
            // real size. The 13-px radius rounds the content's corners.
            if (raiz.ActualWidth > 0)
                raiz.Clip = new System.Windows.Media.RectangleGeometry(
                    new Rect(0, 0, raiz.ActualWidth, raiz.ActualHeight), 13, 13);
        };
        raiz.SizeChanged += (_, _) => cortar();

        // Closing through the dialog's own button, or through Escape, raises Closed. That handler
        // then decides whether to save from tela.Salvou.
        tela.Fechar = () => win.Close();
        win.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            win.Close();
        };
        win.Loaded += (_, _) =>
        {
            cortar();
            tela.CaixaNome.Focus();
        };
        // DragMove can throw if the mouse button is no longer down; that exception is ignored.
        tela.Cabecalho.MouseLeftButtonDown += (_, e) =>
        {
            try { win.DragMove(); } catch { }
        };
        return win;
    }

    internal static string PastaDoPacote(string id) => ArmazemDeLayouts.PastaDoPacote(id);

    // O desenho deste pacote, pelo cadastro do aplicativo.
    internal static LayoutTemplate _LayoutDoPacote(PacoteDeLayout pac)
    {
        // Both dimensions are clamped to at least 1 mm so the percentage divisions below never
        // divide by zero. A square sheet counts as "Paisagem".
        double w = Math.Max(1, pac.FolhaWMm);
        double h = Math.Max(1, pac.FolhaHMm);
        var l = new LayoutTemplate
        {
            Id = "user_" + Guid.NewGuid().ToString("N")[..8],
            Name = pac.Nome,
            SheetSizeName = "Personalizada",
            IsBuiltIn = false,
            Orientacao = w >= h ? "Paisagem" : "Retrato",
            LarguraMm = w,
            AlturaMm = h,
            MargemSup = 0,
            MargemInf = 0,
            MargemEsq = 0,
            MargemDir = 0,
            TemCarimbo = false,
        };
        // Regions are numbered from 1 in the order the package lists its area items.
        int ordem = 0;
        // Só as áreas. Borda, carimbo e linha do carimbo já são do desenho; pôr
        // outro por cima dobrava as linhas.
        foreach (ItemDoLayout it in pac.Itens.Where(x => x.Tipo == TipoDeItemDoLayout.Area && x.WMm > 0 && x.HMm > 0))
        {
            // Package coordinates are item centres, and regions use their top-left corner as a
            // percentage of the sheet. Example: on a 420 mm sheet, an area centred at X=210 with
            // W=100 gives XPercent=(210-50)/420*100≈38.1 and WidthPercent≈23.8. Papel keeps the
            // item key so the region can be matched back to its item.
            l.Regions.Add(new LayoutRegion
            {
                Name = it.Nome,
                RegionType = string.IsNullOrEmpty(it.TipoDeArea) ? "livre" : it.TipoDeArea,
                Ordem = ++ordem,
                Papel = "layout|" + it.Chave,
                XPercent = (it.XMm - it.WMm / 2) / w * 100,
                YPercent = (it.YMm - it.HMm / 2) / h * 100,
                WidthPercent = it.WMm / w * 100,
                HeightPercent = it.HMm / h * 100,
            });
        }
        return l;
    }

    /// <summary>
    /// Copies the file into the package's "imagens" folder as name plus extension, overwriting any
    /// existing file; ".png" is used when there is no extension. Returns the relative path, or ""
    /// when the source is empty, missing, or any step throws.
    /// </summary>
    private static string _CopiarImagem(string origem, string pasta, string nome)
    {
        try
        {
            if (string.IsNullOrEmpty(origem) || !File.Exists(origem)) return "";
            string dir = System.IO.Path.Combine(pasta, "imagens");
            Directory.CreateDirectory(dir);
            string ext = System.IO.Path.GetExtension(origem);
            if (string.IsNullOrEmpty(ext)) ext = ".png";
            File.Copy(origem, System.IO.Path.Combine(dir, nome + ext), true);
            return "imagens/" + nome + ext;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Steps must stay in order: template id, package folder, image copies, package file, library
    /// save, screen sync, then the Revit export.
    /// </summary>
    private void _GravarLayoutCompleto(PranchaTela p, PacoteDeLayout pac,
        Dictionary<string, string> imagens, Dictionary<string, long> vistaDoItem,
        long folhaId, string carimbo, string inteira)
    {
        try
        {
            LayoutTemplate l = _LayoutDoPacote(pac);
            // The package takes the template's new id, so the library entry and its folder share
            // one id.
            pac.Id = l.Id;
            string pasta = PastaDoPacote(l.Id);
            Directory.CreateDirectory(pasta);
            // Junto o pixmap de cada item, com o nome da peça.
            foreach (ItemDoLayout it in pac.Itens)
            {
                // Items marked NaoLevar get no image. Area items are skipped because they became
                // regions instead.
                if (it.Destino == DestinoDoItem.NaoLevar || it.Tipo == TipoDeItemDoLayout.Area) continue;
                // Title-block items use the title-block image; other items look up their key in
                // imagens. A missing key leaves origem null, so Imagem becomes "".
                string origem = it.Tipo == TipoDeItemDoLayout.Carimbo ? carimbo : null;
                if (origem == null) imagens.TryGetValue(it.Chave, out origem);
                it.Imagem = _CopiarImagem(origem, pasta, it.Chave);
            }
            // The whole-sheet image is stored as "folha"; its returned path is not kept in the
            // package.
            _CopiarImagem(inteira, pasta, "folha");
            pac.Gravar(pasta);

            // Depois do pacote (o desenho não pode ir a um caminho que ainda não
            // existe) e antes da conta: a conta precisa do layout na biblioteca,
            // é nela que o campo "Detalhamentos" fica.
            if (_layoutManager.Salvar(l) == null && !string.IsNullOrEmpty(_layoutManager.UltimoErro))
            {
                // A failed save counts only when Salvar returns null and UltimoErro has text. In
                // that case the user is warned and no sync or export happens.
                _AvisarSeNaoGravou();
                return;
            }
            _LayoutSalvoNaTelaNova(l);
            // A prancha já está com ele; a combo da Espinha Dorsal igual.
            _SincronizarComboLayoutTela(p);
            // Runs last because it needs the package folder and the library entry that already
            // exist at this point.
            _GravarConteudoDoLayout(pac, vistaDoItem, folhaId, pasta);
        }
        catch (Exception ex)
        {
            DialogoAviso.Erro(_window, "O layout não foi gravado. Tente de novo.", "Não foi possível salvar",
                new OpcoesAviso { Detalhes = ex.Message });
        }
    }

    // Depois do pacote: guarda, pelo Revit, as legendas e tabelas do layout.
    private void _GravarConteudoDoLayout(PacoteDeLayout pac, Dictionary<string, long> vistaDoItem,
        long folhaId, string pasta)
    {
        // Only runs with Revit and a valid sheet id; otherwise the package saved so far is left as
        // is.
        if (!_TemRevit || folhaId < 0) return;
        // The footer shows progress while the export runs in the Revit context.
        _avisoTela = "Guardando as legendas e tabelas do layout";
        _AtualizarRodapeTelaNova();
        ResultadoDoConteudo res = null;
        // The first action runs GravarRvt and stores its result in res; the second action reads
        // that result afterward.
        _NoContextoRevit(() => res = ExportadorDoLayout.GravarRvt(_doc, pac, vistaDoItem, folhaId, pasta),
            () =>
            {
                _resultadoDoConteudo = res;
                // De novo, para guardar o x_px/y_px recalculados.
                try { pac.Gravar(pasta); } catch { }
                // A missing result, an error text, or any entry in Falhas marks the save as
                // partial. Example: Total 10 and Copiados 7 produce "3 de 10 itens não foram
                // guardados". An empty message clears the footer.
                bool ruim = res == null || !string.IsNullOrEmpty(res.Erro) || res.Falhas.Count > 0;
                _avisoTela = ruim
                    ? "Layout salvo, mas " + (res == null
                        ? "o arquivo não foi gravado"
                        : (res.Total - res.Copiados) + " de " + res.Total + " itens não foram guardados")
                    : "";
                _AtualizarRodapeTelaNova();
            }, "outro");
    }

    /// <summary>
    /// Links whose target type is "l" point at the title-block line. Other targets use their box
    /// name and fall back to the raw key when the box is missing or has no name.
    /// </summary>
    private string _NomeDoAlvo(PranchaTela p, Dictionary<string, CaixaDeElo> cx, EloDeFolha e)
    {
        if (e.AlvoTipo == "l") return "linha do carimbo";
        return cx.TryGetValue(e.Alvo, out CaixaDeElo c) && !string.IsNullOrEmpty(c.Nome) ? c.Nome : e.Alvo;
    }

    /// <summary>
    /// Any count other than one, including zero, uses the "choose which one to release" wording.
    /// </summary>
    private string _DicaDoEloPreso(PranchaTela p, string filho)
    {
        var meus = p.Elos.Where(e => e.Filho == filho).ToList();
        if (meus.Count != 1)
            return "Preso a " + meus.Count + " elementos. Clique para escolher qual soltar";
        return "Preso a " + _NomeDoAlvo(p, _CaixasDaFolha(p), meus[0]) + ". Clique para soltar";
    }

    /// <summary>
    /// A child with a single link releases it at once. Otherwise the child is stored in
    /// _eloListaFilho and the sheet is redrawn.
    /// </summary>
    private void _CliqueNoEloPreso(PranchaTela p, string filho)
    {
        var meus = p.Elos.Where(e => e.Filho == filho).ToList();
        if (meus.Count == 1)
        {
            _SoltarElos(p, meus);
            return;
        }
        _eloListaFilho = filho;
        _RenderFolha();
    }

    /// <summary>
    /// Ignores null or empty lists. The footer message is built before the links are removed from
    /// the sheet.
    /// </summary>
    private void _SoltarElos(PranchaTela p, List<EloDeFolha> elos)
    {
        if (elos == null || elos.Count == 0) return;
        string recado = elos.Count == 1
            ? "Solta de " + _NomeDoAlvo(p, _CaixasDaFolha(p), elos[0])
            : "Solta de " + elos.Count + " elementos";
        foreach (EloDeFolha e in elos) p.Elos.Remove(e);
        // Clears the card and list markers when their child no longer has any link, so neither
        // keeps pointing at a released element.
        if (_eloCartaoFilho != null && !p.Elos.Any(e => e.Filho == _eloCartaoFilho))
            _eloCartaoFilho = null;
        if (_eloListaFilho != null && !p.Elos.Any(e => e.Filho == _eloListaFilho))
            _eloListaFilho = null;
        // Nada some: o vão fica no lugar.
        _DepoisDeEditar(false, true);
        _avisoTela = recado;
        _AtualizarRodapeTelaNova();
    }

    /// <summary>
    /// Builds the link label: the text, followed by an "x" that releases only this link.
    /// </summary>
    private FrameworkElement _RotuloDoElo(PranchaTela p, EloDeFolha e)
    {
        var linha = new StackPanel { Orientation = Orientation.Horizontal };
        linha.Children.Add(new TextBlock
        {
            Text = _TextoDoEspaco(e),
            FontSize = ESCALA_MAX,
            FontFamily = M_FONTE,
            FontWeight = FontWeights.SemiBold,
            Foreground = ArtemisTheme.MarcaAssociadaBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = "elo-rotulo-texto",
        });
        // The hover handlers below change the background so the "x" reads as a button.
        var x = new Border
        {
            Width = M_RAIO_CHIP,
            Height = M_RAIO_CHIP,
            Margin = new Thickness(5, 0, -2, 0),
            CornerRadius = new CornerRadius(7),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = "Soltar esta associação",
            Tag = "elo-soltar-x",
        };
        System.Windows.Shapes.Path ic = _IconePath(ICONE_X, ArtemisTheme.MarcaAssociadaBrush, 12, 1.5);
        ic.HorizontalAlignment = HorizontalAlignment.Center;
        ic.VerticalAlignment = VerticalAlignment.Center;
        x.Child = ic;
        x.MouseEnter += (_, _) => x.Background = ArtemisTheme.MarcaAssociadaFundoBrush;
        x.MouseLeave += (_, _) => x.Background = Brushes.Transparent;
        x.MouseLeftButtonDown += (_, ev) =>
        {
            // Marking the click handled stops it from also reaching the elements underneath.
            ev.Handled = true;
            _SoltarElos(p, new List<EloDeFolha> { e });
        };
        linha.Children.Add(x);
        return linha;
    }

    // Realça o filho e o alvo da associação.
    private void _RealcarElo(PranchaTela p, EloDeFolha e, bool ligar)
    {
        // The previous highlights are always removed first, so a call with ligar false only clears
        // them.
        if (_eloRealces != null)
            foreach (Rectangle r in _eloRealces) _canvasFolha.Children.Remove(r);
        _eloRealces = null;
        if (!ligar) return;
        Dictionary<string, CaixaDeElo> cx = _CaixasDaFolha(p);
        _eloRealces = new List<Rectangle>();
        foreach (string chave in new[] { e.Filho, e.Alvo })
        {
            // Null keys and keys without a box on this sheet are skipped, so only existing
            // elements get a rectangle.
            if (chave == null || !cx.TryGetValue(chave, out CaixaDeElo c)) continue;
            // Box Y grows upward while pixels grow downward, so the pixel top-left comes from (X0,
            // Y1) and the bottom-right from (X1, Y0). Sizes are kept at 1 px or more.
            Point a = _PxDe(c.X0, c.Y1);
            Point b = _PxDe(c.X1, c.Y0);
            var r = new Rectangle
            {
                Width = Math.Max(1, b.X - a.X),
                Height = Math.Max(1, b.Y - a.Y),
                Stroke = ArtemisTheme.MarcaAssociadaBrush,
                StrokeThickness = 2,
                IsHitTestVisible = false,
                Tag = "elo-realce",
            };
            Canvas.SetLeft(r, a.X);
            Canvas.SetTop(r, a.Y);
            // Acima do cartão quando o filho está preenchido.
            Panel.SetZIndex(r, 26);
            _canvasFolha.Children.Add(r);
            _eloRealces.Add(r);
        }
    }

    /// <summary>
    /// If the child no longer has a box, the list state is cleared and nothing is drawn.
    /// </summary>
    private void _DesenharListaDeElos(PranchaTela p, Dictionary<string, CaixaDeElo> cx, string filho)
    {
        if (!cx.TryGetValue(filho, out CaixaDeElo c))
        {
            _eloListaFilho = null;
            return;
        }
        var borda = new Border
        {
            Width = 230,
            Background = ArtemisTheme.FundoCardBrush,
            BorderBrush = ArtemisTheme.MarcaAssociadaBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8, 8, 8),
            Tag = "elo-lista",
        };
        // Clicks inside the list are marked handled so they don't bubble up to handlers behind it.
        borda.MouseLeftButtonDown += (_, e) => { e.Handled = true; };
        var pilha = new StackPanel();
        pilha.Children.Add(new TextBlock
        {
            Text = "Preso a",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            FontFamily = M_FONTE,
            Foreground = ArtemisTheme.TextoTituloBrush,
            Margin = new Thickness(0, 0, 0, 4),
        });
        List<EloDeFolha> elos = p.Elos.Where(e => e.Filho == filho).ToList();
        foreach (EloDeFolha el in elos)
        {
            var linha = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            string nome = _NomeDoAlvo(p, cx, el);
            linha.Children.Add(new TextBlock
            {
                Text = nome,
                ToolTip = nome,
                FontSize = 11,
                FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var x = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(8),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = "Soltar esta associação",
                Tag = "elo-lista-x",
            };
            System.Windows.Shapes.Path ic = _IconePath(ICONE_X, ArtemisTheme.MarcaAssociadaBrush, 12, 1.5);
            ic.HorizontalAlignment = HorizontalAlignment.Center;
            ic.VerticalAlignment = VerticalAlignment.Center;
            x.Child = ic;
            EloDeFolha el2 = el;
            x.MouseLeftButtonDown += (_, ev) =>
            {
                ev.Handled = true;
                _SoltarElos(p, new List<EloDeFolha> { el2 });
            };
            Grid.SetColumn(x, 1);
            linha.Children.Add(x);
            pilha.Children.Add(linha);
        }
        Button todos = _BotaoPill("Soltar todos", false, null, 11);
        todos.Padding = new Thickness(ESCALA_MAX, 2, ESCALA_MAX, 2);
        todos.Margin = new Thickness(0, 4, 0, 0);
        todos.Tag = "elo-lista-todos";
        todos.HorizontalAlignment = HorizontalAlignment.Left;
        todos.Click += (_, _) => _SoltarElos(p, elos);
        pilha.Children.Add(todos);
        borda.Child = pilha;
        // À direita do filho; se não couber na folha, do lado esquerdo dele.
        Point tl = _PxDe(c.X1, c.Y1);
        // The list goes 8 px right of the child. If its 230 px would pass the sheet's right edge,
        // it moves left of the child (230 + 8 = 238), but never past the sheet's left edge.
        // Example: with the sheet edge at 900 and the child's right side at 750, x0 = 758
        // overflows to 988, so the left placement is used.
        double x0 = tl.X + 8;
        if (x0 + 230 > _geoFolha.OX + _geoFolha.FolhaW)
            x0 = Math.Max(_geoFolha.OX, _PxDe(c.X0, 0).X - 238);
        Canvas.SetLeft(borda, x0);
        // The top follows the child's top, clamped between the sheet top and the sheet bottom
        // minus TITULO_MIN_PX.
        Canvas.SetTop(borda, Math.Max(_geoFolha.OY, Math.Min(tl.Y,
            _geoFolha.OY + _geoFolha.FolhaH - TITULO_MIN_PX)));
        Panel.SetZIndex(borda, 45);
        _canvasFolha.Children.Add(borda);
        // The element is kept so _FecharListaDeElosSeFora can tell whether a click landed inside
        // the list.
        _eloListaEl = borda;
    }

    // Clique fora da lista a fecha.
    private void _FecharListaDeElosSeFora(object origem)
    {
        // Walks the visual parents from the clicked element and keeps the list if it reaches it.
        // The walk stops at non-Visual objects, because VisualTreeHelper.GetParent accepts only
        // visuals.
        if (_eloListaFilho == null) return;
        for (DependencyObject o = origem as DependencyObject; o != null;
            o = o is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(o) : null)
            if (ReferenceEquals(o, _eloListaEl)) return;
        _eloListaFilho = null;
        if (_eloListaEl != null) _canvasFolha.Children.Remove(_eloListaEl);
        _eloListaEl = null;
    }
}
