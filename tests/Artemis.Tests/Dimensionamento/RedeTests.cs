/*
 * Tests of the hydraulic sizing back end, using two kinds of input. Hand-built NetworkNode trees
 * feed HydraulicEngine and the HTML report. Documents with connected pipes and fixtures go through
 * NetworkAnalyzer, which detects endpoints, resolves virtual links and builds the graph, and then
 * through AtribuidorDeVazao, which gives each fixture a flow and a weight. The configuration tests
 * redirect XDG_CONFIG_HOME to a temporary folder and restore it afterwards, and they run in the
 * "Sessao" collection. The last test chains analysis, calculation and parameter writing in the
 * same order the window uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using DimensionamentoHidraulico;
using Xunit;

namespace Artemis.Tests.Dimensionamento
{
    /// <summary>O back end da janela de dimensionamento: análise da rede, cargas, cálculo, configuração e relatório.</summary>
    public class RedeTests
    {
        // ------------------------------------------------ rede de NetworkNodes (como o analisador entrega)

        private static NetworkNode _No(string nome, string cat, double dn, double comp, double elev, NetworkNode pai)
        {
            // The id is 900000 plus the name's hash modulo 1000. The remainder can be negative, so
            // ids fall between 899001 and 900999.
            var n = new NetworkNode { ElementId = new ElementId(900000 + nome.GetHashCode() % 1000), ElementName = nome, Category = cat,
                PipeDiameter = dn, PipeLength = comp, ElevationM = elev, Parent = pai };
            // Links the node into its parent's Children so the tree can be walked both up and
            // down. The root is passed a null parent.
            pai?.Children.Add(n);
            return n;
        }

        /// <summary>Alimentação → T1 → (T2 → chuveiro, T3 → lavatório); cargas gravadas como a janela grava.</summary>
        private static List<NetworkNode> _Rede()
        {
            // Elevations drop from 10 at the reservoir to 6, then 3, then 2.1 and 1.0 at the
            // fixtures. Each drop feeds the elevation term in the pressure check below.
            var feed = _No("Reservatorio", "Equipment", 25, 0, 10, null);
            var t1 = _No("T1", "Pipe", 25, 5, 6, feed);
            var t2 = _No("T2", "Pipe", 25, 3, 3, t1);
            var t3 = _No("T3", "Pipe", 20, 2, 3, t1);
            var f1 = _No("Chuveiro", "Fixture", 20, 0, 2.1, t2);
            var f2 = _No("Lavatorio", "Fixture", 20, 0, 1.0, t3);
            // Loads are set directly on the fixture nodes as flow and hydraulic weight. The
            // weights 0.4 and 0.3 drive the expected flows.
            f1.FlowRate = 0.2; f1.HydraulicWeight = 0.4;
            f2.FlowRate = 0.15; f2.HydraulicWeight = 0.3;
            // The root comes first and T1 second; the tests rely on this order through nos[0],
            // nos[1] and nos[2].
            return new List<NetworkNode> { feed, t1, t2, t3, f1, f2 };
        }

        [Fact]
        public void Calculate_acumula_vazoes_e_as_pressoes_fecham()
        {
            var nos = _Rede();
            var motor = new HydraulicEngine(new Document(), nos[0], nos);
            // Uses Hazen-Williams with an initial pressure of 10 at the root.
            var r = motor.Calculate(HydraulicMethod.HazenWilliams, 10, PipeMaterial.PVC_Soldavel);

            // Pesos: T1 = 0,3·√(0,4+0,3) = 0,251 L/s; T2 = máx(0,3·√0,4 = 0,190; chuveiro 0,2) = 0,2.
            Assert.Equal(0.7, nos[0].AccumulatedWeight, 9);
            // 0.3·√0.7 = 0.3 × 0.83666 ≈ 0.2510 L/s.
            Assert.Equal(0.2510, nos[1].FlowRateLs, 4);
            // The weight method gives 0.3·√0.4 ≈ 0.190, which is below the shower's own 0.2, so
            // the larger value is taken.
            Assert.Equal(0.2, nos[2].FlowRateLs, 9);
            // There is one segment per node, root and fixtures included.
            Assert.Equal(6, r.Segments.Count);
            Assert.True(r.Segments.First(s => s.Node.ElementName == "T1").HeadLoss > 0);

            // Saída = entrada − perda − subida; a raiz parte da pressão inicial.
            var porNo = r.Segments.ToDictionary(s => s.Node);
            foreach (var s in r.Segments)
            {
                double entrada = s.Node.Parent == null ? 10 : porNo[s.Node.Parent].Pressure;
                // Subida is the child's elevation minus its parent's. For T1 it is 6 − 10 = −4, so
                // going down 4 m adds 4 to the pressure.
                double subida = s.Node.Parent == null ? 0 : s.Node.ElevationM - s.Node.Parent.ElevationM;
                Assert.Equal(entrada - s.TotalLoss - subida, s.Pressure, 9);
            }
            // The total head loss must equal the sum of the segment losses.
            Assert.Equal(r.Segments.Sum(s => s.TotalLoss), r.TotalHeadLoss, 9);
            // The critical point is the segment with the lowest pressure.
            Assert.Same(r.Segments.OrderBy(s => s.Pressure).First(), r.CriticalPoint);

            // Soma das vazões: T1 leva 0,2 + 0,15.
            nos = _Rede();
            // Turning off the weight method sums the fixture flows instead, so T1 carries 0.2 +
            // 0.15.
            motor = new HydraulicEngine(new Document(), nos[0], nos) { UsarMetodoDosPesos = false };
            motor.Calculate(HydraulicMethod.HazenWilliams, 10, PipeMaterial.PVC_Soldavel);
            Assert.Equal(0.35, nos[1].FlowRateLs, 9);
        }

        [Fact]
        public void Calcular_de_novo_na_mesma_rede_nao_infla_as_vazoes()
        {
            // Soma das vazões, calculada duas vezes no mesmo motor e depois num motor novo, como o botão Dimensionar faz.
            var nos = _Rede();
            var motor = new HydraulicEngine(new Document(), nos[0], nos) { UsarMetodoDosPesos = false };
            // Calling Calculate twice on the same nodes must not add the flows on top of the
            // previous result.
            motor.Calculate(HydraulicMethod.HazenWilliams, 10, PipeMaterial.PVC_Soldavel);
            motor.Calculate(HydraulicMethod.HazenWilliams, 10, PipeMaterial.PVC_Soldavel);
            Assert.Equal(0.35, nos[1].FlowRateLs, 9);
            // A new engine built on the same, already-calculated nodes must also reset the flows
            // rather than accumulate them.
            new HydraulicEngine(new Document(), nos[0], nos) { UsarMetodoDosPesos = false }.Calculate(HydraulicMethod.HazenWilliams, 10, PipeMaterial.PVC_Soldavel);
            Assert.Equal(0.35, nos[1].FlowRateLs, 9);
            Assert.Equal(0.35, nos[0].FlowRateLs, 9);
        }

        [Fact]
        public void Calculate_usa_o_C_da_configuracao_e_troca_FWH_por_Darcy_fora_do_PVC()
        {
            var nos = _Rede();
            var motor = new HydraulicEngine(new Document(), nos[0], nos);
            // Segments[1] is used as the sample; here the loss uses the built-in C for PVC.
            double padrao = motor.Calculate(HydraulicMethod.HazenWilliams, 10, PipeMaterial.PVC_Soldavel).Segments[1].HeadLoss;
            var cfg = new ConfigDH();
            cfg.CoefCPorMaterial["PVC_Soldavel"] = 100;
            motor.Config = cfg;
            // Overriding C for PVC to 100 raises the loss.
            double comOverride = motor.Calculate(HydraulicMethod.HazenWilliams, 10, PipeMaterial.PVC_Soldavel).Segments[1].HeadLoss;
            // J é proporcional a C^-1,852: (140/100)^1,852.
            Assert.Equal(Math.Pow(1.4, 1.852), comOverride / padrao, 6);

            // Fair-Whipple-Hsiao asked for copper must fall back to Darcy and say so in a general
            // warning that names both.
            var cobre = motor.Calculate(HydraulicMethod.FairWhippleHsiao, 10, PipeMaterial.Cobre);
            Assert.Contains(cobre.AvisosGerais, a => a.Contains("Cobre") && a.Contains("Darcy"));
        }

        [Fact]
        public void Relatorio_HTML_nomeia_todos_os_trechos()
        {
            var nos = _Rede();
            // Darcy-Weisbach is used for the report run.
            var r = new HydraulicEngine(new Document(), nos[0], nos).Calculate(HydraulicMethod.DarcyWeisbach, 10, PipeMaterial.PVC_Soldavel);
            string html = Path.Combine(Path.GetTempPath(), "dh_" + Guid.NewGuid().ToString("N") + ".html");
            try
            {
                // Writes the report to a unique temp file. The finally block deletes it even if an
                // assertion fails.
                new ReportGenerator(r, nos, null).GenerateHtmlReport(r, new ConfigDH(), html, null);
                string texto = File.ReadAllText(html);
                foreach (var nome in new[] { "T1", "T2", "T3" })
                    Assert.Contains(">" + nome + "<", texto);
            }
            finally { File.Delete(html); }
        }

        // ------------------------------------------------ documento com tubos e aparelhos

        private const double MM = 1 / 304.8;

        /// <summary>
        /// Builds a straight pipe whose connector 0 is at a and connector 1 is at b. Each connector
        /// faces away from the other end.
        /// </summary>
        internal static Pipe _Tubo(Document doc, string nome, XYZ a, XYZ b)
        {
            var p = new Pipe { Name = nome, Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves),
                Location = new LocationCurve { Curve = Line.CreateBound(a, b) } };
            p.ConnectorManager.Adicionar(a, a - b);
            p.ConnectorManager.Adicionar(b, b - a);
            return doc.Adicionar(p);
        }

        /// <summary>
        /// Builds a fixture with a single connector at its insertion point, facing the given
        /// direction.
        /// </summary>
        internal static FamilyInstance _Aparelho(Document doc, string nome, XYZ ponto, XYZ direcao)
        {
            var fi = new FamilyInstance { Name = nome, Category = Category.GetCategory(doc, BuiltInCategory.OST_PlumbingFixtures),
                Location = new LocationPoint { Point = ponto } };
            fi.MEPModel.ConnectorManager.Adicionar(ponto, direcao);
            return doc.Adicionar(fi);
        }

        /// <summary>
        /// Reads connector i from a pipe, or otherwise from the FamilyInstance's MEP model. The
        /// cast throws for any other kind of element.
        /// </summary>
        internal static Connector _C(Element e, int i) =>
            (e as MEPCurve)?.ConnectorManager.Connectors[i] ?? ((FamilyInstance)e).MEPModel.ConnectorManager.Connectors[i];

        [Fact]
        public void DetectEndpoints_acha_a_ponta_solta_e_o_grafo_sobe_ate_ela()
        {
            var doc = new Document();
            var a = _Tubo(doc, "A", new XYZ(0, 0, 0), new XYZ(10, 0, 0));
            var b = _Tubo(doc, "B", new XYZ(10, 0, 0), new XYZ(20, 0, 0));
            var f = _Aparelho(doc, "Lavatorio", new XYZ(20, 0, 0), -XYZ.BasisX);
            var c = _Tubo(doc, "C", new XYZ(0, 50, 0), new XYZ(10, 50, 0));
            // The chain is A, then B, then the fixture. Pipe C stays isolated 50 ft away.
            _C(a, 1).ConnectTo(_C(b, 0));
            _C(b, 1).ConnectTo(_C(f, 0));

            var an = new NetworkAnalyzer(doc);
            int chamadas = 0;
            // The progress callback runs once per element, and the total is always the four
            // elements in the document.
            an.DetectEndpoints(20, (atual, total) => { chamadas++; Assert.Equal(4, total); });
            Assert.Equal(4, chamadas);

            // A has one connector linked and one free at the origin, so it is the loose end.
            var solta = Assert.Single(an.Endpoints, e => e.ElementId == a.Id);
            Assert.Equal(EndpointType.MultipleConnectorsOneFree, solta.Type);
            Assert.True(solta.DisconnectedConnector.Origin.IsAlmostEqualTo(XYZ.Zero));
            Assert.Equal(EndpointType.SingleConnectorConnected, an.Endpoints.Single(e => e.ElementId == f.Id).Type);
            // B has both ends connected, so it is not an endpoint.
            Assert.DoesNotContain(an.Endpoints, e => e.ElementId == b.Id);
            // Only the isolated C is reported as a possible error.
            Assert.Equal(c.Id, Assert.Single(an.PossibleErrors).ElementId);

            // With tolerance 0 the graph follows only real connections, from A down through B to
            // the fixture.
            an.BuildNetworkGraph(0);
            Assert.Equal(a.Id, an.RootNode.ElementId);
            var noF = an.AllNodes.Single(n => n.ElementId == f.Id);
            Assert.Equal(b.Id, noF.Parent.ElementId);
            Assert.Equal(a.Id, noF.Parent.Parent.ElementId);
        }

        [Fact]
        public void Aparelho_a_10mm_da_ponta_entra_na_rede_por_ligacao_virtual()
        {
            var doc = new Document();
            var a = _Tubo(doc, "A", new XYZ(0, 0, 0), new XYZ(10, 0, 0));
            // The fixture sits 10 mm past A's end and is not connected to it.
            var f = _Aparelho(doc, "Chuveiro", new XYZ(10 + 10 * MM, 0, 0), -XYZ.BasisX);

            var an = new NetworkAnalyzer(doc);
            an.DetectEndpoints(20, null);
            // An unconnected fixture is classed as SingleConnectorSymbolic.
            Assert.Equal(EndpointType.SingleConnectorSymbolic, an.Endpoints.Single(e => e.ElementId == f.Id).Type);

            an.ResolveVirtualConnections(20);
            var vc = Assert.Single(an.VirtualConnections);
            // The distance is reported in millimetres: 10, within the 20 passed in.
            Assert.Equal(10, vc.Distance, 6);

            an.BuildNetworkGraph(20);
            // The virtual link joins the fixture to A, so the graph has a single component instead
            // of two.
            Assert.Single(an.ComponentRoots);
            Assert.Equal(a.Id, an.AllNodes.Single(n => n.ElementId == f.Id).Parent.ElementId);
            Assert.True(an.EhArestaVirtual(f.Id, a.Id));
        }

        [Fact]
        public void Aparelho_encostado_na_ponta_sem_ligacao_entra_na_rede()
        {
            var doc = new Document();
            var a = _Tubo(doc, "A", new XYZ(0, 0, 0), new XYZ(10, 0, 0));
            var f = _Aparelho(doc, "Lavatorio", new XYZ(10, 0, 0), -XYZ.BasisX);

            var an = new NetworkAnalyzer(doc);
            an.DetectEndpoints(20, null);
            an.ResolveVirtualConnections(20);
            // Even touching at zero distance, the fixture joins through a virtual link, since
            // nothing is actually connected.
            Assert.Equal(0, Assert.Single(an.VirtualConnections).Distance, 6);

            an.BuildNetworkGraph(20);
            Assert.Single(an.ComponentRoots);
            Assert.Equal(a.Id, an.AllNodes.Single(n => n.ElementId == f.Id).Parent.ElementId);
        }

        [Fact]
        public void Atribuir_pelo_nome_e_pela_altura()
        {
            var doc = new Document();
            doc.Adicionar(new Level { Elevation = 0 });
            var lav = _Aparelho(doc, "Lavatório Padrão", new XYZ(0, 0, 0), XYZ.BasisZ);
            var ponto = _Aparelho(doc, "Ponto X", new XYZ(5, 0, 0), XYZ.BasisZ);
            // Collects the document's levels so a fixture's height can be measured from its level.
            var niveis = AtribuidorDeVazao.ColetarNiveisM(doc);

            var v = AtribuidorDeVazao.Atribuir(doc, new NetworkNode { ElementId = lav.Id, ElevationM = 0.6 }, niveis);
            Assert.Equal(FonteVazao.NomeAparelho, v.Fonte);
            // A name match gives the washbasin's 0.15 L/s and NomeAparelho as the source.
            Assert.Equal(0.15, v.VazaoLs);

            // Sem nome conhecido, a 2,1 m do nível: chuveiro estimado, com aviso.
            v = AtribuidorDeVazao.Atribuir(doc, new NetworkNode { ElementId = ponto.Id, ElevationM = 2.1 }, niveis);
            Assert.Equal(FonteVazao.AlturaEstimada, v.Fonte);
            Assert.Equal(0.2, v.VazaoLs);
            Assert.Single(v.Avisos);
        }

        [Fact]
        public void Atribuir_vaso_com_valvula_de_descarga_pega_a_valvula()
        {
            var doc = new Document();
            var vaso = _Aparelho(doc, "Vaso sanitario com valvula de descarga", new XYZ(0, 0, 0), XYZ.BasisZ);

            // The levels may be null when the name alone decides the fixture type.
            var v = AtribuidorDeVazao.Atribuir(doc, new NetworkNode { ElementId = vaso.Id }, null);
            // The name resolves to the flush-valve toilet, with 1.7 L/s and a weight of 32.
            Assert.Equal(("Bacia sanitária válvula de descarga", 1.7, 32.0), (v.Aparelho, v.VazaoLs, v.Peso));
        }

    }

    /// <summary>Configuração em %APPDATA% (aqui, XDG_CONFIG_HOME temporário); em série com os testes que mexem no ambiente.</summary>
    [Collection("Sessao")]
    public class ConfigDHTests
    {
        [Fact]
        public void ConfigDH_ida_e_volta()
        {
            // The previous value is saved so the finally block can put it back. Meanwhile the
            // configuration path points into a new temp folder.
            string antes = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string pasta = Path.Combine(Path.GetTempPath(), "dh_cfg_" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", pasta);
            try
            {
                var cfg = new ConfigDH { MetodoPerda = HydraulicMethod.HazenWilliams, MetodoVazao = MetodoVazao.SomaVazoes, CoeficientePesos = 0.25 };
                // The key is lower-case "cobre", yet CoefC for PipeMaterial.Cobre returns 130, so
                // the lookup must find it.
                cfg.CoefCPorMaterial["cobre"] = 130;
                ConfigDHManager.Salvar(cfg);
                var lido = ConfigDHManager.Carregar();
                Assert.Equal(HydraulicMethod.HazenWilliams, lido.MetodoPerda);
                Assert.Equal(MetodoVazao.SomaVazoes, lido.MetodoVazao);
                Assert.Equal(0.25, lido.CoeficientePesos);
                Assert.Equal(130, ConfigDHManager.CoefC(lido, PipeMaterial.Cobre));
                // With no configuration, copper falls back to its default C of 135.
                Assert.Equal(135, ConfigDHManager.CoefC(null, PipeMaterial.Cobre));

                // Valor fora da faixa fica no padrão; reset volta tudo ao padrão.
                File.AppendAllText(ConfigDHManager.GetConfigPath(), "CoeficientePesos=1.5\n");
                // An appended CoeficientePesos of 1.5 is out of range and ignored, so the saved
                // 0.25 remains.
                Assert.Equal(0.25, ConfigDHManager.Carregar().CoeficientePesos);
                // Reset restores the defaults, including Darcy-Weisbach as the loss method.
                ConfigDHManager.ResetarParaPadrao();
                Assert.Equal(HydraulicMethod.DarcyWeisbach, ConfigDHManager.Carregar().MetodoPerda);
            }
            finally
            {
                // Restores the variable and removes the folder. A failed delete is swallowed so it
                // cannot mask the test result.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", antes);
                try { Directory.Delete(pasta, true); } catch { }
            }
        }
    }

    /// <summary>O botão Dimensionar como a janela o roda (analisar, calcular, gravar), com %APPDATA% temporário.</summary>
    [Collection("Sessao")]
    public class GravacaoDHTests
    {
        [Fact]
        public void Dimensionar_grava_pressao_e_vazao_na_coluna()
        {
            string antes = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string pasta = Path.Combine(Path.GetTempPath(), "dh_gravar_" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", pasta);
            try
            {
                // Reservatório → coluna DN32 → tê → ramais ao chuveiro e ao lavatório.
                var doc = new Document();
                // The reservoir's only connector points down into the top of the riser at z 20.
                var res = new FamilyInstance { Name = "Reservatorio", Category = Category.GetCategory(doc, BuiltInCategory.OST_MechanicalEquipment),
                    Location = new LocationPoint { Point = new XYZ(0, 0, 20) } };
                res.MEPModel.ConnectorManager.Adicionar(new XYZ(0, 0, 20), -XYZ.BasisZ);
                doc.Adicionar(res);
                // The riser runs from z 20 down to z 3, where the tee sits.
                var coluna = RedeTests._Tubo(doc, "Coluna", new XYZ(0, 0, 20), new XYZ(0, 0, 3));
                var te = new FamilyInstance { Name = "Tê", Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeFitting),
                    Location = new LocationPoint { Point = new XYZ(0, 0, 3) } };
                // The tee's connector 0 faces up to the riser, connector 1 faces +X to the shower
                // branch and connector 2 faces −X to the washbasin branch. This matches the
                // indexes used at 725 to 727.
                te.MEPModel.ConnectorManager.Adicionar(new XYZ(0, 0, 3), XYZ.BasisZ);
                te.MEPModel.ConnectorManager.Adicionar(new XYZ(0.1, 0, 3), XYZ.BasisX);
                te.MEPModel.ConnectorManager.Adicionar(new XYZ(-0.1, 0, 3), -XYZ.BasisX);
                doc.Adicionar(te);
                var r1 = RedeTests._Tubo(doc, "Ramal chuveiro", new XYZ(0.1, 0, 3), new XYZ(5, 0, 3));
                var r2 = RedeTests._Tubo(doc, "Ramal lavatorio", new XYZ(-0.1, 0, 3), new XYZ(-5, 0, 3));
                var chuveiro = RedeTests._Aparelho(doc, "Chuveiro", new XYZ(5, 0, 3), -XYZ.BasisX);
                var lavatorio = RedeTests._Aparelho(doc, "Lavatório", new XYZ(-5, 0, 3), XYZ.BasisX);
                // A 16 mm radius gives the riser a 32 mm diameter.
                foreach (var c in coluna.ConnectorManager.Connectors) c.Radius = 16 / 304.8;
                RedeTests._C(res, 0).ConnectTo(RedeTests._C(coluna, 0));
                RedeTests._C(coluna, 1).ConnectTo(RedeTests._C(te, 0));
                RedeTests._C(te, 1).ConnectTo(RedeTests._C(r1, 0));
                RedeTests._C(te, 2).ConnectTo(RedeTests._C(r2, 0));
                RedeTests._C(r1, 1).ConnectTo(RedeTests._C(chuveiro, 0));
                RedeTests._C(r2, 1).ConnectTo(RedeTests._C(lavatorio, 0));

                // Análise: pontas, ligações virtuais, grafo e cargas nas pontas (como _OnAnalisarRedeClick).
                var an = new NetworkAnalyzer(doc);
                // This order is required: endpoints, then virtual links, then the graph. The loads
                // are assigned only after that, to the endpoint nodes.
                an.DetectEndpoints(20, null);
                an.ResolveVirtualConnections(20);
                an.BuildNetworkGraph(20);
                var niveis = AtribuidorDeVazao.ColetarNiveisM(doc);
                foreach (var no in an.AllNodes.Where(n => n.IsEndpoint))
                {
                    var va = AtribuidorDeVazao.Atribuir(doc, no, niveis);
                    no.FlowRate = va.VazaoLs; no.HydraulicWeight = va.Peso;
                }

                // Dimensionar (como _OnIniciarDimensionamentoClick).
                var cfg = new ConfigDH();
                // The engine takes its temperature, flow method, coefficient and C values from a
                // default ConfigDH.
                var motor = new HydraulicEngine(doc, an.RootNode, an.AllNodes) { TemperaturaC = cfg.TemperaturaC,
                    UsarMetodoDosPesos = cfg.MetodoVazao == MetodoVazao.Pesos, CoeficientePesos = cfg.CoeficientePesos, Config = cfg };
                var r = motor.Calculate(HydraulicMethod.HazenWilliams, cfg.PressaoInicialMca, PipeMaterial.Unknown, -1);
                // Shared parameters must exist before writing; the message carries the reason on
                // failure.
                Assert.True(EscritorDeParametros.GarantirParametros(doc, out var erro), erro);
                var resumo = EscritorDeParametros.Gravar(doc, r);
                Assert.Equal(0, resumo.Falhas);

                var seg = r.Segments.Single(s => s.Node.ElementId == coluna.Id);
                // This is the same 0.251 L/s that the first test derives as 0.3·√(0.4 + 0.3).
                Assert.Equal(0.251, seg.FlowRate, 3);
                var pressao = coluna.get_Parameter(new Guid(EscritorDeParametros.GUID_PRESSAO));
                var vazao = coluna.get_Parameter(new Guid(EscritorDeParametros.GUID_VAZAO));
                Assert.Equal(StorageType.Double, pressao.StorageType);
                Assert.Equal(SpecTypeId.PipingPressure, pressao.Definition.GetDataType());
                // Pressure is stored in internal units. Converting to kPa and dividing by 9.80665
                // kPa per metre of water column gives back the segment's mca value.
                Assert.Equal(seg.Pressure, UnitUtils.ConvertFromInternalUnits(pressao.AsDouble(), UnitTypeId.Kilopascals) / 9.80665, 6);
                // The flow is written in L/s and read back with the same conversion.
                Assert.Equal(seg.FlowRate, UnitUtils.ConvertFromInternalUnits(vazao.AsDouble(), UnitTypeId.LitersPerSecond), 6);
                // The flow parameter's definition must carry the Flow spec, not a plain number.
                var def = SharedParameterElement.Lookup(doc, new Guid(EscritorDeParametros.GUID_VAZAO)).GetDefinition();
                Assert.Equal(SpecTypeId.Flow, def.GetDataType());
            }
            finally
            {
                // The XDG variable is restored and the temp folder removed whatever the outcome.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", antes);
                try { Directory.Delete(pasta, true); } catch { }
            }
        }
    }
}
