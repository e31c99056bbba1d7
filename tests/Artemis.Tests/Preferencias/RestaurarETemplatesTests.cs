/*
 * Two tests: restoring defaults in a preferences file and importing view templates from another
 * document. The first writes a cfg in a temp XDG_CONFIG_HOME and calls RestaurarPadroesCfg.Aplicar
 * with each choice, checking the returned count and the lines left. The second opens a source
 * document in an in-memory application. It then calls ImportarTemplatesAction.Execute on a
 * destination that shares that application and already has one template whose name differs only in
 * case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Preferencias;
using Autodesk.Revit.DB;
using Xunit;
using ApsRvt = Autodesk.Revit.ApplicationServices.Application;

namespace Artemis.Tests.Preferencias
{
    [Collection("Sessao")]
    public class RestaurarETemplatesTests
    {
        // Restaurar padrões: a seção perde só as próprias chaves; "Tudo" esvazia as chaves e deixa os comentários.
        [Fact]
        public void Restaurar_secao_deixa_as_chaves_das_outras_e_tudo_remove_todas()
        {
            string antes = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string pasta = Path.Combine(Path.GetTempPath(), "rest_" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", pasta);
            try
            {
                Directory.CreateDirectory(pasta);
                string cfg = Path.Combine(pasta, "preferencias.cfg");
                // "Tema" has a capital T and "estilos_custom_linha" appears twice, so the section
                // restore meets a case difference and a repeated key.
                File.WriteAllLines(cfg, new[] { "# cabecalho", "Tema=escuro", "tmpl_hid_planta=X", "estilos_custom_linha=a", "estilos_custom_linha=b", "selfam_tubo=Tag" });
                var secao = new HashSet<string> { "tema", "estilos_custom_linha" };

                // The section {"tema", "estilos_custom_linha"} removes three lines, "Tema" despite
                // its case and both repeats, and keeps the comment and other keys.
                Assert.Equal(3, RestaurarPadroesCfg.Aplicar(cfg, EscolhaRestaurar.SoEstaSecao, secao, null));
                Assert.Equal(new[] { "# cabecalho", "tmpl_hid_planta=X", "selfam_tubo=Tag" }, File.ReadAllLines(cfg).Where(l => l.Length > 0));

                // Cancelar removes nothing even with a key in the set.
                Assert.Equal(0, RestaurarPadroesCfg.Aplicar(cfg, EscolhaRestaurar.Cancelar, new HashSet<string> { "selfam_tubo" }, null));
                // Tudo removes both remaining key lines even though "tmpl_hid_planta" is in the
                // fourth argument; only the comment survives.
                Assert.Equal(2, RestaurarPadroesCfg.Aplicar(cfg, EscolhaRestaurar.Tudo, null, new HashSet<string> { "tmpl_hid_planta" }));
                Assert.Equal(new[] { "# cabecalho" }, File.ReadAllLines(cfg).Where(l => l.Length > 0));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", antes);
                try { Directory.Delete(pasta, true); } catch { }
            }
        }

        // Importar modelos de vista: copia da origem aberta só os que faltam no destino.
        [Fact]
        public void Importar_templates_copia_so_os_que_faltam_no_destino()
        {
            string rvt = Path.Combine(Path.GetTempPath(), "origem_" + Guid.NewGuid().ToString("N") + ".rvt");
            // An empty file is enough; the source document carries this path as PathName and
            // Execute receives the same path.
            File.WriteAllText(rvt, "");
            try
            {
                var app = new ApsRvt();
                var origem = new Document { PathName = rvt };
                // The source is opened in the same application the destination is built with.
                app.Abrir(origem);
                origem.Adicionar(new ViewPlan { Name = "HID - Planta", IsTemplate = true });
                origem.Adicionar(new ViewPlan { Name = "ESG - Planta", IsTemplate = true });
                origem.Adicionar(new ViewPlan { Name = "Corte 1" });
                var destino = new Document { Application = app };
                destino.Adicionar(new ViewPlan { Name = "hid - planta", IsTemplate = true });

                // Of three names, "HID - Planta" exists in the destination as "hid - planta", "ESG
                // - Planta" is missing and gets copied, and "Corte 1" is not a template in the
                // source.
                int n = ImportarTemplatesAction.Execute(destino, rvt, new[] { "HID - Planta", "ESG - Planta", "Corte 1" }, out List<string> ja);

                Assert.Equal(1, n);
                // The destination keeps its lowercase name instead of gaining a second copy.
                Assert.Equal(new[] { "ESG - Planta", "hid - planta" },
                    destino.Elementos.OfType<View>().Where(v => v.IsTemplate).Select(v => v.Name).OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
                Assert.Equal(new[] { "HID - Planta" }, ja);
                // "Corte 1" exists in the source only as a plain view, and it is reported as
                // absent there.
                Assert.Equal(new[] { "Corte 1" }, ImportarTemplatesAction.UltimosAusentesNaOrigem);
                // Execute must leave the already-open source document open.
                Assert.False(origem.Fechado);
            }
            finally { File.Delete(rvt); }
        }
    }
}
