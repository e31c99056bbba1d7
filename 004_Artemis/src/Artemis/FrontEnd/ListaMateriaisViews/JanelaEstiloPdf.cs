using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;
using ListaMateriaisCore;

namespace Artemis.FrontEnd.ListaMateriaisViews
{
    /// <summary>
    /// Cores (#RRGGBB), fonte e tamanho da tabela do PDF da Lista de Materiais. Salvar grava no
    /// PdfEstiloManager; Restaurar volta ao padrão.
    /// </summary>
    public class JanelaEstiloPdf : JanelaLinhas
    {
        public JanelaEstiloPdf() : base("Estilo do PDF",
            "Cores em #RRGGBB. A fonte precisa existir no Windows; o tamanho das linhas vai de 6 a 24.")
        {
            var e = PdfEstiloManager.Carregar();
            var cores = new Dictionary<System.Reflection.PropertyInfo, TextBox>();
            foreach (var p in typeof(PdfEstilo).GetProperties())
            {
                // Every string property of PdfEstilo except FonteFamilia gets a colour box
                // labelled with the property name. A new string property therefore appears here
                // without further code.
                if (p.PropertyType != typeof(string) || p.Name == nameof(PdfEstilo.FonteFamilia)) continue;
                cores[p] = new TextBox { Text = (string)p.GetValue(e), Width = 120 };
                _Linha(p.Name, cores[p]);
            }
            var fonte = new ComboBox { IsEditable = true, Width = 180, ItemsSource = PdfEstiloManager.FontesSugeridas(), Text = e.FonteFamilia };
            var tamanho = new TextBox { Text = e.FonteTamanhoLinhas.ToString("0.##", CultureInfo.InvariantCulture), Width = 60 };
            _Linha("Fonte", fonte);
            _Linha("Tamanho das linhas", tamanho);
            // Restoring closes at once, so edits in the boxes are not saved.
            _Botao("Restaurar padrao", () => { PdfEstiloManager.ResetarParaPadrao(); Close(); });
            _Botao("Cancelar", Close);
            _Botao("Salvar", () =>
            {
                // Colours are written back by reflection exactly as typed, after Trim.
                foreach (var kv in cores) kv.Key.SetValue(e, kv.Value.Text.Trim());
                e.FonteFamilia = fonte.Text;
                // Comma or dot is accepted as the decimal separator. Text that will not parse
                // keeps the loaded size.
                if (double.TryParse(tamanho.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double t)) e.FonteTamanhoLinhas = t;
                PdfEstiloManager.Salvar(e);
                Close();
            });
        }
    }
}
