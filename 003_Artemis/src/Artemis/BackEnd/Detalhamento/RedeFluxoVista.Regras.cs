using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    // Regras por tubo e passes sobre a rede montada pelo DetalharTubos (tipo 0 interno, 1 final,
    // 2 entrada; orientacao +1 de->para, -1 para->de, 0 sem sentido).
    public static partial class RedeFluxoVista
    {
        /// <summary>O tubo entra no lancamento da vista: horizontal sempre; vertical so fora da planta, com a chave ligada.</summary>
        public static bool TuboEntraNoLancamento(bool planta, bool horizontal, bool verticalForaPlanta)
        {
            return horizontal || (!planta && verticalForaPlanta);
        }

        /// <summary>Grupo COM inclinacao? Pelo Revit; o vertical fora da planta vai para o Sem (D-282).</summary>
        public static bool GrupoDoTuboNaVista(bool planta, bool temCurva, Func<bool> horizontal, bool inclinacaoRevit, out bool vertical)
        {
            vertical = !planta && temCurva && !horizontal();
            return !vertical && inclinacaoRevit;
        }

        /// <summary>
        /// Lado montante de um vertical fora da planta (-1: nao mexer). Com a ponta da rede (0/1, p0/p1), ela;
        /// sem rede, a regra da classe: fria desce do reservatorio (2 = a ponta de cima), quente e recirculacao
        /// sobem do aquecedor (3 = a ponta de baixo). Gravidade (3) e sem classe (0) ficam como estao.
        /// </summary>
        public static int LadoMontanteVertical(bool planta, bool vertical, int classe, int pontaRede)
        {
            if (planta || !vertical || classe == 0 || classe == 3) return -1;
            if (pontaRede >= 0) return pontaRede;
            return classe == 1 ? 2 : 3;
        }

        /// <summary>A ponta (0 = p0, 1 = p1) que o lado de LadoMontanteVertical da; -1 sem lado.</summary>
        public static int PontaMontante(int lado, double z0, double z1)
        {
            if (lado == 0 || lado == 1) return lado;
            if (lado == 2) return z0 >= z1 ? 0 : 1;
            if (lado == 3) return z0 <= z1 ? 0 : 1;
            return -1;
        }

        /// <summary>Grau e regra do tubo (D-935): a tabela do projeto primeiro, depois o que o fluxo guardou.</summary>
        public static void GrauFinalDoTubo(string desfecho, bool temSentido, string[] doFluxo, string grauTabela, string regraTabela, out string grau, out string regra)
        {
            if (grauTabela != null) { grau = grauTabela; regra = regraTabela ?? desfecho ?? ""; return; }
            if (doFluxo != null && doFluxo.Length >= 2) { grau = doFluxo[0]; regra = doFluxo[1]; return; }
            grau = temSentido ? "P" : "-";
            regra = desfecho ?? (temSentido ? "sentido de antes" : "sem sentido");
        }

        /// <summary>A ponta solta c se liga virtualmente ao conector i: outro elemento, i livre, perto (VirtualMm),
        /// de frente (com direcoes) e de classe compativel.</summary>
        public static bool CandidatoVirtual(Modelo m, Con c, Con i, Regra rg)
        {
            if (c == null || i == null || c.Elem == i.Elem || !i.Livre) return false;
            double dx = i.X - c.X, dy = i.Y - c.Y, dz = i.Z - c.Z;
            double lim = (rg != null && rg.VirtualMm > 0 ? rg.VirtualMm : 50.0) / 304.8;
            if (dx * dx + dy * dy + dz * dz > lim * lim) return false;
            if (c.TemDir && i.TemDir && c.DX * i.DX + c.DY * i.DY + c.DZ * i.DZ > -0.7) return false;
            return c.Classe == 0 || i.Classe == 0 || c.Classe == i.Classe;
        }

        private static List<int>[] _Adj(int n, int[] de, int[] para)
        {
            var adj = Enumerable.Range(0, n).Select(_ => new List<int>()).ToArray();
            for (int r = 0; r < de.Length; r++) { adj[de[r]].Add(r); if (para[r] != de[r]) adj[para[r]].Add(r); }
            return adj;
        }

        /// <summary>Empate (aresta sem sentido) numa rede com reservatorio e outras entradas: o reservatorio e a fonte,
        /// as outras entradas viram finais. Devolve os tipos novos, ou null quando nada muda.</summary>
        public static int[] DesempatarPeloReservatorio(int[] tipo, int[] de, int[] para, int[] orientacao, Func<int, bool> ehReservatorio, out int desempates)
        {
            desempates = 0;
            if (!orientacao.Any(o => o == 0)) return null;
            var novo = (int[])tipo.Clone();
            for (int v = 0; v < tipo.Length; v++)
                if (tipo[v] == 2 && !ehReservatorio(v)) { novo[v] = 1; desempates++; }
            return desempates > 0 && tipo.Where((t, v) => t == 2 && ehReservatorio(v)).Any() ? novo : null;
        }

        /// <summary>Trechos ainda sem sentido que saem de um reservatorio: a agua sai dele e segue pelos nos internos
        /// ate encontrar sentido. Devolve a orientacao nova (e a aresta de chegada de cada no), ou null.</summary>
        public static int[] OrientarEntreReservatorios(int[] de, int[] para, int[] orientacao, int[] tipo, Func<int, bool> ehReservatorio,
            int[] arestaDoNo, out int[] arestaDoNoNova, out int orientadas)
        {
            var o = (int[])orientacao.Clone();
            arestaDoNoNova = (int[])arestaDoNo.Clone();
            orientadas = 0;
            var adj = _Adj(tipo.Length, de, para);
            var fila = new Queue<int>(Enumerable.Range(0, tipo.Length).Where(v => tipo[v] == 2 && ehReservatorio(v)));
            while (fila.Count > 0)
            {
                int v = fila.Dequeue();
                foreach (int r in adj[v])
                {
                    if (o[r] != 0) continue;
                    int w = de[r] == v ? para[r] : de[r];
                    o[r] = de[r] == v ? 1 : -1; orientadas++;
                    if (tipo[w] == 0 && arestaDoNoNova[w] < 0) { arestaDoNoNova[w] = r; fila.Enqueue(w); }
                }
            }
            return orientadas > 0 ? o : null;
        }

        /// <summary>Aneis (arestas entre nos internos ainda sem sentido): a agua desce do no de maior peso (queda
        /// vertical) para o de menor; empate pelo indice. Devolve a orientacao nova, ou null quando nao ha anel.</summary>
        public static int[] OrientarAneis(int[] de, int[] para, int[] orientacao, int[] tipo, double[] pesoNo, int[] arestaDoNo,
            out int[] arestaDoNoNova, out int arestasAnel, out int aneis)
        {
            var o = (int[])orientacao.Clone();
            arestaDoNoNova = (int[])arestaDoNo.Clone();
            var comp = ComponentesNaoResolvidos(tipo.Length, de, para, orientacao);
            var raizes = new HashSet<int>();
            arestasAnel = 0;
            for (int r = 0; r < de.Length; r++)
            {
                if (o[r] != 0 || tipo[de[r]] != 0 || tipo[para[r]] != 0) continue;
                double pa = pesoNo[de[r]], pb = pesoNo[para[r]];
                o[r] = pa > pb || (pa == pb && de[r] < para[r]) ? 1 : -1;
                arestasAnel++; raizes.Add(comp[de[r]]);
            }
            aneis = raizes.Count;
            if (arestasAnel == 0) return null;
            var adj = _Adj(tipo.Length, de, para);
            for (int v = 0; v < tipo.Length; v++)
                if (tipo[v] == 0 && arestaDoNoNova[v] < 0) arestaDoNoNova[v] = PodaDeRedeFluxo.ArestaQueChega(v, adj[v], de, para, o);
            return o;
        }
    }
}
