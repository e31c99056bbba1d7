using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Familias.Actions
{
    public static class RenomearFamiliaAction
    {
        /// <summary>
        /// Clears the preview cache for the document before any check, so even a cancelled or
        /// failed rename leaves that cache empty.
        /// </summary>
        public static void Execute(
            Document doc,
            Window window,
            FamiliaInfo famSelecionada,
            ref List<FamiliaInfo> familias,
            ListBox lstFamilias,
            BuiltInCategory categoriaFiltro)
        {
            // Renomear muda o nome da familia -> invalida a previa dela (a chave de cache e por nome).
            CachePreviaTag.Limpar(doc);

            if (famSelecionada == null)
            {
                DialogoAviso.Alerta(window,
                    "Selecione uma família na lista e tente de novo.",
                    "Nenhuma família selecionada");
                return;
            }

            try
            {
                string novoNome = DialogHelper.PedirTexto(
                    "Renomear Família",
                    "Novo nome:",
                    famSelecionada.Nome,
                    null);

                // An empty or whitespace name, or a cancelled prompt, ends the rename with no
                // change and no message.
                if (string.IsNullOrWhiteSpace(novoNome))
                    return;
                if (novoNome == famSelecionada.Nome)
                    return;

                // The rename goes through the family of the first symbol; if that element is gone
                // or is not a FamilySymbol, nothing is renamed and no message is shown.
                if (!(doc.GetElement(famSelecionada.PrimeiroSimboloId) is FamilySymbol sym))
                    return;

                // Renomear muda o nome da familia: a previa anterior fica inutil, entao descarta os
                // documentos de previa.
                PreviaMotor.SoltarDocumentos("Renomear familia");
                // Tambem apaga os PNGs da previa gravados em disco com o nome antigo.
                CachePreviaDisco.EsquecerFamilia(famSelecionada.Nome, "Renomear familia (nome antigo)");

                // Previews are dropped before the transaction, so they are gone even if the commit
                // fails and the old name stays.
                using (Transaction t = new Transaction(doc, "Renomear Família"))
                {
                    t.Start();
                    // A duplicate or invalid name throws here and is reported by the catch block,
                    // whose message names exactly those two causes.
                    sym.Family.Name = novoNome;
                    t.Commit();
                }

                // Apaga tambem o PNG do nome novo, se houver, pra nao sobrar previa desatualizada.
                CachePreviaDisco.EsquecerFamilia(novoNome, "Renomear familia (nome novo)");

                // The caller's list is replaced through ref, so it sees the new names; the rename
                // is matched by exact, case-sensitive name to restore the selection.
                familias = ColetarFamiliasAction.Execute(doc);
                ImportarFamiliaAction.AtualizarListaFamilias(
                    doc,
                    familias,
                    lstFamilias,
                    categoriaFiltro);

                if (lstFamilias != null)
                {
                    int idx = familias.FindIndex(f => f.Nome == novoNome);
                    // If the renamed family is filtered out of the current list, no item is
                    // selected.
                    if (idx >= 0)
                        lstFamilias.SelectedIndex = idx;
                }
            }
            catch (Exception ex)
            {
                DialogoAviso.Erro(window,
                    "Confira se outra família já usa esse nome ou se ele tem caracteres que o Revit não aceita e tente de novo.",
                    "Não foi possível renomear a família",
                    new OpcoesAviso { Detalhes = ex.Message });
            }
        }
    }
}
