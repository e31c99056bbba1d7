using System;
using System.Threading;
using System.Windows.Threading;

namespace Artemis.FrontEnd.Familias
{
    /// <summary>
    /// A thread de interface própria dos círculos de carregando: o que roda nela continua girando
    /// enquanto o Revit prende a thread da janela (o círculo entra na árvore por um HostVisual).
    /// </summary>
    internal sealed class FioDoCirculo
    {
        private Thread _thread;
        private volatile Dispatcher _disp;

        internal Dispatcher Dispatcher { get { return _disp; } }

        internal bool Vivo { get { return _disp != null && !_disp.HasShutdownStarted && _thread.IsAlive; } }

        /// <summary>Sobe a thread e espera o dispatcher dela até o teto; nulo (com o motivo) se não ficou pronta.</summary>
        internal static FioDoCirculo Criar(int tetoMs, Action<string> diario, out string por)
        {
            por = null;
            var fio = new FioDoCirculo();
            var pronto = new ManualResetEventSlim(false);
            try
            {
                fio._thread = new Thread(() =>
                {
                    fio._disp = Dispatcher.CurrentDispatcher;
                    pronto.Set();
                    Dispatcher.Run();
                });
                fio._thread.SetApartmentState(ApartmentState.STA);
                fio._thread.IsBackground = true;
                fio._thread.Name = "RaltaTix previa - circulo";
                fio._thread.Start();
            }
            catch (Exception ex)
            {
                por = ex.GetType().Name + ": " + ex.Message;
                return null;
            }
            if (!pronto.Wait(tetoMs))
            {
                por = "a thread do circulo nao ficou pronta em " + tetoMs + " ms";
                if (diario != null) diario("previa: " + por);
                return null;
            }
            return fio;
        }

        internal void Encerrar()
        {
            try { if (_disp != null) _disp.BeginInvokeShutdown(DispatcherPriority.Normal); }
            catch { }
        }
    }
}
