using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;

namespace DetalharTubos
{
    // D-372: o corpo da peca ou do acessorio trocado pelas zonas de conector fica guardado; so a
    // tag de modelo "meio" (deitada sobre o tubo) ainda o respeita como obstaculo.
    public partial class Detalhamento
    {
        private readonly List<ObstaculoRect> _corposD372 = new List<ObstaculoRect>();
        private int _corposD372Conflitos;

        private void PrepararCorposD372()
        {
            _corposD372.Clear();
            _corposD372PecasFora = 0;
            _corposD372Conflitos = 0;
        }

        // a peca hidro so guarda o corpo com a chave ligada; o acessorio guarda sempre
        private bool CorpoDaPecaNoMeioD372() { return LerBoolCfgTubo("tubo_peca_corpo_no_meio", false); }

        private void GuardarCorpoD372(Element el)
        {
            var caixa = BbParaUv(CacheDaVista.Bb(el, _view));
            if (caixa.HasValue)
                _corposD372.Add(ObstaculoRect.FromAABB(caixa.Value.Item1, caixa.Value.Item2, caixa.Value.Item3, caixa.Value.Item4, ElementIdCompat.ValorId(el.Id)));
        }

        private static bool ModeloMeioD372(string posicao) { return posicao == "meio"; }

        private int ConflitosComCorposD372(double uC, double vC, double cos, double sin, double meiaLen, double meiaAlt,
            double tHU, double tHV, HashSet<long> ignorar)
        {
            if (!_modeloMeioD372 || _corposD372.Count == 0) return 0;
            int n = 0;
            foreach (ObstaculoRect o in _corposD372)
            {
                if (ignorar != null && ignorar.Contains(o.id)) continue;
                if (TestaColisao(uC, vC, tHU, tHV, o) && ObbColideObstaculoTubo(uC, vC, cos, sin, meiaLen, meiaAlt, o)) n++;
            }
            _corposD372Conflitos += n;
            return n;
        }

        private string ResumoCorposD372()
        {
            return "  [TUBO-CORPOS] (D-372) " + _corposD372.Count + " corpo(s) guardado(s) para a tag do meio, "
                   + _corposD372PecasFora + " peca(s) fora (cfg tubo_peca_corpo_no_meio), " + _corposD372Conflitos + " conflito(s)";
        }
    }
}
