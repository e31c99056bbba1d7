using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento;

// Por TIPO de tag: a ponta da leader tem bolinha (LEADER_ARROWHEAD aponta um tipo de seta)?
// Um tipo e lido uma vez por lote.
internal sealed class CachePontaPorTipo
{
    readonly Dictionary<long, bool> _porTipo = new Dictionary<long, bool>();

    public void Limpar() { _porTipo.Clear(); }

    public bool TemBolinha(Document doc, IndependentTag tag)
    {
        long idTipo = tag.GetTypeId().ValorId();
        bool tem;
        if (_porTipo.TryGetValue(idTipo, out tem)) return tem;
        Element tipo = doc.GetElement(tag.GetTypeId());
        Parameter p = tipo != null ? tipo.get_Parameter(BuiltInParameter.LEADER_ARROWHEAD) : null;
        tem = p != null && p.AsElementId() != null && p.AsElementId() != ElementId.InvalidElementId;
        _porTipo[idTipo] = tem;
        return tem;
    }

    public string Resumo()
    {
        int com = 0;
        foreach (var kv in _porTipo) if (kv.Value) com++;
        return string.Format(CultureInfo.InvariantCulture, "{0} tipo(s) lido(s), {1} com bolinha, {2} sem",
            _porTipo.Count, com, _porTipo.Count - com);
    }
}
