using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using ApsRvt = Autodesk.Revit.ApplicationServices.Application;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Importa ViewTemplates de um projeto de origem para o projeto de trabalho. A origem é aberta pelo
    /// caminho em disco (<c>OpenDocumentFile</c>), ou reusada quando já está aberta no Revit.
    ///
    /// Só copia os templates que ainda NÃO existem no destino; os que já existem ficam exatamente como
    /// estão e são devolvidos ao chamador (<c>jaExistiamNoDestino</c>).
    /// </summary>
    public static class ImportarTemplatesAction
    {
        /// <summary>Motivo pelo qual nenhum modelo de vista foi importado quando o arquivo de origem foi
        /// salvo numa versão mais nova do Revit que a deste. <c>null</c> quando não houve essa falha.</summary>
        public static string UltimoMotivoIncompativel { get; private set; }

        /// <summary>Os nomes pedidos que faltavam no destino e também não existem como ViewTemplate na
        /// origem, em ordem alfabética. <c>null</c> quando a origem não chegou a ser lida.</summary>
        public static List<string> UltimosAusentesNaOrigem { get; private set; }

        /// <summary>Mensagens da preparação e publicação do derivado da biblioteca de modelos de vista,
        /// unidas por <c>" | "</c>, ou <c>null</c> quando não houve nenhuma.</summary>
        public static string UltimoAvisoCache { get; private set; }

        /// <summary>Limpa o motivo capturado numa execução anterior.</summary>
        public static void LimparMotivoIncompativel() { UltimoMotivoIncompativel = null; }

        /// <summary>Importa os ViewTemplates listados que ainda não existem no destino e devolve quantos
        /// foram copiados.</summary>
        public static int Execute(Document docDestino,
                                  string caminhoRvtOrigem,
                                  IEnumerable<string> nomesTemplates)
        {
            List<string> ja;
            return Execute(docDestino, caminhoRvtOrigem, nomesTemplates, out ja);
        }

        /// <summary>Mesma importação, devolvendo também os templates que JÁ estavam no destino.</summary>
        public static int Execute(Document docDestino,
                                  string caminhoRvtOrigem,
                                  IEnumerable<string> nomesTemplates,
                                  out List<string> jaExistiamNoDestino)
        {
            // The out list and the three status properties are reset before any early return, so a
            // caller never reads results left over from a previous run, even when this run quits
            // on bad input.
            jaExistiamNoDestino = new List<string>();
            UltimoMotivoIncompativel = null;
            UltimosAusentesNaOrigem = null;
            UltimoAvisoCache = null;
            if (docDestino == null) return 0;
            if (string.IsNullOrEmpty(caminhoRvtOrigem) || !File.Exists(caminhoRvtOrigem)) return 0;

            // Names are compared case-insensitively, and blank names are dropped. Duplicates that
            // differ only in case collapse to one request, so "Planta" and "PLANTA" count once.
            var pedidos = new HashSet<string>(
                (nomesTemplates ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)),
                StringComparer.OrdinalIgnoreCase);
            if (pedidos.Count == 0) return 0;

            // Templates que JÁ EXISTEM no projeto aberto não são tocados.
            var nomesNoDestino = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (View v in new FilteredElementCollector(docDestino).OfClass(typeof(View)))
            {
                if (v == null || !v.IsTemplate) continue;
                if (!string.IsNullOrEmpty(v.Name)) nomesNoDestino.Add(v.Name);
            }

            var faltantes = new HashSet<string>(pedidos, StringComparer.OrdinalIgnoreCase);
            // Only names missing from the destination can be copied. A requested name already
            // present as a template is never copied, so the existing template is kept untouched.
            faltantes.ExceptWith(nomesNoDestino);

            foreach (var nomePedido in pedidos)
                if (nomesNoDestino.Contains(nomePedido)) jaExistiamNoDestino.Add(nomePedido);

            if (faltantes.Count == 0) return 0;

            // Arquivo de origem salvo numa versão mais nova do Revit: não há como copiar dele.
            try
            {
                int vMaiorPacote, vAtual;
                // A version check that fails by throwing is ignored and the copy is still
                // attempted. Only a positive answer stops the import, and only that case sets
                // UltimoMotivoIncompativel.
                if (VersaoArquivoRevit.EhDeVersaoPosterior(caminhoRvtOrigem, docDestino, out vMaiorPacote, out vAtual))
                {
                    UltimoMotivoIncompativel =
                        "Os modelos de vista do pacote foram salvos no Revit " + vMaiorPacote +
                        " e este Revit e " + vAtual + " — arquivo incompativel, nenhum modelo de vista " +
                        "foi importado.";
                    return 0;
                }
            }
            catch { /* sem info da versão do arquivo — segue e tenta a cópia normal */ }

            Document docOrigem = null;
            bool origemJaAberta = false;

            BibliotecaModelosVista.DerivadoPendente derivado = null;
            var mensagensDerivado = new List<string>();
            try
            {
                // Só os templates que ainda NÃO existem no destino são copiados.
                var ElementsParaCopiar = new List<ElementId>();

                // Se a origem já estiver aberta no Revit, ela é reusada e não é fechada no fim.
                ApsRvt app = docDestino.Application;

                // Each document is probed inside its own try, so one document whose PathName
                // throws does not stop the search. Linked documents are skipped, so the match must
                // be a document open on its own.
                foreach (Document d in app.Documents)
                {
                    // Procura o doc da origem
                    try
                    {
                        if (d != null && !d.IsLinked
                                      && string.Equals(d.PathName, caminhoRvtOrigem, StringComparison.OrdinalIgnoreCase))
                        {
                            docOrigem = d;
                            origemJaAberta = true;
                            break;
                        }
                    }
                    catch { }
                }

                // Abre o doc da origem
                if (docOrigem == null)
                {
                    // The source is opened without detaching it from central.
                    // AllowOpeningLocalByWrongUser lets a local copy owned by another user open
                    // anyway.
                    var oo = new OpenOptions { DetachFromCentralOption = DetachFromCentralOption.DoNotDetach };
                    oo.AllowOpeningLocalByWrongUser = true;

                    ModelPath modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(caminhoRvtOrigem);

                    docOrigem = app.OpenDocumentFile(modelPath, oo);
                }

                if (docOrigem == null)
                {
                    return 0;
                }

                // Os ViewTemplates da origem cujos nomes faltam no destino.
                var achadosNaOrigem = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (View v in new FilteredElementCollector(docOrigem).OfClass(typeof(View)))
                {
                    if (v == null || !v.IsTemplate || v.Name == null) continue;

                    // Only templates whose name is in faltantes are collected. Non-template views
                    // with the same name are ignored, so they are never copied.
                    if (faltantes.Contains(v.Name))
                    {
                        ElementsParaCopiar.Add(v.Id);
                        achadosNaOrigem.Add(v.Name);
                    }
                }

                // O que a Ação TENTOU copiar e a origem não tem.
                UltimosAusentesNaOrigem = faltantes
                    .Where(n => !achadosNaOrigem.Contains(n))
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // No transaction is opened when nothing matched, so the destination is not
                // modified at all in that case.
                if (ElementsParaCopiar.Count > 0)
                {
                    using (Transaction t = new Transaction(docDestino, "RaltaTix — Importar ViewTemplates"))
                    {
                        t.Start();

                        // Duplicate types use the types from the DESTINATION document.
                        // Many default/template/generic types have the same name, without refering to the same type (they are equivalents).
                        ElementTransformUtils.CopyElements(
                            docOrigem,
                            ElementsParaCopiar,
                            docDestino,
                            Transform.Identity,
                            _OpcoesCopia());
                        t.Commit();
                    }
                }

                // Prepara o derivado ANTES do Close() (fechar o documento invalida o handle); a
                // publicação fica no finally. Só quando a origem foi aberta por esta ação.
                if (!origemJaAberta)
                {
                    string _d;
                    derivado = BibliotecaModelosVista.PrepararDerivadoDoHost(
                        docOrigem, caminhoRvtOrigem, docDestino, out _d, mensagensDerivado);
                }

                return ElementsParaCopiar.Count;
            }
            catch (Exception)
            {
                // Any failure reports zero copied. The finally block still closes a source this
                // action opened and publishes whatever derivado was prepared.
                return 0;
            }
            finally
            {
                if (!origemJaAberta)
                {
                    // Closed without saving, so the source file on disk is never changed by this
                    // import. A document that was already open is left open for the user.
                    try { docOrigem?.Close(saveModified: false); } catch { }
                }

                if (derivado != null) BibliotecaModelosVista.PublicarDerivado(derivado, mensagensDerivado);

                if (mensagensDerivado.Count > 0)
                    UltimoAvisoCache = string.Join(" | ", mensagensDerivado);
            }
        }

        /// <summary>CopyPasteOptions com o handler que faz o Revit reusar o tipo homônimo do destino
        /// (<c>UseDestinationTypes</c>).</summary>
        private static CopyPasteOptions _OpcoesCopia()
        {
            var opts = new CopyPasteOptions();
            // If installing the handler throws, copying still goes ahead with the platform's
            // default handling of duplicate type names.
            try { opts.SetDuplicateTypeNamesHandler(new UsaTiposDoDestino()); }
            catch { /* sem o handler a cópia segue com o comportamento padrão */ }
            return opts;
        }

        private sealed class UsaTiposDoDestino : IDuplicateTypeNamesHandler
        {
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
                => DuplicateTypeAction.UseDestinationTypes;
        }
    }
}
