using System;
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Progresso da vista por etapas: a lista planejada (Planejar), a etapa aberta (IniciarEtapa),
    /// o avanco dentro dela (Interna, 0..1) e as concluidas. Quem assina recebe a fracao da vista
    /// inteira e o texto; o cancelamento assinado e conferido a cada avanco interno.
    /// </summary>
    public static class ProgressoEtapasVista
    {
        private static readonly object _lk = new object();
        private static List<string> _plano = new List<string>();
        private static readonly HashSet<string> _concluidas = new HashSet<string>(StringComparer.Ordinal);
        private static string _aberta;
        private static double _interna;
        private static Action<double, string, bool> _aoMudar;
        private static Func<bool> _cancelada;

        public static IList<string> Plano { get { lock (_lk) return _plano.ToArray(); } }
        public static int EtapasPlanejadas { get { lock (_lk) return _plano.Count; } }
        public static int EtapasConcluidas { get { lock (_lk) return _concluidas.Count; } }
        public static string TextoAtual { get; private set; } = "";

        /// <summary>O cancelamento assinado ja foi pedido.</summary>
        public static bool Cancelada { get { Func<bool> c = _cancelada; try { return c != null && c(); } catch { return false; } } }

        /// <summary>Concluidas mais a parte feita da aberta, sobre as planejadas (0 sem plano).</summary>
        public static double FracaoAtual
        {
            get
            {
                lock (_lk)
                {
                    if (_plano.Count == 0) return 0;
                    double f = _concluidas.Count + (_aberta != null && !_concluidas.Contains(_aberta) ? _interna : 0);
                    return Math.Max(0, Math.Min(1, f / _plano.Count));
                }
            }
        }

        public static void Assinar(Action<double, string, bool> aoMudar, Func<bool> cancelada)
        {
            _aoMudar = aoMudar;
            _cancelada = cancelada;
        }

        public static void Encerrar()
        {
            _aoMudar = null;
            _cancelada = null;
            IniciarVista();
        }

        public static void IniciarVista()
        {
            lock (_lk) { _plano = new List<string>(); _concluidas.Clear(); _aberta = null; _interna = 0; }
            TextoAtual = "";
        }

        public static void Planejar(List<string> etapas)
        {
            IniciarVista();
            lock (_lk) _plano = new List<string>(etapas ?? new List<string>());
            _Enviar(false);
        }

        public static void IniciarEtapa(string nome)
        {
            lock (_lk) { _aberta = nome; _interna = 0; }
            TextoAtual = nome ?? "";
            _Enviar(true);
        }

        public static void ConcluirEtapa(string nome)
        {
            lock (_lk) { if (nome != null) _concluidas.Add(nome); if (_aberta == nome) { _aberta = null; _interna = 0; } }
            _Enviar(false);
        }

        /// <summary>Avanco dentro da etapa aberta, informado pelo motor.</summary>
        public static void Interna(double fracao, string texto, bool semPrevisao)
        {
            CancelamentoRapido.AbortarSeCancelado();
            lock (_lk) _interna = Math.Max(0, Math.Min(1, fracao));
            if (!string.IsNullOrEmpty(texto)) TextoAtual = texto;
            _Enviar(semPrevisao);
        }

        private static void _Enviar(bool semPrevisao)
        {
            Action<double, string, bool> a = _aoMudar;
            try { if (a != null) a(FracaoAtual, TextoAtual, semPrevisao); } catch { }
        }
    }
}
