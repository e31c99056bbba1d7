using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Preferencias;

namespace Artemis.FrontEnd.Dialogs
{
    /// <summary>
    /// A importação de "exportar layout": abrir o arquivo (.artemis, .zip ou .cfg), fundir as
    /// chaves marcadas, carregar as famílias e os modelos de vista do pacote, e recriar as páginas.
    /// </summary>
    public static class ImportarLayout
    {
        /// <summary>Aplica a mesclagem das chaves marcadas, depois importa as famílias e os
        /// modelos de vista do pacote e recria as páginas.</summary>
        public static void Aplicar(
            Window dono,
            Document doc,
            string arquivo,
            ICollection<string> marcadas,
            Func<PreferenciasPage> pagina,
            Action aoMesclar,
            Action aoRecriarPaginas,
            Action<string> log = null)
        {
            // With no log given, diagnostics are discarded so the calls below need no null checks.
            Action<string> dgn = log ?? (_ => { });
            string src = arquivo;
            string pacoteFamilias = null;
            string pacoteTemplates = null;

            string ext = Path.GetExtension(arquivo).ToLowerInvariant();
            if (ext == ".artemis" || ext == ".zip")
            {
                var swPac = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    // Unpacking replaces src with the extracted settings file and returns the
                    // temporary families folder, which the finally block deletes.
                    pacoteFamilias = MainWindow._DesempacotarImport(arquivo, out src, out pacoteTemplates);
                    dgn("importar: desempacotar " + swPac.ElapsedMilliseconds + " ms");
                }
                catch (Exception ex)
                {
                    dgn("importar: desempacotar FALHOU em " + swPac.ElapsedMilliseconds + " ms: " + ex.GetType().Name + ": " + ex.Message);
                    // A package that cannot be unpacked stops the import before any setting is
                    // merged.
                    DialogoAviso.Alerta(dono, "Escolha um arquivo .artemis gerado pelo botão Exportar Layout e tente de novo.",
                        "Não foi possível abrir o pacote", new OpcoesAviso { Detalhes = ex.Message });
                    return;
                }
            }

            try
            {
            var importado = MainWindow._LerCfg(src);
            // An empty result means the file holds no settings; nothing is merged or loaded.
            if (importado.Count == 0)
            {
                DialogoAviso.Alerta(dono, "Escolha um arquivo gerado pelo botão Exportar Layout (.artemis ou .cfg) e tente de novo.",
                    "O arquivo não tem configurações do RaltaTix");
                return;
            }

            // The merge runs before families and templates so the tmpl_ values read below come
            // from the merged settings.
            var mesclado = MainWindow._MesclarChavesMarcadas(src, importado, marcadas, pagina);
            aoMesclar?.Invoke();

            // As famílias padrão são carregadas sempre.
            Artemis.FrontEnd.Familias.Actions.CarregarFamiliasPadraoAction.Execute(doc);

            // As FAMÍLIAS do pacote: fundidas no Revit, antes das vistas que as usam.
            // Uma falha aqui não interrompe a importação.
            bool familiasCarregadas = false;
            if (!string.IsNullOrEmpty(pacoteFamilias) && Directory.Exists(pacoteFamilias) && doc != null)
            {
                // The flag is set before the call, so the newer-version warning below is checked
                // even when the family import throws.
                try { familiasCarregadas = true; Artemis.FrontEnd.Familias.Actions.ImportarFamiliasPacoteAction.Execute(doc, pacoteFamilias); }
                catch (Exception) { }
            }

            // TEMPLATES: o arquivo de templates do pacote é guardado como sidecar.
            if (!string.IsNullOrEmpty(pacoteTemplates) && File.Exists(pacoteTemplates))
            {
                Artemis.FrontEnd.Familias.Actions.PersistirSidecarTemplates.Copiar(pacoteTemplates);
            }

            // Templates de vista (tmpl_*) que o usuário marcou importar, restrita aos modelos escolhidos.
            if (!string.IsNullOrEmpty(pacoteTemplates) && File.Exists(pacoteTemplates) && doc != null)
            {
                // Case-insensitive set of the template names chosen in the merged settings; a
                // template marked twice is imported once.
                var canon = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var m in marcadas)
                    if (m.StartsWith("tmpl_", StringComparison.OrdinalIgnoreCase) && mesclado.ContainsKey(m) && !string.IsNullOrWhiteSpace(mesclado[m]))
                        canon.Add(mesclado[m]);
                // With no chosen templates the import call is skipped entirely, even though the
                // sidecar was already copied.
                if (canon.Count > 0)
                {
                    try
                    {
                        var jaExistiam = new List<string>();
                        Artemis.FrontEnd.Familias.Actions.ImportarTemplatesAction.Execute(doc, pacoteTemplates, canon, out jaExistiam);
                        if (jaExistiam != null && jaExistiam.Count > 0)
                            DialogoAviso.Info(dono,
                                "O pacote trazia outra versão deles, mas substituí-los mudaria as vistas que já os usam. Para usar a versão do pacote, renomeie ou exclua o modelo neste projeto e importe de novo.",
                                "Estes modelos de vista já existiam e foram mantidos", new OpcoesAviso { Itens = jaExistiam });
                        // Read after Execute returns, so it reflects this import; a non-empty
                        // value means nothing was imported because the package is from a newer
                        // Revit.
                        string niveis = Artemis.FrontEnd.Familias.Actions.ImportarTemplatesAction.UltimoMotivoIncompativel;
                        if (!string.IsNullOrEmpty(niveis))
                        {
                            DialogoAviso.Alerta(dono,
                                "O pacote foi gerado num Revit mais novo que este. Gere o pacote de novo na versão mais antiga do Revit que você precisa atender: arquivos do Revit abrem em versões mais novas, nunca nas mais antigas.",
                                "Nenhum modelo de vista foi importado", new OpcoesAviso { Nota = niveis });
                        }
                    }
                    catch (Exception) { }
                }
            }

            // Aviso: famílias do pacote salvas num Revit mais novo, que não puderam ser carregadas.
            string incompativeis = familiasCarregadas ? Artemis.FrontEnd.Familias.Actions.ImportarFamiliasPacoteAction.UltimoMotivoIncompativel : null;
            if (!string.IsNullOrEmpty(incompativeis))
            {
                var nomesInc = new List<string>();
                foreach (var ln in incompativeis.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var t = ln.Trim();
                    if (t.StartsWith("- ")) nomesInc.Add(t.Substring(2).Trim());
                }
                // Any count other than one, including zero when no "- " lines are found, uses the
                // plural wording.
                bool muitas = nomesInc.Count != 1;
                DialogoAviso.Alerta(dono,
                    (muitas ? "Elas foram salvas" : "Ela foi salva") + " num Revit mais novo que este. Gere o pacote de novo na versão mais antiga do Revit que você precisa atender.",
                    muitas ? "Algumas famílias do pacote não foram carregadas" : "Uma família do pacote não foi carregada",
                    nomesInc.Count > 0 ? new OpcoesAviso { Itens = nomesInc } : new OpcoesAviso { Nota = incompativeis });
            }

            // Recria as páginas depois da importação.
            aoRecriarPaginas?.Invoke();
            }
            finally
            {
                // apaga a pasta temporária das famílias, se houve pacote
                if (pacoteFamilias != null)
                    try { Directory.Delete(pacoteFamilias, true); } catch { }
            }
        }

        // Colapso de página de família ao importar o pacote.
        public static void EsquecerPaginasDeFamilias()
        {
            // Failures are ignored so clearing the cached pages never blocks the import.
            try { Familias.FamiliasPage.EsquecerPaginas(null); } catch { }
        }

        /// <summary>
        /// O que o "Restaurar tudo" apaga e recria do zero: o arquivo de preferências e o
        /// arquivo padrão de exportação.
        /// </summary>
        public static List<string> ArquivosDoRestaurarTudo()
        {
            var lista = new List<string> { PreferenciasUI.Caminho };
            // The preferences file is always listed; the export default is added only if its path
            // can be resolved.
            try { lista.Add(PadraoExportar.Cfg().Caminho); }        catch { }
            return lista;
        }
    }
}
