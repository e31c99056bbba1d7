using System.Linq;

namespace Artemis.FrontEnd.TelaCarregamento
{
    public partial class TelaCarregamentoPage
    {
        // Progresso real de um item pelo nome (ex.: a folha 'indice' do DWG único); como
        // AtualizarProgressoVistaAtual, limitado ao TETO_PCT_REAL e só sobe.
        public void DefinirPctReal(string nome, int indice, double pct)
        {
            if (double.IsNaN(pct) || pct < 0) pct = 0;
            if (pct > TETO_PCT_REAL) pct = TETO_PCT_REAL;
            _DispatchUI(() =>
            {
                VistaItem v = _listaVistas.FirstOrDefault(x => x.Nome == nome);
                if (v == null) return;
                v.DicaTempo = "Folha " + indice + " do DWG.";
                _ReceberPctReal(v, pct);
            });
        }
    }
}
