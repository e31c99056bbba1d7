using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Artemis.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    public static class ExportarFamiliasAction
    {
        /// <summary>
        /// Exporta cada uma destas familias (nomes EXATOS no projeto atual) para um arquivo .rfa
        /// proprio em 'pastaDestino' (cria se faltar). Devolve os caminhos dos .rfa gravados. Nao esta
        /// editavel ou nao existe -&gt; pula.
        /// </summary>
        public static List<string> Execute(Document doc, IEnumerable<string> nomesFamilias, string pastaDestino)
        {
            return Execute(doc, nomesFamilias, pastaDestino, null);
        }

        /// <summary>
        /// Overload that also fills rfaPorFamilia with family name to saved .rfa path; no failure
        /// reasons are collected.
        /// </summary>
        public static List<string> Execute(Document doc, IEnumerable<string> nomesFamilias, string pastaDestino, System.Collections.Generic.IDictionary<string, string> rfaPorFamilia)
        {
            return Execute(doc, nomesFamilias, pastaDestino, rfaPorFamilia, null);
        }

        /// <summary>Versao com destinos por familia (familia -&gt; caminho do .rfa gravado).
        /// falhaPorFamilia (opcional): familia -&gt; motivo SE nao foi possivel grava-la
        /// (inclui as citadas que nao estao no projeto).</summary>
        public static List<string> Execute(Document doc, IEnumerable<string> nomesFamilias, string pastaDestino, System.Collections.Generic.IDictionary<string, string> rfaPorFamilia, System.Collections.Generic.IDictionary<string, string> falhaPorFamilia)
        {
            var exportados = new List<string>();
            if (doc == null || string.IsNullOrEmpty(pastaDestino)) return exportados;
            // Runs before any family is opened; the shown code does not reveal what
            // PreviaMotor.SoltarDocumentos releases.
            PreviaMotor.SoltarDocumentos("Exportar familias");

            // Names are matched case-insensitively, and blank or whitespace entries are dropped,
            // so an empty or all-blank list exits before any folder is created.
            var alvo = new HashSet<string>((nomesFamilias ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)), StringComparer.OrdinalIgnoreCase);
            if (alvo.Count == 0) return exportados;
            // If the destination folder cannot be created, nothing is exported and no failure is
            // recorded.
            try { Directory.CreateDirectory(pastaDestino); }
            catch { return exportados; }

            // acha as familias pelo nome (match exato no nome da familia)
            var familias = new List<Family>();
            try
            {
                // A collector failure aborts the whole export with an empty result, before any
                // missing-name failures are recorded.
                foreach (Family f in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>())
                    if (f != null && alvo.Contains(f.Name)) familias.Add(f);
            }
            catch (Exception) { return exportados; }

            // auditoria: o que foi citado e nao existe no projeto conta como falha direta
            if (falhaPorFamilia != null)
            {
                var achadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in familias) achadas.Add(f.Name);
                // Reports the name as it was cited, not as the project spells it, since the lookup
                // ignores case.
                foreach (var nome in alvo) if (!achadas.Contains(nome)) falhaPorFamilia[nome] = "nao esta no projeto";
            }
            // Stops only after the missing names have been recorded, so a call that finds nothing
            // still reports every cited family as absent.
            if (familias.Count == 0) return exportados;

            foreach (var fam in familias)
            {
                Document edit = null;
                try
                {
                    // A non-editable family is skipped with a reason, and the loop moves on to the
                    // next family.
                    if (!fam.IsEditable)
                    {
                        if (falhaPorFamilia != null) falhaPorFamilia[fam.Name] = "nao editavel";
                        continue;
                    }
                    edit = doc.EditFamily(fam);
                    if (edit == null)
                    {
                        if (falhaPorFamilia != null) falhaPorFamilia[fam.Name] = "EditFamily devolveu nulo";
                        continue;
                    }
                    // Called while the family document is open, before it is saved and closed.
                    Artemis.Shared.FamiliaTagCache.GuardarDaFamiliaAberta(doc, fam, edit);
                    // Invalid filename characters become underscores, so two families that differ
                    // only in such characters produce the same file name; the later one overwrites
                    // the earlier.
                    string nomeArq = _NomeArquivoSeguro(fam.Name) + ".rfa";
                    string destino = System.IO.Path.Combine(pastaDestino, nomeArq);
                    var so = new SaveAsOptions { OverwriteExistingFile = true, Compact = true };
                    edit.SaveAs(destino, so);
                    edit.Close(false);
                    // Cleared so the finally block does not close the document a second time.
                    edit = null;
                    // registra SO se o arquivo existe
                    if (File.Exists(destino))
                    {
                        exportados.Add(destino);
                        if (rfaPorFamilia != null) rfaPorFamilia[fam.Name] = destino;
                    }
                    else if (falhaPorFamilia != null)
                        falhaPorFamilia[fam.Name] = "SaveAs nao gravou o arquivo";
                }
                catch (Exception ex)
                {
                    // Any exception stops only this family; its type name and message become the
                    // failure reason, and the loop continues.
                    if (falhaPorFamilia != null) falhaPorFamilia[fam.Name] = ex.GetType().Name + ": " + ex.Message;
                }
                finally
                {
                    // Closes without saving a family document left open by a throw; an error while
                    // closing is swallowed so it cannot hide the original failure.
                    try { if (edit != null) edit.Close(false); } catch { }
                }
            }
            return exportados;
        }

        /// <summary>
        /// Example: "Pilar A/B" becomes "Pilar A_B". An empty name gives "familia".
        /// </summary>
        static string _NomeArquivoSeguro(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return "familia";
            var invalidos = Path.GetInvalidFileNameChars();
            var ch = nome.ToCharArray();
            for (int i = 0; i < ch.Length; i++)
                if (Array.IndexOf(invalidos, ch[i]) >= 0) ch[i] = '_';
            return new string(ch);
        }
    }
}
