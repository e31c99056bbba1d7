using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ProdutividadeArtemis.Transicoes
{
    /// <summary>Ponto onde dois tubos de materiais diferentes se encontram, direto ou por uma conexão.</summary>
    public class Transicao
    {
        public ElementId TuboA;
        public ElementId TuboB;
        public ElementId ConexaoId = ElementId.InvalidElementId;   // inválido quando os tubos se ligam direto
        public string MaterialA;
        public string MaterialB;
        public XYZ Ponto;
        public string Combinacao => string.Compare(MaterialA, MaterialB, StringComparison.OrdinalIgnoreCase) <= 0
            ? MaterialA + " / " + MaterialB : MaterialB + " / " + MaterialA;
    }

    /// <summary>Detecta as transições entre materiais e troca a conexão delas pelo tipo de transição.</summary>
    public static class TransicoesAction
    {
        public static string MaterialDo(Element tubo)
        {
            return tubo?.get_Parameter(BuiltInParameter.RBS_PIPE_MATERIAL_PARAM)?.AsValueString() ?? "";
        }

        public static List<Transicao> DetectarTransicoes(Document doc)
        {
            var lista = new List<Transicao>();
            var vistos = new HashSet<string>();
            foreach (Pipe tubo in new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>())
                foreach (Connector c in tubo.ConnectorManager.Connectors)
                    foreach (Connector r in c.AllRefs)
                    {
                        // Através de uma conexão, os vizinhos são os tubos ligados aos outros conectores dela
                        var conexao = r.Owner as FamilyInstance;
                        var vizinhos = conexao?.MEPModel?.ConnectorManager == null ? new List<Connector> { r }
                            : conexao.MEPModel.ConnectorManager.Connectors.Where(x => x != r).SelectMany(x => x.AllRefs.Cast<Connector>()).ToList();
                        foreach (Connector v in vizinhos)
                        {
                            var outro = v.Owner as Pipe;
                            if (outro == null || outro.Id == tubo.Id) continue;
                            string ma = MaterialDo(tubo), mb = MaterialDo(outro);
                            if (ma == "" || mb == "" || string.Equals(ma, mb, StringComparison.OrdinalIgnoreCase)) continue;
                            // Cada par é visto dos dois tubos; entra uma vez só
                            string chave = Math.Min(tubo.Id.Value, outro.Id.Value) + "-" + Math.Max(tubo.Id.Value, outro.Id.Value) + "-" + (conexao?.Id.Value ?? 0);
                            if (!vistos.Add(chave)) continue;
                            lista.Add(new Transicao
                            {
                                TuboA = tubo.Id, TuboB = outro.Id, MaterialA = ma, MaterialB = mb, Ponto = r.Origin,
                                ConexaoId = conexao?.Id ?? ElementId.InvalidElementId
                            });
                        }
                    }
            return lista;
        }

        /// <summary>Agrupa pela combinação de materiais ("Cobre / PVC").</summary>
        public static Dictionary<string, List<Transicao>> Agrupar(List<Transicao> transicoes)
        {
            return transicoes.GroupBy(t => t.Combinacao).ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>A conexão de cada transição passa ao tipo de transição escolhido; tubos ligados direto ficam
        /// de fora. Devolve quantas mudaram; a transação fica com quem chama.</summary>
        public static int Corrigir(Document doc, List<Transicao> transicoes, ElementId tipoTransicaoId)
        {
            int mudadas = 0;
            foreach (var t in transicoes)
            {
                var conexao = doc.GetElement(t.ConexaoId) as FamilyInstance;
                if (conexao == null || conexao.GetTypeId() == tipoTransicaoId) continue;
                conexao.ChangeTypeId(tipoTransicaoId);
                mudadas++;
            }
            return mudadas;
        }
    }
}
