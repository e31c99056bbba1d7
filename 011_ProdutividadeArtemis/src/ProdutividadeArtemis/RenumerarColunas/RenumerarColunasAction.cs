using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ProdutividadeArtemis.RenumerarColunas
{
    /// <summary>Renumera as colunas (tubos com o nome de coluna gravado pelo RaltaTix, que as tags de coluna
    /// mostram). A transação fica a cargo de quem chama.</summary>
    public static class RenumerarColunasAction
    {
        // TagParametroRaltaTix.NOME_COLUNA e a NOME_COLUNA_LEGADA
        static readonly string[] PARAMETROS = { "RaltaTix - Coluna - Tag", "Coluna" };

        public static int Renumerar(Document doc, OrdemRenumeracao ordem)
        {
            var tubos = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PipeCurves).WhereElementIsNotElementType();
            return Renumerar(tubos, PARAMETROS, (int)ordem);
        }

        /// <summary>
        /// Elements with the same value are one numbered item (a column over several floors, one fitting
        /// in many places). Items are sorted by their lowest point in the order asked (0 XY, 1 YX, 2 by
        /// level) and get 1, 2, 3... per prefix, keeping the prefix and the digit count ("AF01").
        /// Returns how many elements changed value.
        /// </summary>
        internal static int Renumerar(IEnumerable<Element> elementos, string[] nomesParam, int ordem)
        {
            var itens = new List<(string Valor, List<Parameter> Params, double X, double Y, double Z)>();
            foreach (var grupo in elementos
                .Select(e => (e, p: nomesParam.Select(n => e.LookupParameter(n)).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p?.AsString()))))
                .Where(x => x.p != null && !x.p.IsReadOnly)
                .GroupBy(x => x.p.AsString().Trim()))
            {
                var pontos = grupo.SelectMany(x => _Pontos(x.e)).ToList();
                if (pontos.Count == 0) continue;
                itens.Add((grupo.Key, grupo.Select(x => x.p).ToList(),
                    Math.Round(pontos.Min(p => p.X), 2), Math.Round(pontos.Min(p => p.Y), 2), Math.Round(pontos.Min(p => p.Z), 2)));
            }
            var ordenados = ordem == 1 ? itens.OrderBy(i => i.Y).ThenBy(i => i.X)
                : ordem == 2 ? itens.OrderBy(i => i.Z).ThenBy(i => i.X).ThenBy(i => i.Y)
                : itens.OrderBy(i => i.X).ThenBy(i => i.Y);

            var contagem = new Dictionary<string, int>();
            int mudados = 0;
            foreach (var item in ordenados.ToList())
            {
                string prefixo = new string(item.Valor.TakeWhile(c => !char.IsDigit(c)).ToArray());
                int digitos = Math.Max(1, item.Valor.Skip(prefixo.Length).TakeWhile(char.IsDigit).Count());
                contagem[prefixo] = contagem.TryGetValue(prefixo, out int n) ? n + 1 : 1;
                string novo = prefixo + contagem[prefixo].ToString(new string('0', digitos));
                foreach (var p in item.Params)
                    if (p.AsString() != novo && p.Set(novo)) mudados++;
            }
            return mudados;
        }

        static IEnumerable<XYZ> _Pontos(Element e)
        {
            if (e.Location is LocationCurve lc) return new[] { lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1) };
            if (e.Location is LocationPoint lp) return new[] { lp.Point };
            return new XYZ[0];
        }
    }
}
