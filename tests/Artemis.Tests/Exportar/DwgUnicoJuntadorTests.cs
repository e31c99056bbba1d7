/*
 * Runs the add-in's DwgUnicoJuntador against the real single-DWG executable. The constructor
 * copies the built exe and its dependencies into a DwgUnico subfolder beside the add-in assembly.
 * Each test then writes sheet DWGs into its own temporary folder and calls Juntar, collecting
 * progress reports into a list. The returned ResultadoDwgUnico is checked either for its success
 * fields or for an error code and message. The last test goes through EntregaDwgPranchas,
 * exporting fake Revit sheets to DWG before merging them, and reads the merged layouts back with
 * ACadSharp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.IO;
using Artemis.FrontEnd.ExportarPranchasFE;
using Autodesk.Revit.DB;
using ExportarPranchas;
using Xunit;

namespace Artemis.Tests.Exportar
{
    /// <summary>O DWG único pelo DwgUnicoJuntador do add-in, com o Artemis.DwgUnico.exe de verdade em &lt;dll&gt;/DwgUnico/.</summary>
    public class DwgUnicoJuntadorTests : IDisposable
    {
        /// <summary>
        /// A static lock shared by every instance, so two instances built at the same time do not
        /// copy over each other's files.
        /// </summary>
        static readonly object _trava = new object();
        readonly string _pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "juntador-" + Guid.NewGuid().ToString("N"))).FullName;

        public DwgUnicoJuntadorTests()
        {
            // instala o exe (e o que ele carrega) onde o add-in o procura
            string bin = Path.GetDirectoryName(typeof(DwgUnicoJuntador).Assembly.Location);
            string destino = Path.Combine(bin, "DwgUnico");
            lock (_trava)
            {
                // The existence check sits inside the lock, so once the exe is installed later
                // instances skip the copy entirely.
                if (File.Exists(Path.Combine(destino, DwgUnicoJuntador.NOME_EXE))) return;
                Directory.CreateDirectory(destino);
                // The managed dll, its runtime and dependency manifests and ACadSharp are copied
                // with overwrite, so stale copies get replaced.
                foreach (string f in new[] { "Artemis.DwgUnico.dll", "Artemis.DwgUnico.runtimeconfig.json", "Artemis.DwgUnico.deps.json", "ACadSharp.dll" })
                    File.Copy(Path.Combine(bin, f), Path.Combine(destino, f), true);
                // The launcher is taken with the .exe extension where that file exists and without
                // one otherwise; either way it is copied under NOME_EXE.
                string apphost = File.Exists(Path.Combine(bin, "Artemis.DwgUnico.exe")) ? "Artemis.DwgUnico.exe" : "Artemis.DwgUnico";
                File.Copy(Path.Combine(bin, apphost), Path.Combine(destino, DwgUnicoJuntador.NOME_EXE), true);
            }
        }

        public void Dispose() { Directory.Delete(_pasta, true); }

        KeyValuePair<string, string> _Prancha(string nome, bool ilegivel = false)
        {
            string arquivo = Path.Combine(_pasta, nome + ".dwg");
            // An unreadable sheet is a text file with a .dwg name; a readable one holds a single
            // model line.
            if (ilegivel) File.WriteAllText(arquivo, "isto nao e um desenho");
            else
            {
                CadDocument doc = new CadDocument();
                doc.ModelSpace.Entities.Add(new ACadSharp.Entities.Line { StartPoint = new CSMath.XYZ(0, 0, 0), EndPoint = new CSMath.XYZ(5000, 3000, 0) });
                DwgWriter.Write(arquivo, doc);
            }
            // Pairs the path with "Folha " plus the sheet name, e.g. "Folha A02", which the report
            // is later expected to mention.
            return new KeyValuePair<string, string>(arquivo, "Folha " + nome);
        }

        /// <summary>
        /// Writes unico.dwg and a trabalho work folder inside the test folder. Progress reports go
        /// into passos under a lock in case they arrive from another thread, and the cancel check
        /// always answers false.
        /// </summary>
        ResultadoDwgUnico _Juntar(List<(int, int, string)> passos, ACADVersion versao, params KeyValuePair<string, string>[] folhas)
            => DwgUnicoJuntador.Juntar(folhas, Path.Combine(_pasta, "unico.dwg"), versao, _pasta, Path.Combine(_pasta, "trabalho"),
                (f, t, r) => { lock (passos) passos.Add((f, t, r)); }, () => false);

        [Fact]
        public void Junta_as_pranchas_e_le_o_OK_e_o_progresso_do_exe()
        {
            var passos = new List<(int, int, string)>();

            var r = _Juntar(passos, ACADVersion.R2018, _Prancha("A01"), _Prancha("A02"));

            Assert.True(r.Ok, r.Erro);
            Assert.Equal(DwgUnicoJuntador.OK, r.Codigo);
            Assert.Equal(2, r.Folhas);
            Assert.Equal(new FileInfo(r.Arquivo).Length, r.Bytes);
            Assert.Equal("acadsharp", r.Motor);
            Assert.Contains("Folha A02", r.Relatorio);
            Assert.NotEmpty(passos);
            // The second value of every progress report must equal 2, the number of sheets passed
            // here.
            Assert.All(passos, p => Assert.Equal(2, p.Item2));
        }

        [Fact]
        public void Falhas_viram_codigo_e_mensagem_sem_deixar_arquivo()
        {
            var passos = new List<(int, int, string)>();

            // Both calls share the output path and the step list; the first hits the text file
            // posing as A02, the second asks for R2007 output.
            var ilegivel = _Juntar(passos, ACADVersion.R2018, _Prancha("A01"), _Prancha("A02", ilegivel: true));
            var versao = _Juntar(passos, ACADVersion.R2007, _Prancha("A01"));

            Assert.False(ilegivel.Ok);
            Assert.Equal(DwgUnicoJuntador.ENTRADA, ilegivel.Codigo);
            // The message starts with a fixed prefix and continues with further detail.
            Assert.StartsWith("erro na junção — não consegui ler o DWG de uma das pranchas: ", ilegivel.Erro);
            Assert.Equal(DwgUnicoJuntador.VERSAO, versao.Codigo);
            // Neither failure may leave the merged file behind.
            Assert.False(File.Exists(Path.Combine(_pasta, "unico.dwg")));
        }

        [Fact]
        public void Pranchas_exportadas_pelo_Revit_viram_um_DWG_unico_com_uma_folha_cada()
        {
            var doc = new Document();
            var folhas = new List<ViewSheet>
            {
                doc.Adicionar(new ViewSheet { SheetNumber = "HID-01", Name = "Água fria" }),
                doc.Adicionar(new ViewSheet { SheetNumber = "HID-02", Name = "Esgoto" }),
            };
            // A plan view is placed on the first sheet only, so the second sheet has no viewport
            // of its own.
            var planta = doc.Adicionar(new ViewPlan { Name = "Térreo", Scale = 50, CropBox = new BoundingBoxXYZ { Max = new Autodesk.Revit.DB.XYZ(40, 30, 0) } });
            using (var t = new Transaction(doc, "vista na folha")) { t.Start(); Viewport.Create(doc, folhas[0].Id, planta.Id, new Autodesk.Revit.DB.XYZ(0.7, 0.5, 0)); t.Commit(); }
            Func<ViewSheet, string> nome = sh => sh.SheetNumber;

            // como a janela monta a entrega do DWG único (ExportarPranchasModerna._ExecutarExportacao)
            using (var entrega = new EntregaDwgPranchas<ViewSheet>(folhas, _pasta, new ExportSettings(), true,
                (sh, st) => ExportarPranchasPre.PrepararDwgSheet(doc, sh, st, _pasta, nome),
                (sh, st, pasta) => ExportarPranchasPre.NomeDwgSheet(doc, sh, st, pasta, nome),
                sh => sh.SheetNumber, sh => sh.SheetNumber + " - " + sh.Name, nome, DwgUnicoJuntador.CaminhoLog))
            {
                // Each sheet must export with a null result. Concluir then merges them with a
                // cancel check that always answers false, and its messages are used only in the
                // failure text.
                Assert.All(folhas, f => Assert.Null(entrega.ExportarPrancha(f)));
                List<string> msgs = entrega.Concluir(null, () => false);

                Assert.True(entrega.UnicoGerado, string.Join("\n", msgs));
                CadDocument unico = DwgReader.Read(entrega.Juncao.Arquivo, null, null);
                var layouts = unico.Layouts.Where(l => l.Name != "Model").OrderBy(l => l.TabOrder).ToList();
                // Layout names join the number and the sheet name with " - ", in the sheets' list
                // order.
                Assert.Equal(new[] { "HID-01 - Água fria", "HID-02 - Esgoto" }, layouts.Select(l => l.Name));
                // The first layout must hold two viewport entities, and the second must carry a
                // text equal to its sheet number.
                Assert.Equal(2, layouts[0].AssociatedBlock.Entities.OfType<ACadSharp.Entities.Viewport>().Count());
                Assert.Contains(layouts[1].AssociatedBlock.Entities.OfType<ACadSharp.Entities.TextEntity>(), x => x.Value == "HID-02");
            }
        }
    }
}
