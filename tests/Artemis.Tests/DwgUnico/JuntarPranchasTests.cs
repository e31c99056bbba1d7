/*
 * Drives the single-DWG console entry point end to end and checks what it prints, its exit code,
 * the merged drawing and the report. Each test writes small sheet drawings with ACadSharp into its
 * own temporary folder. It lists them in a tab-separated file and calls Programa.Main with a fixed
 * set of flags while console output is captured. The merged drawing is read back with DwgReader.
 * _Prancha must write the inputs before _Juntar builds the list, and the folder lasts only as long
 * as the test instance.
 */
using System;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using Artemis.DwgUnico;
using CSMath;
using Xunit;

namespace Artemis.Tests.DwgUnico
{
    /// <summary>Artemis.DwgUnico.exe pela sua entrada, com os argumentos que o add-in passa.</summary>
    public class JuntarPranchasTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder named with a fresh GUID, so the fixed names used
        /// below (lista.txt, unico.dwg, relatorio.txt) never collide between tests.
        /// </summary>
        readonly string _pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dwgunico-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Deletes recursively, taking the sheets, the list, the work folder, the report and the
        /// merged drawing with it.
        /// </summary>
        public void Dispose() { Directory.Delete(_pasta, true); }

        /// <summary>Prancha como o Revit exporta: model com uma linha e um texto, folha com um viewport sobre eles.</summary>
        string _Prancha(string nome, Action<CadDocument> ajuste = null)
        {
            CadDocument doc = new CadDocument();
            // One line from (0,0) to (5000,3000) plus one text gives two model entities per sheet,
            // which is why two sheets merge into four.
            doc.ModelSpace.Entities.Add(new Line { StartPoint = new XYZ(0, 0, 0), EndPoint = new XYZ(5000, 3000, 0) });
            doc.ModelSpace.Entities.Add(new TextEntity { Value = "SUBNúCLEO", InsertPoint = new XYZ(100, 100, 0) });
            // The viewport goes on the first layout that is not Model space; its view centre
            // (2500,1500) sits at the middle of the line.
            Layout folha = doc.Layouts.First(l => l.Name != "Model");
            folha.AssociatedBlock.Entities.Add(new Viewport { Id = 2, Center = new XYZ(200, 150, 0), Width = 300, Height = 200, ViewCenter = new XY(2500, 1500), ViewHeight = 3000 });
            // The tweak runs after the default content and before writing, so it can add layers or
            // block records or change the header version.
            if (ajuste != null) ajuste(doc);
            string arquivo = Path.Combine(_pasta, nome + ".dwg");
            DwgWriter.Write(arquivo, doc);
            return arquivo;
        }

        (int codigo, string[] linhas) _Juntar(params string[] pranchas)
        {
            string lista = Path.Combine(_pasta, "lista.txt");
            // One line per sheet: the path, a tab, then a layout name numbered from 1 in list
            // order, so the second path gets "Prancha 2".
            File.WriteAllLines(lista, pranchas.Select((p, i) => p + "\tPrancha " + (i + 1)));
            StringWriter saida = new StringWriter();
            // Console output is swapped for a StringWriter so the DWGU lines can be asserted; the
            // finally block restores the previous writer even if Main throws.
            TextWriter antes = Console.Out;
            Console.SetOut(saida);
            try
            {
                int codigo = Programa.Main(new[] { "juntar", "--saida", Path.Combine(_pasta, "unico.dwg"), "--lista", lista, "--motor", "auto",
                    "--xref", "recusar", "--versao", "AC1032", "--trabalho", Path.Combine(_pasta, "juncao"), "--pasta-imagens", _pasta,
                    "--relatorio", Path.Combine(_pasta, "relatorio.txt") });
                // Splits on line feed and trims a trailing carriage return, so lines compare equal
                // whether the output used CRLF or LF.
                return (codigo, saida.ToString().Split('\n').Select(l => l.TrimEnd('\r')).ToArray());
            }
            finally { Console.SetOut(antes); }
        }

        [Fact]
        public void Junta_duas_pranchas_num_dwg_so()
        {
            var (codigo, linhas) = _Juntar(_Prancha("p1"), _Prancha("p2"));

            string unico = Path.Combine(_pasta, "unico.dwg");
            Assert.True(codigo == 0, string.Join("\n", linhas));
            // The success line carries the version, the sheet count and the exact byte size of the
            // written file.
            Assert.Contains("DWGU|OK|AC1032|2|" + new FileInfo(unico).Length, linhas);
            Assert.Contains("DWGU|MOTOR|acadsharp", linhas);
            CadDocument doc = DwgReader.Read(unico, new DwgReaderConfiguration(), null);
            Assert.Equal(new[] { "Prancha 1", "Prancha 2" }, doc.Layouts.Where(l => l.Name != "Model").OrderBy(l => l.TabOrder).Select(l => l.Name));
            Assert.Equal(4, doc.ModelSpace.Entities.Count());
            // a segunda prancha vai para a direita da primeira, e o viewport dela a acompanha
            Assert.Contains(doc.ModelSpace.Entities.OfType<Line>(), l => l.StartPoint.X == 7000);
            // The viewport in the *Paper_Space0 block must have view centre X 9500: the source
            // 2500 plus the same 7000 shift that moved the line's start from X 0.
            Assert.Contains(doc.BlockRecords.First(b => b.Name == "*Paper_Space0").Entities.OfType<Viewport>(), v => v.ViewCenter.X == 9500);
            // The source text has a lowercase ú inside an uppercase word, and every merged text
            // must come out fully uppercase.
            Assert.All(doc.ModelSpace.Entities.OfType<TextEntity>(), t => Assert.Equal("SUBNÚCLEO", t.Value));
            string relatorio = File.ReadAllText(Path.Combine(_pasta, "relatorio.txt"));
            Assert.Contains("prancha 2: p2.dwg -> Prancha 2", relatorio);
            Assert.Contains("C2 model: 4 entidades no unico, soma das fontes 4", relatorio);
        }

        [Fact]
        public void Camada_renomeada_nao_toma_o_nome_de_outra_camada_da_mesma_prancha()
        {
            // Adds a layer with the given colour index and a horizontal line on it at Y = colour ×
            // 100, so each line is tied to one colour.
            Action<CadDocument, string, short> linha = (d, camada, cor) =>
            {
                Layer l = new Layer { Name = camada, Color = new Color(cor) };
                d.Layers.Add(l);
                d.ModelSpace.Entities.Add(new Line { Layer = l, StartPoint = new XYZ(0, cor * 100, 0), EndPoint = new XYZ(1000, cor * 100, 0) });
            };
            // a 2a prancha ja traz um "A$02" (de uma juncao anterior) ao lado do "A" que difere do da 1a
            var (codigo, linhas) = _Juntar(_Prancha("p1", d => linha(d, "A", 1)), _Prancha("p2", d => { linha(d, "A", 2); linha(d, "A$02", 3); }));

            Assert.True(codigo == 0, string.Join("\n", linhas));
            CadDocument doc = DwgReader.Read(Path.Combine(_pasta, "unico.dwg"), new DwgReaderConfiguration(), null);
            // Keeps only lines on layers whose name starts with A, which covers A from both sheets
            // and A$02.
            var nasCamadasA = doc.ModelSpace.Entities.OfType<Line>().Where(l => l.Layer != null && l.Layer.Name.StartsWith("A")).ToList();
            // cada linha fica numa camada sua, com a cor da camada de origem
            Assert.Equal(new short[] { 1, 2, 3 }, nasCamadasA.Select(l => l.Layer.Color.Index).OrderBy(c => c));
            // Names are compared ignoring case, so two layers whose names differ only in case
            // count as one and fail the check.
            Assert.Equal(3, nasCamadasA.Select(l => l.Layer.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        }

        [Theory]
        [InlineData("xref", 10)]
        [InlineData("versao", 16)]
        [InlineData("ausente", 3)]
        [InlineData("ilegivel", 3)]
        public void Recusa_a_prancha_com_o_codigo_de_saida(string caso, int esperado)
        {
            string segunda;
            switch (caso)
            {
                case "xref":
                    // The run passes --xref recusar, and a block record flagged as an external
                    // reference must end it with code 10.
                    segunda = _Prancha("p2", d => d.BlockRecords.Add(new BlockRecord("planta") { Flags = BlockTypeFlags.XRef }));
                    break;
                case "versao":
                    segunda = _Prancha("p2", d => d.Header.Version = ACadVersion.AC1027);
                    break;
                case "ausente":
                    // A path that is never created.
                    segunda = Path.Combine(_pasta, "nao-existe.dwg");
                    break;
                default:
                    // The default covers ilegivel: a file with the .dwg name but plain text
                    // inside.
                    segunda = Path.Combine(_pasta, "p2.dwg");
                    File.WriteAllText(segunda, "isto nao e um desenho");
                    break;
            }

            var (codigo, linhas) = _Juntar(_Prancha("p1"), segunda);

            Assert.Equal(esperado, codigo);
            Assert.Contains(linhas, l => l.StartsWith("DWGU|ERRO|" + esperado + "|"));
            // No merged file may be left behind when a sheet is refused, yet the report must still
            // be written with the error code.
            Assert.False(File.Exists(Path.Combine(_pasta, "unico.dwg")));
            Assert.Contains("ERRO " + esperado, File.ReadAllText(Path.Combine(_pasta, "relatorio.txt")));
        }
    }
}
