using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        // Escopos dos layouts de grupo (OrganizarGrupos): o comando (dono), o grupo da vez (grupo) e as
        // bases de cada grupo (uEsqBase/uDirBase ao lado das pecas, vTopo na peca mais alta).
        private sealed class EscopoOrganizar
        {
            public Detalhamento dono;
        }

        private sealed class EscopoGrupo
        {
            public EscopoOrganizar escopoOrganizar;
            public List<ElementEntry> grupo;
        }

        private sealed partial class EscopoBases
        {
            public EscopoGrupo escopoGrupo;
            public double uEsqBase;
            public double uDirBase;
            public double vTopo;
        }

        // Separa em V as tags empilhadas na mesma coluna U; se o limite da vista impedir
        // descer, as tags acima sao empurradas para cima.
        private void DeOverlapGlobal(List<ElementEntry> paraTagear, List<(double u, double v, ElementEntry e)> tagsPosicionadas)
        {
            double passoV = 2d * _meiaV + _margem;
            var colunas = new List<List<ElementEntry>>();
            foreach (ElementEntry e in paraTagear)
            {
                // Cada coluna e comparada so com o seu primeiro membro, na largura de uma tag.
                var coluna = colunas.FirstOrDefault(c => Math.Abs(e.UTag - c[0].UTag) < 2d * _meiaU);
                if (coluna != null) coluna.Add(e);
                else colunas.Add(new List<ElementEntry> { e });
            }
            foreach (List<ElementEntry> coluna in colunas)
            {
                if (coluna.Count < 2) continue;
                // De cima para baixo: a primeira fica, cada seguinte desce ate um passo abaixo da de cima.
                coluna.Sort((t1, t2) => t2.VTag.CompareTo(t1.VTag));
                for (int m = 1; m < coluna.Count; m++)
                {
                    if (coluna[m - 1].VTag - coluna[m].VTag >= passoV) continue;
                    double vAlvo = coluna[m - 1].VTag - passoV;
                    double vNovo = ClampUv(coluna[m].UTag, vAlvo).v;
                    MoverTag(coluna[m], coluna[m].UTag, vNovo, tagsPosicionadas);
                    // A borda da vista barrou a descida: as de cima sobem ate abrir o passo.
                    if (vNovo > vAlvo + LEADER_SEG_MIN_FT)
                    {
                        for (int q = m - 1; q >= 0; q--)
                        {
                            double vMinimo = coluna[q + 1].VTag + passoV;
                            if (coluna[q].VTag >= vMinimo) break;
                            MoverTag(coluna[q], coluna[q].UTag, ClampUv(coluna[q].UTag, vMinimo).v, tagsPosicionadas);
                        }
                    }
                }
            }
        }

        // Aproxima as tags ruins (longe da peca) da sua conexao: move direto para um candidato livre
        // ou empurra a tag que bloqueia para outra posicao valida (bump).
        private void DeslocamentoCascata(List<ElementEntry> entries, List<(double u, double v, ElementEntry e)> tagsPos)
        {
            int ruinsIniciais = IdentificarRuins(entries).Count;
            // Cada iteracao move no maximo uma tag, e um bump pode piorar outra.
            for (int iter = 0; iter < ruinsIniciais * 2; iter++)
            {
                List<ElementEntry> ruins = IdentificarRuins(entries);
                if (ruins.Count == 0) break;
                bool moveu = false;
                foreach (ElementEntry ruim in ruins)
                {
                    double distAtual = DistMmFolha(ruim.UTag, ruim.VTag, ruim.UEl, ruim.VEl);
                    long idR = ElementIdCompat.ValorId(ruim.El.Id);
                    var ignR = new HashSet<long> { idR };
                    var candidatos = GerarCandidatosRadiais(ruim)
                        .OrderBy(c => DistMmFolha(c.u, c.v, ruim.UEl, ruim.VEl))
                        .ThenBy(c => DensidadeNormalizada(c.u, c.v, ignR)).ToList();
                    foreach (var (uCand, vCand) in candidatos)
                    {
                        // So vale o candidato que aproxima ao menos LEADER_BIN_MM (sem vai-e-vem).
                        if (DistMmFolha(uCand, vCand, ruim.UEl, ruim.VEl) >= distAtual - LEADER_BIN_MM) continue;
                        if (ContarConflitos(uCand, vCand, ignR) > 0 || ForaDaVista(uCand, vCand)) continue;
                        ElementEntry bloqueador = IdentificarBloqueador(uCand, vCand, ruim, tagsPos);
                        if (bloqueador == null)
                        {
                            MoverTag(ruim, uCand, vCand, tagsPos);
                            moveu = true;
                            break;
                        }
                        long idX = ElementIdCompat.ValorId(bloqueador.El.Id);
                        var ignRX = new HashSet<long> { idR, idX };
                        if (ConflitaComAlgumaTag(uCand, vCand, tagsPos, ignRX)) continue;
                        // O novo lugar do bloqueador e julgado com a ruim ja no candidato.
                        var semOsDois = tagsPos.Where(t => t.e != ruim && t.e != bloqueador).ToList();
                        semOsDois.Add((uCand, vCand, ruim));
                        var ignX = new HashSet<long> { idX };
                        foreach (var (uX, vX) in GerarCandidatosRadiais(bloqueador)
                            .OrderBy(c => DistMmFolha(c.u, c.v, bloqueador.UEl, bloqueador.VEl))
                            .ThenBy(c => DensidadeNormalizada(c.u, c.v, ignX)))
                        {
                            if (ContarConflitos(uX, vX, ignRX) > 0 || ForaDaVista(uX, vX) || ConflitaComAlgumaTag(uX, vX, semOsDois, ignX)) continue;
                            MoverTag(ruim, uCand, vCand, tagsPos);
                            MoverTag(bloqueador, uX, vX, tagsPos);
                            moveu = true;
                            break;
                        }
                        if (moveu) break;
                    }
                    if (moveu) break;
                }
                if (!moveu) break;
            }
        }
    }
}
