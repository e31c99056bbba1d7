using System;
using System.Collections.Generic;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// O que o pintor faz em seguida — a decisão, sem executar nada (tela 1bis-c). Pura: mesma entrada, mesma saída.
    /// </summary>
    internal sealed class DecisaoPreviaDV
    {
        // -1 = não tem o que fazer (tarefa vazia); senão, o modelo a aprontar agora.
        public long Id = -1L;

        // Quem pede: urgente = a vista que está na tela; fundo = sobra do relatório.
        public bool Urgente;

        // Espera recomendada antes de pintar, em ms — 0 pinta já; >0 a fila espera e decide de novo depois dela.
        public long EsperarMs = -1L;

        // uma palavra do que decidiu, na coleta de log (pra ler o diário e entender "por que esperou").
        public string Porque = "";

        // quieto há quanto tempo — desde a última mexida na janela do Artemis. Vai no diário pra ler o "por que esperou".
        public long QuietoMs;
    }

    /// <summary>
    /// A única dona das contas de quando pintar — ordem da fila, o que já foi pintado e o relógio de mexida da
    /// janela. Sem Timer, sem Revit, sem tela: recebe eventos e cálculo de tempo já lido (injetado em ms) e responde o que
    /// convém fazer. <c>MostradorRevisaoV3DV</c> leva só o executor. Tudo decisão mora aqui.
    /// </summary>
    internal sealed class AgendaPreviasDV
    {
        /// <summary>
        /// Background painting waits until the window has been idle this long since the last
        /// gesture.
        /// </summary>
        public const long QUIETO_FUNDO_MS = 1500;
        /// <summary>
        /// A background paint at or above this many ms is heavy, and background painting then rests
        /// for the same time it took.
        /// </summary>
        public const long FATIA_PESADA_MS = 300;

        /// <summary>
        /// Clock source in ms, injectable so the decisions can be tested. A null source falls back
        /// to Environment.TickCount.
        /// </summary>
        private readonly Func<long> _agoraMs;
        private long _ultimoGesto;
        /// <summary>
        /// Time before which background painting keeps resting after a heavy slice. Zero means no
        /// rest is pending.
        /// </summary>
        private long _fundoLivreEm;

        // Ordem = relatório filtrado (prioridade), todas as vistas. Indice = posição de cada uma, pro círculo achar
        // rápido a mais perto do centro sem varrer a lista.
        private readonly List<long> _ordem = new List<long>();
        /// <summary>
        /// Position of each id in _ordem. Duplicate ids keep their first position.
        /// </summary>
        private readonly Dictionary<long, int> _indice = new Dictionary<long, int>();

        // O que ainda falta pintar. Fundo e urgente são cofres separados: o urgente fura o descanso do fundo.
        private readonly HashSet<long> _fundo = new HashSet<long>();
        /// <summary>
        /// At most one entry: PedirUrgente empties it before adding. An id here is never also in
        /// _fundo.
        /// </summary>
        private readonly List<long> _urgentes = new List<long>();
        /// <summary>
        /// Views whose repaint was asked for explicitly. While the list is closed, only these are
        /// painted in the background.
        /// </summary>
        private readonly HashSet<long> _esperadas = new HashSet<long>();

        // Onde o Artemis está olhando agora (a célula no centro). -1 = ninguém pediu ainda.
        private long _centro = -1;

        public AgendaPreviasDV(Func<long> agoraMs)
        {
            // Reiniciar reads the clock here, so _agoraMs must be set before that call.
            _agoraMs = agoraMs ?? (() => Environment.TickCount);
            Reiniciar();
        }

        private long _Agora() { return _agoraMs(); }

        /// <summary>Tudo de novo: ninguém tem nada no cofre, não há centro, e conta de quieto/descanso zera como se
        /// fosse a primeira vez (nova revisão neste documento).</summary>
        public void Reiniciar()
        {
            _ordem.Clear();
            _indice.Clear();
            _fundo.Clear();
            _urgentes.Clear();
            _esperadas.Clear();
            _centro = -1;
            // Idle time counts from now, so a fresh review also waits QUIETO_FUNDO_MS before
            // background work starts.
            _ultimoGesto = _Agora();
            _fundoLivreEm = 0;
        }

        /// <summary>Alguém mexeu a janela do Artemis: volta a contar a partir de agora.</summary>
        public void Gesto() { _ultimoGesto = _Agora(); }

        /// <summary>
        /// Clamped to zero so a clock that goes backwards or wraps never reports a negative idle
        /// time.
        /// </summary>
        public long QuietoHaMs { get { return Math.Max(0, _Agora() - _ultimoGesto); } }
        public int Pendentes { get { return _fundo.Count + _urgentes.Count; } }
        public int PendentesFundo { get { return _fundo.Count; } }
        public int PendentesUrgentes { get { return _urgentes.Count; } }

        /// <summary>O relatório filtrado (ordem) e as vistas que ainda faltam pintar.
        /// Repintar é só chamar de novo.</summary>
        public void DefinirOrdem(IList<long> ordem, ICollection<long> faltam)
        {
            // _urgentes and _esperadas survive a reorder, so the current urgent request is not
            // lost when the report is filtered again.
            _ordem.Clear();
            _indice.Clear();
            _fundo.Clear();
            if (ordem == null) return;
            foreach (long id in ordem)
            {
                // Duplicate ids in the report are skipped so each view has one position for the
                // circular search.
                if (_indice.ContainsKey(id)) continue;
                _indice[id] = _ordem.Count;
                _ordem.Add(id);
            }

            if (faltam == null) return;
            foreach (long id in faltam)
            {
                // A view that is already urgent stays out of the background set, which keeps the
                // two sets disjoint.
                if (!_urgentes.Contains(id)) _fundo.Add(id);
            }
        }

        /// <summary>O Artemis pediu uma vista agora (revela/centro): ela vira urgente, o centro dela vira o circular — e
        /// quem virou urgente novo empurra o anterior pro fundo (uma vista urgente por vez; o resto volta a ser sobra).</summary>
        public void PedirUrgente(long id)
        {
            // An earlier urgent view that was not finished goes back to the background and stays
            // pending rather than being dropped.
            foreach (long outra in _urgentes)
            {
                if (outra != id) _fundo.Add(outra);
            }

            _urgentes.Clear();
            _urgentes.Add(id);
            _fundo.Remove(id);
            // It is marked as expected too, so if it is later pushed to the background it still
            // gets painted with the list closed.
            _esperadas.Add(id); // urgente também conta como esperada
            _centro = id;
        }

        /// <summary>O modelo mudou — a vista volta pro fundo pra pintar de novo pelo caminho normal.</summary>
        public void Devolver(long id, bool esperada)
        {
            // An urgent view is already first in line; adding it to the background as well would
            // paint it twice.
            if (_urgentes.Contains(id)) return; // urgente já está na frente
            _fundo.Add(id);
            if (esperada) _esperadas.Add(id);
        }

        /// <summary>Acabou de pintar: se a fatia do fundo foi pesada, a paz do fundo vale a partir daqui (descanso). O urgente
        /// paga o próprio custo e não mexe no descanso do fundo.</summary>
        public void Terminou(bool urgente, long ms)
        {
            if (urgente) return;
            // Example: a 500 ms slice that ends at t=10000 blocks the background until t=10500. A
            // slice under 300 ms leaves the rest untouched.
            if (ms >= FATIA_PESADA_MS) _fundoLivreEm = _Agora() + ms;
        }

        /// <summary>O que fazer agora. Urgente passa na frente do fundo; o fundo espera o Artemis quieto, a lista da tela e o
        /// descanso depois de fatia pesada. <paramref name="tirar"/>=true retira do cofre o que foi indicado; false é só a
        /// pergunta.</summary>
        public DecisaoPreviaDV Proxima(bool listaAberta, bool emTransicao, bool palcoNaTela, bool tirar)
        {
            var r = new DecisaoPreviaDV();
            long agora = _Agora();
            r.QuietoMs = Math.Max(0, agora - _ultimoGesto);
            // Id stays -1 and EsperarMs stays -1, which tells the caller there is nothing to do
            // and no retry is needed.
            if (_urgentes.Count == 0 && _fundo.Count == 0) { r.Porque = "vazia"; return r; }
            // During a transition nothing is painted, not even the urgent view, and no wait time
            // is given.
            if (emTransicao) { r.Porque = "transicao"; return r; }

            // Urgente fura o palco na tela e o descanso do fundo.
            if (_urgentes.Count > 0)
            {
                r.Id = _urgentes[0];
                r.Urgente = true;
                if (tirar)
                {
                    _urgentes.RemoveAt(0);
                    _esperadas.Remove(r.Id);
                }
                // An urgent paint ignores idle time and rest, so it returns with EsperarMs left at
                // its default.
                return r;
            }

            // Fundo.
            if (palcoNaTela) { r.Porque = "palco"; return r; }
            bool soEsperadas = !listaAberta;
            // With the list closed, only views marked as expected may paint. If none are pending,
            // there is no wait, just a stop.
            if (soEsperadas && !_fundo.Overlaps(_esperadas)) { r.Porque = "lista fechada"; return r; }
            long quietoAte = _ultimoGesto + QUIETO_FUNDO_MS;
            // The later of the two limits wins. Example: a gesture at 1000 gives 2500; rest until
            // 3000 gives a wait until 3000.
            long liberaEm = Math.Max(quietoAte, _fundoLivreEm);
            if (agora < liberaEm)
            {
                r.EsperarMs = liberaEm - agora;
                // The reason shown is "quieto" while the idle window is still running, otherwise
                // "descanso".
                r.Porque = agora < quietoAte ? "quieto" : "descanso";
                return r;
            }
            // A view is removed only when tirar is true, so the question-only mode leaves the
            // state unchanged.
            long id = _ProximoDoFundo(soEsperadas);
            if (id < 0) { r.Porque = soEsperadas ? "lista fechada" : "vazia"; return r; }
            r.Id = id;
            r.Urgente = false;
            if (tirar)
            {
                _fundo.Remove(id);
                _esperadas.Remove(id);
            }
            return r;
        }

        /// <summary>A mais perto do centro entre as que ainda faltam (<paramref name="soEsperadas"/>=true restringe a elas):
        /// a varredura do relatório, contada da vista onde o usuário pediu. -1 = ninguém.</summary>
        private long _ProximoDoFundo(bool soEsperadas)
        {
            if (_fundo.Count == 0) return -1;
            Func<long, bool> pronto = x => _fundo.Contains(x) && (!soEsperadas || _esperadas.Contains(x));
            int n = _ordem.Count;
            int centro;
            // With no center, or a center that is not in the current report, the search starts at
            // the top of the report.
            if (_centro < 0 || !_indice.TryGetValue(_centro, out centro)) centro = 0;
            if (n > 0)
            {
                if (centro >= 0 && centro < n && pronto(_ordem[centro])) return _ordem[centro];
                for (int d = 1; d < n; d++)
                {
                    // At the same distance, the view after the center is checked before the view
                    // before it.
                    int a = centro + d; // vistas depois
                    int b = centro - d; // vistas antes
                    if (a < n && pronto(_ordem[a])) return _ordem[a];
                    if (b >= 0 && pronto(_ordem[b])) return _ordem[b];
                    // Both ends are past the list, so larger distances cannot find anything.
                    if (a >= n && b < 0) break;
                }
            }

            // Alguém que nunca entrou no relatório: ordem de chegada.
            foreach (long id in _fundo)
            {
                // Pending views that are not in the report come last, in the set's enumeration
                // order.
                if (pronto(id)) return id;
            }

            return -1;
        }
    }
}
