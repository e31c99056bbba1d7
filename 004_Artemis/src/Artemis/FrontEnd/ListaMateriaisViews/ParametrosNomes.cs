using System.Collections.Generic;
using System.Windows.Controls;
using ComprasDoMeuJeito;

namespace Artemis.FrontEnd.ListaMateriaisViews
{
    /// <summary>
    /// Parâmetro que dá o nome das peças de cada categoria ("Automatico" = o motor de nomes
    /// decide). Salvar grava no ParametrosManager.
    /// </summary>
    public class ParametrosNomes : JanelaLinhas
    {
        private static readonly string[] CATEGORIAS =
        {
            "OST_PipeCurves", "OST_PipeFitting", "OST_PipeAccessory", "OST_PlumbingFixtures", "OST_MechanicalEquipment"
        };

        public ParametrosNomes() : base("Parametros dos nomes",
            "Nome do parametro do Revit de onde sai o nome de cada categoria. Deixe \"Automatico\" para o motor de nomes decidir.")
        {
            var atual = ParametrosManager.Carregar();
            var campos = new Dictionary<string, TextBox>();
            foreach (string cat in CATEGORIAS)
            {
                campos[cat] = new TextBox { Text = atual.TryGetValue(cat, out string p) ? p : "Automatico", Width = 260 };
                _Linha(cat, campos[cat]);
            }
            _Botao("Cancelar", Close);
            _Botao("Salvar", () =>
            {
                foreach (var kv in campos)
                {
                    string v = kv.Value.Text.Trim();
                    if (v.Length == 0 || v.Equals("Automatico", System.StringComparison.OrdinalIgnoreCase)) atual.Remove(kv.Key);
                    else atual[kv.Key] = v;
                }
                ParametrosManager.Salvar(atual);
                Close();
            });
        }
    }
}
