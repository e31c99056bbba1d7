using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// A família de uma peça (a instância-raiz e as aninhadas) e as pontas de tubo dela: os
    /// conectores de tubulação da peça e das aninhadas, uma vez por posição.
    /// </summary>
    public static class LigacoesDaPeca
    {
        // Duas pontas a menos de 0,1 mm uma da outra são a mesma ligação.
        private const double TOL_MESMA_PONTA_PES = 0.1 / 304.8;

        /// <summary>Ids da raiz da peça e de todas as instâncias aninhadas nela.</summary>
        public static HashSet<long> IdsDaFamilia(Document doc, FamilyInstance fi)
        {
            if (fi == null) return new HashSet<long>();
            var raiz = fi;
            var subiu = new HashSet<FamilyInstance>();
            while (raiz.SuperComponent is FamilyInstance acima && subiu.Add(acima)) raiz = acima;
            return new HashSet<long>(_Familia(doc, raiz).Select(f => ElementIdCompat.ValorId(f.Id)));
        }

        /// <summary>
        /// Conectores de tubulação da peça e das aninhadas; uma ponta na mesma posição de outra já
        /// vista conta em <paramref name="duplicadas"/> e fica de fora.
        /// </summary>
        public static List<Connector> ConectoresDeTubo(Document doc, FamilyInstance fi, out int duplicadas)
        {
            duplicadas = 0;
            var saida = new List<Connector>();
            if (fi == null) return saida;
            foreach (FamilyInstance inst in _Familia(doc, fi))
            {
                var cm = inst.MEPModel?.ConnectorManager;
                if (cm == null) continue;
                foreach (Connector c in cm.Connectors)
                {
                    if (c.Domain != Domain.DomainPiping) continue;
                    XYZ o = c.Origin;
                    if (o != null && saida.Any(s => s.Origin != null && s.Origin.DistanceTo(o) < TOL_MESMA_PONTA_PES)) { duplicadas++; continue; }
                    saida.Add(c);
                }
            }
            return saida;
        }

        // A instância e as aninhadas nela, nível a nível (cada uma uma vez).
        private static List<FamilyInstance> _Familia(Document doc, FamilyInstance raiz)
        {
            var lista = new List<FamilyInstance> { raiz };
            for (int i = 0; i < lista.Count; i++)
                foreach (ElementId sub in lista[i].GetSubComponentIds())
                    if (doc?.GetElement(sub) is FamilyInstance filho && !lista.Contains(filho))
                        lista.Add(filho);
            return lista;
        }
    }
}
