using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento
    {
        // Nivel D050 do toque onde a ponta (uFim, vFim) cai; -1 quando a ponta nao e um toque.
        private int NivelD050DaPonta(AlvoEntry e, double uFim, double vFim)
        {
            if (e == null || e.ToquesD050 == null) return -1;
            int melhor = -1;
            foreach (ToqueD050 t in e.ToquesD050)
                if (System.Math.Abs(t.u - uFim) <= TOL_PONTA_D050 && System.Math.Abs(t.v - vFim) <= TOL_PONTA_D050
                    && (melhor < 0 || t.nivel < melhor))
                    melhor = t.nivel;
            return melhor;
        }

        private const double TOL_PONTA_D050 = 1e-6;

        // Flex: distancia ate a curva do elemento; sem curva, infinita.
        private double DistAteCurvaD050(Element el, XYZ o)
        {
            Curve c = (el?.Location as LocationCurve)?.Curve;
            return c == null ? double.MaxValue : c.Distance(o);
        }

        // Reserva D050: alem da ponta do leque (indices >= n), as possibilidades cuja ponta cai num
        // toque D050, ate o teto.
        private List<PossibilidadeTagPeca> ReservaDeRepescagemD050(List<PossibilidadeTagPeca> leque, int n, int teto)
        {
            List<PossibilidadeTagPeca> reserva = null;
            for (int i = n; i < leque.Count && (reserva == null || reserva.Count < teto); i++)
                if (leque[i].penalConn < 3)
                    (reserva ??= new List<PossibilidadeTagPeca>()).Add(leque[i]);
            return reserva;
        }

        private void RegistrarReservaD050(int n, bool universo)
        {
            if (n <= 0) return;
            if (universo) { _d050ReservaUnivPecas++; _d050ReservaUnivRotas += n; }
            else { _d050ReservaLequePecas++; _d050ReservaLequeRotas += n; }
        }
    }
}
