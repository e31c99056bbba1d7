/*
 * Tags a piece's head position as not a candidate when the head overlaps an existing annotation
 * whose class vetoes. The preparation step fills `_telObstTagPeca` with per-class counts taken
 * from `_classeAnnotPeca`. The collision test walks `_obstAnnot` in step with that class list by
 * index.
 */
using Artemis.BackEnd.Detalhamento;
using System.Collections.Generic;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento
    {
        // Veto D-059: a cabeca sobre tag/texto/anotacao EXISTENTE de classe que veta nao e candidata.
        private void PrepararVetoAnotacaoPeca()
        {
            _telObstTagPeca.Zerar();
            _telObstTagPeca.Ligado = OBST_TAG_VETO_PECA;
            _telObstTagPeca.LigadoLeader = OBST_TAG_VETO_LEADER_PECA;
            // Every class entry is counted here, so `Formas` always equals `FormasVeto + Niveis +
            // SemClasse`.
            _telObstTagPeca.Formas = _classeAnnotPeca.Count;
            foreach (int c in _classeAnnotPeca)
            {
                if (VetoAnotacaoExistente.ClasseVeta(c)) { _telObstTagPeca.FormasVeto++; _telObstTagPeca.VetoPorClasse[c]++; }
                else if (c == 7) _telObstTagPeca.Niveis++;
                else _telObstTagPeca.SemClasse++;
            }
            _telObstTagPeca.Preparado = true;
        }

        // Por alvo: as vetadas do alvo anterior nao passam ao proximo.
        private void VetoAnotacaoNovoAlvoPeca()
        {
            _posVetadasAnotPeca.Clear();
            _vetoAnotVoltouPeca = false;
        }

        private bool CabecaSobreAnotacaoExistentePeca(double u, double v, double mu, double mv, HashSet<long> ign)
        {
            if (!OBST_TAG_VETO_PECA || _obstAnnot == null) return false;
            _telObstTagPeca.Testadas++;
            // Widens the head's half-extents by the margin before the box test; for example mu 2
            // with `_margem` 0.5 gives qu 2.5.
            double qu = mu + _margem, qv = mv + _margem;
            for (int k = 0; k < _obstAnnot.Count; k++)
            {
                ObstaculoRect a = _obstAnnot[k];
                // Obstacles beyond the end of the class list get class -1.
                int classe = k < _classeAnnotPeca.Count ? _classeAnnotPeca[k] : -1;
                if ((ign != null && ign.Contains(a.id)) || !VetoAnotacaoExistente.ClasseVeta(classe)) continue;
                if (!TestaColisao(u, v, qu, qv, a)) continue;
                // Passes full obstacle sizes but the head's unwidened half-extents; a hit judged a
                // frame is counted and skipped.
                if (VetoAnotacaoExistente.EhMoldura(classe, 2 * a.hU, 2 * a.hV, mu, mv)) { _telObstTagPeca.MolduraIgnorada++; continue; }
                // Stops at the first vetoing hit.
                _telObstTagPeca.Vetadas++;
                return true;
            }
            return false;
        }

        private string ResumoVetoAnotacaoPeca() => _telObstTagPeca.Resumo();
    }
}
