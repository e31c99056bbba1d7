/*
 * Covers how the coloured export picks a starting colour for each piping system, pipe type and
 * pipe segment in a fake Revit model. It also covers how user IFC presets are saved, renamed,
 * listed, loaded and deleted. The colour tests build pipes, paint one through a view override,
 * call the three Coletar…Action collectors and compare RGB values with _Cor. Three of the four
 * bodies run inside ModeloHidraulico.ComAppDataLimpo. The Sessao collection keeps xUnit from
 * running this class in parallel with the other tests in that collection.
 */
using System.IO;
using System.Linq;
using Artemis.Exportar.IFCColorido;
using Artemis.Tests.ListaMateriais;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Xunit;

namespace Artemis.Tests.Exportar
{
    [Collection("Sessao")]
    public class ExportColoridoTests
    {
        /// <summary>
        /// Compares red, green and blue as one tuple, so a failure shows all three channels; alpha
        /// is not compared.
        /// </summary>
        static void _Cor(byte r, byte g, byte b, Color c) => Assert.Equal((r, g, b), (c.Red, c.Green, c.Blue));

        [Fact]
        public void Cor_inicial_por_sistema_tipo_e_segmento_vem_da_vista_do_nome_ou_do_material()
        {
            ModeloHidraulico.ComAppDataLimpo(_ =>
            {
                var doc = new Document();
                var vista = doc.Adicionar(new View3D { Name = "3D" });
                doc.ActiveView = vista;
                // The copper material's colour 200,100,50 is what the segment falls back to when
                // its name gives nothing.
                var cobre = doc.Adicionar(new Material { Name = "Cobre", Color = new Color(200, 100, 50) });
                var seg = doc.Adicionar(new PipeSegment { Name = "Cobre Tipo A", MaterialId = cobre.Id });
                var pex = doc.Adicionar(new PipeType { Name = "PEX AQ" });
                var pvc = doc.Adicionar(new PipeType { Name = "PVC Marrom" });
                var fria = doc.Adicionar(new PipingSystemType { Name = "Agua Fria" });
                var outro = doc.Adicionar(new PipingSystemType { Name = "Sistema 7" });
                // Each pipe gets its own PipingSystem of the given type and the system-type
                // parameter, and the segment parameter is set only when asked.
                Pipe _Tubo(PipeType tipo, PipingSystemType sis, bool comSegmento)
                {
                    var t = doc.Adicionar(new Pipe
                    {
                        Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves), TipoId = tipo.Id, Diameter = 0.1,
                        MEPSystem = doc.Adicionar(new PipingSystem { TipoId = sis.Id }),
                        Location = new LocationCurve { Curve = Line.CreateBound(new XYZ(0, 0, 0), new XYZ(5, 0, 0)) }
                    });
                    t.DefinirParametro("Sistema", StorageType.ElementId, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).Set(sis.Id);
                    if (comSegmento) t.DefinirParametro("Segmento", StorageType.ElementId, BuiltInParameter.RBS_PIPE_SEGMENT_PARAM).Set(seg.Id);
                    return t;
                }
                _Tubo(pex, fria, true);
                _Tubo(pex, fria, true);
                // The two PEX AQ pipes in Agua Fria carry the segment; this PVC Marrom pipe in
                // Sistema 7 has none and is painted 10,200,30 in the view.
                var pintado = _Tubo(pvc, outro, false);
                vista.SetElementOverrides(pintado.Id, new OverrideGraphicSettings().SetSurfaceForegroundPatternColor(new Color(10, 200, 30)));

                // Sistema: o override da vista na amostra vence; sem ele, o nome (Agua Fria = AF).
                var sistemas = ColetarSistemasAtivosAction.Execute(doc, vista);
                Assert.Equal(new[] { "Agua Fria", "Sistema 7" }, sistemas.Select(s => s.Nome));
                _Cor(0x20, 0x80, 0xC8, sistemas[0].CorEscolhida);
                // Sistema 7 has no recognised name, but its only pipe is painted, so it takes the
                // green; Agua Fria counts both of its pipes.
                _Cor(10, 200, 30, sistemas[1].CorEscolhida);
                Assert.Equal(2, sistemas[0].QtdeTubos);

                // Tipo: a sigla no nome (AQ), ou a vista.
                var tipos = ColetarTiposTuboAtivosAction.Execute(doc, vista);
                // PEX AQ takes 0xC8,0x40,0x20 from its AQ acronym, while PVC Marrom has no acronym
                // and takes the painted pipe's green.
                _Cor(0xC8, 0x40, 0x20, tipos.Single(t => t.Nome == "PEX AQ").CorEscolhida);
                _Cor(10, 200, 30, tipos.Single(t => t.Nome == "PVC Marrom").CorEscolhida);

                // Segmento: nome sem sigla nem palavra-chave cai na cor do material; o tubo sem segmento fica de fora.
                var segmentos = ColetarSegmentosAtivosAction.Execute(doc, vista, out int semSegmento);
                // The PVC pipe is the one without a segment, and both PEX pipes share the copper
                // segment, hence one entry with two pipes.
                Assert.Equal(1, semSegmento);
                _Cor(200, 100, 50, segmentos.Single().CorEscolhida);
                Assert.Equal(2, segmentos.Single().QtdeTubos);
            });
        }

        [Fact]
        public void Sigla_dentro_de_uma_palavra_nao_conta_e_o_tipo_cai_na_palavra_chave()
        {
            var doc = new Document();
            var vista = doc.Adicionar(new View3D { Name = "3D" });
            doc.ActiveView = vista;
            // This pipe has no system and no override, so only the type name can decide its
            // colour.
            var tipo = doc.Adicionar(new PipeType { Name = "Agua Fria Residencial" });
            doc.Adicionar(new Pipe
            {
                Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves), TipoId = tipo.Id, Diameter = 0.1,
                Location = new LocationCurve { Curve = Line.CreateBound(new XYZ(0, 0, 0), new XYZ(5, 0, 0)) }
            });

            // "ES" de "Residencial" não é a sigla de esgoto sabão: vale "agua fria".
            _Cor(0x20, 0x80, 0xC8, ColetarTiposTuboAtivosAction.Execute(doc, vista).Single().CorEscolhida);
        }

        [Fact]
        public void Preset_IFC_renomeado_lista_com_o_nome_novo_e_exclui_por_ele()
        {
            ModeloHidraulico.ComAppDataLimpo(_ =>
            {
                // A user preset is made by cloning the first built-in and clearing IsBuiltIn,
                // since saving a built-in directly throws.
                var cfg = IFCConfigRepository.ObterBuiltIns()[0].Clone();
                cfg.IsBuiltIn = false;
                cfg.Nome = "Obra Torre A";
                IFCConfigRepository.Salvar(cfg);

                // Renaming finds the preset by its old name; afterwards the user list holds it
                // only under the new name, and deleting by that name empties the list.
                Assert.True(IFCConfigRepository.Renomear("Obra Torre A", "Obra Torre B"));
                Assert.Equal("Obra Torre B", IFCConfigRepository.ListarDoUsuario().Single().Nome);
                Assert.True(IFCConfigRepository.Excluir("Obra Torre B"));
                Assert.Empty(IFCConfigRepository.ListarDoUsuario());
            });
        }

        [Fact]
        public void Preset_IFC_salvo_entra_na_lista_apos_os_built_ins_e_carrega_igual()
        {
            ModeloHidraulico.ComAppDataLimpo(_ =>
            {
                var builtIn = IFCConfigRepository.ObterBuiltIns()[0];
                // Saving a preset still marked built-in is refused with InvalidOperationException.
                Assert.Throws<System.InvalidOperationException>(() => IFCConfigRepository.Salvar(builtIn));

                var cfg = builtIn.Clone();
                cfg.IsBuiltIn = false;
                cfg.Nome = "Obra Torre B";
                cfg.VersaoIFC = 25;
                cfg.NivelDetalhe = IFCTessellationLOD.Alto;
                cfg.ArquivosVinculados = IFCLinkedFileExport.ComoSeparados;
                string caminho = IFCConfigRepository.Salvar(cfg);
                // Salvar returns the written path, which must lie directly inside PastaPresets.
                Assert.Equal(IFCConfigRepository.PastaPresets, Path.GetDirectoryName(caminho));

                var lista = IFCConfigRepository.Listar();
                // Four built-ins come first, then the one user preset, for 5 entries.
                Assert.Equal(5, lista.Count);
                Assert.All(lista.Take(4), c => Assert.True(c.IsBuiltIn));
                Assert.Equal("Obra Torre B", lista[4].Nome);

                // Loading from the saved path must return the changed IFC version, detail level
                // and linked-file mode, still marked as a user preset.
                var lido = IFCConfigRepository.Carregar(caminho);
                Assert.Equal((25, IFCTessellationLOD.Alto, IFCLinkedFileExport.ComoSeparados),
                    (lido.VersaoIFC, lido.NivelDetalhe, lido.ArquivosVinculados));
                Assert.False(lido.IsBuiltIn);
            });
        }
    }
}
