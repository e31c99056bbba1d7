/*
 * Keeps per-document results of three calculations (flow, gravity and table request) in static
 * dictionaries shared across the process, so commands in one batch can reuse them. IniciarLote
 * empties all three and RedeInteiraDoLote, then opens the batch; FecharLote empties them and
 * closes it. The Guardar methods store only while a batch is open. The Guardado methods return
 * null once the batch is closed or older than 6 hours. Every read or write of the dictionaries and
 * batch fields happens under the same lock.
 */
namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Guarda, por documento, os cálculos de fluxo, de gravidade e de tabela durante um lote de comandos.
    /// O que foi guardado vale enquanto o lote estiver aberto e por no máximo 6 horas.
    /// </summary>
    public static class FluxoDoProjeto
    {
        /// <summary>
        /// True between IniciarLote and FecharLote; every read and write checks it.
        /// </summary>
        private static bool _loteAtivo;
        /// <summary>
        /// Local clock time of the last IniciarLote, used both for the 6-hour limit and as the
        /// batch key.
        /// </summary>
        private static System.DateTime _inicioLote;

        /// <summary>
        /// Clearing before opening means a new batch never sees results from an earlier one, even
        /// if FecharLote was never called. RedeInteiraDoLote is cleared after the lock is released.
        /// </summary>
        public static void IniciarLote()
        {
            lock (_lock)
            {
                _porDoc.Clear();
                _gravPorDoc.Clear();
                _tabPorDoc.Clear();
                _loteAtivo = true;
                _inicioLote = System.DateTime.Now;
            }
            RedeInteiraDoLote.Limpar();
        }

        /// <summary>
        /// Leaves the dictionaries empty, so a later batch starts clean. Guardar calls made while
        /// no batch is open are dropped.
        /// </summary>
        public static void FecharLote()
        {
            lock (_lock)
            {
                _porDoc.Clear();
                _gravPorDoc.Clear();
                _tabPorDoc.Clear();
                _loteAtivo = false;
            }
            RedeInteiraDoLote.Limpar();
        }

        /// <summary>A chave do lote aberto (o instante do início), ou null sem lote válido.</summary>
        public static string ChaveDoLote()
        {
            lock (_lock)
            {
                // The test is strictly greater than 6 hours, so a batch started exactly 6.0 hours
                // ago is still valid and one started 6.5 hours ago yields null.
                if (!_loteAtivo || (System.DateTime.Now - _inicioLote).TotalHours > 6d)
                {
                    return null;
                }
                // Each IniciarLote records a new start time, so callers can compare keys to tell
                // whether the batch changed.
                return _inicioLote.Ticks.ToString();
            }
        }

        public static FluxoDoProjeto.Calculo Guardado(string chaveDoc)
        {
            lock (_lock)
            {
                if (!_loteAtivo || (System.DateTime.Now - _inicioLote).TotalHours > 6d)
                {
                    return null;
                }
                FluxoDoProjeto.Calculo c;
                // A null document key is looked up as the empty string, the same key Guardar uses
                // for null.
                return _porDoc.TryGetValue(chaveDoc ?? "", out c) ? c : null;
            }
        }

        /// <summary>
        /// Storing checks only that a batch is open, not its age. A second call with the same key
        /// replaces the earlier result.
        /// </summary>
        public static void Guardar(string chaveDoc, FluxoDoProjeto.Calculo c)
        {
            lock (_lock)
            {
                if (_loteAtivo)
                {
                    _porDoc[chaveDoc ?? ""] = c;
                }
            }
        }

        public static FluxoGravidade.Saida GuardadoGravidade(string chaveDoc)
        {
            lock (_lock)
            {
                if (!_loteAtivo || (System.DateTime.Now - _inicioLote).TotalHours > 6d)
                {
                    return null;
                }
                FluxoGravidade.Saida c;
                return _gravPorDoc.TryGetValue(chaveDoc ?? "", out c) ? c : null;
            }
        }

        public static void GuardarGravidade(string chaveDoc, FluxoGravidade.Saida s)
        {
            lock (_lock)
            {
                if (_loteAtivo)
                {
                    _gravPorDoc[chaveDoc ?? ""] = s;
                }
            }
        }

        public static SentidoDoProjeto.Pedido GuardadoTabela(string chaveDoc)
        {
            lock (_lock)
            {
                if (!_loteAtivo || (System.DateTime.Now - _inicioLote).TotalHours > 6d)
                {
                    return null;
                }
                SentidoDoProjeto.Pedido c;
                return _tabPorDoc.TryGetValue(chaveDoc ?? "", out c) ? c : null;
            }
        }

        public static void GuardarTabela(string chaveDoc, SentidoDoProjeto.Pedido p)
        {
            lock (_lock)
            {
                if (_loteAtivo)
                {
                    _tabPorDoc[chaveDoc ?? ""] = p;
                }
            }
        }

        /// <summary>
        /// Guards the three dictionaries and both batch fields. Dictionary is not safe for
        /// concurrent writes.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Flow results; _gravPorDoc holds gravity outputs and _tabPorDoc holds table requests, all
        /// keyed by document.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, FluxoDoProjeto.Calculo> _porDoc = new System.Collections.Generic.Dictionary<string, FluxoDoProjeto.Calculo>();
        private static readonly System.Collections.Generic.Dictionary<string, FluxoGravidade.Saida> _gravPorDoc = new System.Collections.Generic.Dictionary<string, FluxoGravidade.Saida>();
        private static readonly System.Collections.Generic.Dictionary<string, SentidoDoProjeto.Pedido> _tabPorDoc = new System.Collections.Generic.Dictionary<string, SentidoDoProjeto.Pedido>();

        /// <summary>O resultado de um cálculo de fluxo de um documento.</summary>
        public sealed class Calculo
        {
            public int Reservatorios;
            public int Alcancados;
            public int SaidasLivresLigadas;
            public double Ms;
            public int Usos;
            /// <summary>
            /// Starts null, unlike Dist and RaizesRetorno, which start as empty collections.
            /// </summary>
            public System.Collections.Generic.Dictionary<long, int> DistPlaca;
            public int Placas;
            public int MisturadoresPassados;
            public System.Collections.Generic.Dictionary<long, int> Dist = new System.Collections.Generic.Dictionary<long, int>();
            public System.Collections.Generic.HashSet<string> RaizesRetorno = new System.Collections.Generic.HashSet<string>();
        }
    }
}
