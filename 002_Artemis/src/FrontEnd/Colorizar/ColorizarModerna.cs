/*
 * Builds a two-column WPF window in code. The left column has a checkbox for each view or template
 * from ColorizarAction.ListarTemplates. The right column has one row per piping system from
 * ListarSistemas, each with a color swatch button and a checkbox. _alvos and _sistemas pair every
 * checkbox with its item, so _Aplicar reads the ticks back without walking the visual tree.
 * Choosing a color writes R, G and B into the SistemaCor object itself, so ColorizarAction.Aplicar
 * uses whatever the swatches show. Validation messages, the summary and errors all go to the
 * _resumo text under the Aplicar button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using DetalhamentoArtemis.Colorizar;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Colorizar
{
    /// <summary>
    /// Janela do "Colorizar": escolhe as vistas/templates e a cor de cada sistema de tubulação,
    /// aplica pela ColorizarAction e mostra o resumo.
    /// </summary>
    public class ColorizarModerna : Window
    {
        private readonly Document _doc;
        /// <summary>
        /// The pairs are kept in insertion order, which is also the on-screen order.
        /// </summary>
        private readonly List<(CheckBox Caixa, TemplateItem Item)> _alvos = new List<(CheckBox, TemplateItem)>();
        private readonly List<(CheckBox Caixa, SistemaCor Sistema)> _sistemas = new List<(CheckBox, SistemaCor)>();
        /// <summary>
        /// A single text block shared by every outcome. Each click on Aplicar overwrites what it
        /// showed before.
        /// </summary>
        private readonly TextBlock _resumo = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

        public ColorizarModerna(Document doc)
        {
            _doc = doc;
            Title = "RaltaTix — Colorizar por sistema";
            Width = 640;
            Height = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = ArtemisTheme.FundoJanelaBrush;

            var grade = new Grid { Margin = new Thickness(16) };
            grade.ColumnDefinitions.Add(new ColumnDefinition());
            grade.ColumnDefinitions.Add(new ColumnDefinition());
            // Row 0 holds the two titles, row 1 is star-sized so the lists take the remaining
            // height, and row 2 is the footer.
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grade.RowDefinitions.Add(new RowDefinition());
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Content = grade;

            _Titulo(grade, "Vistas e templates", 0);
            _Titulo(grade, "Sistemas e cores", 1);
            var listaAlvos = _Lista(grade, 0);
            var listaSistemas = _Lista(grade, 1);

            // A vista ativa já vem marcada: colorizar "a vista atual" é o uso mais comum.
            ElementId ativa = doc.ActiveView?.Id;
            foreach (var t in ColorizarAction.ListarTemplates(doc))
            {
                // When the document has no active view, ativa is null and no box starts checked.
                var cb = new CheckBox { Content = t.Rotulo, IsChecked = t.Id == ativa, Margin = new Thickness(0, 2, 0, 2), Foreground = ArtemisTheme.TextoCorpoBrush };
                _alvos.Add((cb, t));
                listaAlvos.Children.Add(cb);
            }
            foreach (var s in ColorizarAction.ListarSistemas(doc))
            {
                var linha = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                var amostra = new Button { Width = 22, Height = 16, Margin = new Thickness(0, 0, 8, 0), ToolTip = "Trocar a cor" };
                _Pintar(amostra, s);
                // The foreach variables are fresh in each iteration, so every swatch's handler
                // edits its own SistemaCor and repaints its own button.
                amostra.Click += (_, _) => _EscolherCor(amostra, s);
                // Every system starts checked, so Aplicar colors all of them unless some are
                // unticked.
                var cb = new CheckBox { Content = s.Nome, IsChecked = true, Foreground = ArtemisTheme.TextoCorpoBrush };
                linha.Children.Add(amostra);
                linha.Children.Add(cb);
                _sistemas.Add((cb, s));
                listaSistemas.Children.Add(linha);
            }

            var rodape = new StackPanel();
            Grid.SetRow(rodape, 2);
            // The footer spans both columns in the last row, so the button and the summary sit
            // under both lists.
            Grid.SetColumnSpan(rodape, 2);
            var aplicar = new Button { Content = "Aplicar", Padding = new Thickness(18, 6, 18, 6), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            aplicar.Click += (_, _) => _Aplicar();
            rodape.Children.Add(aplicar);
            _resumo.Foreground = ArtemisTheme.TextoCorpoBrush;
            rodape.Children.Add(_resumo);
            grade.Children.Add(rodape);
        }

        private void _Aplicar()
        {
            var alvos = _alvos.Where(a => a.Caixa.IsChecked == true).Select(a => a.Item).ToList();
            var sistemas = _sistemas.Where(s => s.Caixa.IsChecked == true).Select(s => s.Sistema).ToList();
            // This guard returns before ColorizarAction is called, so nothing in the document
            // changes.
            if (alvos.Count == 0 || sistemas.Count == 0) { _resumo.Text = "Marque ao menos uma vista e um sistema."; return; }
            try
            {
                // Any exception from Aplicar is caught and shown as "Erro: …" in the summary. The
                // window stays open for another try.
                ResumoColorizacao r = ColorizarAction.Aplicar(_doc, alvos, sistemas);
                // Example: with 3 systems, 2 views and 1 filter, the text reads "3 sistema(s)
                // aplicados em 2 vista(s)/template(s); 1 filtro(s) criado(s).", and any warnings
                // follow, one per line.
                _resumo.Text = $"{r.SistemasAplicados} sistema(s) aplicados em {r.TemplatesAfetados} vista(s)/template(s); {r.FiltrosCriados} filtro(s) criado(s)."
                    + (r.Avisos.Count > 0 ? "\n" + string.Join("\n", r.Avisos) : "");
            }
            catch (Exception ex) { _resumo.Text = "Erro: " + ex.Message; }
        }

        private void _EscolherCor(Button amostra, SistemaCor s)
        {
            // The WinForms color dialog opens with the system's current color already selected.
            // FullOpen shows the custom-color panel straight away.
            using (var dlg = new System.Windows.Forms.ColorDialog { Color = System.Drawing.Color.FromArgb(s.R, s.G, s.B), FullOpen = true })
            {
                // On cancel, neither the SistemaCor nor the swatch changes.
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                s.R = dlg.Color.R; s.G = dlg.Color.G; s.B = dlg.Color.B;
                _Pintar(amostra, s);
            }
        }

        private static void _Pintar(Button amostra, SistemaCor s)
        {
            amostra.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(s.R, s.G, s.B));
            // This replaces the "Trocar a cor" tooltip set at construction, so the swatch's
            // tooltip is the hex value from the first paint onward.
            amostra.ToolTip = s.HexFormatado();
        }

        private static void _Titulo(Grid g, string texto, int coluna)
        {
            var t = new TextBlock { Text = texto, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 6) };
            Grid.SetColumn(t, coluna);
            g.Children.Add(t);
        }

        private static StackPanel _Lista(Grid g, int coluna)
        {
            var sp = new StackPanel();
            // Each list sits in a ScrollViewer in row 1, so long lists scroll inside their column.
            // The inner panel is returned for the caller to fill.
            var sv = new ScrollViewer { Content = sp, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetRow(sv, 1);
            Grid.SetColumn(sv, coluna);
            g.Children.Add(sv);
            return sp;
        }
    }
}
