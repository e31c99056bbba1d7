using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.CriarVistas;
using Artemis.FrontEnd.Shared;

namespace CriarVistas
{
    /// <summary>
    /// Estado do Criar Vistas guardado quando a janela é suspensa (Editar Modelo, ajuste ao vivo):
    /// a rodada seguinte do comando reabre a janela com ele, em vez de remontar do zero.
    /// </summary>
    public sealed class SessaoSuspensaCV
    {
        public List<ElementId> VistasAcumuladas { get; set; }
        public List<string> CriadasTotal { get; set; }
        public List<string> ErrosTotal { get; set; }
        public List<AreaPrincipal> AreasSnap { get; set; }
        public Dictionary<string, Dictionary<string, bool>> ChecksArea { get; set; }
        public Dictionary<string, Dictionary<string, bool>> ChecksSub { get; set; }
        public Dictionary<string, Dictionary<string, bool>> ChecksDet { get; set; }
        public Dictionary<long, MainWindowCV.EstadoPorNivel> EstadosNivel { get; set; }
        public Dictionary<long, HierarquiaVista> HierVistas { get; set; }
        public HashSet<long> RiscadasSemOrigem { get; set; }
        public SessaoDivergencia Divergencia { get; set; }
        public DesfazerPadraoNomeCV DesfazerPadrao { get; set; }
        public Dictionary<string, int> FotoEscalas { get; set; }
        public PedidoRetomada Pedido { get; set; }
        public PedidoAjusteAoVivo Ajuste { get; set; }
        /// <summary>Seção em que a janela reabre; null abre a Configuração.</summary>
        public string SecaoRetorno { get; set; }
        public ExternalCommandData CommandData { get; set; }
        public Document Doc { get; set; }
    }

    /// <summary>
    /// Sessão suspensa do Criar Vistas. O comando termina e o usuário edita o modelo livremente;
    /// o balão "Voltar ao Criar Vistas" (ou o fim do ajuste ao vivo) retoma a sessão num
    /// ExternalEvent, criado em <see cref="Preparar"/> ainda dentro do comando.
    /// </summary>
    public static class RetomadaCV
    {
        private sealed class Handler : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {
                try { RetomadaCV.RetomarAgora(app); }
                catch (Exception ex) { try { DiagVistas.Erro("RetomadaCV.Handler", ex); } catch { } }
            }
            public string GetName() => "RaltaTix Criar Vistas — retomada";
        }

        private static Handler _handler;
        private static ExternalEvent _evento;
        private static Action<UIApplication> _retomar;
        private static BalaoDica _balao;

        /// <summary>A sessão suspensa, ou null sem nenhuma.</summary>
        public static SessaoSuspensaCV Sessao { get; private set; }

        /// <summary>Cria o ExternalEvent durante a abertura, ainda dentro do contexto do comando.</summary>
        public static void Preparar()
        {
            if (_evento != null) return;
            _handler = new Handler();
            _evento = ExternalEvent.Create(_handler);
        }

        /// <summary>Guarda a sessão e o que a retoma, sem balão (o ajuste ao vivo tem a paleta dele).</summary>
        public static void GuardarSessao(SessaoSuspensaCV sessao, Action<UIApplication> retomar)
        {
            Sessao = sessao; _retomar = retomar;
        }

        /// <summary>Suspende pelo Editar Modelo: o balão da escolha dá lugar ao de retomada.</summary>
        public static void Suspender(SessaoSuspensaCV sessao, BalaoDica balao, Action<UIApplication> retomar)
        {
            Preparar();
            GuardarSessao(sessao, retomar);
            if (balao != null) balao.Dispose();
            _FecharBalao();
            _balao = BalaoDica.Mostrar("Editando o modelo",
                "O Criar Vistas está em espera. Edite o modelo e, ao terminar, volte para continuar de onde parou.",
                "Voltar ao Criar Vistas", () => { if (_evento != null) _evento.Raise(); });
            DiagVistas.Log("RetomadaCV: sessao suspensa (" + sessao?.Pedido + ")");
        }

        /// <summary>Esquece a sessão suspensa (o motivo vai para o diário).</summary>
        public static void Descartar(string motivo)
        {
            DiagVistas.Log("RetomadaCV: sessao descartada: " + motivo);
            Sessao = null; _retomar = null;
            _FecharBalao();
        }

        /// <summary>Retoma a sessão suspensa no contexto de API dado; sem sessão, nada faz.</summary>
        public static void RetomarAgora(UIApplication app)
        {
            Action<UIApplication> r = _retomar;
            Sessao = null; _retomar = null;
            _FecharBalao();
            if (r != null) r(app);
        }

        private static void _FecharBalao()
        {
            if (_balao != null) { _balao.Dispose(); _balao = null; }
        }
    }
}
