/*
 * Builds, for one discipline, a preview card that shows how each view type will be named in the
 * project browser and titled on the sheet, and refreshes it while the title patterns are edited.
 * _BuildPreviewVistas creates the label rows and fills several dictionaries, all keyed by the
 * view's name key, which _AtualizarPreviewVistas later reads to rebuild each example from the
 * patterns held in _textFields. _AddSeletorRef pairs a visible ComboBox with a hidden TextBox
 * registered in _textFields, so the persisted value always travels through that text box. Section
 * lists, the preferences file path and chip lists sit alongside as static data.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using Artemis.FrontEnd.Shared;
using Brushes   = System.Windows.Media.Brushes;
using Color     = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using TextBox   = System.Windows.Controls.TextBox;
using AButton   = System.Windows.Controls.Button;
using Button    = System.Windows.Controls.Button;
using Border    = System.Windows.Controls.Border;
using ListView  = System.Windows.Controls.ListView;
using Grid      = System.Windows.Controls.Grid;
using Thickness = System.Windows.Thickness;
using CornerRadius = System.Windows.CornerRadius;
using Panel     = System.Windows.Controls.Panel;

namespace Artemis.FrontEnd.Preferencias;

/// <summary>
/// Página de Preferências.
/// </summary>
public partial class PreferenciasPage : IParteRestauravel
{
    // ── Preview de nomes e títulos de VISTA (por disciplina) ───────
    // Monta o cartão de preview da disciplina: para cada tipo de vista,
    // o nome no navegador de projeto e o título na prancha.
    private void _BuildPreviewVistas(DisciplinaVistaDef d)
    {
        // Kept for _AtualizarPreviewVistas, which passes it as the discipline name when building
        // titles; falls back to the acronym when Nome is null.
        _previewNomeDisc = d == null ? "" : (d.Nome ?? d.Sigla);

        // The card stacks a header, a divider, the column headings and one row per view type, and
        // is appended to _conteudoArea only after all rows exist.
        var card = new Border
        {
            Background      = ArtemisTheme.NavAtivoFundoBrush,
            BorderBrush     = ArtemisTheme.BordaBrush,
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(6),
            Padding         = new Thickness(16, 12, 16, 14),
            Margin          = new Thickness(0, 0, 0, 8),
        };
        var corpo = new StackPanel();

        // The star column lets the title take the free width while the example text keeps its
        // natural size on the right.
        var cabecalho = new Grid();
        cabecalho.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cabecalho.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titulo = new TextBlock
        {
            Text       = "Preview — Como as vistas de " + d.Nome + " serão nomeadas e tituladas",
            FontSize   = 11,
            FontWeight = FontWeights.Bold,
            Foreground = ArtemisTheme.TextoTituloBrush,
        };
        Grid.SetColumn(titulo, 0);
        // The preview values themselves come from EX_AREA, EX_SUBAREA and EX_DETALHE in
        // _AtualizarPreviewVistas.
        var exemplo = new TextBlock
        {
            Text              = "Exemplo: área=\"AP-01\"  ambiente=\"Cozinha\"  número=\"01\"",
            FontSize          = 9,
            Foreground        = ArtemisTheme.TextoDicaBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(exemplo, 1);
        cabecalho.Children.Add(titulo);
        cabecalho.Children.Add(exemplo);
        corpo.Children.Add(cabecalho);
        corpo.Children.Add(new Border
        {
            Height     = 1,
            Background = ArtemisTheme.BordaBrush,
            Margin     = new Thickness(0, 8, 0, 8),
        });

        // (chave do nome, chave do título, rótulo, blocos exigidos pelo título)
        var linhas = new (string Chave, string Titulo, string Label, int Blocos)[]
        {
            (d.ChaveNome("planta"),   d.ChaveTitulo("detalhe"),  "Planta Baixa", 1),
            (d.ChaveNome("depend"),   d.ChaveTitulo("detalhe"),  "Ambiente",     2),
            (d.ChaveNome("corte"),    d.ChaveTitulo("corte"),    "Corte",        3),
            (d.ChaveNome("elevacao"), d.ChaveTitulo("elevacao"), "Elevação",     3),
            (d.ChaveNome("3d"),       d.ChaveTitulo("3d"),       "Vista 3D",     3),
        };

        // Stored so the update pass can ask this discipline for the default name of each detail
        // type.
        _previewDisc = d;
        // Only these three view types are listed here; Planta Baixa and Ambiente keys stay out of
        // the map, so their name pattern is applied as typed.
        _previewTipoDetalhe.Clear();
        foreach (string tipo in new[] { "corte", "elevacao", "3d" })
            _previewTipoDetalhe[d.ChaveNome(tipo)] = tipo;

        // Shared factory so both column headings get identical styling.
        Func<string, TextBlock> tituloColuna = texto => new TextBlock
        {
            Text       = texto,
            FontSize   = 9.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = ArtemisTheme.TextoDicaBrush,
            Margin     = new Thickness(0, 0, 0, 4),
        };

        // Column widths (130, star, star) match the per-row grids so the headings line up over the
        // name and title labels.
        var colunas = new Grid();
        colunas.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        colunas.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        colunas.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var colNome = tituloColuna("NOME NO NAVEGADOR DE PROJETO");
        Grid.SetColumn(colNome, 1);
        colunas.Children.Add(colNome);
        var colTitulo = tituloColuna("TÍTULO NA PRANCHA");
        Grid.SetColumn(colTitulo, 2);
        colunas.Children.Add(colTitulo);
        corpo.Children.Add(colunas);

        foreach (var linha in linhas)
        {
            var grade = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var lblTipo = new TextBlock
            {
                Text              = linha.Label + ":",
                FontSize          = 10,
                Foreground        = ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var lblNome = new TextBlock
            {
                FontSize          = 10,
                FontWeight        = FontWeights.SemiBold,
                Foreground        = ArtemisTheme.AccentSecundarioBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming      = TextTrimming.CharacterEllipsis,
                Margin            = new Thickness(0, 0, 12, 0),
            };
            var lblTitulo = new TextBlock
            {
                FontSize          = 10,
                FontWeight        = FontWeights.SemiBold,
                Foreground        = ArtemisTheme.TextoTituloBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming      = TextTrimming.CharacterEllipsis,
            };

            // All four dictionaries use the name key, which lets the update pass iterate
            // _previewLabels and find the matching title label, title key and block count; a
            // repeated key overwrites the earlier entry.
            _previewLabels[linha.Chave]       = lblNome;
            _previewTitulos[linha.Chave]      = lblTitulo;
            _previewChaveTitulo[linha.Chave]  = linha.Titulo;
            // Blocks limit which example parts reach the title: 1 keeps only the area, 2 adds the
            // subarea, 3 adds the detail number as well.
            _previewBlocosTitulo[linha.Chave] = linha.Blocos;

            Grid.SetColumn(lblTipo, 0);
            Grid.SetColumn(lblNome, 1);
            Grid.SetColumn(lblTitulo, 2);
            grade.Children.Add(lblTipo);
            grade.Children.Add(lblNome);
            grade.Children.Add(lblTitulo);
            corpo.Children.Add(grade);
        }

        card.Child = corpo;
        _conteudoArea.Children.Add(card);

        // Títulos atualizam o preview ao vivo
        foreach (string tipoTitulo in DisciplinasVista.TIPOS_TITULO)
        {
            // Only title fields already registered in _textFields get a live handler; a missing
            // key is skipped silently.
            if (_textFields.TryGetValue(d.ChaveTitulo(tipoTitulo), out var campo))
                campo.TextChanged += (s, e) => _AtualizarPreviewVistas();
        }

        // Fills the labels once so the card is not blank before any edit.
        _AtualizarPreviewVistas();
    }

    // Recalcula nome e título de exemplo de cada rótulo do preview a partir
    // dos padrões digitados.
    private void _AtualizarPreviewVistas()
    {
        // A null pattern is treated as empty before the example values are substituted.
        Func<string, string> aplicar = padrao =>
            Artemis.Shared.NomeVistaPadrao.Aplicar(padrao ?? "", EX_AREA, EX_SUBAREA, EX_DETALHE);
        string nomeDisc = _previewNomeDisc ?? "";

        foreach (var par in _previewLabels)
        {
            // With no matching text field the name pattern is empty.
            string padrao = "";
            if (_textFields.TryGetValue(par.Key, out var campo))
                padrao = campo.Text;
            // For corte, elevação and 3D the typed pattern is combined with the discipline's
            // default name and the type's term before substitution.
            if (_previewTipoDetalhe.TryGetValue(par.Key, out var tipo))
                padrao = Artemis.Shared.NomeVistaPadrao.PadraoDeDetalhe(
                    padrao, _previewDisc.NomePadrao(tipo), Artemis.Shared.NomeVistaPadrao.TermoDoTipo(tipo));

            string nome = aplicar(padrao);
            // The visible text is quoted; the tooltip carries the plain name, useful when the
            // label is trimmed with an ellipsis.
            par.Value.Text    = "\"" + nome + "\"";
            par.Value.ToolTip = nome;

            // Rows lacking either the title label or the title key keep their title untouched.
            if (_previewTitulos.TryGetValue(par.Key, out var lblTitulo)
                && _previewChaveTitulo.TryGetValue(par.Key, out var chaveTitulo))
            {
                string padraoTitulo = "";
                if (_textFields.TryGetValue(chaveTitulo, out var campoTitulo))
                    padraoTitulo = campoTitulo.Text;

                // A pattern of only spaces counts as empty and shows the "no title" placeholder.
                if ((padraoTitulo ?? "").Trim().Length == 0)
                {
                    lblTitulo.Text    = "(sem título)";
                    lblTitulo.ToolTip = "O padrão está vazio: o RaltaTix não grava título nesta vista.";
                }
                else
                {
                    // Defaults to three blocks, the full example, when no count was recorded.
                    if (!_previewBlocosTitulo.TryGetValue(par.Key, out int blocos))
                        blocos = 3;
                    // Example: for Planta Baixa (1 block) the subarea and detail arguments become
                    // "", so only the area reaches the title.
                    string tituloEx = Artemis.Shared.NomeVistaPadrao.Titulo(
                        padraoTitulo, nomeDisc, nome, EX_AREA,
                        blocos >= 2 ? EX_SUBAREA : "",
                        blocos >= 3 ? EX_DETALHE : "");
                    lblTitulo.Text    = "\"" + tituloEx + "\"";
                    lblTitulo.ToolTip = tituloEx;
                }
            }
        }
    }

    // ComboBox de seleção ligado a um TextBox oculto com o valor da chave
    // (o TextBox é o que entra em _textFields e é salvo no .cfg).
    private ComboBox _AddSeletorRef(string chave, string valorPadrao, string[] codigos, string[] rotulos, Action onChange)
    {
        // Registration happens first, whether or not the hidden box already exists.
        _RegistrarChave(chave);

        string valor;
        // First call creates the hidden box from the saved value, or the default when no saved
        // value exists, and registers it for saving.
        if (!_textFields.TryGetValue(chave, out var oculto))
        {
            valor  = _valoresSalvos.ContainsKey(chave) ? _valoresSalvos[chave] : valorPadrao;
            oculto = new TextBox { Text = valor, Visibility = Visibility.Collapsed };
            _textFields[chave] = oculto;
        }
        else
        {
            // On a rebuild the existing box keeps the current value and is detached first, since
            // WPF throws when an element that already has a parent is added to another panel.
            valor = oculto.Text;
            if (VisualTreeHelper.GetParent(oculto) is Panel paiAnterior)
                paiAnterior.Children.Remove(oculto);
        }
        _Alvo.Children.Add(oculto);

        var cmb = new ComboBox
        {
            FontSize          = 10.5,
            Height            = 26,
            MinWidth          = 176,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor            = Cursors.Hand,
        };
        for (int i = 0; i < codigos.Length; i++)
            cmb.Items.Add(new ComboBoxItem { Content = rotulos[i], Tag = codigos[i] });

        // The stored value is trimmed and lowercased before lookup, so codes must be lowercase to
        // match; e.g. " Corte " finds "corte". An unknown value selects the first entry.
        int indice = Array.IndexOf(codigos, (valor ?? "").Trim().ToLowerInvariant());
        cmb.SelectedIndex = indice >= 0 ? indice : 0;
        _EstilizarCombo(cmb);

        // Selection writes the item's Tag into the hidden box; the comparison avoids raising
        // TextChanged when the code is unchanged, but onChange still runs every time.
        cmb.SelectionChanged += (s, e) =>
        {
            string codigo = cmb.SelectedItem is ComboBoxItem item ? (item.Tag as string ?? "") : "";
            if (oculto.Text != codigo)
                oculto.Text = codigo;
            onChange?.Invoke();
        };
        return cmb;
    }

    /// <summary>
    /// Returns the fallback when nothing is selected or the Tag is not a string.
    /// </summary>
    private static string _ValorSeletor(ComboBox cmb, string padrao)
    {
        if (cmb?.SelectedItem is not ComboBoxItem item)
            return padrao;
        return item.Tag as string ?? padrao;
    }

    // ── Listas de seções ────────────────────────────────────────────
    private static readonly string[][] SECOES = {
        new[]{"Vistas",     "🗗  Vistas"},
        new[]{"Exportar",   "📤  Exportar"},
        new[]{"Sistemas",   "🔧  Sistemas"},
        new[]{"Familias",   "🏷  Famílias"},
        new[]{"Organiz",    "⚡  Organização"},
        new[]{"Aparencia",  "🎨  Aparência"},
    };

    // Seções ainda sem conteúdo (versão atual do Artemis foca só em Vistas +
    // Exportar).
    private static readonly HashSet<string> SECOES_EM_DESENVOLVIMENTO = new(StringComparer.OrdinalIgnoreCase)
    {
        "Sistemas", "Familias", "Organiz", "Aparencia",
    };

    // ── Caminho do .cfg ─────────────────────────────────────────────
    private static readonly string PREF_DIR = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
    /// <summary>
    /// Resolves to an Artemis folder inside the user's roaming application-data directory.
    /// </summary>
    private static readonly string PREF_PATH = Path.Combine(PREF_DIR, "preferencias.cfg");

    /// <summary>
    /// Se a página de Preferências restaura os valores nos próprios controles.
    /// </summary>
    internal static readonly bool RESTAURAR_NA_PAGINA = false;

    // Chips por seção
    private static readonly string[] CHIPS_COM_NUMERO = new[] { "area", "subarea", "n" };
    /// <summary>
    /// Same as the numbered list without the "n" chip.
    /// </summary>
    private static readonly string[] CHIPS_SEM_NUMERO = new[] { "area", "subarea" };

}
