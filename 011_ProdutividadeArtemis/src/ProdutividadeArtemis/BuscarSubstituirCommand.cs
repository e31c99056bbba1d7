/*
 * Drives a parameter search-and-replace through a chain of text prompts: category, parameter,
 * value to find, new value. Each answer gates the next prompt, and cancelling any of them ends
 * with Result.Cancelled before anything is written. It builds at most one equality condition for
 * BuscarSubstituirAction.Filtrar, then wraps Substituir in a transaction this command owns and
 * reports how many values changed out of the elements found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using Artemis.FrontEnd.Shared;
using ProdutividadeArtemis.BuscarSubstituir;

namespace ProdutividadeArtemis
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class BuscarSubstituirCommand : IExternalCommand
    {
        const string TITULO = "RaltaTix — Buscar/Substituir";

        /// <summary>
        /// Asks the category, the parameter, the value to look for (empty takes every element) and the
        /// new value, then replaces it on the matching elements.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            using (Telemetria.Uso("botao_buscar_substituir"))
            {
                try
                {
                    Document doc = data.Application.ActiveUIDocument.Document;
                    // The prompt lists the CategoriaAlvo names and suggests Tubos; the answer is
                    // trimmed and parsed ignoring case, so "tubos" is accepted, while a null
                    // answer or an unknown name cancels.
                    string txtCat = _Pedir("Categoria (" + string.Join(", ", Enum.GetNames(typeof(CategoriaAlvo))) + "):", CategoriaAlvo.Tubos.ToString());
                    if (txtCat == null || !Enum.TryParse(txtCat.Trim(), true, out CategoriaAlvo cat)) return Result.Cancelled;
                    var parametros = BuscarSubstituirAction.ColetarParametros(doc, cat);
                    // Only the first 40 parameter names are listed to keep the prompt short; the
                    // first name is the default, or empty when the category has none.
                    string param = _Pedir("Parametro:\n" + string.Join(", ", parametros.Take(40)), parametros.FirstOrDefault() ?? "");
                    if (string.IsNullOrWhiteSpace(param)) return Result.Cancelled;
                    string atual = _Pedir("Buscar o valor (vazio = todos):", "");
                    // Null, not empty, means cancel here, because an empty answer is a valid
                    // request.
                    if (atual == null) return Result.Cancelled;

                    var condicoes = new List<CondicaoFiltro>();
                    // A condition is added only for a non-empty search value, so an empty answer
                    // sends Filtrar an empty list.
                    if (atual != "") condicoes.Add(new CondicaoFiltro { Parametro = param, Operador = OperadorCondicao.Igual, Valor = atual });
                    var elems = BuscarSubstituirAction.Filtrar(doc, cat, condicoes);
                    // Finding nothing is not an error: the command ends with Succeeded and opens
                    // no transaction.
                    if (elems.Count == 0) { TaskDialog.Show(TITULO, "Nenhum elemento encontrado."); return Result.Succeeded; }
                    // The searched value is offered as the default new value.
                    string novo = _Pedir(elems.Count + " elemento(s) encontrado(s). Novo valor de \"" + param + "\":", atual);
                    if (novo == null) return Result.Cancelled;

                    int mudados;
                    using (var tx = new Transaction(doc, "Artemis - Buscar e Substituir"))
                    {
                        tx.Start();
                        mudados = BuscarSubstituirAction.Substituir(doc, elems, param, novo);
                        tx.Commit();
                    }
                    TaskDialog.Show(TITULO, mudados + " valor(es) substituido(s) em " + elems.Count + " elemento(s).");
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    TaskDialog.Show(TITULO, "Erro:\n" + ex.Message);
                    return Result.Failed;
                }
            }
        }

        static string _Pedir(string pergunta, string sugerido)
        {
            // Every prompt shares the command title and passes no owner window; a null result is
            // what the callers treat as cancel.
            return DialogHelper.PedirTexto(TITULO, pergunta, sugerido, (System.Windows.Window)null);
        }
    }
}
