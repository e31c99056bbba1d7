/*
 * Duplicates a family under a new name. The source family is opened with EditFamily, saved to a
 * temp .rfa named after the copy, closed, and loaded back into the project. The family screen's
 * list is then rebuilt, shown again with the category filter, and the copy is selected. Preview
 * caches and documents are released first, and any error is shown to the user in a dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>Copia uma familia: abre, SaveAs temp, recarrega com novo nome, reordena lista.</summary>
    public static class CopiarFamiliaAction
    {
        public static void Execute(
            Document doc, Window window, FamiliaInfo famSelecionada,
            ref List<FamiliaInfo> familias, ListBox lstFamilias, BuiltInCategory categoriaFiltro)
        {
            // Runs before the null check, so the preview is released even when nothing is
            // selected.
            CachePreviaTag.Limpar(doc); // Libera lote/documento da previa antes da operacao de familia.

            if (famSelecionada == null)
            {
                DialogoAviso.Alerta(window, "Selecione uma família na lista e tente de novo.", "Nenhuma família selecionada");
                return;
            }

            try
            {
                string novoNome = DialogHelper.PedirTexto(
                    "Copiar Família", "Nome da cópia:", $"{famSelecionada.Nome} - Cópia");
                if (string.IsNullOrWhiteSpace(novoNome)) return;

                // Names are compared exactly and case-sensitively, and only against the families
                // in the current list.
                if (familias.Any(f => f.Nome == novoNome))
                {
                    DialogoAviso.Alerta(window, "Escolha outro nome para a cópia.",
                        $"Já existe uma família chamada \"{novoNome}\"");
                    return;
                }

                var sym = doc.GetElement(famSelecionada.PrimeiroSimboloId) as FamilySymbol;
                // The preview's documents are released before EditFamily opens the source family.
                PreviaMotor.SoltarDocumentos("Copiar familia");
                var famDoc = doc.EditFamily(sym.Family);
                if (famDoc != null)
                {
                    // A familia-fonte acabou de abrir (EditFamily): guardar JA o cache dela.
                    Artemis.Shared.FamiliaTagCache.GuardarDaFamiliaAberta(doc, sym.Family, famDoc);

                    // The temp file is named after the copy because the loaded family takes its
                    // name from the .rfa file name. OverwriteExistingFile lets an earlier leftover
                    // with the same name be replaced.
                    string tempPath = Path.Combine(Path.GetTempPath(), novoNome + ".rfa");
                    var saveOpts = new SaveAsOptions { OverwriteExistingFile = true };
                    famDoc.SaveAs(tempPath, saveOpts);
                    // The family document is closed without saving before LoadFamily reads the
                    // temp file.
                    famDoc.Close(false);

                    using (var tx = new Transaction(doc, "Copiar Família"))
                    {
                        tx.Start();
                        // LoadFamily changes the project, so it needs an open transaction. The out
                        // Family is discarded because the list is rebuilt from the document below.
                        doc.LoadFamily(tempPath, new FamilyLoadOptions(), out _);
                        tx.Commit();
                    }
                    // Copiar CRIA uma familia nova: esquece o cache da previa guardado para esse nome.
                    CachePreviaDisco.EsquecerFamilia(novoNome, "Copiar familia (a copia)");

                    // Deleting the temp file is best effort, and a failure to delete is ignored.
                    try { File.Delete(tempPath); } catch { }

                    // The caller's list is replaced through ref, so it includes the new copy.
                    familias = ColetarFamiliasAction.Execute(doc);
                    ImportarFamiliaAction.AtualizarListaFamilias(doc, familias, lstFamilias, categoriaFiltro);
                    ImportarFamiliaAction.SelecionarNaLista(lstFamilias, novoNome);
                }

                // Restores and focuses the window after the dialogs and family operations.
                window.WindowState = WindowState.Normal;
                window.Activate();
            }
            catch (Exception ex)
            {
                window.WindowState = WindowState.Normal;
                DialogoAviso.Erro(window,
                    "Tente de novo. Se o erro continuar, copie os detalhes abaixo e envie ao suporte do RaltaTix.",
                    "Não foi possível copiar a família",
                    new OpcoesAviso { Detalhes = ex.Message });
            }
        }
    }
}
