using System;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace DetalharTubos
{
    // O que a rede de fluxo pergunta de cada elemento: os conectores, a classe do elemento na
    // ponta (peca, tampao, equipamento, misturador) e o tubo em prumada.
    public partial class Detalhamento
    {
        private static ConnectorManager ConectoresDoFluxo(Element e)
        {
            try
            {
                if (e is MEPCurve curva) return curva.ConnectorManager;
                return (e as FamilyInstance)?.MEPModel?.ConnectorManager;
            }
            catch { return null; }
        }

        // conectores de tubulacao do elemento (os de outros dominios nao contam)
        private static int ConectoresTubulacaoFluxo(Element dono)
        {
            ConnectorManager cm = ConectoresDoFluxo(dono);
            if (cm == null) return 0;
            int n = 0;
            foreach (Connector c in cm.Connectors)
                if (c.Domain == Domain.DomainPiping) n++;
            return n;
        }

        private static bool CategoriaFluxo(Element e, BuiltInCategory cat)
        {
            return e?.Category != null && ElementIdCompat.ValorId(e.Category.Id) == (long)cat;
        }

        // peca hidrossanitaria: o fluxo termina nela
        private static bool EhPecaFluxo(Element dono) { return CategoriaFluxo(dono, BuiltInCategory.OST_PlumbingFixtures); }

        // tampao: conexao de tubulacao com um conector so
        private static bool EhPlugFluxo(Element dono)
        {
            return CategoriaFluxo(dono, BuiltInCategory.OST_PipeFitting) && ConectoresTubulacaoFluxo(dono) == 1;
        }

        // equipamento (bomba, aquecedor): o fluxo sai dele
        private static bool EhEquipamentoFluxo(Element dono)
        {
            return CategoriaFluxo(dono, BuiltInCategory.OST_MechanicalEquipment) || CategoriaFluxo(dono, BuiltInCategory.OST_PlumbingEquipment);
        }

        private bool EhMisturadorFluxo(Element dono) { return MisturaFriaEQuente(dono); }

        // a saida do misturador e o conector que sai
        private static bool SaidaDoMisturadorFluxo(Element dono, Connector viz)
        {
            return viz != null && viz.Direction == FlowDirectionType.Out;
        }

        // sem sentido gravado, o ramal de saida e o que nao e nem fria nem quente
        private static bool SaidaPeloRamalFluxoD0811(Element dono, Connector viz)
        {
            if (viz == null || viz.Direction != FlowDirectionType.Bidirectional) return false;
            PipeSystemType s = viz.PipeSystemType;
            return s != PipeSystemType.DomesticColdWater && s != PipeSystemType.DomesticHotWater;
        }

        // prumada: o desnivel passa o deslocamento em planta; peso = desnivel em metros
        private static bool TuboVerticalFluxo(Element e, out double peso)
        {
            peso = 0d;
            if (!(e?.Location is LocationCurve lc)) return false;
            XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
            double dz = Math.Abs(b.Z - a.Z);
            double planta = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            if (dz <= planta) return false;
            peso = dz * 0.3048;
            return true;
        }

        // ponta solta: o conector de tubulacao de outro elemento mais perto, ate FLUXO_VIRTUAL_MM
        private Connector ConectorVirtualFluxo(Connector con, long idElem)
        {
            try
            {
                XYZ origem = con.Origin;
                double raio = FLUXO_VIRTUAL_MM / 304.8;
                Connector melhor = null;
                double melhorDist = double.MaxValue;
                foreach (Element viz in VizinhosRedeInteiraD173(origem, raio))
                {
                    if (ElementIdCompat.ValorId(viz.Id) == idElem || viz is MEPSystem) continue;
                    ConnectorManager cm = ConectoresDoFluxo(viz);
                    if (cm == null) continue;
                    foreach (Connector c in cm.Connectors)
                    {
                        if (c.Domain != Domain.DomainPiping || c.IsConnected) continue;
                        double d = c.Origin.DistanceTo(origem);
                        if (d <= raio && d < melhorDist) { melhor = c; melhorDist = d; }
                    }
                }
                return melhor;
            }
            catch { return null; }
        }

        // D-173: le as chaves do fluxo e orienta pela rede todos os tubos da vista, gravando o
        // ponto de montante de cada um em _fluxoMontante (pela borda da vista no D-247)
        private void CarregarFluxoRedeTubo()
        {
            TUBO_FLUXO_REDE = LerBoolCfgTubo("tubo_fluxo_rede", true);
            TUBO_FLUXO_Z_INCLINACAO = LerBoolCfgTubo("tubo_fluxo_z_inclinacao", true);
            TUBO_FLUXO_GRAVIDADE = LerBoolCfgTubo("tubo_fluxo_gravidade", true);
            CarregarFluxoBordaD247();
            // chamado nas flags, antes da vista: a rede fica nula e o primeiro uso a monta
            if (_doc == null || _view == null) { _fluxoMontante = null; return; }
            _fluxoMontante = new System.Collections.Generic.Dictionary<long, XYZ>();
            _fluxoPelaRede = _fluxoSemRede = _fluxoComZ = _fluxoRedes = _fluxoElementos = 0;
            _fluxoFinais = _fluxoEntradas = _fluxoVirtuais = 0;
            if (!TUBO_FLUXO_REDE) return;
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            foreach (Element tubo in new FilteredElementCollector(_doc, _view.Id)
                         .OfCategory(BuiltInCategory.OST_PipeCurves).WhereElementIsNotElementType())
            {
                if (_fluxoMontante.ContainsKey(ElementIdCompat.ValorId(tubo.Id))) continue;
                try
                {
                    if (TUBO_FLUXO_BORDA) MontarPelaBordaDaVistaD247(tubo);
                    else PodarRedeInteiraD173Corpo(tubo, null, null);
                }
                catch (Exception ex) { LogTubo("  [TUBO-FLUXO] rede a partir de " + ElementIdCompat.ValorId(tubo.Id) + " falhou: " + ex.Message); }
            }
            _fluxoTicks += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
        }
    }
}
