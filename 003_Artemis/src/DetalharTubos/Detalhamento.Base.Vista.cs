using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DetalharTubos
{
    // Perguntas sobre a vista e o tubo que os passos do motor fazem, e o universo que a
    // negociacao recebe de cada tubo planejado pelo leque.
    public partial class Detalhamento
    {
        // a caixa de corte ligada esconde a tag de prova que cair fora dela
        private bool CaixaDeCorteImpedeMedir()
        {
            try { return _view != null && _view.CropBoxActive; }
            catch { return false; }
        }

        // a direita e o alto da vista seguem os eixos X/Y do modelo (planta sem giro)
        private bool VistaNosEixosDoModeloTubo()
        {
            if (_right == null || _up == null) return true;
            const double tol = 1e-6;
            bool direita = Math.Abs(Math.Abs(_right.X) - 1) < tol || Math.Abs(Math.Abs(_right.Y) - 1) < tol;
            bool alto = Math.Abs(Math.Abs(_up.X) - 1) < tol || Math.Abs(Math.Abs(_up.Y) - 1) < tol || Math.Abs(Math.Abs(_up.Z) - 1) < tol;
            return direita && alto;
        }

        private bool ClasseInclinacaoLigadaTubo() { return LerBoolCfgTubo("dv_tubo_medida_classe_inclinacao", true); }

        private bool LequeNaVagaLigadoTubo() { return LerBoolCfgTubo("tubo_leque_na_vaga", false); }

        // LUVA-2410: desnivel abaixo de 1 mm num tubo sem inclinacao gravada e ruido, se a chave deixa
        private bool MicroDesnivelSemInclinacaoLuva2410(Element pipe)
        {
            if (!TUBO_FLUXO_Z_INCLINACAO || pipe == null) return false;
            try
            {
                Parameter p = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_SLOPE);
                return p == null || !p.HasValue || Math.Abs(p.AsDouble()) < 1e-12;
            }
            catch { return false; }
        }

        // o ponto de montante que a rede de fluxo achou para o tubo (null fora da rede)
        private XYZ MontanteDoTuboPelaRede(Element pipe)
        {
            if (_fluxoMontante == null) CarregarFluxoRedeTubo();
            return pipe != null && _fluxoMontante.TryGetValue(ElementIdCompat.ValorId(pipe.Id), out XYZ m) ? m : null;
        }

        private void RegistrarPosicaoReferencia(double uRef, double vRef, double halfU, double halfV)
        {
            _tuboRefU = uRef; _tuboRefV = vRef; _tuboRefHU = halfU; _tuboRefHV = halfV;
            _tuboRefOk = true;
        }

        // plano de tag no meio do tubo (D-343)
        private bool PlanoDoMeioTubo(Plano p)
        {
            return p != null && _meioDoPlanoD343 != null && _meioDoPlanoD343.ContainsKey(p);
        }

        // o leque do tubo entra na negociacao como uma escolha no START (idx -1 sem START: fica
        // fora das colunas, mas a negociacao ainda ve as candidatas dele)
        private void GuardarUniversoNegociacaoTubo(long idTubo, List<PossibilidadeTagTubo> leque, int idxStart, double dimRegua, HashSet<long> ignorar)
        {
            if (leque == null) return;
            _escolhasNegoTubo.Add(new EscolhaTuboNego
            {
                id = idTubo, idx = idxStart, idxPartida = idxStart, leque = leque, ignorar = ignorar, dimReguaMm = dimRegua
            });
        }
    }
}
