using System;
using System.Collections.Generic;
using System.Linq;

namespace DetalharColunas
{
    public partial class Detalhamento
    {
        // ====================================================================
        // Layouts de um grupo (ET.06). O grupo chega ordenado de cima para baixo
        // (vPipe descendente) e cada layout devolve uma posicao por tubo, na mesma ordem.
        // ====================================================================

        // Lado esquerdo ou direito: a base do lado e o sentido que se afasta do feixe.
        private (double uBase, double sinal) _LadoLayout(string lado, double uEsqBase, double uDirBase)
            => lado == "esq" ? (uEsqBase, -1.0) : (uDirBase, 1.0);

        // Cascata: escada diagonal a partir do topo, cada tag meia largura mais para fora e um passo abaixo.
        private List<(double, double)> _LayoutCascata(List<TuboEntry> grupo, string lado, double vTopo, double uEsqBase, double uDirBase)
        {
            var (uBase, sinal) = _LadoLayout(lado, uEsqBase, uDirBase);
            return grupo.Select((e, i) => (uBase + sinal * i * _meiaU, vTopo - i * _vStep)).ToList();
        }

        // Coluna: todas as tags empilhadas no mesmo u do lado, do topo para baixo.
        private List<(double, double)> _LayoutColuna(List<TuboEntry> grupo, string lado, double vTopo, double uEsqBase, double uDirBase)
        {
            double uBase = _LadoLayout(lado, uEsqBase, uDirBase).uBase;
            return grupo.Select((e, i) => (uBase, vTopo - i * _vStep)).ToList();
        }

        // Coluna PB: a pilha centrada na altura do grupo.
        private List<(double, double)> _LayoutColunaPB(List<TuboEntry> grupo, string lado, double vTopo, double vBase, double uEsqBase, double uDirBase)
        {
            double uBase = _LadoLayout(lado, uEsqBase, uDirBase).uBase;
            double vPrimeiro = (vTopo + vBase) / 2.0 + (grupo.Count - 1) * _vStep / 2.0;
            return grupo.Select((e, i) => (uBase, vPrimeiro - i * _vStep)).ToList();
        }

        // Escalonado: zigue-zague, as tags impares deslocadas uma largura para fora e meio passo abaixo.
        private List<(double, double)> _LayoutEscalonado(List<TuboEntry> grupo, string lado, double vTopo, double uEsqBase, double uDirBase)
        {
            var (uBase, sinal) = _LadoLayout(lado, uEsqBase, uDirBase);
            double uDesl = sinal * (2 * _meiaU + _espaco);
            return grupo.Select((e, i) => (i % 2 == 1 ? uBase + uDesl : uBase,
                vTopo - (i / 2) * _vStep - (i % 2 == 1 ? _vStep / 2.0 : 0.0))).ToList();
        }

        // Linha: uma fileira acima (ou abaixo) do grupo, cada tag sobre o seu tubo e sem encostar na anterior.
        private List<(double, double)> _LayoutLinha(List<TuboEntry> grupo, double v)
        {
            var pos = new (double, double)[grupo.Count];
            double uAnterior = double.MinValue;
            foreach (int i in Enumerable.Range(0, grupo.Count).OrderBy(i => grupo[i].uPipe).ThenBy(i => i))
            {
                double u = grupo[i].uPipe;
                if (uAnterior != double.MinValue) u = Math.Max(u, uAnterior + 2 * _meiaU + _espaco);
                uAnterior = u;
                pos[i] = (u, v);
            }
            return pos.ToList();
        }

        // Split posicional: os tubos a esquerda da media de u vao para a base esquerda, os outros para a
        // direita, cada tag na altura do seu tubo e empurrada para baixo quando encosta na de cima.
        private List<(double, double)> _LayoutSplitPosicional(List<TuboEntry> grupo, double uEsqBase, double uDirBase)
        {
            double uMedio = grupo.Average(e => e.uPipe);
            var pos = new (double, double)[grupo.Count];
            double vEsq = double.MaxValue, vDir = double.MaxValue;
            for (int i = 0; i < grupo.Count; i++)
            {
                bool esq = grupo[i].uPipe <= uMedio;
                double v = Math.Min(grupo[i].vPipe, (esq ? vEsq : vDir) - _vStep);
                if (esq) vEsq = v; else vDir = v;
                pos[i] = (esq ? uEsqBase : uDirBase, v);
            }
            return pos.ToList();
        }

        // Split PB: duas linhas alternadas acima e abaixo do grupo, metade de cada lado em cima.
        private List<(double, double)> _LayoutSplitPB(List<TuboEntry> grupo)
        {
            int n = grupo.Count;
            double uMin = grupo.Min(e => e.uPipe), uMax = grupo.Max(e => e.uPipe);
            double vMin = grupo.Min(e => e.vPipe), vMax = grupo.Max(e => e.vPipe);
            double diam = 2.0 * grupo.Max(e => e.raioFt), folga = MmP(0.5), uMeio = (uMin + uMax) / 2.0;
            var geo = new ParametrosLinhas
            {
                yLin1Sup = vMax + diam + folga + _meiaV,
                yLin2Sup = vMax + diam + 2.0 * folga + 3.0 * _meiaV,
                yLin1Inf = vMin - diam - folga - _meiaV,
                yLin2Inf = vMin - diam - 2.0 * folga - 3.0 * _meiaV,
                xBaseEsq = uMin - diam / 2.0,
                xBaseDir = uMax + diam / 2.0,
                passoX = _meiaU + folga
            };
            var esq = Enumerable.Range(0, n).Where(i => grupo[i].uPipe <= uMeio).OrderByDescending(i => grupo[i].vPipe).ToList();
            var dir = Enumerable.Range(0, n).Where(i => grupo[i].uPipe > uMeio).OrderByDescending(i => grupo[i].vPipe).ToList();
            var pos = new (double, double)[n];
            DistribuirEmDuasLinhas(esq, dir, (esq.Count + 1) / 2, (dir.Count + 1) / 2, pos, ref geo);
            return pos.ToList();
        }

        // Split vertical PB: duas colunas alternadas de cada lado, metade de cima e de baixo a esquerda.
        private List<(double, double)> _LayoutSplitVerticalPB(List<TuboEntry> grupo)
        {
            int n = grupo.Count;
            double uMin = grupo.Min(e => e.uPipe), uMax = grupo.Max(e => e.uPipe);
            double vMin = grupo.Min(e => e.vPipe), vMax = grupo.Max(e => e.vPipe);
            double diam = 2.0 * grupo.Max(e => e.raioFt), folga = MmP(0.5), vMeio = (vMin + vMax) / 2.0;
            var colunas = new ParametrosColunas
            {
                xCol1Esq = uMin - diam - folga - _meiaU,
                xCol2Esq = uMin - diam - 2.0 * folga - 3.0 * _meiaU,
                xCol1Dir = uMax + diam + folga + _meiaU,
                xCol2Dir = uMax + diam + 2.0 * folga + 3.0 * _meiaU,
                yBaseSup = vMax + diam / 2.0,
                yBaseInf = vMin - diam / 2.0,
                passoY = _meiaV + folga
            };
            var sup = Enumerable.Range(0, n).Where(i => grupo[i].vPipe >= vMeio).OrderBy(i => grupo[i].uPipe).ToList();
            var inf = Enumerable.Range(0, n).Where(i => grupo[i].vPipe < vMeio).OrderBy(i => grupo[i].uPipe).ToList();
            var pos = new (double x, double y)[n];
            DistribuirEmDuasColunas(sup, inf, (sup.Count + 1) / 2, (inf.Count + 1) / 2, pos, ref colunas);
            return pos.Select(p => (p.x, p.y)).ToList();
        }

        // Uma opcao "livre" tem uma posicao por tubo e nenhuma tag sobre outra do mesmo layout.
        private bool _LayoutLivre(List<TuboEntry> grupo, List<(double, double)> posicoes)
        {
            if (posicoes == null || posicoes.Count != grupo.Count) return false;
            for (int a = 0; a < posicoes.Count; a++)
                for (int b = a + 1; b < posicoes.Count; b++)
                    if (Math.Abs(posicoes[a].Item1 - posicoes[b].Item1) < 2 * _meiaU
                        && Math.Abs(posicoes[a].Item2 - posicoes[b].Item2) < 2 * _meiaV) return false;
            return true;
        }
    }
}
