/*
 * Deletes a family from the project by deleting all of its types. The user must first confirm in a
 * danger-styled Yes/No dialog. Preview documents and the disk cache for that name are released,
 * and the types are deleted in one transaction. The caller's family list is then rebuilt from the
 * document and the ListBox is updated with the category filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>Exclui uma familia e todos os seus tipos do projeto.</summary>
    public static class ExcluirFamiliaAction
    {
        public static void Execute(
            Document doc, FamiliaInfo famSelecionada,
            ref List<FamiliaInfo> familias, ListBox lstFamilias, BuiltInCategory categoriaFiltro)
        {
            // Runs before the null check, so the preview is released even when nothing is
            // selected.
            CachePreviaTag.Limpar(doc); // Libera lote/documento da previa antes da operacao de familia.

            if (famSelecionada == null)
            {
                DialogoAviso.Alerta(null, "Selecione uma família na lista e tente de novo.",
                    "Nenhuma família selecionada");
                return;
            }

            try
            {
                var resposta = DialogoAviso.Mostrar(null,
                    "A família e todos os tipos dela serão apagados do projeto. Esta ação não pode ser desfeita.",
                    $"Excluir a família \"{famSelecionada.Nome}\"?",
                    MessageBoxButton.YesNo, TipoAviso.Cuidado,
                    new OpcoesAviso { Perigo = true, RotuloSim = "Excluir", RotuloNao = "Cancelar" });
                // Any answer other than Yes, including closing the dialog, cancels the deletion.
                if (resposta != MessageBoxResult.Yes) return;

                PreviaMotor.SoltarDocumentos("Excluir familia");
                CachePreviaDisco.EsquecerFamilia(famSelecionada.Nome, "Excluir familia");

                // The family is looked up again by exact name. If it is no longer found, the
                // method returns without touching the list.
                var familia = new FilteredElementCollector(doc)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .FirstOrDefault(f => f.Name == famSelecionada.Nome);
                if (familia == null) return;

                // The type ids are copied into a list before the transaction, so the loop runs
                // over a fixed set while elements are deleted.
                var simbolosIds = familia.GetFamilySymbolIds().ToList();

                // All deletions share one transaction, so they are committed together as one
                // change.
                using (var tx = new Transaction(doc, "Excluir Família"))
                {
                    tx.Start();
                    foreach (var symId in simbolosIds)
                        doc.Delete(symId);
                    tx.Commit();
                }

                // The caller's list is replaced through ref so the deleted family no longer
                // appears.
                familias = ColetarFamiliasAction.Execute(doc);
                ImportarFamiliaAction.AtualizarListaFamilias(doc, familias, lstFamilias, categoriaFiltro);
            }
            catch (Exception ex)
            {
                DialogoAviso.Erro(null,
                    "Tente de novo. Se o erro continuar, copie os detalhes abaixo e envie ao suporte do RaltaTix.",
                    "Não foi possível excluir a família",
                    new OpcoesAviso { Detalhes = ex.Message });
            }
        }
    }
}
