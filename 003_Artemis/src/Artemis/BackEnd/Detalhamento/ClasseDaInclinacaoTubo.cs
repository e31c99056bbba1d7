using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Classe da inclinacao de cada tipo de tubo da vista, para a medida das tags que dependem da
    /// inclinacao: com valor (os tubos do tipo tem inclinacao), sem valor (nenhum tem) ou com restrito
    /// (o tipo tem tubos dos dois jeitos: a medida de um nao vale para o outro). Registrar anota os
    /// tubos da vista; tipo nao registrado conta como com valor.
    /// </summary>
    public static class ClasseDaInclinacaoTubo
    {
        private const int COM_VALOR = 0, SEM_VALOR = 1, COM_RESTRITO = 2;
        private static readonly Dictionary<long, int> _classe = new Dictionary<long, int>();

        public static void Registrar(IEnumerable<Element> tubos)
        {
            _classe.Clear();
            foreach (Element t in tubos)
            {
                var p = t.get_Parameter(BuiltInParameter.RBS_PIPE_SLOPE);
                int c = p != null && p.HasValue && System.Math.Abs(p.AsDouble()) > 1e-9 ? COM_VALOR : SEM_VALOR;
                long tipo = ElementIdCompat.ValorId(t.GetTypeId());
                _classe[tipo] = _classe.TryGetValue(tipo, out int antes) && antes != c ? COM_RESTRITO : c;
            }
        }

        private static int _Classe(long tipo) { return _classe.TryGetValue(tipo, out int c) ? c : COM_VALOR; }

        public static bool EhSemValor(long tipo) { return _Classe(tipo) == SEM_VALOR; }

        public static bool EhComRestrito(long tipo) { return _Classe(tipo) == COM_RESTRITO; }

        /// <summary>Um tipo doa a medida a outro da mesma classe; o com restrito nao doa nem recebe.</summary>
        public static bool PodeDoar(long doador, long tipo)
        {
            int a = _Classe(doador), b = _Classe(tipo);
            return a == b && a != COM_RESTRITO;
        }

        /// <summary>Marca da chave do lote: o par de simbolo que depende da inclinacao mede em separado.</summary>
        public static string MarcaDaChaveDoPar(bool depende) { return depende ? "|inc" : ""; }
    }
}
