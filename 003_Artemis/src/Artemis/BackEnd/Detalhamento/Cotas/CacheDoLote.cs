using System;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    public sealed class CacheDoLote<T> where T : class
    {
        /// <summary>
        /// One entry per view: the batch number and the view signature at read time, both checked
        /// again in Pegar.
        /// </summary>
        sealed class E { public int Lote; public string Assinatura; public T Valor; public double LeituraS; }

        readonly object _trava = new object();
        readonly System.Collections.Generic.Dictionary<string, E> _e =
            new System.Collections.Generic.Dictionary<string, E>(StringComparer.Ordinal);
        public int Guardadas, Servidas, Recusadas;
        string _invalidado;

        public void Guardar(string vista, int lote, string assinatura, T valor, double leituraS)
        {
            lock (_trava)
            {
                _e[vista] = new E { Lote = lote, Assinatura = assinatura, Valor = valor, LeituraS = leituraS };
                Guardadas++;
            }
        }

        public bool Tem(string vista, int lote)
        {
            lock (_trava) return _e.TryGetValue(vista, out var x) && x.Lote == lote;
        }

        // Devolve (e tira) o que essa vista tinha lido, se o lote e a vista batem.
        // `motivo` diz por que nao foi quando nao foi.
        public T Pegar(string vista, int lote, Func<string> assinaturaAgora,
                       out string motivo, out double leituraS, bool remover = true)
        {
            leituraS = 0;
            E x;
            string agora;
            lock (_trava)
            {
                // The entry leaves the map before the checks, so a rejected entry is also gone by
                // default; each read is served at most once.
                if (!_e.TryGetValue(vista, out x))
                { motivo = _invalidado != null ? "invalidado (" + _invalidado + ")" : "nao lida antes"; return default; }
                if (remover) _e.Remove(vista);
            }
            if (x.Lote != lote) { motivo = "de outro lote"; lock (_trava) Recusadas++; return default; }
            // The signature is computed outside the lock because it can be slow; if it throws, the
            // read is refused.
            try { agora = assinaturaAgora(); }
            catch (Exception ex) { motivo = "assinatura falhou (" + ex.Message + ")"; lock (_trava) Recusadas++; return default; }
            if (!string.Equals(agora, x.Assinatura, StringComparison.Ordinal))
            {
                // a leitura é de antes de a vista mudar; nao vale mais.
                motivo = "a vista mudou desde a leitura (" + x.Assinatura + " -> " + agora + ")";
                lock (_trava) Recusadas++;
                return default;
            }
            motivo = "lida antes"; leituraS = x.LeituraS; lock (_trava) Servidas++;
            return x.Valor;
        }

        // Descarta o que ainda tinha entrada de antes do ponto em que isto se chama
        // (um botao que mudou o que conta); o restante do lote passa a ler de novo, como era.
        public void Invalidar(string motivo)
        {
            lock (_trava)
            {
                // The reason is kept only if something was dropped, so that Pegar can later report
                // why the view was not found.
                if (_e.Count > 0) _invalidado = motivo;
                _e.Clear();   // nunca valem para o que acabou de mudar
            }
        }

        public void Limpar()
        {
            lock (_trava)
            {
                _e.Clear();
                _invalidado = null;   // nao vale para o lote seguinte
                Guardadas = Servidas = Recusadas = 0;
            }
        }
    }
}
