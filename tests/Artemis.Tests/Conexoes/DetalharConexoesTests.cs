using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using PosicaoGuardada = Artemis.BackEnd.Detalhamento.PosicaoGuardada;
using ReaplicacaoDeTags = Artemis.BackEnd.Detalhamento.ReaplicacaoDeTags;

namespace Artemis.Tests.Conexoes
{
    // O comando "Detalhar Conexões" numa planta do documento em memória.
    [Collection("Sessao")]
    public class DetalharConexoesTests
    {
        private static FamilyInstance _Conexao(Document doc, FamilySymbol tipo, XYZ p)
        {
            double r = 0.1;
            return doc.Adicionar(new FamilyInstance
            {
                Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeFitting), Symbol = tipo, TipoId = tipo.Id,
                Location = new LocationPoint { Point = p }, Caixa = new BoundingBoxXYZ { Min = p - new XYZ(r, r, r), Max = p + new XYZ(r, r, r) }
            });
        }

        // O motor novo (leque, negociacao) e a sequencia antiga (individual, grupos, sobreposicao global, cascata).
        [Theory]
        [InlineData("true")]
        [InlineData("false")]
        public void Tagueia_e_numera_as_conexoes_pula_a_ignorada_e_afasta_a_tag_que_sobreporia(string motorNovo)
        {
            var doc = new Document { Title = "Conexoes " + Guid.NewGuid().ToString("N") };
            doc.Adicionar(new Level { Name = "Térreo", Elevation = 0 });
            var planta = doc.Adicionar(new ViewPlan { Name = "Térreo Hidráulico", Scale = 50 });
            doc.ActiveView = planta;
            var famTag = doc.Adicionar(new Family { Name = "Tag Conexao" });
            doc.Adicionar(new FamilySymbol { Name = "Padrao", Family = famTag, Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeFittingTags) });
            var famJoelho = doc.Adicionar(new Family { Name = "Joelho PVC" });
            var joelho50 = doc.Adicionar(new FamilySymbol { Name = "50", Family = famJoelho, Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeFitting) });
            var joelho75 = doc.Adicionar(new FamilySymbol { Name = "75", Family = famJoelho, Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeFitting) });
            var tampao = doc.Adicionar(new FamilySymbol { Name = "50", Family = doc.Adicionar(new Family { Name = "Tampao PVC" }), Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeFitting) });
            // Dois joelhos a 15 cm um do outro: a 1:50 as tags (15 x 5 mm no papel) se sobreporiam lado a lado.
            var a = _Conexao(doc, joelho50, new XYZ(0, 0, 1));
            var b = _Conexao(doc, joelho75, new XYZ(0, 0.5, 1));
            var c = _Conexao(doc, tampao, new XYZ(20, 0, 1));
            var ignorar = FiltrosIgnorar.DePalavra("tampao");
            var chaves = FiltrosIgnorar.LinhasParaSalvar(FiltrosIgnorar.PREFIXO_CFG_CONEXAO, new List<FiltroIgnorar> { ignorar })
                .Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
            chaves["selfam_conexao"] = "Tag Conexao";
            chaves["conexao_motor_novo"] = motorNovo;
            ArtemisConfig.GravarChaves(chaves);
            var dados = new ExternalCommandData { Application = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) } };
            try
            {
                // O corpo do comando: o Execute so o envolve no escopo de escrita, cujo aviso de saida e WPF.
                var args = new object[] { dados, "", new ElementSet() };
                Assert.Equal(Result.Succeeded, typeof(DetalharConexoes.Detalhamento).GetMethod("_ExecuteComEscopo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(new DetalharConexoes.Detalhamento(), args));
                var tags = doc.Elementos.OfType<IndependentTag>().ToDictionary(t => t.GetTaggedLocalElementIds().Single().Value);
                Assert.Equal(new[] { a.Id.Value, b.Id.Value }, tags.Keys.OrderBy(k => k));
                // As cabecas (15 x 5 mm no papel = 2,46 x 0,82 pes a 1:50) nao se sobrepoem.
                XYZ pa = tags[a.Id.Value].TagHeadPosition, pb = tags[b.Id.Value].TagHeadPosition;
                Assert.True(Math.Abs(pa.X - pb.X) >= 15 * 50 / 304.8 - 1e-6 || Math.Abs(pa.Y - pb.Y) >= 5 * 50 / 304.8 - 1e-6, pa + " x " + pb);
                // Numeracao pelo resto das regras (G, 1 digito), na ordem de leitura da vista: a de cima primeiro.
                string Codigo(Element el) => el.LookupParameter("RaltaTix - Conexão - Tag")?.AsString();
                Assert.Equal("G1", Codigo(b));
                Assert.Equal("G2", Codigo(a));
                Assert.True(string.IsNullOrEmpty(Codigo(c)));
            }
            finally
            {
                ArtemisConfig.GravarChaves(chaves.ToDictionary(k => k.Key, k => (string)null));
            }
        }

        // A memoria das posicoes que o comando reaplica: uma leitura que falha (arquivo preso por outro
        // processo) nao pode deixar a memoria vazia como lida, senao a gravacao seguinte apaga o resto.
        [Fact]
        public void Memoria_de_reaplicacao_nao_perde_as_posicoes_quando_a_leitura_falha()
        {
            string pasta = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "reaplica-" + Guid.NewGuid().ToString("N"));
            string arquivo = System.IO.Path.Combine(pasta, "reaplica_usuario.txt");
            try
            {
                ReaplicacaoDeTags.CaminhoForcado = arquivo;
                ReaplicacaoDeTags.Gravar("v1", "conexao", new[] { new PosicaoGuardada { ElemId = 1, UTag = 2, VTag = 3 } });
                ReaplicacaoDeTags.CaminhoForcado = System.IO.Path.Combine(pasta, "outro.txt");
                ReaplicacaoDeTags.Buscar("v1", "conexao");
                ReaplicacaoDeTags.CaminhoForcado = arquivo;
                using (new System.IO.FileStream(arquivo, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                    Assert.Empty(ReaplicacaoDeTags.Buscar("v1", "conexao"));

                ReaplicacaoDeTags.Gravar("v2", "conexao", new[] { new PosicaoGuardada { ElemId = 5, UTag = 6, VTag = 7 } });

                Assert.Equal(2, ReaplicacaoDeTags.Buscar("v1", "conexao")[1].UTag);
                Assert.Equal(6, ReaplicacaoDeTags.Buscar("v2", "conexao")[5].UTag);
            }
            finally
            {
                ReaplicacaoDeTags.CaminhoForcado = null;
                try { System.IO.Directory.Delete(pasta, true); } catch { }
            }
        }
    }
}

namespace Artemis.Tests.Conexoes
{
    using DetalharConexoes;

    // Regras do motor de conexoes que nao dependem do Revit.
    public class RegrasDoMotorDeConexoesTests
    {
        [Fact]
        public void Caixa_da_cabeca_existente_so_usa_o_lado_do_desenho_que_passa_do_leader()
        {
            // Cabeca em (10, 5); leader de (10, 5) a (14, 5) com a seta alcancando 0,5 na ponta.
            var fontes = new int[4];
            Detalhamento.CabecaExistenteReal(10, 5, 8, 4, 14.3, 6, new double[] { 10, 14 }, new double[] { 5, 5 }, new double[] { 0, 0.5 },
                false, 0, 0, 0, 0, 1.5, 0.5, 0.1, out double u0, out double v0, out double u1, out double v1, fontes, null);
            // Esquerda, baixo e cima: o desenho real passa do leader; a direita (14,3 < 14 + 0,5 + 0,1) cai no simulado.
            Assert.Equal(new[] { Detalhamento.CAB_LADO_BB, Detalhamento.CAB_LADO_BB, Detalhamento.CAB_LADO_SIMETRICO, Detalhamento.CAB_LADO_BB }, fontes);
            Assert.Equal((8.0, 4.0, 11.5, 6.0), (u0, v0, u1, v1));
            Assert.Equal(50, Detalhamento.DensidadeDoCfg("abc"));
            Assert.Equal(100, Detalhamento.DensidadeDoCfg("150"));
        }

        [Fact]
        public void Celulas_cheias_do_retangulo_contam_so_centros_dentro_com_ou_sem_tabela_integral()
        {
            // Mascara 4 x 3 de celulas de 1 a partir de (0, 0): a coluna 1 inteira e a celula (3, 2) cheias.
            var m = new Detalhamento.MascaraUv { U0 = 0, V0 = 0, Cel = 1, NU = 4, NV = 3, Cheia = new bool[12] };
            foreach (var (i, j) in new[] { (1, 0), (1, 1), (1, 2), (3, 2) }) { m.Cheia[j * 4 + i] = true; m.Cheias++; }
            int[] integral = Detalhamento.IntegralDaMascaraS0(m);
            foreach (var t in new[] { integral, null })
            {
                Assert.Equal(4, Detalhamento.CheiasNoRetanguloS0(m, t, 0, 0, 4, 3));
                // O centro da coluna 1 (u = 1,5) fica fora de (1,5; 4): so a (3, 2) conta.
                Assert.Equal(1, Detalhamento.CheiasNoRetanguloS0(m, t, 1.5, 0, 4, 3));
                Assert.Equal(3, Detalhamento.CheiasNoRetanguloS0(m, t, 1.2, 1.2, 3.9, 2.9));
            }
        }

        [Fact]
        public void Filtro_da_profundidade_mede_o_topo_da_faixa_a_partir_do_nivel_acima()
        {
            var doc = new Document();
            var terreo = doc.Adicionar(new Level { Name = "Térreo", Elevation = 0 });
            doc.Adicionar(new Level { Name = "Superior", Elevation = 10 });
            var planta = doc.Adicionar(new ViewPlan { Name = "Térreo Hidráulico", GenLevel = terreo });
            // Como no modelo de vista padrão do Revit: topo no nível acima + 0, profundidade no nível da vista + 0.
            PlanViewRange r = planta.GetViewRange();
            r.SetLevelId(PlanViewPlane.TopClipPlane, PlanViewRange.LevelAbove);
            r.SetOffset(PlanViewPlane.TopClipPlane, 0);
            r.SetLevelId(PlanViewPlane.ViewDepthPlane, PlanViewRange.Current);
            planta.SetViewRange(r);
            // Um tubo a 3 pés do piso está dentro da faixa: é obstáculo para as tags.
            var tubo = doc.Adicionar(new Element { Name = "Tubo", Caixa = new BoundingBoxXYZ { Min = new XYZ(0, 0, 3), Max = new XYZ(5, 0.2, 3.2) } });
            Assert.True(new Artemis.BackEnd.Detalhamento.ProfundidadeDaVista.FiltroDoMotor(planta, "CONEXAO").Obstaculo(tubo));
        }
    }
}
