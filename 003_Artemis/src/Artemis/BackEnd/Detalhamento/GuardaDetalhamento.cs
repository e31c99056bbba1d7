namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Trava de processo dos detalhamentos: uma ferramenta por vez. Quem ja a segura
    /// (o lote, a revisao) libera UMA entrada aninhada com PermitirAninhada.
    /// </summary>
    public static class GuardaDetalhamento
    {
        private static readonly object _lk = new object();
        private static string _dono;
        private static int _nivel;
        private static bool _aninhadaPermitida;

        /// <summary>Entra na trava; false quando outra ferramenta a segura.</summary>
        public static bool Entrar(string ferramenta)
        {
            lock (_lk)
            {
                if (_nivel > 0 && !_aninhadaPermitida)
                {
                    try { BatchLog.Log("  [GUARDA] '" + ferramenta + "' recusada: '" + _dono + "' em andamento"); } catch { }
                    return false;
                }
                _aninhadaPermitida = false;
                if (_nivel == 0) _dono = ferramenta;
                _nivel++;
                return true;
            }
        }

        public static void Sair(string ferramenta)
        {
            lock (_lk)
            {
                if (_nivel > 0) _nivel--;
                if (_nivel == 0) { _dono = null; _aninhadaPermitida = false; }
            }
        }

        /// <summary>A proxima Entrar passa mesmo com a trava segura (uma vez).</summary>
        public static void PermitirAninhada()
        {
            lock (_lk) { if (_nivel > 0) _aninhadaPermitida = true; }
        }

        /// <summary>Nenhuma ferramenta segura a trava (nao entra nela).</summary>
        public static bool Livre(string ferramenta)
        {
            lock (_lk)
            {
                if (_nivel == 0) return true;
                try { BatchLog.Log("  [GUARDA] '" + ferramenta + "' esperou: '" + _dono + "' em andamento"); } catch { }
                return false;
            }
        }
    }
}
