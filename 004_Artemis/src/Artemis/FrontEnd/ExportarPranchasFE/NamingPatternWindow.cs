using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using ExportarPranchas;

namespace Artemis.FrontEnd.ExportarPranchasFE
{
    /// <summary>Construtor do padrão de nome dos arquivos: campos clicáveis, texto livre e a prévia da 1ª prancha.</summary>
    public class NamingPatternWindow : Window
    {
        public string FinalPattern { get; private set; }

        public NamingPatternWindow(Document doc, string padrao)
        {
            Title = "RaltaTix - Padrão de Nomenclatura";
            Width = 520; SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
            // The preview uses the first sheet the collector returns. With no sheet in the model,
            // it shows the raw pattern.
            var folha = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().FirstOrDefault();
            var txt = new TextBox { Text = padrao ?? "", Margin = new Thickness(0, 0, 0, 8), FontFamily = new System.Windows.Media.FontFamily("Consolas") };
            var previa = new TextBlock { Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap };
            // The preview always ends in ".pdf", whatever format is later exported.
            System.Action atualizar = () => previa.Text = "Prévia: " + (folha == null ? txt.Text
                : ExportUtils.SanitizeFilename(ExportUtils.ResolvePattern(doc, txt.Text, folha)) + ".pdf");
            txt.TextChanged += (s, e) => atualizar();
            var tokens = new[]
            {
                new PatternToken { Value = "{numero}", Display = "Número" }, new PatternToken { Value = "{nome_folha}", Display = "Nome da prancha" },
                new PatternToken { Value = "{data}", Display = "Data" }, new PatternToken { Value = "{revisao}", Display = "Revisão" },
                new PatternToken { Value = "{disciplina}", Display = "Disciplina" }, new PatternToken { Value = "{projeto}", Display = "Projeto" },
                new PatternToken { Value = " - ", Display = "Separador ( - )" }, new PatternToken { Value = "", Display = "Limpar" },
            };
            var botoes = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            foreach (var t in tokens)
            {
                var b = new Button { Content = t.Display, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 3, 8, 3) };
                b.Click += (s, e) =>
                {
                    // An empty Value belongs only to the Limpar token, which clears the whole text
                    // instead of inserting anything.
                    if (t.Value.Length == 0) { txt.Text = ""; return; }
                    int i = txt.CaretIndex;
                    txt.Text = txt.Text.Insert(i, t.Value);
                    // The caret moves past the inserted token, so the next click follows it. For
                    // example, caret 3 plus "{data}" (6 characters) gives caret 9.
                    txt.CaretIndex = i + t.Value.Length;
                };
                botoes.Children.Add(b);
            }
            var ok = new Button { Content = "OK", Width = 90, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
            ok.Click += (s, e) => { FinalPattern = txt.Text; DialogResult = true; };
            var cancelar = new Button { Content = "Cancelar", Width = 90, IsCancel = true };
            var rodape = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            rodape.Children.Add(ok); rodape.Children.Add(cancelar);
            var raiz = new StackPanel { Margin = new Thickness(16) };
            raiz.Children.Add(new TextBlock { Text = "Clique nos campos para montar o nome; {parametro} lê um parâmetro da prancha e {proj:parametro} um do projeto.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            raiz.Children.Add(botoes); raiz.Children.Add(txt); raiz.Children.Add(previa); raiz.Children.Add(rodape);
            Content = raiz;
            // Preset to the starting text, so closing without OK still leaves the original pattern
            // here.
            FinalPattern = txt.Text;
            // Text was set before the TextChanged handler was attached, so the first preview has
            // to be drawn by hand.
            atualizar();
        }
    }
}
