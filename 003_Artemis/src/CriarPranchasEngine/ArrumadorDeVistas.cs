namespace CriarPranchasEngine
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>Área de desenho aberta no carimbo.</summary>
    public sealed class AreaAberta
    {
        public string Id = "";
        public string Tipo = "";
        public CaixaDeElo Caixa;
    }


    /// <summary>Uma vista a arrumar e o que ela ocupa.</summary>
    public sealed class VistaParaArrumar
    {
        public long Id;
        public double WMm;
        public double HMm;
        /// <summary>
        /// Height below the view taken by the title; the placed box grows downward by this amount.
        /// </summary>
        public double TituloMm;                    // passo do titulo de baixo (0 se nao tem)
    }


    /// <summary>Onde pôr uma vista. Coordenada da folha em mm, com Y pra cima. AreaId diz onde entra o Viewport.</summary>
    public sealed class LugarDaVista
    {
        public long Id;
        public double XMm;
        public double YMm;
        public string AreaId;                      // null: a vista não coube em área nenhuma e fica no espaço útil
    }


    /// <summary>
    /// Encaixa vistas em áreas de desenho já abertas no carimbo, uma vista por área.
    /// Onde nenhuma área serve, vai para o espaço útil, sem bater nas vistas já postas.
    /// Puro: o caller lê as áreas do carimbo e o que já está ocupado e me entrega.
    /// </summary>
    public static class ArrumadorDeVistas
    {
        public const double FOLGA_MM = 5.0;


        /// <summary>
        /// Arruma as vistas, a maior primeiro.
        /// ocupado: caixas já ocupadas na folha.
        /// casa: a vista cabe nessa área? null: aceita tudo.
        /// util: o espaço útil. Se não coube em área nenhuma, vai pra lá: nunca cola uma vista na outra.
        /// naoCouberam: o que não coube nem no espaço útil.
        /// </summary>
        public static List<LugarDaVista> Arrumar(IEnumerable<VistaParaArrumar> vistas, IEnumerable<AreaAberta> areas,
            IEnumerable<CaixaDeElo> ocupado, CaixaDeElo util, double xPonteiro, double yPonteiro,
            Func<VistaParaArrumar, AreaAberta, bool> casa, out List<long> naoCouberam)
        {
            var lugares   = new List<LugarDaVista>();
            naoCouberam   = new List<long>();
            var livres    = (areas    ?? Enumerable.Empty<AreaAberta>()).Where(a => a != null && a.Caixa != null).ToList();
            // Copied into a list so the placed views can be added as obstacles for the following
            // ones.
            var ocupados  = (ocupado  ?? Enumerable.Empty<CaixaDeElo>()).Where(c => c != null).ToList();   // Add() adiante põe caixa nova na lista: IEnumerable não pode.

            // a maior primeiro: o que precisa de área certa tem de pegar antes de os retalhos sobrarem rasos demais.
            foreach (VistaParaArrumar v in (vistas ?? Enumerable.Empty<VistaParaArrumar>()).OrderByDescending(x => x.WMm * x.HMm))
            {
                AreaAberta   area  = _MelhorArea(v, livres, xPonteiro, yPonteiro, casa);
                double       x, y;
                string       areaId = null;

                if (area != null)
                {
                    double passo = v.HMm + v.TituloMm;
                    x = (area.Caixa.X0 + area.Caixa.X1) / 2.0;
                    // When view plus title fit in the area height, the centre is raised by half
                    // the title so the pair sits centred; e.g. area 0 to 100, title 10 gives y =
                    // 55. Otherwise the view itself is centred and the title goes past the area.
                    y = passo <= (area.Caixa.Y1 - area.Caixa.Y0)
                        ? (area.Caixa.Y0 + area.Caixa.Y1) / 2.0 + v.TituloMm / 2.0
                        : (area.Caixa.Y0 + area.Caixa.Y1) / 2.0;
                    areaId = area.Id;
                    // A used area leaves the list, so it is never given twice.
                    livres.Remove(area);           // uma área por vista: vista nenhuma bate em cima da outra
                }
                else if (!_EspacoLivre(v, ocupados.Concat(livres.Select(z => z.Caixa)).ToList(), util, xPonteiro, yPonteiro, out x, out y) &&
                         !_EspacoLivre(v, ocupados, util, xPonteiro, yPonteiro, out x, out y))
                {
                    // não coube no espaço útil nem fora das áreas livres nem por cima delas.
                    naoCouberam.Add(v.Id);
                    continue;
                }

                lugares.Add(new LugarDaVista { Id = v.Id, XMm = x, YMm = y, AreaId = areaId });

                // a vista acabou de ser posta neste lugar: a próxima olha ela como já ocupada
                ocupados.Add(new CaixaDeElo(x - v.WMm / 2.0, y - v.HMm / 2.0 - v.TituloMm,
                                            x + v.WMm / 2.0, y + v.HMm / 2.0, ""));
            }

            return lugares;
        }


        /// <summary>Área onde a vista cabe com menos sobra; no empate, a mais perto do ponteiro.</summary>
        private static AreaAberta _MelhorArea(VistaParaArrumar v, List<AreaAberta> livres, double xp, double yp, Func<VistaParaArrumar, AreaAberta, bool> casa)
        {
            AreaAberta melhor = null;
            double      sobraMin = double.MaxValue;
            double      dist2Min = double.MaxValue;

            foreach (AreaAberta a in livres)
            {
                double largura  = a.Caixa.X1 - a.Caixa.X0;
                double altura   = a.Caixa.Y1 - a.Caixa.Y0;
                // Only width and height of the view are compared; the title is not counted when
                // checking if it fits an area.
                if (v.WMm > largura || v.HMm > altura) continue;
                if (casa != null && !casa(v, a)) continue;                // área servida pra outro trabalho

                double cx = (a.Caixa.X0 + a.Caixa.X1) / 2.0, cy = (a.Caixa.Y0 + a.Caixa.Y1) / 2.0;
                double sobra = largura * altura - v.WMm * v.HMm;
                double dist2 = (cx - xp) * (cx - xp) + (cy - yp) * (cy - yp);

                // Leftover areas within 0.01 mm² count as a tie, and the tie goes to the centre
                // nearest the pointer.
                if (sobra < sobraMin - 0.01 || (Math.Abs(sobra - sobraMin) <= 0.01 && dist2 < dist2Min))
                {
                    melhor = a; sobraMin = sobra; dist2Min = dist2;
                }
            }

            return melhor;
        }


        /// <summary>
        /// Procura no espaço útil o lugar livre mais perto do ponteiro.
        ///
        /// Posições candidatas por eixo: centrada no ponteiro, encostada em cada borda do útil, e cinco mm à frente de
        /// cada lado de um obstáculo. Cada par (x, y) dentro do útil é testado contra todos os obstáculos.
        /// </summary>
        private static bool _EspacoLivre(VistaParaArrumar v, List<CaixaDeElo> obstaculos, CaixaDeElo util,
            double xp, double yp, out double x, out double y)
        {
            x = y = 0;
            double alt = v.HMm + v.TituloMm;
            // Returns false at once when the view with its title is bigger than the usable space,
            // or when there is no usable space.
            if (util == null || v.WMm > util.X1 - util.X0 || alt > util.Y1 - util.Y0) return false;

            var candX = new List<double> { xp - v.WMm / 2.0, util.X0, util.X1 - v.WMm };
            var candY = new List<double> { yp - alt / 2.0, util.Y0, util.Y1 - alt };
            foreach (CaixaDeElo o in obstaculos)
            {
                // Each obstacle adds positions five mm past each of its sides, so a view can sit
                // right beside it at the minimum gap.
                candX.Add(o.X1 + FOLGA_MM); candX.Add(o.X0 - v.WMm - FOLGA_MM);
                candY.Add(o.Y1 + FOLGA_MM); candY.Add(o.Y0 - alt - FOLGA_MM);
            }

            double melhorDist2 = double.MaxValue;
            bool   achou       = false;

            foreach (double a in candX.Distinct())
                foreach (double b in candY.Distinct())
                {
                    // Candidates even slightly outside the usable space are skipped, with 1e-6 mm
                    // allowed for rounding.
                    if (a < util.X0 - 1e-6 || a + v.WMm > util.X1 + 1e-6 || b < util.Y0 - 1e-6 || b + alt > util.Y1 + 1e-6) continue;

                    double cx = a + v.WMm / 2.0, cy = b + alt / 2.0;
                    double dist2 = (cx - xp) * (cx - xp) + (cy - yp) * (cy - yp);
                    // Checks distance first, so the costlier obstacle test runs only for a
                    // candidate that would improve the best.
                    if (dist2 >= melhorDist2) continue;                    // já tenho um mais perto: nem recalculo o box

                    double x0 = a, y0 = b;
                    // The gap is reduced by 1e-6 so a view placed exactly five mm from an obstacle
                    // is not counted as touching it.
                    if (obstaculos.Any(o => _Bate(x0, y0, x0 + v.WMm, y0 + alt, o, FOLGA_MM - 1e-6))) continue;

                    melhorDist2 = dist2;
                    achou = true;
                    x = cx;
                    y = b + v.TituloMm + v.HMm / 2.0;      // y do ponto de inserção é o meio da vista, com o título embaixo
                }

            return achou;
        }

        private static bool _Bate(double x0, double y0, double x1, double y1, CaixaDeElo o, double folga)
        {
            // Boxes touching exactly at the gap do not count as overlapping; the inequalities are
            // strict.
            return x0 < o.X1 + folga && x1 > o.X0 - folga && y0 < o.Y1 + folga && y1 > o.Y0 - folga;
        }
    }
}
