using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Artemis.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    public static class ExportarTemplatesAction
    {
        /// <summary>
        /// Exporta os ViewTemplates de vista com estes nomes (EXATOS) do projeto atual para um
        /// UNICO .rvt em 'caminhoRvt' (substitui se existir). Implementacao: copio os
        /// templates para um projeto novo a partir do template padrao e gravo-o como .rvt.
        /// Devolve false se nao ha pasta/nomes validos ou se a criacao falha. Lista o que nao achou
        /// no projeto em 'naoEncontrados'.
        /// </summary>
        public static bool Execute(Document doc, IEnumerable<string> nomesTemplates, string caminhoRvt)
        {
            List<string> faltantes;
            return Execute(doc, nomesTemplates, caminhoRvt, out faltantes);
        }

        /// <summary>
        /// naoEncontrados is always assigned, even on an early return, because it is an out
        /// parameter.
        /// </summary>
        public static bool Execute(Document doc, IEnumerable<string> nomesTemplates, string caminhoRvt, out List<string> naoEncontrados)
        {
            naoEncontrados = new List<string>();
            if (doc == null || string.IsNullOrEmpty(caminhoRvt)) return false;

            var alvo = new HashSet<string>(
                (nomesTemplates ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)),
                StringComparer.OrdinalIgnoreCase);
            if (alvo.Count == 0) return false;

            var ids = new List<ElementId>();
            var achados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only view templates are matched, by case-insensitive name; ordinary views with the
            // same name are ignored.
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)))
            {
                if (v == null || !v.IsTemplate) continue;
                if (alvo.Contains(v.Name)) { ids.Add(v.Id); achados.Add(v.Name); }
            }
            // Lists every requested name that matched no template, whether or not any template was
            // found.
            naoEncontrados = alvo.Where(n => !achados.Contains(n)).ToList();
            if (ids.Count == 0) return false;

            // A bare file name gives an empty directory, and this line is not inside the try, so
            // any exception here reaches the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(caminhoRvt) ?? "");

            Document novo = null;
            try
            {
                Application app = doc.Application;
                string template = app.DefaultProjectTemplate;
                // Without a default project template that exists on disk, the method returns false
                // and no document is created.
                if (string.IsNullOrEmpty(template) || !File.Exists(template)) return false;

                novo = app.NewProjectDocument(template);
                if (novo == null) return false;

                using (var tr = new Transaction(novo, "RaltaTix — Copiar ViewTemplates"))
                {
                    tr.Start();
                    // Copying into a different document needs an open transaction on the
                    // destination; duplicate type names are resolved by _OpcoesCopia.
                    ElementTransformUtils.CopyElements(doc, ids, novo, Transform.Identity, _OpcoesCopia());
                    tr.Commit();
                }

                var so = new SaveAsOptions { OverwriteExistingFile = true, Compact = true };
                novo.SaveAs(caminhoRvt, so);
                novo.Close(false);
                return true;
            }
            catch (Exception)
            {
                // Closes the new project without saving on any failure, whether in copying or in
                // SaveAs.
                try { novo?.Close(false); } catch { }
                return false;
            }
        }

        static CopyPasteOptions _OpcoesCopia()
        {
            var o = new CopyPasteOptions();
            // If the handler cannot be set, plain default options are returned and the copy still
            // goes ahead.
            try { o.SetDuplicateTypeNamesHandler(new UsaTiposDoDestino()); } catch { }
            return o;
        }

        // Tipos que ja existirem no destino ficam com os do destino.
        class UsaTiposDoDestino : IDuplicateTypeNamesHandler
        {
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
            {
                // When a name clash occurs, the types already in the new project are kept.
                return DuplicateTypeAction.UseDestinationTypes;
            }
        }
    }
}
