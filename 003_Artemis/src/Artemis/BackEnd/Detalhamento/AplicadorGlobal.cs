using System.Collections.Generic;
using System.Globalization;

namespace Artemis.BackEnd.Detalhamento;

/// <summary>
/// Um deslocamento da rodada de organização, já no sistema da vista corrente:
/// du/dv são as componentes do deslocamento pretendido no plano da vista.
/// As etiquetas de um mesmo cluster são conferidas e revertidas juntas.
/// </summary>
public sealed class MovimentoGlobal
{
    public int No;
    public string Grupo;
    public long TagId;
    public int Cluster;
    public double DU;
    public double DV;
    public bool Tubo;
    public bool LeaderLivre;
    /// <summary>Deslocamento da extremidade (no plano da vista); NaN se não houver.</summary>
    public double DCU = double.NaN;
    public double DCV = double.NaN;
}

/// <summary>
/// Balanço da aplicação de um lote global. Um cluster cuja tag não pôde ser
/// posta é revertido e os demais seguem.
/// </summary>
public sealed class ResultadoAplicarGlobal
{
    public int Pedidos;
    public int Aplicados;
    public int Conferidos;
    public int Revertidos;
    public int ClustersRevertidos;
    /// <summary>Extremidades (cotovelos) postas no deslocamento planejado.</summary>
    public int CotovelosMovidos;
    /// <summary>True se o lote deve ser desfeito; a transação cabe ao chamador.</summary>
    public bool Recuo;
    public string MotivoRecuo;
    public List<string> Falhas = new List<string>();
    /// <summary>Cabeça da tag → [cabeça original, cabeça relida] para o relatório.</summary>
    public Dictionary<long, double[][]> Cabecas = new Dictionary<long, double[][]>();
    /// <summary>Contagem de tags da vista antes e depois: o método não as cria.</summary>
    public int TagsAntes;
    public int TagsDepois;
}

/// <summary>
/// Toda a vista em UMA transação. Sem decidir: move o que lhe mandam. Leitura
/// de tudo primeiro — nada é movido no escuro. Um cluster com alguma tag que
/// não pôde ser posta nunca se mantém pela metade: é revertido e os demais
/// seguem. A contagem de tags da vista não pode mudar.
/// </summary>
public static class AplicadorGlobal
{
    public static ResultadoAplicarGlobal Aplicar(IPortaTagsGlobal porta,
        IList<MovimentoGlobal> movs, double[] right, double[] up, double tolFt, double recuoPct)
    {
        var r = new ResultadoAplicarGlobal();
        // Null or empty input returns all-zero counts without counting the view's tags, so
        // TagsAntes and TagsDepois stay 0.
        if (porta == null || movs == null || movs.Count == 0) return r;
        r.Pedidos = movs.Count;
        r.TagsAntes = porta.ContarTags();

        // 1) ler tudo antes de mover nada; falha de leitura → cluster inteiro de fora
        var dados = new Dictionary<MovimentoGlobal, double[][]>();
        var fora = new HashSet<int>();
        foreach (var m in movs)
        {
            if (!porta.Ler(m.TagId, out var cab, out var braco, out var p) || cab == null)
            {
                fora.Add(m.Cluster);
                r.Falhas.Add($"tag {m.TagId}: nao leu");
                continue;
            }
            dados[m] = new[] { cab, braco, p };
        }

        // 2) mover: cabeça sempre; cotovelo quando o leader estava livre. Falha
        //    de qualquer das duas → o cluster inteiro entra em `fora`
        foreach (var m in movs)
        {
            // Once a cluster is out, its remaining tags are not moved. Tags of that cluster moved
            // earlier in the loop are put back in the revert step.
            if (fora.Contains(m.Cluster)) continue;
            if (!dados.TryGetValue(m, out var o)) continue;
            var alvo = Somar(o[0], Delta(right, up, m.DU, m.DV));
            if (!porta.MoverCabeca(m.TagId, alvo))
            {
                fora.Add(m.Cluster);
                r.Falhas.Add($"tag {m.TagId}: cabeca nao moveu");
                continue;
            }
            r.Aplicados++;
            // The elbow moves only for a non-Tubo tag with a free leader, an elbow that was read,
            // and both DCU and DCV set. Any other tag keeps its elbow.
            if (!m.Tubo && m.LeaderLivre && o[1] != null && !double.IsNaN(m.DCU) && !double.IsNaN(m.DCV))
            {
                var cot = Somar(o[1], Delta(right, up, m.DCU, m.DCV));
                if (!porta.MoverCotovelo(m.TagId, cot))
                {
                    fora.Add(m.Cluster);
                    r.Falhas.Add($"tag {m.TagId}: cotovelo nao moveu");
                    continue;
                }
                r.CotovelosMovidos++;
            }
        }
        // Regenerate before re-reading, so the checks see the positions after the moves.
        porta.Regenerar();

        // 3) reler e conferir — cabeça e cotovelo
        foreach (var m in movs)
        {
            if (!dados.TryGetValue(m, out var o) || fora.Contains(m.Cluster)) continue;
            if (!porta.Ler(m.TagId, out var cab, out var braco, out var p) || cab == null)
            {
                fora.Add(m.Cluster);
                r.Falhas.Add($"tag {m.TagId}: nao releu");
                continue;
            }
            var alvhoCab = Somar(o[0], Delta(right, up, m.DU, m.DV));
            string falha = null;
            if (Dist(cab, alvhoCab) > tolFt)
                falha = "cabeca " + (Dist(cab, alvhoCab) * 304.8).ToString("0.###", CultureInfo.InvariantCulture) + " mm do pretendido";
            else if (!m.Tubo && m.LeaderLivre && o[1] != null && !double.IsNaN(m.DCU)
                && braco != null && Dist(braco, Somar(o[1], Delta(right, up, m.DCU, m.DCV))) > tolFt)
                falha = "cotovelo fora do pretendido";
            // a ponta ancora a etiqueta; se ela saiu do lugar, aquela etiqueta
            // deixou de ser a própria
            else if (o[2] != null && (p == null || Dist(p, o[2]) > tolFt))
                falha = "a ponta mudou";
            if (falha != null)
            {
                fora.Add(m.Cluster);
                r.Falhas.Add($"tag {m.TagId}: {falha}");
                continue;
            }
            // Only tags that passed every check are recorded. The revert step removes entries of
            // clusters that failed later.
            r.Cabecas[m.TagId] = new[] { o[0], cab };
        }

        if (fora.Count > 0)
        {
            // reverte os clusters de fora para as posições lidas no início e
            // regenera uma vez no fim
            bool setou = false;
            foreach (var m in movs)
            {
                if (!fora.Contains(m.Cluster)) continue;
                // This counts every tag of an out cluster, including tags never moved or never
                // read. The recuoPct ratio is based on this count.
                r.Revertidos++;
                r.Cabecas.Remove(m.TagId);
                // A tag that was never read has no original position to return to, so it is only
                // counted.
                if (!dados.TryGetValue(m, out var o)) continue;
                // cabeça e cotovelo voltam às posições lidas antes de mexer na tag
                porta.MoverCabeca(m.TagId, o[0]);
                if (!m.Tubo && m.LeaderLivre && o[1] != null && !double.IsNaN(m.DCU))
                    porta.MoverCotovelo(m.TagId, o[1]);
                setou = true;
            }
            if (setou) porta.Regenerar();
            // depois de restaurar, confere a posicao da cabeca — a restauracao
            // tambem pode falhar. Aqui SO dispara o recuo; nada e desfeito
            foreach (var m in movs)
                if (fora.Contains(m.Cluster) && dados.TryGetValue(m, out var o))
                {
                    if (!porta.Ler(m.TagId, out var cabAtual, out _, out _) || cabAtual == null
                        || Dist(cabAtual, o[0]) > tolFt)
                    {
                        r.Recuo = true;
                        r.MotivoRecuo = $"a restauracao do cluster {m.Cluster} falhou (tag {m.TagId})";
                        // The first failed restoration is enough to set Recuo, so the check stops
                        // there.
                        break;
                    }
                }
            // This counts distinct clusters, not tags.
            r.ClustersRevertidos = fora.Count;
        }
        // balanço por tag: conta as tags conferidas fora dos clusters revertidos
        foreach (var m in movs)
            if (!fora.Contains(m.Cluster) && r.Cabecas.ContainsKey(m.TagId)) r.Conferidos++;

        // The comparison is strictly greater. For example, 3 of 20 reverted is 15%, which triggers
        // with recuoPct 10 but not with recuoPct 15. A reason that is already set is never
        // overwritten.
        if (!r.Recuo && r.Pedidos > 0 && 100.0 * r.Revertidos / r.Pedidos > recuoPct)
        {
            r.Recuo = true;
            r.MotivoRecuo = string.Format(CultureInfo.InvariantCulture,
                "{0} de {1} revertida(s) > {2:0.#}%", r.Revertidos, r.Pedidos, recuoPct);
        }
        r.TagsDepois = porta.ContarTags();
        // This runs only when no earlier reason was set, so MotivoRecuo keeps the first cause.
        if (!r.Recuo && r.TagsDepois != r.TagsAntes)
        {
            r.Recuo = true;
            r.MotivoRecuo = $"a contagem de tags da vista mudou ({r.TagsAntes} -> {r.TagsDepois})";
        }
        return r;
    }

    #region === vetores (no plano da vista) ===
    /// <summary>
    /// This maps the in-plane offset to model space as du*right + dv*up. For example, right
    /// (1,0,0), up (0,1,0), du 2 and dv 3 give (2,3,0). All arrays need at least three components.
    /// </summary>
    public static double[] Delta(double[] right, double[] up, double du, double dv)
        => new[] { right[0] * du + up[0] * dv, right[1] * du + up[1] * dv, right[2] * du + up[2] * dv };

    public static double[] Somar(double[] a, double[] d)
        => new[] { a[0] + d[0], a[1] + d[1], a[2] + d[2] };

    public static double Dist(double[] a, double[] b)
    {
        var dx = a[0] - b[0]; var dy = a[1] - b[1]; var dz = a[2] - b[2];
        return System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
    #endregion
}
