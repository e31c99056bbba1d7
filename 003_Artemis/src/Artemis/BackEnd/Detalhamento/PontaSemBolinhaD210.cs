using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento;

// D-210: a ponta de familia SEM bolinha precisa encostar no desenho da peca. Regras puras, em UV:
// de onde a ponta vem, quanto ela entra no corpo (fundo) e ate onde anda.
internal static class PontaSemBolinhaD210
{
    /// <summary>A direcao da ponta vem do cotovelo; sem cotovelo (ou colado na ponta), da cabeca.</summary>
    public static void EscolherOrigem(double pu, double pv, bool temCot, double cu, double cv,
                                      bool temCab, double hu, double hv, double eps,
                                      out double origemU, out double origemV)
    {
        if (temCot && Math.Abs(cu - pu) + Math.Abs(cv - pv) > eps) { origemU = cu; origemV = cv; return; }
        if (temCab) { origemU = hu; origemV = hv; return; }
        origemU = pu; origemV = pv;
    }

    /// <summary>Raios (mm de papel) do fundo exigido dentro do corpo: o primeiro e a margem cheia,
    /// o segundo o minimo; nunca abaixo da celula da regua.</summary>
    public static double[] RaiosFundoMm(double resolucaoMm)
        => new[] { Math.Max(0.3, resolucaoMm), Math.Max(0.15, resolucaoMm / 2) };

    /// <summary>Quanto a ponta anda alem da borda do corpo (mm de papel).</summary>
    public static double FolgaMm(double resolucaoMm) => Math.Max(0.2, resolucaoMm);

    /// <summary>Dentro com fundo: o ponto e os 8 pontos do circulo de raio r estao no corpo.</summary>
    public static bool DentroComFundo(Func<double, double, bool> dentro, double u, double v, double r)
    {
        if (dentro == null || !dentro(u, v)) return false;
        for (int k = 0; k < 8; k++)
        {
            double a = k * Math.PI / 4;
            if (!dentro(u + r * Math.Cos(a), v + r * Math.Sin(a))) return false;
        }
        return true;
    }

    /// <summary>
    /// Anda a ponta (pu, pv) na direcao origem->ponta, em passos, ate entrar no corpo e ganhar fundo.
    /// Devolve 0 ja dentro com margem, 4 ja dentro so na regua, 1 prolongar com margem, 3 prolongar so
    /// na regua, -1 sem corpo ate o limite, -2 sem direcao, -3 cruzaria outra coisa, 2 sem regua.
    /// exigirFundo: a ponta que so entraria rasa conta como sem corpo.
    /// </summary>
    public static int PlanejarPonta(bool exigirFundo, Func<double, double, bool> dentro, Func<double, double, bool> livre,
                                    double origemU, double origemV, double pu, double pv,
                                    double passo, double limite, double folga, double[] raios,
                                    out double novoU, out double novoV, out double andado)
    {
        novoU = pu; novoV = pv; andado = 0;
        if (dentro == null) return 2;
        if (DentroComFundo(dentro, pu, pv, raios[0])) return 0;
        if (dentro(pu, pv)) return 4;
        double du = pu - origemU, dv = pv - origemV, len = Math.Sqrt(du * du + dv * dv);
        if (!(passo > 0) || len < passo) return -2;
        du /= len; dv /= len;
        // Ate entrar: a ponta anda no maximo 'limite'; depois ainda ate folga + o maior raio para o fundo.
        double entrou = -1, fim = limite;
        bool bloqueou = false;
        for (double s = passo; s <= fim + 1e-12; s += passo)
        {
            double u = pu + du * s, v = pv + dv * s;
            if (livre != null && !livre(u, v)) { bloqueou = true; break; }
            if (!dentro(u, v)) { if (entrou >= 0) break; continue; }
            if (entrou < 0) { entrou = s; fim = s + folga + raios[0]; }
            andado = s; novoU = u; novoV = v;
            if (s >= entrou + folga && raios.Any(r => DentroComFundo(dentro, u, v, r)))
                return DentroComFundo(dentro, u, v, raios[0]) ? 1 : (exigirFundo ? -1 : 3);
        }
        // Sem entrar: bloqueada no caminho ou sem corpo ate o limite; entrou sem ganhar fundo: rasa.
        if (entrou < 0) { novoU = pu; novoV = pv; andado = 0; return bloqueou ? -3 : -1; }
        return exigirFundo ? -1 : 3;
    }

    /// <summary>Sufixo do log: distancia da ponta livre ao desenho, por classe (com / sem bolinha).</summary>
    public static string SufixoPorClasse(IList<KeyValuePair<long, double>> dist, ICollection<long> comBolinha,
                                         ICollection<long> semBolinha, ICollection<long> dentro, string regua, bool ehAReguaDoD210)
    {
        var com = new List<double>(); var sem = new List<double>(); var sc = new List<double>();
        int nDentro = 0;
        foreach (var kv in dist ?? new List<KeyValuePair<long, double>>())
        {
            if (dentro != null && dentro.Contains(kv.Key)) nDentro++;
            if (comBolinha != null && comBolinha.Contains(kv.Key)) com.Add(kv.Value);
            else if (semBolinha != null && semBolinha.Contains(kv.Key)) sem.Add(kv.Value);
            else sc.Add(kv.Value);
        }
        return string.Format(CultureInfo.InvariantCulture, " | ponta x desenho por classe (regua: {0}{1}): COM bolinha {2}, SEM bolinha {3}, sem classe {4}{5}",
            regua ?? "-", ehAReguaDoD210 ? "" : ", NAO e a regua do D-210",
            _Classe(com), _Classe(sem), _Classe(sc), dentro != null ? ", dentro do desenho " + nDentro : "");
    }

    static string _Classe(List<double> l)
    {
        if (l.Count == 0) return "0";
        l.Sort();
        double med = l.Count % 2 == 0 ? (l[l.Count / 2 - 1] + l[l.Count / 2]) / 2 : l[l.Count / 2];
        return string.Format(CultureInfo.InvariantCulture, "{0} (mediana {1:0.00} mm, max {2:0.00} mm)", l.Count, med, l[l.Count - 1]);
    }
}
