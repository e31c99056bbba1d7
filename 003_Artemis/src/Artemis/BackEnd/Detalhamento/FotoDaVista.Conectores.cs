using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    public static partial class FotoDaVista
    {
        /// <summary>Um conector do elemento: origem, direcao (eixo Z do conector), se esta ligado a outro elemento e o tipo.</summary>
        public sealed class ConInfo
        {
            public XYZ O, Z;
            public bool Lig, TemTipo;
            public ConnectorType Tipo;
        }

        /// <summary>Os conectores do elemento (peca, acessorio ou tubo), lidos uma vez por vista.</summary>
        public static List<ConInfo> Conectores(Document doc, View view, Element el)
        {
            if (el == null) return new List<ConInfo>();
            return Memo(doc, view, "con:" + el.Id.ValorId(), () =>
            {
                var r = new List<ConInfo>();
                ConnectorManager cm = (el as FamilyInstance)?.MEPModel?.ConnectorManager ?? (el as MEPCurve)?.ConnectorManager;
                if (cm == null) return r;
                foreach (Connector c in cm.Connectors)
                {
                    var ci = new ConInfo();
                    try { ci.O = c.Origin; } catch { }
                    try { ci.Z = c.CoordinateSystem?.BasisZ; } catch { }
                    try { ci.Lig = c.IsConnected; } catch { }
                    try { ci.Tipo = c.ConnectorType; ci.TemTipo = true; } catch { }
                    r.Add(ci);
                }
                return r;
            });
        }
    }
}
