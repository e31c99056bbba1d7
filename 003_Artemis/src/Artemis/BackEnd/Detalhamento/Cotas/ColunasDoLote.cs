using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    /// <summary>
    /// As colunas que o 05.1 (DetalharColunas) identificou em cada vista, guardadas para a etapa de
    /// cotas do mesmo lote. Um lote novo descarta as do anterior.
    /// </summary>
    public static class ColunasDoLote
    {
        private static readonly object _lk = new object();
        private static readonly Dictionary<string, (HashSet<long> Ids, string Origem)> _porVista = new Dictionary<string, (HashSet<long>, string)>();
        private static int _lote = -1;

        private static string Chave(string docPath, long vistaId) => docPath + "|" + vistaId;

        /// <summary>Chamado pelo 05.1 depois da coleta: os ids dos tubos que sao coluna nesta vista.</summary>
        public static void Registrar(string docPath, long vistaId, IEnumerable<long> ids, string origem)
        {
            lock (_lk)
            {
                LoteAtual();
                _porVista[Chave(docPath, vistaId)] = (new HashSet<long>(ids), origem);
            }
        }

        /// <summary>As colunas desta vista neste lote; null quando o 05.1 nao rodou nela.</summary>
        public static HashSet<long> Da(string docPath, long vistaId, out string origem)
        {
            lock (_lk)
            {
                LoteAtual();
                origem = null;
                if (!_porVista.TryGetValue(Chave(docPath, vistaId), out var r)) return null;
                origem = r.Origem;
                return new HashSet<long>(r.Ids);
            }
        }

        private static void LoteAtual()
        {
            if (_lote == EtapasEmVoo.LoteId) return;
            _lote = EtapasEmVoo.LoteId;
            _porVista.Clear();
        }
    }
}
