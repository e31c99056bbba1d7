using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Artemis.Exportar.IFCColorido;

namespace Artemis.Exportar.Sketchfab
{
    /// <summary>
    /// Ponte entre a thread de trabalho e a thread dona do documento do Revit: a thread de
    /// trabalho pede chamadas ao Revit API (Pedir&lt;T&gt;) e a thread principal as executa
    /// enquanto espera (Servir), entregando também os logs enfileirados.
    /// </summary>
    internal sealed class BombaRevit : IDisposable
    {
        private readonly Action<string> _onLog;
        /// <summary>
        /// Actions added by Pedir are run only on the thread that calls Servir or Encerrar.
        /// </summary>
        private readonly BlockingCollection<Action> _fila = new BlockingCollection<Action>();
        private readonly ConcurrentQueue<string> _logs = new ConcurrentQueue<string>();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public BombaRevit(Action<string> onLog) { _onLog = onLog ?? (_ => { }); }

        public CancellationToken Token { get { return _cts.Token; } }
        public void Log(string s) { _logs.Enqueue(s); }

        /// <summary>[thread de trabalho] entrega o trabalho à thread principal e espera.</summary>
        public T Pedir<T>(Func<T> f)
        {
            // The result and error are captured by the queued closure. The Wait below, released by
            // pronto.Set, makes them visible to this thread.
            T r = default(T);
            Exception erro = null;
            var pronto = new ManualResetEventSlim();
            _fila.Add(() =>
            {
                // Cancellation is checked before running f, so a request still queued after
                // cancellation fails instead of touching the model.
                try { _cts.Token.ThrowIfCancellationRequested(); r = f(); }
                catch (Exception ex) { erro = ex; }
                finally { pronto.Set(); }
            });
            // If cancellation comes while waiting, this throws OperationCanceledException. The
            // queued action may still run later on the main thread.
            pronto.Wait(_cts.Token);
            // This rethrows the original exception with its stack trace, as if f had thrown on
            // this thread.
            if (erro != null) ExceptionDispatchInfo.Capture(erro).Throw();
            return r;
        }

        /// <summary>[thread principal] até t concluir: atende pedidos da fila, entrega
        /// logs, repassa o pedido de cancelamento e chama bombear a cada volta.</summary>
        public void Servir(Task t, Action bombear)
        {
            // The loop keeps going after the task finishes until the queue is empty, so no request
            // is left unserved.
            while (!t.IsCompleted || _fila.Count > 0)
            {
                // The 40 ms take timeout means logs, cancellation checks and bombear still run at
                // least that often while the queue is idle.
                if (_fila.TryTake(out var a, 40)) a();
                string l;
                while (_logs.TryDequeue(out l)) _Entregar(l);
                // The static CancelamentoExport.Pedido flag is turned into a token cancel once.
                // After that, Pedir calls fail fast.
                if (!_cts.IsCancellationRequested && CancelamentoExport.Pedido) _cts.Cancel();
                // Exceptions from bombear are ignored, so the loop always keeps serving.
                if (bombear != null) { try { bombear(); } catch { } }
            }
            string ultimo;
            while (_logs.TryDequeue(out ultimo)) _Entregar(ultimo);
        }
        private void _Entregar(string s) { try { _onLog(s); } catch { } }

        /// <summary>[thread principal] encerramento forçado: cancela, atende os pedidos
        /// restantes por até 30 s e espera mais um pouco pelo trabalho.</summary>
        public void Encerrar(Task t)
        {
            if (t == null || t.IsCompleted) return;
            try { _cts.Cancel(); } catch { }
            // Pending requests are still executed while waiting, so a worker blocked in Pedir can
            // see the cancel and finish. The wait gives up after 30 seconds.
            var limite = DateTime.UtcNow.AddSeconds(30);
            while (!t.IsCompleted && DateTime.UtcNow < limite)
            {
                if (_fila.TryTake(out var a, 40)) a();
            }
            // The extra one-second wait also swallows the task's own exception.
            try { t.Wait(1000); } catch { }
        }

        public void Dispose() { _cts.Dispose(); _fila.Dispose(); }
    }
}
