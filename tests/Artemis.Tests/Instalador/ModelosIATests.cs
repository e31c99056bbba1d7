/*
 * Tests the installer's model-file step and its embedded resources without loading any window.
 * Each test works in its own temporary folder, which is removed on dispose. The tests build
 * in-memory archives that ModelosIA.Instalar reads in place of the payload. They pin which entries
 * count as models, and how identical, changed, new and unwritable files are counted and logged.
 * They also cover how a changed file is backed up under the timestamp passed in, and what the real
 * embedded payload must contain.
 */
extern alias instalador;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using instalador::RaltaTix.Instalador;
using Xunit;

namespace Artemis.Tests.Instalador
{
    // The installer's windows need WPF, which cannot load here; ModelosIA and the embedded
    // resources are its back end that touches no WPF type.
    public class ModelosIATests : IDisposable
    {
        /// <summary>
        /// A new GUID for each test instance keeps every test's files apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "modelosia_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Errors are swallowed, so a locked or already missing folder cannot fail a test whose
            // assertions passed.
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>
        /// Writes each key as an entry path with its value as the text. The writing archive uses
        /// leaveOpen, so disposing it, which writes the archive directory, leaves the stream open;
        /// the stream is then rewound and reopened for reading. The caller disposes the returned
        /// archive.
        /// </summary>
        private static ZipArchive _Zip(Dictionary<string, string> entradas)
        {
            MemoryStream ms = new MemoryStream();
            using (ZipArchive z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (KeyValuePair<string, string> e in entradas)
                    using (StreamWriter w = new StreamWriter(z.CreateEntry(e.Key).Open()))
                        w.Write(e.Value);
            ms.Position = 0;
            return new ZipArchive(ms, ZipArchiveMode.Read);
        }

        [Fact]
        public void Instalar_PulaIgualGuardaODiferenteAntesDeSubstituirECopiaONovo()
        {
            string destIA = Path.Combine(_dir, "IA");
            Directory.CreateDirectory(destIA);
            File.WriteAllText(Path.Combine(destIA, "igual.txt"), "pesos v1");
            File.WriteAllText(Path.Combine(destIA, "mudou.txt"), "editado pelo usuario");
            DateTime antes = new DateTime(2020, 1, 2, 3, 4, 5);
            // Backdating the identical file lets the test prove it was skipped rather than
            // rewritten, because its write time must still equal this value afterwards.
            File.SetLastWriteTime(Path.Combine(destIA, "igual.txt"), antes);
            List<string> log = new List<string>();

            ModelosIA.Resultado r;
            using (ZipArchive zip = _Zip(new Dictionary<string, string>
            {
                { "IA/igual.txt", "pesos v1" },
                { "IA/mudou.txt", "pesos v2" },
                { "IA/novo.txt", "pesos novos" },
                { "IA/sub/fora.txt", "subpasta nao e modelo" },
                { "IA/velho.antes_instalador_20200101_000000.txt", "backup nao e modelo" },
                { "Familias/x.rfa", "" }
            }))
                r = ModelosIA.Instalar(zip, destIA, log.Add, new DateTime(2026, 12, 13, 10, 11, 12));

            // Only the three files directly under IA/ count. The subfolder entry, the entry
            // already carrying the backup marker and the entry outside IA/ are all ignored.
            // igual.txt matches the installed text, mudou.txt differs and novo.txt is absent,
            // giving one of each outcome.
            Assert.Equal((3, 1, 1, 1, 0), (r.NoPacote, r.Novos, r.Atualizados, r.Iguais, r.Falhas));
            Assert.Equal("IGUAL", r.PorArquivo["igual.txt"]);
            Assert.Equal(antes, File.GetLastWriteTime(Path.Combine(destIA, "igual.txt")));
            Assert.Equal("pesos v2", File.ReadAllText(Path.Combine(destIA, "mudou.txt")));
            Assert.Equal("pesos novos", File.ReadAllText(Path.Combine(destIA, "novo.txt")));
            string backup = Assert.Single(r.Backups);
            // The backup name puts the marker and the timestamp passed to Instalar, as date_time,
            // between the base name and the extension.
            Assert.Equal("mudou.antes_instalador_20261213_101112.txt", Path.GetFileName(backup));
            Assert.Equal("editado pelo usuario", File.ReadAllText(backup));
            // Ordinal sorting makes the comparison stable. Exactly four files remain, so nothing
            // from the ignored entries was extracted.
            Assert.Equal(new[] { "igual.txt", "mudou.antes_instalador_20261213_101112.txt", "mudou.txt", "novo.txt" },
                Directory.GetFiles(destIA).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Contains(log, l => l.Contains("mudou.txt") && l.Contains("DIFERENTE"));
        }

        [Fact]
        public void Instalar_ContaFalhaQuandoNaoGravaEInstalaOsOutros()
        {
            string destIA = Path.Combine(_dir, "IA");
            // A folder named preso.txt occupies the target path, so writing that file fails while
            // bom.txt is still installed and counted as new.
            Directory.CreateDirectory(Path.Combine(destIA, "preso.txt"));

            ModelosIA.Resultado r;
            using (ZipArchive zip = _Zip(new Dictionary<string, string> { { "IA/preso.txt", "a" }, { "IA/bom.txt", "b" } }))
                r = ModelosIA.Instalar(zip, destIA, null, DateTime.Now);

            Assert.Equal((2, 1, 1), (r.NoPacote, r.Novos, r.Falhas));
            Assert.StartsWith("FALHA", r.PorArquivo["preso.txt"]);
            Assert.Equal("NOVO", r.PorArquivo["bom.txt"]);

            // a destination that cannot be created fails the whole step, once
            string arquivo = Path.Combine(_dir, "arquivo");
            // A plain file stands where the destination's parent folder should be, so the IA
            // folder cannot be created. The step then counts zero package files and a single
            // failure.
            File.WriteAllText(arquivo, "");
            using (ZipArchive zip = _Zip(new Dictionary<string, string> { { "IA/a.txt", "a" } }))
                r = ModelosIA.Instalar(zip, Path.Combine(arquivo, "IA"), null, DateTime.Now);
            Assert.Equal((0, 1), (r.NoPacote, r.Falhas));
        }

        [Fact]
        public void Executavel_TrazOPacoteNoLayoutQueOInstaladorDesempacota()
        {
            System.Reflection.Assembly asm = typeof(ModelosIA).Assembly;
            foreach (string sufixo in new[] { "payload.zip", "logo.png", "raltatix.ico", "Desinstalar RaltaTix.exe" })
                Assert.Contains(asm.GetManifestResourceNames(), n => n.EndsWith(sufixo, StringComparison.OrdinalIgnoreCase));
            // The uninstaller is looked up by its exact resource name. Its first two bytes must be
            // MZ, the header of a Windows executable.
            using (Stream desinst = asm.GetManifestResourceStream("Desinstalar RaltaTix.exe"))
            {
                byte[] mz = new byte[2];
                desinst.ReadExactly(mz, 0, 2);
                Assert.Equal("MZ", Encoding.ASCII.GetString(mz));
            }

            using (ZipArchive zip = new ZipArchive(asm.GetManifestResourceStream("payload.zip"), ZipArchiveMode.Read))
            {
                // Backslashes are normalised, so the layout checks hold whichever separator the
                // archive was built with.
                List<string> nomes = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
                foreach (string ano in new[] { "2025", "2026" })
                {
                    Assert.Contains("Addins/" + ano + "/RaltaTix/RaltaTix.dll", nomes);
                    // Each year folder must carry the add-in DLL and at least one .rvt model under
                    // Modelos.
                    Assert.Contains(nomes, n => n.StartsWith("Addins/" + ano + "/RaltaTix/Modelos/") && n.EndsWith(".rvt"));
                }
                // Comum/ goes beside RaltaTix.dll in every year, where TutoriaisDados looks (<dll folder>/Tutoriais)
                Assert.Contains("Comum/Tutoriais/tutoriais.json", nomes);
                Assert.Contains(nomes, n => n.StartsWith("Comum/Tutoriais/Imagens/"));
                // The Revit API assemblies must not ship in the payload.
                Assert.DoesNotContain(nomes, n => n.EndsWith("/RevitAPI.dll") || n.EndsWith("/RevitAPIUI.dll"));
                Assert.DoesNotContain("Familias/ID.CONEXÃO - ARTEMIS.rfa", nomes);
                // Applied to an empty folder, the real payload installs exactly five models, all
                // as new.
                Assert.Equal(5, ModelosIA.Instalar(zip, Path.Combine(_dir, "IA"), null, DateTime.Now).Novos);
            }
        }
    }
}
