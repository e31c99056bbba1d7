using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    // Cada chave vira uma vaga que threads de fundo calculam. Se o operador chega
    // antes que o fundo comece, toma a vaga e calcula ele mesmo.
    public sealed class VagaDeCalculo<T> where T : class
    {
        /// <summary>
        /// Estado only moves by CompareExchange: NA_FILA goes to RODANDO (a background thread) or
        /// to TOMADO (the operator, or Limpar). Whoever moves it first owns the item.
        /// </summary>
        const int NA_FILA = 0, RODANDO = 1, PRONTO = 2, TOMADO = 3;

        public sealed class Busca
        {
            public T Valor;
            public double EsperaS;
            public double CalculoS;
            public string Erro;          // se a tarefa chutou
            public string Rotulo;
            public string Como = "";     // "pronto" / "esperou" / "na hora (sem vaga)" / etc
        }

        sealed class Item
        {
            public Func<T> Calc;
            public int Estado;           // NA_FILA/RODANDO/PRONTO/TOMADO
            public string Rotulo;
            public T DoTomador;          // o valor de quem tomou do operador, se for o caso
            public readonly TaskCompletionSource<T> Tcs =
                new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            public Task<T> Tarefa => Tcs.Task;
            public double CalculoS = -1;
        }

        readonly int _simultaneas;
        readonly bool _prioridadeBaixa;
        readonly object _trava = new object();
        readonly Dictionary<string, Item> _itens =
            new Dictionary<string, Item>(StringComparer.Ordinal);
        readonly BlockingCollection<Item> _fila = new BlockingCollection<Item>();
        int _threads;

        public int Lancadas, MesmaChave, Prontas, Esperadas, Tomadas, NaHora, Falhas;

        public VagaDeCalculo(int simultaneas = 1, bool prioridadeBaixa = true)
        {
            _simultaneas = Math.Max(1, simultaneas);
            _prioridadeBaixa = prioridadeBaixa;
        }

        /// <summary>
        /// The CAS loop starts at most _simultaneas threads even under races; a thread that loses
        /// the CAS retries, and none is started twice. The threads never exit, because _fila is
        /// never completed.
        /// </summary>
        void GarantirThreads()
        {
            while (true)
            {
                int atual = Volatile.Read(ref _threads);
                if (atual >= _simultaneas) return;
                if (Interlocked.CompareExchange(ref _threads, atual + 1, atual) != atual) continue;
                var t = new Thread(Trabalhar)
                {
                    IsBackground = true,
                    Name = "RaltaTix vaga das cotas " + (atual + 1)
                };
                if (_prioridadeBaixa)
                {
                    // Setting the priority can fail on some platforms; the thread runs at normal
                    // priority then.
                    try { t.Priority = ThreadPriority.BelowNormal; } catch { }
                }
                t.Start();
            }
        }

        void Trabalhar()
        {
            foreach (var item in _fila.GetConsumingEnumerable())
            {
                // O operador tomou esta tarefa antes de eu começar, nao calculo de novo
                if (Interlocked.CompareExchange(ref item.Estado, RODANDO, NA_FILA) != NA_FILA)
                { item.Tcs.TrySetResult(default); continue; }
                var cron = Stopwatch.StartNew();
                try { item.Tcs.TrySetResult(item.Calc()); }
                catch (Exception ex) { item.Tcs.TrySetException(ex); }
                finally
                {
                    item.CalculoS = cron.Elapsed.TotalSeconds;
                    Interlocked.Exchange(ref item.Estado, PRONTO);
                    // The closure is released only after the result is set, so the faces it
                    // captured can be collected while the item stays in the map.
                    item.Calc = null;   // solta as faces que a lambda fecha
                }
            }
        }

        public bool Tem(string chave) { lock (_trava) return _itens.ContainsKey(chave); }

        public bool Terminou(string chave)
        {
            lock (_trava) return _itens.TryGetValue(chave, out var it) && it.Tarefa.IsCompleted;
        }

        // Lanca um calculo para a vaga; a mesma chave nunca e calculada duas vezes
        public bool Lancar(string chave, Func<T> calc, string rotulo = null)
        {
            if (chave == null || calc == null) return false;
            lock (_trava)
            {
                if (_itens.ContainsKey(chave)) { MesmaChave++; return false; }
                var item = new Item { Rotulo = rotulo, Calc = calc };
                _itens[chave] = item;
                Lancadas++;
                GarantirThreads();
                _fila.Add(item);
                return true;
            }
        }

        // Pega o resultado; se a tarefa nao ficar pronta, calcula na hora.
        public Busca Buscar(string chave, Func<T> calcNaHora, int tetoEsperaMs = -1,
                            Func<Task, int, bool> esperar = null)
        {
            var b = new Busca();
            // Computes on the operator's thread; exceptions from calcNaHora reach the caller of
            // Buscar.
            T NaHoraAgora(string como)
            {
                b.Como = como;
                var cron = Stopwatch.StartNew();
                try { return calcNaHora(); } finally { b.CalculoS = cron.Elapsed.TotalSeconds; }
            }

            Item item = null;
            if (chave != null) lock (_trava) _itens.TryGetValue(chave, out item);

            if (item == null)
            {
                lock (_trava) NaHora++;
                b.Valor = NaHoraAgora("na hora (sem vaga)");
                return b;
            }

            b.Rotulo = item.Rotulo;

            // Disparo unico: quem troca o estado primeiro e o dono da vaga e o unico que a calcula.
            if (Interlocked.CompareExchange(ref item.Estado, TOMADO, NA_FILA) == NA_FILA)
            {
                lock (_trava) Tomadas++;
                b.Valor = NaHoraAgora("tomou (estava na fila)");
                item.DoTomador = b.Valor;
                return b;
            }

            // Ja teve dono: serve o valor de quem tomou a vaga.
            if (item.DoTomador != null)
            {
                lock (_trava) Prontas++;
                b.Valor = item.DoTomador; b.Como = "pronto (tomado antes)";
                return b;
            }

            var cronEspera = Stopwatch.StartNew();
            bool terminou;
            if (item.Tarefa.IsCompleted) terminou = true;
            else
            {
                try
                {
                    terminou = esperar != null
                        ? esperar(item.Tarefa, tetoEsperaMs)
                        : item.Tarefa.Wait(tetoEsperaMs);
                }
                catch { terminou = true; }
            }
            b.EsperaS = cronEspera.Elapsed.TotalSeconds;

            if (!terminou)
            {
                // A espera venceu o teto; calcula na hora em vez de ficar sem cota.
                lock (_trava) Falhas++;
                // The default teto -1 waits with no limit (Task.Wait), so this branch only fires
                // when a finite limit is given.
                b.Valor = NaHoraAgora("espera venceu (" + (tetoEsperaMs / 1000) + " s)");
                return b;
            }
            if (item.Tarefa.IsFaulted || item.Tarefa.IsCanceled)
            {
                lock (_trava) Falhas++;
                b.Erro = item.Tarefa.Exception?.GetBaseException().Message ?? "cancelada";
                b.Valor = NaHoraAgora("vaga falhou");
                return b;
            }
            b.Valor = item.Tarefa.Result;
            b.CalculoS = item.CalculoS;
            // Under 5 ms of waiting counts as ready on arrival.
            lock (_trava) { if (b.EsperaS < 0.005) Prontas++; else Esperadas++; }
            b.Como = b.EsperaS < 0.005 ? "pronto" : "esperou";
            // A null result means the item was taken or cleared while it waited; the value is
            // computed again here.
            if (b.Valor == null) b.Valor = NaHoraAgora("vaga sem resultado");
            return b;
        }

        public void Limpar()
        {
            lock (_trava)
            {
                // As threads pulam estes itens e os completam sem valor.
                foreach (var it in _itens.Values)
                    Interlocked.CompareExchange(ref it.Estado, TOMADO, NA_FILA);
                _itens.Clear();
                Lancadas = MesmaChave = Prontas = Esperadas = Tomadas = NaHora = Falhas = 0;
            }
        }

        public string Resumo()
        {
            lock (_trava) return "lancadas " + Lancadas + " (mesma entrada " + MesmaChave + ") | prontas " + Prontas
                + " | esperadas " + Esperadas + " | tomadas da fila " + Tomadas
                + " | sem vaga " + NaHora + " | falhas " + Falhas;
        }
    }
}
