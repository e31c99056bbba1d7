using System;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Parada rapida do lote: os motores chamam AbortarSeCancelado nos lacos longos; com o
    /// cancelamento pedido (o que ProgressoEtapasVista assinou), sobe CancelamentoDoLote. Armar
    /// recebe a hora do clique (da tela, ou null); RegistrarParada marca onde parou, e
    /// MsDoPedidoAteParada mede o tempo entre os dois.
    /// </summary>
    public static class CancelamentoRapido
    {
        private static Func<DateTime?> _quando;
        private static DateTime? _visto, _parada;

        public static void Armar(Func<DateTime?> quandoPediu)
        {
            _quando = quandoPediu;
            _visto = _parada = null;
        }

        public static void Desarmar()
        {
            _quando = null;
        }

        public static void AbortarSeCancelado()
        {
            if (!ProgressoEtapasVista.Cancelada) return;
            if (_visto == null) _visto = DateTime.UtcNow;
            throw new CancelamentoDoLote();
        }

        public static void RegistrarParada(string onde)
        {
            _parada = DateTime.UtcNow;
            BatchLog.Log("[CANCELAMENTO] parada em " + (onde ?? "?"));
        }

        /// <summary>A hora do pedido veio da tela (e nao da primeira vez que um motor o viu).</summary>
        public static bool CarimboDaTela => _DaTela() != null;

        public static double? MsDoPedidoAteParada
        {
            get
            {
                DateTime? ini = _DaTela() ?? _visto;
                if (ini == null || _parada == null) return null;
                return Math.Max(0, (_parada.Value - ini.Value).TotalMilliseconds);
            }
        }

        private static DateTime? _DaTela()
        {
            Func<DateTime?> q = _quando;
            try { return q == null ? null : q(); } catch { return null; }
        }
    }
}
