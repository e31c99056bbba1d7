/*
 * Checks three parts of the materials list: the seed for the user's naming dictionary, the
 * purchase rules that turn totals into a cart, and the per-floor HTML export. The Sessao
 * collection keeps these tests from running in parallel with others in it. That matters because
 * they change environment variables and per-user files. The seed test runs inside a fresh
 * configuration folder. The HTML test builds the two-floor hydraulic model and replaces the system
 * file opener through PATH.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ComprasDoMeuJeito;
using ListaMateriaisCore;
using Xunit;

namespace Artemis.Tests.ListaMateriais
{
    /// <summary>A semente do dicionário de nomes, a régua de compra e a lista por pavimento em HTML.</summary>
    [Collection("Sessao")]
    public class CompraTests
    {
        [Fact]
        public void Semente_e_oferecida_uma_vez_e_respeita_o_que_o_usuario_editou_ou_removeu()
        {
            ModeloHidraulico.ComAppDataLimpo(_ =>
            {
                // Loads from the clean folder, then adds two user entries before the seed is
                // applied.
                var dic = NomenclaturaManager.CarregarComStatus();
                dic["Bacia Sanitária || Caixa Acoplada"] = new EntradaNomenclatura { Nome = "Bacia do usuário", Incluir = true };
                // Mesma peça curada sem bitola: a variante "|| 32 mm" da semente não é oferecida.
                dic["Tubo PVC Soldável || Água Fria"] = new EntradaNomenclatura { Nome = "Tubo soldável", Incluir = true };
                // Aplicar returns how many seed entries it added and lists the ones it skipped.
                // Here it adds two and skips the 25 mm pipe variant. The reload two lines down
                // shows the additions were saved.
                int novas = SementeDicionario.Aplicar(dic, out var puladas);
                Assert.Equal(2, novas);
                Assert.Contains(puladas, p => p.StartsWith("Tubo PVC Soldável || Água Fria || 25 mm"));
                Assert.Equal("Joelho 90° PVC soldável 25 mm", NomenclaturaManager.CarregarComStatus()["Joelho PVC Soldável || Padrão || 90 || 25 mm"].Nome);

                // O usuário renomeia uma e remove outra: a semente, reaplicada, não desfaz nada.
                var salvo = NomenclaturaManager.CarregarComStatus();
                salvo["Joelho PVC Soldável || Padrão || 90 || 25 mm"].Nome = "Joelho 90 do usuário";
                salvo.Remove("Tubo Esgoto PVC || Série Normal || 100 mm");
                NomenclaturaManager.SalvarComStatus(salvo);
                // The seed state file lives beside the path CaminhoSidecar returns. Changing its
                // applied version from 1 to 0 makes the next Aplicar treat the seed as not yet
                // applied.
                var arq = Path.Combine(Path.GetDirectoryName(SementeDicionario.CaminhoSidecar()), "Artemis_Nomenclatura.semente.json");
                File.WriteAllText(arq, File.ReadAllText(arq).Replace("\"versaoAplicada\":1", "\"versaoAplicada\":0"));
                var dic2 = NomenclaturaManager.CarregarComStatus();
                // Even when offered again, the seed adds nothing. The renamed entry keeps the
                // user's name, and the removed key stays absent and is reported among the skipped
                // ones.
                Assert.Equal(0, SementeDicionario.Aplicar(dic2, out puladas));
                Assert.Equal("Joelho 90 do usuário", dic2["Joelho PVC Soldável || Padrão || 90 || 25 mm"].Nome);
                Assert.False(dic2.ContainsKey("Tubo Esgoto PVC || Série Normal || 100 mm"));
                Assert.Contains(puladas, p => p.Contains("removeu"));
            });
        }

        [Fact]
        public void MotorCompra_arredonda_tubo_para_barra_inteira_e_pecas_com_sobra()
        {
            var apurado = new Dictionary<string, List<ResumoLM>>
            {
                ["Térreo"] = new List<ResumoLM> { new ResumoLM { Descricao = "Tubo PVC 25 mm", Unidade = "m", Quantidade = 1, TamanhoBarra = 6 } },
                ["TOTAL GERAL"] = new List<ResumoLM>
                {
                    new ResumoLM { Descricao = "Tubo PVC 25 mm", Unidade = "m", Quantidade = 13, TamanhoBarra = 6, Categoria = "Tubos" },
                    new ResumoLM { Descricao = "Tubo PVC 32 mm", Unidade = "m", Quantidade = 12 + 1e-12, TamanhoBarra = 6, Categoria = "Tubos" },
                    new ResumoLM { Descricao = "Tubo PVC 40 mm", Unidade = "m", Quantidade = 5, Categoria = "Tubos" },
                    new ResumoLM { Descricao = "Joelho 90 PVC 25 mm", Unidade = "un", Quantidade = 7, Categoria = "Conexões" },
                    new ResumoLM { Descricao = "Luva PVC 25 mm", Unidade = "un", Quantidade = 1, Categoria = "Conexões" },
                    new ResumoLM { Descricao = "[FALTA DESCRICAO] Registro", Unidade = "un", Quantidade = 2 },
                }
            };
            // Builds the cart and the quarantine list from the apurado sections.
            var r = MotorCompra.Montar(apurado);
            // Single fails the test if a description is missing from the cart or appears twice.
            Func<string, LinhaCompra> l = d => r.Carrinho.Single(x => x.Descricao == d);
            Assert.Equal(3, l("Tubo PVC 25 mm").Quantidade);             // 13 m / 6 m → 3 barras (só o TOTAL conta)
            Assert.Equal("barra 6 m", l("Tubo PVC 25 mm").Unidade);
            Assert.Equal(2, l("Tubo PVC 32 mm").Quantidade);             // 12 m (com ruído de ponto flutuante) não pedem a 3ª barra
            Assert.Equal("m", l("Tubo PVC 40 mm").Unidade);              // sem barra: metro + 10%
            Assert.Equal(5.5, l("Tubo PVC 40 mm").Quantidade, 6);
            Assert.Equal(8, l("Joelho 90 PVC 25 mm").Quantidade);        // 7 × 1,1 → 8
            Assert.Equal(2, l("Luva PVC 25 mm").Quantidade);             // sempre ao menos uma a mais
            Assert.Single(r.Quarentena);                                 // nome não resolvido vai para a conferência
        }

        [Fact]
        public void Lista_por_pavimento_em_HTML_tem_uma_linha_por_grupo()
        {
            // Only the application is needed, since the command reads the model through it.
            var app = ModeloHidraulico.Criar(out _);
            // Navegador de mentira: o comando abre o .html com o programa padrão do sistema.
            string bin = Path.Combine(Path.GetTempPath(), "navegador_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(bin);
            // A script that only exits 0 is made executable and put first on PATH. It answers the
            // opener call, so the test neither launches a browser nor fails for lack of an opener.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\nexit 0\n");
            File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            // Records the exports already present, so the file this run writes can be singled out
            // among leftovers in the shared temp folder.
            var antes = Directory.GetFiles(Path.GetTempPath(), "RaltaTix_Materiais_Pavimento_*.html").ToHashSet();
            try
            {
                string msg = null;
                // Runs the command as the host would, with an empty message and an empty
                // selection.
                var res = new ExportarListaMateriaisPavimentoPDF.Exportar().Execute(new ExternalCommandData { Application = app }, ref msg, new ElementSet());
                Assert.Equal(Result.Succeeded, res);
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(bin, true); }
            string html = File.ReadAllText(Directory.GetFiles(Path.GetTempPath(), "RaltaTix_Materiais_Pavimento_*.html").Single(f => !antes.Contains(f)));
            // Térreo: tubo (15 pés = 4,57 m) e joelho (4, os dois ângulos juntos); Superior: tubo e bacia.
            Assert.Contains("Gerado por RaltaTix — 4 linhas, 8 elementos", html);
            // Térreo has 2 pipes and 4 elbows, making 6 elements, and 15 × 0.3048 = 4.572, shown
            // as 4.57. Superior has one pipe and one basin, making 2, and 20 × 0.3048 = 6.096,
            // shown as 6.10.
            Assert.Contains("Subtotal — Térreo</td><td class='num'>6</td><td class='num'>4.57</td>", html);
            Assert.Contains("Subtotal — Superior</td><td class='num'>2</td><td class='num'>6.10</td>", html);
        }
    }
}
