using System;
using System.Collections.Generic;

namespace Artemis.FrontEnd.Suporte.Tutoriais
{
    // Ponto unico de oferta de tutoriais contextuais. A decisao pura esta em DeveOfertar.
    public static class OfertaTutorial
    {
        // Ultima decisao tomada (tambem gravada no log). Com _centraisTeste preenchida, as
        // Centrais sao apenas guardadas na lista em vez de abertas.
        public static string UltimaDecisao { get; private set; }
        private static List<CentralTutoriaisWindow> _centraisTeste;

        // Pergunta ao usuario se quer fazer o tutorial e segue a escolha: abrir o tutorial,
        // procurar na Central ou nada. "Nao exibir" e gravado em qualquer caso.
        public static void Ofertar(System.Windows.Window dono, string tutId)
        {
            try
            {
                var dados = _Dados();
                if (!DeveOfertar(dados, tutId))
                {
                    _Decidiu(tutId, "nao oferece (" + _Motivo(dados, tutId) + ")");
                    return;
                }
                var tut = dados.Tutoriais[tutId];
                var r = OfertaTutorialWindow.Perguntar(dono, tut,
                    TutoriaisProgresso.Oculto(tutId)) ?? new RespostaOferta();
                TutoriaisProgresso.Ocultar(tutId, r.NaoExibir);
                if (r.Escolha == EscolhaOferta.Tour)
                {
                    // Se o tutorial terminar pedindo a volta ao Suporte, abre a Central no
                    // ponto que ele pediu.
                    var fim = TutorialViewer.Abrir(dono, dados, tutId, OrigemTutorial.Comando, true);
                    var pedida = TutorialViewer.CentralPedida;
                    _Decidiu(tutId, r.ToString() + " -> " + fim.ToString()
                        + (fim == FimDoTutorial.VoltarAoSuporte ? " (" + (pedida ?? "Suporte como esta") + ")" : ""));
                    if (fim == FimDoTutorial.VoltarAoSuporte)
                        _AbrirCentral(dono, dados, pedida, false);
                }
                else if (r.Escolha == EscolhaOferta.Procurar)
                {
                    // Central no tutorial ofertado, com o cursor na pesquisa.
                    _Decidiu(tutId, r.ToString());
                    _AbrirCentral(dono, dados, tutId, true);
                }
                else _Decidiu(tutId, r.ToString());
            }
            catch (Exception ex)
            {
                _Decidiu(tutId, "falhou: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // Botao '?': abre a Central ja no tutorial daquele contexto, com o cursor na
        // pesquisa. Nunca oferece.
        public static void AbrirAjuda(System.Windows.Window dono, string tutId)
        {
            try
            {
                _Decidiu(tutId, "ajuda (?) -> Suporte");
                _AbrirCentral(dono, _Dados(), tutId, true);
            }
            catch (Exception ex)
            {
                _Decidiu(tutId, "ajuda falhou: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // Abre a Central como dialogo. `pedida`: destino para IrPara. `focoNaPesquisa`:
        // coloca o cursor na pesquisa.
        private static void _AbrirCentral(System.Windows.Window dono, TutoriaisDados dados,
                                          string pedida, bool focoNaPesquisa)
        {
            var central = new CentralTutoriaisWindow(dados);
            // IrPara e o foco so depois que a janela carregou.
            central.Loaded += (s, e) =>
            {
                try { if (!string.IsNullOrEmpty(pedida)) central.IrPara(pedida); }
                catch (Exception ex) { CentralTutoriaisWindow.Log("oferta: IrPara(" + pedida + "): " + ex.Message); }
                if (focoNaPesquisa) central.FocarPesquisa();
            };
            if (_centraisTeste != null) { _centraisTeste.Add(central); return; }
            Artemis.FrontEnd.Shared.DonoRevit.Garantir(central, dono);
            try
            {
                var iop = new System.Windows.Interop.WindowInteropHelper(central);
                if (central.Owner == null && iop.Owner == IntPtr.Zero)
                    iop.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }
            central.ShowDialog();
        }

        private static TutoriaisDados _Dados()
        {
            try { return TutoriaisDados.Carregar(false); }
            catch (Exception ex)
            {
                CentralTutoriaisWindow.Log("oferta: dados: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        private static string _Motivo(TutoriaisDados dados, string tutId)
        {
            if (dados == null) return "sem dados";
            if (string.IsNullOrEmpty(tutId)) return "sem id";
            if (tutId == "sup") return "suporte";
            if (!dados.Tutoriais.ContainsKey(tutId)) return "tutorial inexistente";
            if (dados.PassosDoFluxo(tutId, null).Count == 0) return "sem passos";
            if (TutoriaisProgresso.Feito(tutId)) return "feito";
            if (TutoriaisProgresso.Oculto(tutId)) return "oculto";
            return "?";
        }

        private static void _Decidiu(string tutId, string decisao)
        {
            UltimaDecisao = (tutId ?? "(null)") + ": " + decisao;
            CentralTutoriaisWindow.Log("oferta " + UltimaDecisao);
        }

        // Nunca oferece sem dados, sem id, para o Suporte, para tutorial inexistente ou sem
        // passos, para o que ja foi feito, nem para o que foi ocultado.
        public static bool DeveOfertar(TutoriaisDados dados, string tutId)
        {
            if (dados == null || string.IsNullOrEmpty(tutId) || tutId == "sup") return false;
            if (!dados.Tutoriais.ContainsKey(tutId)) return false;
            if (dados.PassosDoFluxo(tutId, null).Count == 0) return false;
            return !TutoriaisProgresso.Feito(tutId) && !TutoriaisProgresso.Oculto(tutId);
        }
    }

    // Resposta da janela de oferta: a escolha e o "nao exibir".
    public sealed class RespostaOferta
    {
        public bool NaoExibir;
        public EscolhaOferta Escolha = EscolhaOferta.AgoraNao;

        public RespostaOferta() { }
        public RespostaOferta(EscolhaOferta escolha, bool naoExibir) { Escolha = escolha; NaoExibir = naoExibir; }
        public override string ToString() { return Escolha.ToString() + (NaoExibir ? " + nao exibir" : ""); }
    }
}
