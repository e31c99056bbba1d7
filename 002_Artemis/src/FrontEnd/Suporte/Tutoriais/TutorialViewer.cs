using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace Artemis.FrontEnd.Suporte.Tutoriais {

    /// <summary>Ponto de entrada para qualquer outro módulo abrir um tutorial.</summary>
    public static class TutorialViewer {

        /// <summary>O que ficou marcado para o suporte abrir como continuação: a central.
        /// Nulo quando o usuário fechou pelo X ou sem levar a lugar nenhum.</summary>
        public static string CentralPedida { get; private set; }

        /// <summary>Abre um tutorial pelo suporte.</summary>
        public static FimDoTutorial Abrir(Window dono, TutoriaisDados dados, string tutId, string capId = null, int passoIndice = -1) {
            // Opened from support, nothing is skipped.
            return _Abrir(dono, dados, tutId, capId, passoIndice, OrigemTutorial.Suporte, false);
        }

        private static List<ViewerJanela> _janelasTeste;
        private static object _fimTeste;
        /// <summary>Último pedido que chegou ao Abrir.</summary>
        public static string UltimaChamada { get; private set; }
        private static string _pedidaTeste;

        private static readonly List<string> _registros = new List<string>();
        /// <summary>
        /// This returns a copy, so callers can enumerate it while other threads keep registering.
        /// </summary>
        public static IList<string> Registros { get { lock (_registros) return _registros.ToArray(); } }
        internal static void Registrar(string s) {
            lock (_registros) {
                // Only the last 50 entries are kept.
                _registros.Add(DateTime.Now.ToString("HH:mm:ss") + " " + s);
                while (_registros.Count > 50) _registros.RemoveAt(0);
            }
        }

        /// <summary>Abre o tutorial com a origem e o ponto de partida pedidos.</summary>
        private static FimDoTutorial _Abrir(Window dono, TutoriaisDados dados, string tutId,
            string capId, int passoIndice, OrigemTutorial origem, bool pularFaixa) {
            // This is cleared first, so a failed open never leaves the value from a previous
            // tutorial.
            CentralPedida = null;
            UltimaChamada = tutId + "|" + capId + "|" + passoIndice + "|" + origem + "|" + pularFaixa;
            ViewerJanela janela = null;
            try {
                if (dados == null) dados = TutoriaisDados.Carregar();
                Rect area = ViewerMonitor.AreaUtilDip(dono);
                // The window takes its size from the work area, and the centring below depends on
                // that Width and Height.
                janela = new ViewerJanela(dados, area.Size);
                janela.Origem = origem;
                janela.Iniciar(tutId, capId, passoIndice, pularFaixa);
                // When the test list is set, the window is never shown, and the result is
                // _fimTeste or the default value.
                if (_janelasTeste != null) { _janelasTeste.Add(janela); CentralPedida = _pedidaTeste; return _fimTeste is FimDoTutorial ? (FimDoTutorial)_fimTeste : default(FimDoTutorial); }
                Shared.DonoRevit.Garantir(janela, dono);
                janela.WindowStartupLocation = WindowStartupLocation.Manual;
                // For example, a work area at Left 0 with Width 1920 and a window 1200 wide gives
                // Left 360.
                janela.Left = area.Left + (area.Width - janela.Width) / 2;
                janela.Top = area.Top + (area.Height - janela.Height) / 2;
                try {
                    var hwndJanela = new WindowInteropHelper(janela);
                    // The process main window is used only when neither a WPF owner nor a Win32
                    // owner was set by Garantir.
                    if (janela.Owner == null && hwndJanela.Owner == IntPtr.Zero) {
                        // Sem dono, o tutorial passa a pertencer à janela principal do processo.
                        hwndJanela.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                    }
                } catch { }
                janela.ShowDialog();
                // ShowDialog blocks until the window closes, so this reads what the user chose at
                // the end.
                CentralPedida = janela.CentralPedida;
                return janela.Resultado;
            } catch (Exception e) {
                // O erro fica registrado e a janela, se ficou aberta, é fechada.
                Registrar("Abrir(" + tutId + ", " + origem + "): " + e.GetType().Name + ": " + e.Message);
                try { if (janela != null && janela.IsVisible) janela.Close(); } catch { }
                // Any failure counts as the user closing the window.
                return FimDoTutorial.Fechou;
            }
        }

        /// <summary>Abertura pelo botão da faixa de opções.</summary>
        public static FimDoTutorial Abrir(Window dono, TutoriaisDados dados, string tutId, OrigemTutorial origem, bool pularFaixa) {
            // This always starts from the beginning of the tutorial, with no chapter or step.
            return _Abrir(dono, dados, tutId, null, -1, origem, pularFaixa);
        }
    }
}
