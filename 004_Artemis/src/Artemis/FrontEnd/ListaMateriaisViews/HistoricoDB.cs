using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using ComprasDoMeuJeito;

namespace Artemis.FrontEnd.ListaMateriaisViews
{
    /// <summary>
    /// O banco de nomes (dicionário do usuário): cada chave de peça com o nome de compra e se
    /// entra na lista. Salvar grava o dicionário.
    /// </summary>
    public class HistoricoDB : JanelaLinhas
    {
        public HistoricoDB() : base("Banco de Dados - Dicionario de nomes",
            "Cada peca do modelo (familia || tipo || angulo || diametro) e o nome que ela recebe na Lista de Materiais. Desmarque para nao listar.")
        {
            // The dictionary loaded here is the same one written on Salvar, so entries are
            // replaced in place.
            var dic = NomenclaturaManager.CarregarComStatus();
            var campos = new List<KeyValuePair<string, System.Tuple<TextBox, CheckBox>>>();
            // Rows are ordered by key. campos pairs each key with its text box and checkbox for
            // the save step.
            foreach (var kv in dic.OrderBy(k => k.Key))
            {
                var txt = new TextBox { Text = kv.Value.Nome ?? "", Width = 260 };
                var chk = new CheckBox { Content = "Listar", IsChecked = kv.Value.Incluir, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                campos.Add(new KeyValuePair<string, System.Tuple<TextBox, CheckBox>>(kv.Key, System.Tuple.Create(txt, chk)));
                _Linha(kv.Key, txt, chk);
            }
            _Botao("Cancelar", Close);
            _Botao("Salvar", () =>
            {
                // Each shown key gets a new entry with the trimmed name. A checkbox that is not
                // true counts as not listed. Cancel closes without writing.
                foreach (var c in campos) dic[c.Key] = new EntradaNomenclatura { Nome = c.Value.Item1.Text.Trim(), Incluir = c.Value.Item2.IsChecked == true };
                NomenclaturaManager.SalvarComStatus(dic);
                Close();
            });
        }
    }
}
