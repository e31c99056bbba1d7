using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento;

/// <sumario>resultado do planejamento de nomes: o que cada coluna deve ficar (id -> nome final)
/// + a sigla de cada (id -> sigla) + contadores do relatorio.
/// Puro: so EMITE o plano, nada toca a UI nem o Revit.</sumario>
public sealed class PlanoNomesColuna
{
    public Dictionary<long, string> NomePorId = new Dictionary<long, string>();
    public Dictionary<long, string> SiglaPorId = new Dictionary<long, string>();
    public int Colunas;        // total de prumadas vistas pelo plano
    public int ComNome;        // prumadas que ja tinham o nome da sigla (certo ou nao)
    public int Novas;
    public int Duplicatas;
    public int Unificadas;     // prumadas com nomes mistos: fica o nome mais votado
    public int ForaSemNome;    // tubos de prumadas sem nenhum item representavel
    public int Pontes;         // tubos que so pertencem a prumada pela fusao (nao derivam o nome)
    public int NovasSemNumero; // prumadas novas deixadas sem numero
    public List<string> Diario = new List<string>();  // eventos fora-do-comum de ESTA rodada (escolheu, duplicata)
}

/// <sumario>a regra de nomes da COLUNA</sumario>
public static class NomeColunaProjeto
{
    /// <sumario>tolerancia do agrupamento de prumada por eixo XY (mm)</sumario>
    public const double TOL_XY_MM = 50.0;

    /// <sumario>numero (X do nome "SIGLA X") se o nome e dessa sigla E o resto e so digitos,
    /// positivo e cabe num int - senao -1</sumario>
    public static int NumeroDoNome(string sigla, string nome) => NumeroDoNome(sigla, nome, " (E)", " (DEM)");

    /// <sumario>variante com sufixos INJETADOS: cada disciplina carrega os
    /// PROPRIOS sufixos de existente/demolido</sumario>
    public static int NumeroDoNome(string sigla, string nome, string sufExistente, string sufDemolido)
    {
        string s = (sigla ?? "").Trim();
        if (s.Length == 0 || string.IsNullOrWhiteSpace(nome)) return -1;
        string n = SemSufixo(nome, sufExistente, sufDemolido);

        // Ordinal and case-sensitive: "ab 3" does not count as a number for abbreviation "AB".
        if (!n.StartsWith(s, StringComparison.Ordinal) || n.Length == s.Length) return -1;
        string resto = n.Substring(s.Length).TrimStart();   // aceita "SIGLA X" e "SIGLAX"
        if (resto.Length == 0) return -1;
        foreach (char c in resto) if (c < '0' || c > '9') return -1;
        // The digit loop already rejects signs and spaces; TryParse here fails only on overflow,
        // such as "AB 99999999999".
        if (!int.TryParse(resto, NumberStyles.None, CultureInfo.InvariantCulture, out int num))
            return -1;                                       // estouro de int: nome decorado antigo nao conta
        return num > 0 ? num : -1;
    }

    /// <sumario>nome SEM o sufixo de existente ou demolido, com os sufixos injetados (sem sufixo, volta igual)</sumario>
    public static string SemSufixo(string nome, string sufExistente, string sufDemolido)
    {
        string n = (nome ?? "").Trim();
        string ex = (sufExistente ?? "").Trim();
        string suf = ex;
        // The existing suffix is checked first; a name that is only the suffix keeps it, so "(E)"
        // alone is not stripped to empty.
        if (!string.IsNullOrEmpty(ex) && n.EndsWith(suf, StringComparison.Ordinal) && n.Length > suf.Length)
            return n.Substring(0, n.Length - suf.Length).TrimEnd();
        string de = (sufDemolido ?? "").Trim();
        suf = de;
        if (!string.IsNullOrEmpty(de) && n.EndsWith(suf, StringComparison.Ordinal) && n.Length > suf.Length)
            return n.Substring(0, n.Length - suf.Length).TrimEnd();
        return n;
    }

    public static string Nome(string sigla, int n)
        => sigla + n.ToString("00", CultureInfo.InvariantCulture);   // no minimo 2 digitos (03, 101)

    /// <sumario>qual sufixo um nome JA carrega (com os sufixos injetados) - "" se nenhum</sumario>
    public static string SufixoDoNome(string nome, string sufExistente, string sufDemolido)
    {
        string n = (nome ?? "").Trim();
        string ex = (sufExistente ?? "").Trim(), de = (sufDemolido ?? "").Trim();
        if (!string.IsNullOrEmpty(ex) && n.EndsWith(ex, StringComparison.Ordinal) && n.Length > ex.Length)
            return sufExistente;
        if (!string.IsNullOrEmpty(de) && n.EndsWith(de, StringComparison.Ordinal) && n.Length > de.Length)
            return sufDemolido;
        return "";
    }

    public static PlanoNomesColuna Planejar(IList<ItemColunaProjeto> itens)
        => Planejar(itens, new OpcoesPlanoColuna());

    /// <sumario>Cria/corrige os nomes dos pes com a tolerancia de eixo dada</sumario>
    public static PlanoNomesColuna Planejar(IList<ItemColunaProjeto> itens, double tolPes)
        => Planejar(itens, new OpcoesPlanoColuna { TolEixoMinFt = tolPes });

    /// <sumario>agrupa prumadas por sigla, reusa o numero ja posto (o mais votado), resolve
    /// duplicatas (fica a de menor Id) e numera as novas de baixo pra cima</sumario>
    public static PlanoNomesColuna Planejar(IList<ItemColunaProjeto> itens, OpcoesPlanoColuna op)
    {
        var plano = new PlanoNomesColuna();
        if (itens == null) return plano;
        if (op == null) op = new OpcoesPlanoColuna();
        // sufixos INJETADOS: a disciplina carrega os PROPRIOS sufixos de existente/demolido nas opcoes
        Func<string, string, int> numero = (sg, nm) => NumeroDoNome(sg, nm, op.SufExistente, op.SufDemolido);

        // agrupar por sigla
        foreach (var grupoSigla in itens.Where(i => i != null && !string.IsNullOrWhiteSpace(i.Sigla))
                                        .GroupBy(i => i.Sigla.Trim(), StringComparer.Ordinal))
        {
            string sigla = grupoSigla.Key;

            // Components are built within each abbreviation, so pipes of different abbreviations
            // never share a riser.
            var prumadas = PrumadaColuna.Componentes(grupoSigla.ToList(), op.UsarFase, op.TolEixoMinFt, op.GapZFt);

            // representaveis: tubos na vista ou ja nomeados pelo plugin
            var dentro = new List<List<ItemColunaProjeto>>();
            foreach (var pr in prumadas)
            {
                var representaveis = pr.Where(p => p.NaVista || p.NomeDoPlugin).ToList();
                // Risers with no visible or plugin-named pipe get no name; their pipes only add to
                // the out-of-plan counter.
                if (representaveis.Count == 0) { plano.ForaSemNome += pr.Count; continue; }
                // With this option all pipes of the riser are named, so Pontes gets 0 for it.
                if (op.NomeNaPrumadaInteira) representaveis = pr.ToList();
                plano.Pontes += pr.Count - representaveis.Count;
                dentro.Add(representaveis);
            }
            plano.Colunas += dentro.Count;

            // contador que cada prumada ja carrega (o que existir - reusa)
            var pedido = new Dictionary<List<ItemColunaProjeto>, int>();   // prumada -> numero escolhido
            foreach (var corrente in dentro)
            {
                var nums = corrente.Select(t => numero(sigla, t.NomeAtual)).Where(n => n > 0).ToList();
                if (nums.Count == 0) continue;                             // sem numero da sigla: e nova
                // a coluna tem um nome so - o que mais apareceu na prumada
                int escolhido = nums.GroupBy(n => n).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
                pedido[corrente] = escolhido;
                if (nums.Distinct().Count() > 1)
                {
                    plano.Unificadas++;
                    plano.Diario.Add("coluna " + Nome(sigla, escolhido) + " (tubos " + _Ids(corrente) + "): " + nums.Distinct().Count() + " numeros nos tubos dela (" + string.Join(", ", nums.Distinct().OrderBy(n => n).Select(n => Nome(sigla, n))) + ") - fica o da maioria");
                }
            }
            // duplicata: mesmo numero em prumadas DIFERENTES - a de menor Id fica, as outras sao renumeradas
            var usados = new HashSet<int>();
            foreach (var grp in pedido.GroupBy(kv => kv.Value))
            {
                // The riser whose smallest pipe Id is lowest keeps the number; the rest lose it
                // and are renumbered as new.
                var disputa = grp.OrderBy(kv => kv.Key.Min(t => t.Id)).ToList();   // o mais antigo (menor Id) fica
                // The disputed number stays used, so a renumbered riser can never get it back.
                usados.Add(grp.Key);
                for (int k = 1; k < disputa.Count; k++)
                {
                    plano.Duplicatas++;
                    plano.Diario.Add("DUPLICATA " + Nome(sigla, grp.Key) + ": a coluna dos tubos " + _Ids(disputa[k].Key) + " (a mais NOVA: menor Id " + disputa[k].Key.Min(t => t.Id) + ") tinha o nome da coluna dos tubos " + _Ids(disputa[0].Key) + " (menor Id " + disputa[0].Key.Min(t => t.Id) + ") - renumerada");
                    pedido.Remove(disputa[k].Key);  // a mais nova fica sem contador: olhada de novo
                }
            }

            plano.ComNome += pedido.Count;             // ja tinham o nome da sigla (certo ou nao)
            // Reserved numbers are added after duplicates are settled, so a riser already holding
            // a reserved number keeps it.
            if (op.Reservados != null && op.Reservados.TryGetValue(sigla, out var reserv) && reserv != null)
                usados.UnionWith(reserv);   // numeros reservados nao se oferecem
            int prox = 1;
            var novas = dentro.Where(c => !pedido.ContainsKey(c))
                              .OrderBy(c => c.Min(t => t.Y)).ThenBy(c => c.Min(t => t.X)).ToList();   // de baixo pra cima
            foreach (var c in novas)
            {
                if (op.NaoNumerarNovas)   // marcada, sem numero
                {
                    plano.NovasSemNumero++;
                    plano.Diario.Add("SEM NUMERO (workset fechado): a coluna nova dos tubos " + _Ids(c) + " fica sem nome");
                    continue;
                }
                while (usados.Contains(prox)) prox++;
                pedido[c] = prox;
                usados.Add(prox);
                plano.Novas++;
            }

            // grava nas prumadas escolhidas, preservando o sufixo proprio de cada tubo
            foreach (var kv in pedido)
            {
                string nomeFinal = Nome(sigla, kv.Value);
                foreach (var t in kv.Key)
                {
                    plano.NomePorId[t.Id] = nomeFinal +
                        (t.Sufixo ?? SufixoDoNome(t.NomeAtual, op.SufExistente, op.SufDemolido));
                    plano.SiglaPorId[t.Id] = sigla;
                }
            }
        }
        return plano;
    }

    /// <sumario>prumadas dentro de uma sigla: tubos a distancia XY &lt;= <paramref name="tol"/>
    /// agrupam na mesma coluna</sumario>
    static List<List<ItemColunaProjeto>> _Agrupar(List<ItemColunaProjeto> l, double tol)
    {
        int n = l.Count;
        // union-find com grade por celula: O(n * vizinhos), nao O(n²)
        var pai = new int[n];
        for (int i = 0; i < n; i++) pai[i] = i;
        Func<int, int> achar = null;
        // Joins without a rank; root order depends on scan order, which only changes the order of
        // the groups returned.
        achar = i => { while (pai[i] != i) { pai[i] = pai[pai[i]]; i = pai[i]; } return i; };
        // Unlike Componentes, the distance here is Euclidean and the cell equals tol, so matches
        // within tol are always in a neighbouring cell.
        double par = tol > 1e-9 ? tol : 1e-9;
        var grade = new Dictionary<long, List<int>>();
        Func<long, long, long> chave = (a, b) => (a << 32) ^ (b & 0xffffffffL);
        for (int i = 0; i < n; i++)
        {
            long gx = (long)Math.Floor(l[i].X / par), gy = (long)Math.Floor(l[i].Y / par);
            for (long dx = -1; dx <= 1; dx++)
            for (long dy = -1; dy <= 1; dy++)
            {
                if (!grade.TryGetValue(chave(gx + dx, gy + dy), out var cel)) continue;
                foreach (int j in cel)
                {
                    double ddx = l[i].X - l[j].X, ddy = l[i].Y - l[j].Y;
                    if (ddx * ddx + ddy * ddy <= tol * tol)
                    {
                        int ri = achar(i), rj = achar(j);
                        if (ri != rj) pai[ri] = rj;
                    }
                }
            }
            long ch = chave(gx, gy);
            if (!grade.TryGetValue(ch, out var b2)) { b2 = new List<int>(); grade[ch] = b2; }
            b2.Add(i);
        }
        var grupos = new Dictionary<int, List<ItemColunaProjeto>>();
        for (int i = 0; i < n; i++)
        {
            int ri = achar(i);
            if (!grupos.TryGetValue(ri, out var g)) { g = new List<ItemColunaProjeto>(); grupos[ri] = g; }
            g.Add(l[i]);
        }
        return grupos.Values.ToList();
    }

    /// <sumario>ids curtos de uma coluna (log legivel: identifica o pe real pelo Id no Revit)</sumario>
    static string _Ids(List<ItemColunaProjeto> col)
    {
        var ids = col.Select(t => t.Id).OrderBy(x => x).ToList();
        // Lists at most the four smallest Ids and shows the rest as a count, e.g.
        // "10,11,12,13,+3".
        return string.Join(",", ids.Take(4).Select(x => x.ToString(CultureInfo.InvariantCulture)))
               + (ids.Count > 4 ? ",+" + (ids.Count - 4) : "");
    }
}
