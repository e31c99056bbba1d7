using System;

namespace Artemis.Exportar.IFCColorido
{
    /// <summary>
    /// Ponto de cancelamento da exportação em curso: a janela liga a consulta (o usuário cancelou
    /// na tela?) e os pipelines a checam entre os passos; um pedido visto fica marcado para o status final.
    /// </summary>
    public static class CancelamentoExport
    {
        private static volatile Func<bool> _consulta;
        private static volatile bool _ultimaCancelada;

        public static void Ligar(Func<bool> consulta)
        {
            _consulta = consulta;
            _ultimaCancelada = false;
        }

        public static void Desligar() { _consulta = null; }

        public static bool Pedido
        {
            get
            {
                bool p = false;
                try { p = _consulta?.Invoke() == true; } catch { }
                if (p) _ultimaCancelada = true;
                return p;
            }
        }

        public static bool UltimaFoiCancelada => _ultimaCancelada;

        public static void ChecarOuLancar()
        {
            if (Pedido) throw new OperationCanceledException("Exportação cancelada pelo usuário.");
        }
    }
}
