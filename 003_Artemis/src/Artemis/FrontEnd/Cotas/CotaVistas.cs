/*
 * Enforces the daily quotas for detailing and creating views, and shows a dialog when a quota
 * blocks the operation. Each public method first asks Minutagem whether a quota applies, then
 * reads the limit and remaining count from it. Detailing is charged up front:
 * LimiteSelecaoDetalhar caps the selection, and AutorizarDetalhar consumes the quota before the
 * work starts. Creation is charged after the fact: PrepararCriacao syncs and returns a ceiling,
 * the caller creates views, and RegistrarCriadas consumes the real count and reports the views
 * left out. All wording depends on Minutagem.CotasSempre.
 */
using System;
using System.Windows;
using Artemis.Acesso;

namespace Artemis.FrontEnd.Cotas
{
    internal static class CotaVistas
    {
        /// <summary>
        /// Null means no quota applies, so callers leave the selection uncapped; otherwise the
        /// remaining count is floored at zero, so -3 becomes 0.
        /// </summary>
        public static int? LimiteSelecaoDetalhar()
        {
            if (!Minutagem.ExigeCota("botao_detalhar_vistas")) return null;
            return Math.Max(0, Minutagem.CotaRestante("detalhar_vistas"));
        }

        public static void AvisoLimiteDetalhar(Window owner)
        {
            int limite = Minutagem.CotaLimite("detalhar_vistas");
            int rest = Math.Max(0, Minutagem.CotaRestante("detalhar_vistas"));
            // The "hoje restam" clause appears only once part of the quota is used: with limit 10
            // and rest 10 the text just ends with "."; with rest 4 it adds the remaining count.
            _AvisoPlanoPago(owner, _Regra + " detalha até " + limite + " vistas por dia"
                + (rest < limite ? " — hoje restam " + rest + "." : ".")
                + _Saida("detalhar sem limite"));
        }

        public static bool AutorizarDetalhar(int quantidade, Window owner)
        {
            // A false return means the quota was not consumed, or the user was warned, and the
            // caller must not run the detailing.
            return _Autorizar("detalhar_vistas", quantidade, owner, "detalhar", "vistas detalhadas");
        }

        public static bool PrepararCriacao(out int? teto)
        {
            teto = null;
            if (!Minutagem.ExigeCota("botao_criar_vistas")) return true;
            // The wait cursor is reset in finally, so it is cleared even if the sync throws.
            Mouse_Espera(true);
            bool ok;
            try { ok = Minutagem.SincronizarAgora(); }
            finally { Mouse_Espera(false); }
            // A failed sync blocks creation instead of letting it run without a cap.
            if (!ok)
            {
                _Mensagem(null, _TextoSemConexao("vistas criadas"), MessageBoxImage.Warning);
                return false;
            }
            // The requirement is checked again after the sync, so a synchronized state that lifts
            // it lets creation proceed with a null ceiling.
            if (!Minutagem.ExigeCota("botao_criar_vistas")) return true;
            int rest = Minutagem.CotaRestante("criar_vistas");
            if (rest <= 0)
            {
                int limite = Minutagem.CotaLimite("criar_vistas");
                _AvisoPlanoPago(null, _Regra + " cria até " + limite
                    + " vistas por dia. A cota de hoje acabou."
                    + _Saida("continuar sem limite"));
                return false;
            }
            // The ceiling is the largest number of views the caller may create; true with a null
            // ceiling means no cap.
            teto = rest;
            return true;
        }

        /// <summary>
        /// Called after creation with the number created and the number not created (deFora); the
        /// quota is consumed here, not in PrepararCriacao.
        /// </summary>
        public static void RegistrarCriadas(int criadas, int deFora)
        {
            if (criadas > 0)
            {
                int rest;
                Minutagem.ResultadoCota rc = Minutagem.ConsumirCota("criar_vistas", criadas, out rest);
                // The consume result is only logged, and logging errors are swallowed so the
                // bookkeeping never interrupts the caller.
                try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [minutagem] cota criar_vistas: " + criadas + " vista(s) -> " + rc); }
                catch { }
            }
            if (deFora > 0)
            {
                int limite = Minutagem.CotaLimite("criar_vistas");
                // Singular or plural depends on deFora: 1 gives "vista não foi criada", 2 or more
                // gives "vistas não foram criadas".
                _AvisoPlanoPago(null, _Regra + " cria até " + limite
                    + " vistas por dia. A cota de hoje acabou e " + deFora
                    + (deFora == 1 ? " vista não foi criada." : " vistas não foram criadas.")
                    + _Saida("criar o restante"));
            }
        }

        /// <summary>
        /// Order of steps: return true when no quota applies or the quantity is zero or less,
        /// pre-check the local remaining count, then consume and map the result. With limit 20,
        /// rest 5 and quantidade 8, it warns without calling ConsumirCota.
        /// </summary>
        private static bool _Autorizar(string tipo, int quantidade, Window owner, string verbo, string rotulo, Action<bool> aoComSaldo = null)
        {
            // Any type other than "criar_vistas" is checked against the detail button key.
            if (!Minutagem.ExigeCota(tipo == "criar_vistas" ? "botao_criar_vistas" : "botao_detalhar_vistas") || quantidade <= 0) return true;
            int limite = Minutagem.CotaLimite(tipo);
            int rest = Minutagem.CotaRestante(tipo);
            if (quantidade > rest)
            {
                _AvisoPlanoPago(owner, _TextoInsuficiente(verbo, quantidade, limite, rest));
                return false;
            }
            Mouse_Espera(true);
            Minutagem.ResultadoCota rc;
            int restante;
            try { rc = Minutagem.ConsumirCota(tipo, quantidade, out restante); }
            finally { Mouse_Espera(false); }
            switch (rc)
            {
                case Minutagem.ResultadoCota.Autorizada:
                    return true;
                // ComSaldo also authorizes, and the optional callback is told true.
                case Minutagem.ResultadoCota.ComSaldo:
                    if (aoComSaldo != null) aoComSaldo(true);
                    return true;
                case Minutagem.ResultadoCota.Insuficiente:
                    // The text uses the remaining count returned by the consume call, which can
                    // differ from the earlier pre-check value.
                    _AvisoPlanoPago(owner, _TextoInsuficiente(verbo, quantidade, limite, restante));
                    return false;
                case Minutagem.ResultadoCota.SemConexao:
                    _Mensagem(owner, _TextoSemConexao(rotulo), MessageBoxImage.Warning);
                    return false;
                default:
                    _Mensagem(owner, "Não foi possível liberar esta operação para a sua assinatura.\n\nAbra o Meu Plano para conferir a situação do seu plano.", MessageBoxImage.Warning);
                    return false;
            }
        }

        private static string _TextoInsuficiente(string verbo, int qtd, int limite, int rest)
        {
            // A negative remaining count is shown as 0.
            return _Regra + " permite " + verbo + " até " + limite
                + " vistas por dia — hoje restam " + Math.Max(0, rest)
                + " e esta operação usaria " + qtd + "."
                + _Saida("continuar sem limite");
        }

        /// <summary>
        /// CotasSempre chooses the wording: either the quota always applies on Free, or it applies
        /// only when there is no usage time.
        /// </summary>
        private static string _Regra { get { return Minutagem.CotasSempre ? "O seu plano é Free e" : "O seu plano é Free e, sem tempo de uso,"; } }
        private static string _Saida(string acao) { return Minutagem.CotasSempre ? "\n\nPara " + acao + ", assine um plano pago." : "\n\nPara " + acao + ", ganhe horas ou assine um plano pago."; }
        private static string _TextoSemConexao(string rotulo) { return (Minutagem.CotasSempre ? "No plano Free, as " : "Sem tempo de uso, as ") + rotulo + " por dia dependem da conexão com o RaltaTix.\n\nVerifique sua internet e tente novamente."; }

        /// <summary>
        /// With CotasSempre the dialog has two buttons and offers only subscribing. Otherwise it
        /// has three: Yes opens earning hours, No opens subscribing, and Cancel does nothing.
        /// </summary>
        private static void _AvisoPlanoPago(Window owner, string texto)
        {
            if (Minutagem.CotasSempre)
            {
                if (FrontEnd.Shared.DialogoAviso.Mostrar(_Dono(owner), texto, "Plano Free", System.Windows.MessageBoxButton.YesNo, FrontEnd.Shared.TipoAviso.Info, new FrontEnd.Shared.OpcoesAviso { RotuloSim = "Assinar", RotuloNao = "Agora não" }) == MessageBoxResult.Yes)
                {
                    Minutagem.AbrirAssinarAsync();
                }
                return;
            }
            MessageBoxResult r = FrontEnd.Shared.DialogoAviso.SimNaoCancelar(_Dono(owner), texto, "Plano Free", FrontEnd.Shared.TipoAviso.Info, new FrontEnd.Shared.OpcoesAviso { RotuloSim = "Ganhar horas", RotuloNao = "Assinar", RotuloCancelar = "Agora não" });
            if (r == MessageBoxResult.Yes) Minutagem.AbrirGanharHorasAsync();
            else if (r == MessageBoxResult.No) Minutagem.AbrirAssinarAsync();
        }

        private static void _Mensagem(Window owner, string texto, MessageBoxImage icone)
        {
            FrontEnd.Shared.DialogoAviso.Alerta(_Dono(owner), texto, "Atenção");
        }

        private static Window _Dono(Window owner)
        {
            // A hidden owner is replaced by null, so the dialog is not parented to an invisible
            // window.
            return owner != null && owner.IsVisible ? owner : null;
        }

        private static void Mouse_Espera(bool sim)
        {
            // Null restores the default cursor, and failures to set it are ignored.
            try { System.Windows.Input.Mouse.OverrideCursor = sim ? System.Windows.Input.Cursors.Wait : null; }
            catch { }
        }
    }
}
