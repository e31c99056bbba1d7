using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using ExportarPranchas;
using Path = System.IO.Path;

namespace Artemis.FrontEnd.ExportarPranchasFE;

public partial class ExportarPranchasModerna : Window
{
    // ─────────────────────────────────────────────────────────────────
    //  Card unificado "Preview dos nomes gerados"
    // ─────────────────────────────────────────────────────────────────
    private Border _BuildCardPreview()
    {
        var bd = new Border
        {
            Background = _BgCard(),
            CornerRadius = new CornerRadius(12),
            BorderBrush = _Borda(),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 16, 18, 16)
        };
        var g = new Grid();
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = _TituloCardComIcone(
            "Preview dos nomes gerados",
            _IcEye(),
            "Como os arquivos serao nomeados ao exportar");
        header.Margin = new Thickness(0, 0, 0, 12);
        Grid.SetRow(header, 0);
        g.Children.Add(header);

        // Bloco do preview com borda arredondada e fundo levemente destacado
        var previewBd = new Border
        {
            Background = ArtemisTheme.IsEscuro ? _Br("#0F1018") : _Br("#F8F9FB"),
            BorderBrush = _Borda(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            ClipToBounds = true
        };
        var previewScroll = new ScrollViewer
        {
            // As duas barras aparecem quando o conteudo excede a area, com a
            // roda do mouse movendo a barra correta (ver
            // ScrollWheelHelper.HabilitarScrollHorizontal).
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            // Folga para as barras: sem ela, a seta vertical invadia o texto
            // do bloco.
            Padding = new Thickness(0, 0, 4, 4)
        };
        // The helper is attached before the content is set, so wheel scrolling works on the first
        // preview as well.
        ScrollWheelHelper.HabilitarScrollHorizontal(previewScroll);
        _stkPreview = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        previewScroll.Content = _stkPreview;
        previewBd.Child = previewScroll;
        Grid.SetRow(previewBd, 1);
        g.Children.Add(previewBd);

        bd.Child = g;
        return bd;
    }

    private void _AtualizarPreview()
    {
        // Refreshes can arrive before the card is built. They are ignored until _stkPreview
        // exists.
        if (_stkPreview == null) return;
        _stkPreview.Children.Clear();

        var pattern = _txtPattern?.Text ?? "{numero} - {nome_folha}";

        // Resolução EXAUSTIVA: o contador de repetidos tem que valer para a
        // lista inteira, não para as linhas visíveis.
        var nomes = _ResolverNomes(pattern, int.MaxValue, out int renomeados);

        // A prévia desenha só as primeiras LIMITE_PREVIA, mas o cabeçalho de
        // cada grupo continua mostrando o total.
        var mostrados = nomes
            .Take(LIMITE_PREVIA)
            .ToList();

        bool pdf = _chkPdf?.IsChecked == true;
        bool dwg = _chkDwg?.IsChecked == true;

        // The format check comes before the empty-selection check, so with no format ticked the
        // user sees the format message even when no sheet is selected.
        if (!pdf && !dwg)
        {
            _stkPreview.Children.Add(_LinhaPreviewVazio("Marque PDF ou DWG no card de Formato para ver o preview."));
            return;
        }
        if (mostrados.Count == 0)
        {
            _stkPreview.Children.Add(_LinhaPreviewVazio("Nenhuma prancha selecionada."));
            return;
        }

        // Aviso de colisão: nomes calculados repetidos recebem sufixo " (2)".
        if (renomeados > 0)
        {
            _stkPreview.Children.Add(new TextBlock
            {
                Text = AvisoRepetidos(renomeados),
                Foreground = ArtemisTheme.StatusErroTextoBrush,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 0, 6)
            });
        }

        var folder = (_txtPasta?.Text ?? "").Trim();
        // The placeholder is shown in headers only. In subfolder mode it is also combined with
        // "PDF"/"DWG", giving display-only paths such as "<sem pasta selecionada>\PDF".
        if (string.IsNullOrEmpty(folder)) folder = "<sem pasta selecionada>";

        int n = nomes.Count;

        if (pdf && dwg)
        {
            // Folder layout matters only when both formats are exported. With a single format
            // everything goes under the main folder.
            switch (_dwgModo)
            {
                case DwgPastaModo.Mesma:
                    _AdicionarHeaderPasta(folder, _ContagemHeader(n, pdf, dwg));
                    _AdicionarArquivos(mostrados, pdf, dwg, 0);
                    break;
                case DwgPastaModo.Separadas:
                    var pastaPdf = folder;
                    var pastaDwg = (_txtPastaDwg?.Text ?? "").Trim();
                    if (string.IsNullOrEmpty(pastaDwg)) pastaDwg = "<sem pasta DWG selecionada>";
                    // Each group header counts only its own format, while the same name list is
                    // drawn under both groups.
                    _AdicionarGrupo("pdf", pastaPdf, _ContagemHeader(n, pdf: true, dwg: false), mostrados, true, false);
                    _AdicionarGrupo("dwg", pastaDwg, _ContagemHeader(n, pdf: false, dwg: true), mostrados, false, true);
                    break;
                default:
                    // Subfolder mode shows the chosen folder as a "raiz" header, with PDF/ and
                    // DWG/ indented one level beneath it as collapsible groups.
                    _AdicionarHeaderPasta(folder, "raiz");
                    _AdicionarGrupo("pdf-sub", Path.Combine(folder, "PDF"), _ContagemHeader(n, pdf: true, dwg: false), mostrados, true, false, 1);
                    _AdicionarGrupo("dwg-sub", Path.Combine(folder, "DWG"), _ContagemHeader(n, pdf: false, dwg: true), mostrados, false, true, 1);
                    break;
            }
        }
        else
        {
            _AdicionarHeaderPasta(folder, _ContagemHeader(n, pdf, dwg));
            _AdicionarArquivos(mostrados, pdf, dwg, 0);
        }

        // "... e mais N arquivos" — conta TODOS os arquivos que faltam, não
        // os que faltam na lista visível.
        var mais = ArquivosForaDaPrevia(
            n,
            mostrados.Count,
            pdf,
            _chkSeparados?.IsChecked.GetValueOrDefault() == true,
            dwg,
            _chkDwgUnico?.IsChecked.GetValueOrDefault() == true);
        if (mais > 0)
        {
            _stkPreview.Children.Add(new TextBlock
            {
                Text = $"... e mais {mais} {(mais == 1 ? "arquivo" : "arquivos")}",
                Foreground = _TextoDica(),
                FontSize = 11,
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(2, 8, 0, 0)
            });
        }
    }

    // -----------------------------------------------------------------
    //  Funções puras — testáveis sem criar janela.
    // -----------------------------------------------------------------

    /// <summary>
    /// Uma entrada da prévia passa pelo mesmo sanitizador do exportador, para
    /// que a prévia mostre o nome que de fato será gravado.
    /// </summary>
    internal static string NomeDaPrevia(string resolvido) =>
        ExportUtils.SanitizeFilename(resolvido, 150);

    /// <summary>
    /// Nome do PDF/DWG unificado. Único lugar onde o sufixo é montado: o
    /// preview e o que o DwgPairing grava em disco não podem escolher sufixos
    /// diferentes, senão a prévia mente sobre o arquivo.
    /// </summary>
    internal static string NomeCombinadoDaPrevia(string primeiraJaLimpa) =>
        primeiraJaLimpa + SUFIXO_COMBINADO;

    /// <summary>
    /// Linha informativa quando há folhas com o mesmo nome calculado: o
    /// resolvedor garante nomes unicos, entao o arquivo recebe um sufixo
    /// e a prévia precisa refletir isso antes de exportar.
    /// </summary>
    internal static string AvisoRepetidos(int renomeados) =>
        renomeados == 1
            ? "1 nome repetido: o arquivo ganha “ (2)” no fim."
            : $"{renomeados} nomes repetidos: os arquivos ganham “ (2)”, “ (3)”… no fim.";

    /// <summary>
    /// Contagem de arquivos que não cabem na prévia: só conta os arquivos
    /// gerados um por folha (PDFs separados e DWGs não unificados).
    /// </summary>
    internal static int ArquivosForaDaPrevia(int totalFolhas, int folhasNaLista, bool pdf, bool pdfSeparados, bool dwg, bool dwgUnico)
    {
        // Only per-sheet files count toward the overflow. Combined PDF or DWG files are one file
        // each and are always drawn, so they never add to "e mais". Example: 50 sheets, 20 shown,
        // separate PDFs and per-sheet DWG gives (50-20)*2 = 60.
        var porFolha = (pdf && pdfSeparados ? 1 : 0) + (dwg && !dwgUnico ? 1 : 0);
        var falta = totalFolhas - folhasNaLista;
        // When the list is not cut off, falta is zero or negative and the result is 0, so no "e
        // mais" line appears.
        return falta <= 0 ? 0 : falta * porFolha;
    }

    /// <summary>
    /// Nomes que a exportação realmente recebe: limpos de caractere proibido
    /// pelo Windows e com sufixo " (2)" nas repetições (ExportUtils). Devolve
    /// também quantos foram mexidos, para a prévia dizer a verdade sobre o
    /// arquivo em vez de contar nomes distintos e imprimir o bruto.
    /// </summary>
    internal static List<string> NomesDosArquivos(IList<string> resolvidos, out int renomeados)
    {
        // A null list becomes empty, so the caller gets an empty list and renomeados is 0. limpos
        // and unicos are compared index by index, which relies on NomesSemRepetir keeping both the
        // count and the order.
        var limpos = (resolvidos ?? new List<string>()).Select(NomeDaPrevia).ToList();
        var unicos = ExportUtils.NomesSemRepetir(limpos);
        renomeados = 0;
        for (int i = 0; i < unicos.Count; i++)
        {
            // Ordinal comparison counts every name that NomesSemRepetir changed, including
            // case-only variants, so the warning reports renamed files rather than distinct raw
            // names.
            if (!string.Equals(unicos[i], limpos[i], StringComparison.Ordinal))
                renomeados++;
        }
        return unicos;
    }

    /// <summary>
    /// Resolve os nomes das folhas selecionadas (até <paramref name="max"/>)
    /// com ExportUtils.ResolvePattern e os deduplica via <see cref="NomesDosArquivos"/>.
    /// </summary>
    private List<string> _ResolverNomes(string pattern, int max, out int renomeados)
    {
        var crus = new List<string>();
        // The date is formatted once per refresh, so every sheet in one preview gets the same
        // {data} value.
        var now = DateTime.Now.ToString("dd-MM-yyyy");
        var projetoName = "";
        // Reading project information from the Revit document can throw. The project name then
        // stays empty, and the preview goes on.
        try { projetoName = _doc?.ProjectInformation?.Name ?? ""; } catch { }

        // Only selected items are taken, in list order, up to max. The first one is the one whose
        // name the combined files use.
        foreach (var item in _items.Where(i => i.IsSelected).Take(max))
        {
            var disc = "";
            try
            {
                // The Portuguese parameter name is tried first and the English one second, so
                // templates in either language fill {disciplina}. Parameters that are missing,
                // have no value or throw leave the value empty.
                var p = item.Sheet.LookupParameter("Disciplina") ??
                        item.Sheet.LookupParameter("Discipline");
                if (p != null && p.HasValue) disc = p.AsString() ?? "";
            }
            catch { }

            var rev = "";
            try
            {
                var p = item.Sheet.LookupParameter("Revisao Atual") ??
                        item.Sheet.LookupParameter("Current Revision");
                if (p != null && p.HasValue) rev = p.AsString() ?? "";
            }
            catch { }

            string resolvido;
            try { resolvido = ExportUtils.ResolvePattern(_doc, pattern, item.Sheet); }
            catch
            {
                // Fallback when ResolvePattern throws. Each placeholder is replaced by plain text,
                // so the preview still shows a name instead of failing. Placeholders this chain
                // does not know stay literal in the name.
                resolvido = pattern
                    .Replace("{numero}", item.Sheet.SheetNumber ?? "")
                    .Replace("{nome_folha}", item.Sheet.Name ?? "")
                    .Replace("{revisao}", rev)
                    .Replace("{data}", now)
                    .Replace("{projeto}", projetoName)
                    .Replace("{disciplina}", disc);
            }
            crus.Add(resolvido);
        }

        return NomesDosArquivos(crus, out renomeados);
    }

    private string _ContagemHeader(int n, bool pdf, bool dwg)
    {
        bool sep = _chkSeparados?.IsChecked == true, uni = _chkDwgUnico?.IsChecked == true;
        // Combined outputs count as one file and per-sheet outputs count as n. Example: n = 12,
        // separate PDFs and a single DWG gives 12 + 1 = 13 files. The totals use the full n, not
        // the truncated list.
        int total = (pdf ? (sep ? n : 1) : 0) + (dwg ? (uni ? 1 : n) : 0);
        return $"{total} arquivo{(total == 1 ? "" : "s")}";
    }

    private void _AdicionarHeaderPasta(string caminho, string contagem)
    {
        var rowP = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        rowP.Children.Add(new TextBlock
        {
            Text = "📁",
            FontSize = 12,
            Foreground = _Roxo(),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        rowP.Children.Add(new TextBlock
        {
            Text = caminho,
            Foreground = _Texto(),
            FontSize = 11,
            FontFamily = new FontFamily("Consolas, Courier New"),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        rowP.Children.Add(new TextBlock
        {
            Text = $"  ·  {contagem}",
            Foreground = _TextoDica(),
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0)
        });
        _stkPreview.Children.Add(rowP);
    }

    /// <summary>
    /// Grupo colapsável na Prévia: cabeçalho clicável (chevron, ícone
    /// pasta, caminho, contador de folhas) e abaixo — se expandido — as N
    /// entradas de arquivo. Estado persistido em <c>_expandidoPreview[id]</c>.
    /// Quando recolhido, o contador de folhas continua visível: "10 arquivos"
    /// não some, só os 10 itens individuais deixam de ser desenhados.
    /// </summary>
    private void _AdicionarGrupo(string id, string caminho, string contagem, List<string> nomes, bool comPdf, bool comDwg, int indent = 0)
    {
        // The first time an id is seen, its group starts expanded. The state lives in a
        // dictionary, so it survives the full rebuild done by _AtualizarPreview.
        if (!_expandidoPreview.ContainsKey(id)) _expandidoPreview[id] = true;
        bool expandido = _expandidoPreview[id];

        var headerBd = new Border
        {
            Padding = new Thickness(4 + indent * 14, 6, 8, 6),
            Margin = new Thickness(0, 4, 0, 2),
            Cursor = Cursors.Hand,
            CornerRadius = new CornerRadius(4),
            Background = Brushes.Transparent
        };
        var rowP = new StackPanel { Orientation = Orientation.Horizontal };
        rowP.Children.Add(new TextBlock
        {
            Text = expandido ? "▼" : "▶",   // ▼ / ▶
            FontSize = 9,
            Foreground = _Roxo(),
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Width = 12
        });
        rowP.Children.Add(new TextBlock
        {
            Text = expandido ? "📂" : "📁",   // 📂 / 📁
            FontSize = 12,
            Foreground = _Roxo(),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        rowP.Children.Add(new TextBlock
        {
            Text = caminho,
            Foreground = _Texto(),
            FontSize = 11,
            FontFamily = new FontFamily("Consolas, Courier New"),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        rowP.Children.Add(new TextBlock
        {
            Text = $"  ·  {contagem}",
            Foreground = _TextoDica(),
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0)
        });
        headerBd.Child = rowP;
        headerBd.MouseEnter += (s, e) => headerBd.Background = ArtemisTheme.IsEscuro ? _Br("#1F2235") : _Br("#F5F3FA");
        headerBd.MouseLeave += (s, e) => headerBd.Background = Brushes.Transparent;
        // A click flips the stored state and rebuilds the whole preview. The visual tree is never
        // toggled in place, so the chevron, icon and rows always agree with _expandidoPreview.
        headerBd.MouseLeftButtonUp += (s, e) => { _expandidoPreview[id] = !_expandidoPreview[id]; _AtualizarPreview(); };
        _stkPreview.Children.Add(headerBd);

        if (expandido)
            _AdicionarArquivos(nomes, comPdf, comDwg, indent + 1);
    }

    private void _AdicionarArquivos(List<string> nomes, bool comPdf, bool comDwg, int idtLevel)
    {
        double padEsq = 4 + idtLevel * 14;

        // Arquivos combinados recebem o nome da PRIMEIRA folha selecionada —
        // marcador "UNIFICADO" acompanha.
        bool pdfSep = _chkSeparados?.IsChecked == true;
        // Unless separate PDFs are chosen, one combined PDF is drawn, named after the first sheet
        // plus SUFIXO_COMBINADO. The nomes.Count check keeps nomes[0] from being read on an empty
        // list.
        if (comPdf && !pdfSep && nomes.Count > 0)
        {
            var primeira = NomeCombinadoDaPrevia(nomes[0]);
            _stkPreview.Children.Add(_LinhaArquivo(1, primeira + ".pdf", padEsq, "#3B82F6", unificado: true));   // azul PDF
        }
        if (comPdf && pdfSep)
        {
            int idx = 1;
            foreach (var n in nomes) { _stkPreview.Children.Add(_LinhaArquivo(idx, n + ".pdf", padEsq, "#3B82F6"));  idx++; }   // azul PDF
        }
        // The DWG branches are exclusive: a single combined DWG, or one DWG per sheet. The
        // per-sheet rows are numbered from 01 again in each format.
        if (comDwg && (_chkDwgUnico?.IsChecked.GetValueOrDefault() == true) && nomes.Count > 0)
        {
            var primeira = NomeCombinadoDaPrevia(nomes[0]);
            _stkPreview.Children.Add(_LinhaArquivo(1, primeira + ".dwg", padEsq, "#F59E0B", unificado: true));  // dourado DWG
        }
        else if (comDwg)
        {
            int idx = 1;
            foreach (var n in nomes) { _stkPreview.Children.Add(_LinhaArquivo(idx, n + ".dwg", padEsq, "#F59E0B"));    idx++; }   // dourado DWG
        }
    }

    /// <summary>
    /// Linha de arquivo na previa. Cada entrada recebe um badge pill
    /// cromatizado pelo formato (azul PDF / amarelo DWG). Arquivos
    /// unificados ganham um badge extra verde "UNIFICADO". Layout:
    /// [idx] [PDF/DWG] [UNIFICADO] [nome.extensao] lado a lado.
    /// </summary>
    private FrameworkElement _LinhaArquivo(int idx, string nome, double leftIndent, string corChipHex, bool unificado = false)
    {
        // Determina a extensão exibida no badge
        string extensao = Path.GetExtension(nome).TrimStart('.').ToUpperInvariant();
        var corChip = _Br(corChipHex);

        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(leftIndent, 1, 0, 1) };
        panel.Children.Add(new TextBlock
        {
            Text = idx.ToString("D2"),
            Foreground = _TextoDica(),
            FontSize = 11,
            FontFamily = new FontFamily("Consolas, Courier New"),
            Width = 26,
            VerticalAlignment = VerticalAlignment.Center
        });
        // Badge de formato (PDF ou DWG) — pill cromatizado
        var formatoBadge = new Border
        {
            Background = corChip,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 1, 5, 1),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = extensao,
                Foreground = Brushes.White,
                FontSize = 9,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Segoe UI")
            }
        };
        panel.Children.Add(formatoBadge);

        // Badge "UNIFICADO" separado quando o arquivo é combinado.
        if (unificado)
        {
            var unifBadge = new Border
            {
                Background = _Verde(),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "UNIFICADO",
                    Foreground = Brushes.White,
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    FontFamily = new FontFamily("Segoe UI")
                }
            };
            panel.Children.Add(unifBadge);
        }

        panel.Children.Add(new TextBlock
        {
            Text = nome,
            Foreground = _Texto(),
            FontSize = 11.5,
            FontFamily = new FontFamily("Consolas, Courier New"),
            VerticalAlignment = VerticalAlignment.Center
        });
        return panel;
    }

    private static SolidColorBrush _Verde() => _Br("#10B981");

    // --- Empty state / aviso inline ---

    private TextBlock _LinhaPreviewVazio(string msg) => new TextBlock
    {
        Text = msg,
        Foreground = _TextoDica(),
        FontSize = 11.5,
        FontStyle = FontStyles.Italic,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(2, 8, 2, 0)
    };

    // ═════════════════════════════════════════════════════════════════
    //  Ações do botão Procurar
    // ═════════════════════════════════════════════════════════════════
    private void _EscolherPasta()
    {
        var nova = _PickPasta(_txtPasta?.Text, "Escolha a pasta de destino");
        // Cancelling the picker or getting an empty path keeps the current folder text.
        if (!string.IsNullOrEmpty(nova) && _txtPasta != null) _txtPasta.Text = nova;
    }

    // ═════════════════════════════════════════════════════════════════
    //  Bloco de opções: Mesma pasta / Pastas separadas / Subpastas
    // ═════════════════════════════════════════════════════════════════
    private Border _BuildBlocoOpcoesPastas()
    {
        var bd = new Border
        {
            Background = _BgSidebar(), BorderBrush = _Borda(), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 14, 0, 0)
        };
        var col = new StackPanel();

        var headerPasta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        headerPasta.Children.Add(new Border
        {
            Width = 3, Height = 14, CornerRadius = new CornerRadius(1.5),
            Background = _Roxo(), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        headerPasta.Children.Add(new TextBlock
        {
            Text = "COMO SALVAR PDF E DWG", Foreground = _Texto(), FontSize = 10, FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        });
        col.Children.Add(headerPasta);

        // qualquer mudança nos cards de modo dispara AtualizarPreview
        col.Children.Add(_CardModoPasta("Mesma pasta", "PDF e DWG saem juntos na pasta selecionada.", DwgPastaModo.Mesma));
        col.Children.Add(_CardModoPasta("Pastas separadas", "Escolha pastas distintas para PDF e DWG.", DwgPastaModo.Separadas));
        col.Children.Add(_CardModoPasta("Criar subpastas (PDF/ e DWG/)", "Cria duas pastas dentro do diretório selecionado.", DwgPastaModo.Subpastas));

        bd.Child = col;
        return bd;
    }

    /// <summary>
    /// Card de modo com destaque quando selecionado e MouseLeftButtonUp
    /// que atualiza o estado (via <see cref="_AtualizarCardsModo"/>).
    /// </summary>
    private Border _CardModoPasta(string titulo, string desc, DwgPastaModo valor)
    {
        // The highlight is fixed when the card is built. It is _AtualizarCardsModo, using the Tag,
        // that repaints after a selection change.
        bool sel = _dwgModo == valor;

        var bd = new Border
        {
            Background = sel ? _RoxoSubtle() : _BgCard(),
            BorderBrush = sel ? _Roxo() : _BordaForte(),
            BorderThickness = new Thickness(sel ? 2 : 1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = Cursors.Hand
        };
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Radio custom: anel + ponto interno (só no selecionado). A decisão
        // de "qual venceu" é do estado _dwgModo, não do framework.
        var ring = new Ellipse { Width = 14, Height = 14, Stroke = _Roxo(), StrokeThickness = 1.6, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 0, 0) };
        var dot = new Ellipse { Width = 7, Height = 7, Fill = _Roxo(), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(3.5, 6.5, 0, 0), Visibility = sel ? Visibility.Visible : Visibility.Collapsed };
        var radioHost = new Grid();
        radioHost.Children.Add(ring);
        radioHost.Children.Add(dot);
        Grid.SetColumn(radioHost, 0);
        row.Children.Add(radioHost);

        var textos = new StackPanel();
        textos.Children.Add(new TextBlock { Text = titulo, Foreground = _Texto(), FontSize = 12, FontWeight = FontWeights.SemiBold });
        textos.Children.Add(new TextBlock { Text = desc, Foreground = _TextoDica(), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetColumn(textos, 1);
        row.Children.Add(textos);
        bd.Child = row;

        // Tag refs para _AtualizarCardsModo e MouseLeftButtonUp.
        bd.Tag = new object[] { valor, dot };
        // The mode is stored first, then the cards are repainted and the preview is rebuilt, so
        // the preview reads the new _dwgModo.
        bd.MouseLeftButtonUp += (s, e) => { _dwgModo = valor; _AtualizarCardsModo(); _AtualizarPreview(); };
        // Every card built is added to _cardsModo. Rebuilding the block without clearing that list
        // leaves stale cards in it.
        _cardsModo.Add(bd);
        return bd;
    }
}
