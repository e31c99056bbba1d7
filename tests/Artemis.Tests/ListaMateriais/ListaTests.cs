using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using ComprasDoMeuJeito;
using ListaMateriaisCore;
using ListaMateriaisCore.CondicoesAvancadas;
using Xunit;

namespace Artemis.Tests.ListaMateriais
{
    /// <summary>A Lista de Materiais (GerarLista) e a lista de compra de um clique sobre o modelo de dois pavimentos.</summary>
    [Collection("Sessao")]
    public class ListaTests
    {
        private static readonly BuiltInCategory[] CATS =
            { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PlumbingFixtures };

        // Os pavimentos como a janela e o um clique os montam: do mais alto ao mais baixo, o de cima com 3 m.
        // O dicionário do usuário já nomeia o tubo e o joelho de 90° (a semente só vale uma vez por sessão).
        private static Dictionary<string, List<ResumoLM>> _Apurar(Autodesk.Revit.UI.UIApplication app = null)
        {
            if (app == null)
            {
                NomenclaturaManager.SalvarDicionario(new Dictionary<string, string>
                {
                    ["Tubo PVC Soldável || Água Fria || 25 mm"] = "Tubo PVC soldável 25 mm",
                    ["Joelho PVC Soldável || Padrão || 90 || 25 mm"] = "Joelho 90° PVC soldável 25 mm"
                });
                app = ModeloHidraulico.Criar(out _);
            }
            var doc = app.ActiveUIDocument.Document;
            var niveis = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderByDescending(l => l.Elevation).ToList();
            var nodes = niveis.Select((l, i) => new NivelNode
            {
                Name = l.Name,
                Bounds = new List<NativeBound> { new NativeBound { Level = l, ZMin = l.Elevation, ZMax = i == 0 ? l.Elevation + 3 / 0.3048 : niveis[i - 1].Elevation } }
            }).ToList();
            Dictionary<string, List<ResumoLM>> apurado = null;
            ListaMateriaisBackend.GerarLista(app, nodes, CATS, false, false, true, null, "Casa", null, null, null, null, null, null,
                listarSemEmitir: true, aoApurar: a => apurado = a);
            return apurado;
        }

        [Fact]
        public void GerarLista_agrupa_por_pavimento_e_nome_com_tubo_em_metros_e_barras()
        {
            ModeloHidraulico.ComAppDataLimpo(pasta =>
            {
                var ap = _Apurar();
                Func<string, string, ResumoLM> l = (sec, d) => ap[sec].Single(r => r.Descricao == d);
                Assert.Equal(new[] { "Superior", "Térreo", "TOTAL GERAL" }, ap.Keys.OrderBy(k => k));
                Assert.Equal(4.57, l("Térreo", "Tubo PVC soldável 25 mm").Quantidade);      // 10 + 5 pés
                Assert.Equal(6.1, l("Superior", "Tubo PVC soldável 25 mm").Quantidade);     // 20 pés
                Assert.Equal(10.67, l("TOTAL GERAL", "Tubo PVC soldável 25 mm").Quantidade);
                // Joelhos do mesmo tipo e bitola: os de 90° juntos, o de 45° à parte.
                Assert.Equal(3, ap["Térreo"].Single(r => r.Angulo == "90").Quantidade);
                Assert.Equal(1, ap["Térreo"].Single(r => r.Angulo == "45").Quantidade);
                Assert.Equal(1, ap["Superior"].Single(r => r.Unidade == "un").Quantidade);
                Assert.DoesNotContain(ap["Superior"], r => r.Categoria == "Conexões");

                // O Excel mostra o tubo em metros e em barras de 6 m (arredondadas para cima).
                string xls = Path.Combine(pasta, "lista.xls");
                ListaMateriaisBackend.GerarXmlExcel(xls, "Casa", ap, new ListaMateriaisConfig());
                string texto = File.ReadAllText(xls);
                Assert.Contains("4,57m / 1 Barra<", texto);
                Assert.Contains("10,67m / 2 Barras<", texto);
            });
        }

        [Fact]
        public void Peca_sanitaria_chamada_tubo_conta_por_unidade_com_o_comprimento_no_nome()
        {
            ModeloHidraulico.ComAppDataLimpo(_ =>
            {
                // Um tubo flexível lançado como peça sanitária (a categoria -2001160 do Revit), com 1 m de caixa.
                var doc = new Document { Title = "Ducha" };
                var terreo = doc.Adicionar(new Level { Name = "Térreo", Elevation = 0 });
                var tipo = doc.Adicionar(new FamilySymbol { FamilyName = "Tubo Flexível", Name = "Malha de Aço" });
                doc.Adicionar(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_PlumbingFixtures), TipoId = tipo.Id, Symbol = tipo,
                    LevelId = terreo.Id, Caixa = new BoundingBoxXYZ { Min = new XYZ(0, 0, 1), Max = new XYZ(1 / 0.3048, 0.1, 1.1) } });

                var linha = _Apurar(new Autodesk.Revit.UI.UIApplication(doc.Application) { ActiveUIDocument = new Autodesk.Revit.UI.UIDocument(doc) })["Térreo"].Single();
                // Vai por peça, com o comprimento do trecho no nome, e não em metros como os tubos.
                Assert.Equal("un", linha.Unidade);
                Assert.Equal(1, linha.Quantidade);
                Assert.EndsWith(" m)", linha.Descricao);
            });
        }

        [Fact]
        public void Compra_de_um_clique_grava_csv_json_e_xls_com_os_totais_de_compra()
        {
            ModeloHidraulico.ComAppDataLimpo(pasta =>
            {
                // O mesmo caminho do ComprasUmClique: apurar, montar a compra, gravar os três formatos.
                var res = MotorCompra.Montar(_Apurar());
                IEscritorCarrinho[] esc = { new EscritorCsvCarrinho(), new EscritorJsonCarrinho(), new EscritorXlsCarrinho() };
                foreach (var e in esc) e.Escrever(res, Path.Combine(pasta, "Casa_compras" + e.Extensao), "Casa");
                Assert.Equal(new[] { ".csv", ".json", ".xls" }, Directory.GetFiles(pasta, "Casa_compras.*").Select(Path.GetExtension).OrderBy(x => x));

                Func<string, LinhaCompra> l = d => res.Carrinho.Single(x => x.Descricao == d);
                Assert.Equal(2, l("Tubo PVC soldável 25 mm").Quantidade);                  // 10,67 m → 2 barras de 6 m
                Assert.Equal(4, l("Joelho 90° PVC soldável 25 mm").Quantidade);            // 3 × 1,1 → 4
                string csv = File.ReadAllText(Path.Combine(pasta, "Casa_compras.csv"));
                Assert.Contains("Tubo PVC soldável 25 mm", csv);
                Assert.Contains("barra", csv);
                Assert.Contains("Joelho 90° PVC soldável 25 mm", File.ReadAllText(Path.Combine(pasta, "Casa_compras.json")));
                Assert.Contains("COMPRAR", File.ReadAllText(Path.Combine(pasta, "Casa_compras.xls")));
            });
        }

        [Fact]
        public void Condicoes_validas_com_a_mesma_prioridade_nao_dao_erro()
        {
            // Duas condições novas, como a fábrica as cria (prioridade 0), na mesma categoria.
            var cat = CondicoesFactory.NovaCategoria("Material", 0);
            var cfg = new ConfiguracaoAvancada();
            cfg.Categorias.Add(cat);
            cfg.Condicoes.Add(CondicoesFactory.NovaCondicaoVazia(cat.Id));
            cfg.Condicoes.Add(CondicoesFactory.NovaCondicaoVazia(cat.Id));
            Assert.Empty(CondicoesValidador.Validar(cfg));
        }
    }
}
