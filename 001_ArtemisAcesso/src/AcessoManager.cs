using System;
using System.Collections.Generic;

using Autodesk.Revit.UI;

namespace Artemis.Acesso
{
    /// <summary>
    /// Bloqueia botões conforme o pacote que o plano libera. Usuário sem o pacote
    /// vê o botão aparecer desabilitado; com o pacote fica ativo.
    ///
    /// Uso (no Application.OnStartup):
    ///
    ///   AcessoManager.Registrar(botaoVincularDados, "Acesso");
    ///   AcessoManager.Registrar(botaoUnionCalculate,       "Data");
    ///   AcessoManager.Atualizar();   // aplica estado inicial
    ///
    /// Quando o usuário faz login, sessão muda e o Manager reaplica sozinho.
    /// </summary>
    public static class AcessoManager
    {
        /// <summary>
        /// Each entry pairs a ribbon item with its package name; a null or empty package means the
        /// button only requires login. Duplicates are allowed and are re-applied each time.
        /// </summary>
        private static readonly List<(RibbonItem botao, string pacote)> _registros
            = new List<(RibbonItem, string)>();

        private static bool _inscrito;

        public static void Registrar(RibbonItem botao, string pacote = null)
        {
            if (botao == null) return;
            _registros.Add((botao, pacote));
            _EnsureSubscribed();
            // Applies the state immediately, so a button registered after login is not left in its
            // default enabled state.
            _AplicarEstado(botao, pacote);
        }

        public static void RegistrarTodos(IList<RibbonItem> botoes, string pacote = null)
        {
            if (botoes == null) return;
            foreach (var b in botoes) Registrar(b, pacote);
        }

        public static void Desregistrar(RibbonItem botao)
        {
            // Matches by reference, so every entry for that same item is removed, including
            // duplicates.
            _registros.RemoveAll(r => ReferenceEquals(r.botao, botao));
        }

        public static bool EhPlanoDev()
        {
            var plano = Sessao.Dados?.Plano ?? "";
            // "Dev" em qualquer posição (ex: "Dev (Teste mensal)")
            return plano.IndexOf("dev", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static void Atualizar()
        {
            foreach (var (botao, pacote) in _registros)
                _AplicarEstado(botao, pacote);
        }

        private static void _EnsureSubscribed()
        {
            if (_inscrito) return;
            // Set before subscribing, so the handlers are attached once per process no matter how
            // many buttons register.
            _inscrito = true;
            Sessao.SessaoMudou += Atualizar;
            // Mudança de disponibilidade do tempo → reavalia os botões
            // (na thread de UI, se houver executor).
            Minutagem.DisponibilidadeMudou += () =>
            {
                var exec = Minutagem.ExecutarNaUI;
                // When no UI executor is set, the refresh runs on whatever thread raised the
                // event.
                if (exec != null) exec(Atualizar);
                else Atualizar();
            };
        }

        private static void _AplicarEstado(RibbonItem botao, string pacote)
        {
            bool liberado;
            if (string.IsNullOrEmpty(pacote))
            {
                liberado = Sessao.EstaLogado;
            }
            else
            {
                // Running out of time blocks only packages that consume time and are not allowed
                // without time. Buttons that require login only are never blocked by the time
                // balance.
                liberado = Sessao.EstaLogado && Sessao.TemPacote(pacote);
                // Sem tempo, pacote que consome tempo bloqueia — EXCETO se
                // for permitido sem tempo.
                if (liberado && Minutagem.SemTempo
                    && Minutagem.ContaTempo(pacote)
                    && !Minutagem.LiberadoSemTempo(pacote))
                    liberado = false;
            }

            // A setter failure is swallowed, so that item simply keeps its previous state.
            try { botao.Enabled = liberado; }
            catch { /* alguns ItemTypes podem não suportar setter; ignora */ }
        }
    }
}
