using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagPeca;

// As condições da Tag de Peça no cfg (peca_condicao=) e as de fábrica. A marca diz que o cfg já
// recebeu as de fábrica: uma que o usuário apagou não volta na próxima leitura.
internal static class CondicoesPecaFabrica
{
    internal const string CHAVE_MARCA = "peca_condicoes_fabrica";
    internal const string VERSAO_MARCA = "1";

    internal sealed class Leitura
    {
        public List<CondicaoPeca> Condicoes = new List<CondicaoPeca>();
        public string AvisoTela;
    }

    // Nenhuma condição de fábrica: a tag de cada peça vem das regras de siglas (RegrasSigla.Padrao).
    internal static List<CondicaoPeca> Fabrica() { return new List<CondicaoPeca>(); }

    internal static bool EhChaveDaMarca(string chave)
    {
        return string.Equals((chave ?? "").Trim(), CHAVE_MARCA, StringComparison.OrdinalIgnoreCase);
    }

    internal static string LinhaDaMarca() { return CHAVE_MARCA + "=" + VERSAO_MARCA; }

    /// <summary>As condições das linhas (null = o cfg sem nada de peça: as de fábrica); as ilegíveis viram o aviso.</summary>
    internal static Leitura Ler(IList<string> linhas)
    {
        var r = new Leitura();
        if (linhas == null) { r.Condicoes = Fabrica(); return r; }
        bool temMarca = false;
        int ilegiveis = 0;
        foreach (string l in linhas)
        {
            if (l == null) continue;
            int eq = l.IndexOf('=');
            if (eq > 0 && EhChaveDaMarca(l.Substring(0, eq))) { temMarca = true; continue; }
            if (!l.StartsWith("peca_condicao=")) continue;
            CondicaoPeca c = null;
            try { c = CondicaoPeca.Desserializar(l.Substring("peca_condicao=".Length)); } catch { }
            if (c != null) r.Condicoes.Add(c); else ilegiveis++;
        }
        if (!temMarca) AcrescentarFaltantes(r.Condicoes);
        if (ilegiveis > 0) r.AvisoTela = ilegiveis + " condição(ões) do arquivo não puderam ser lidas e ficaram de fora.";
        return r;
    }

    /// <summary>Acrescenta no fim as condições de fábrica que faltam na lista (pelo nome).</summary>
    internal static void AcrescentarFaltantes(List<CondicaoPeca> condicoes)
    {
        foreach (CondicaoPeca f in Fabrica())
            if (!condicoes.Any(c => c != null && string.Equals(c.Nome, f.Nome, StringComparison.OrdinalIgnoreCase))) condicoes.Add(f);
    }

    /// <summary>As cláusulas de nome da condição (as regras "contém" de família ou tipo); null quando não se reduz a elas.</summary>
    internal static List<string[]> Clausulas(CondicaoPeca c)
    {
        if (c == null || c.Regras == null) return null;
        return RegrasSigla.ClausulasDeCondicaoAnterior(c.Regras.Select(r => new[] { r.Parametro, r.Operador, r.Valor, r.Conector }).ToList());
    }

    /// <summary>A condição acima (com tag) que já pega tudo o que a de <paramref name="idx"/> pega; -1 se nenhuma.</summary>
    internal static int EncobertaPor(List<CondicaoPeca> condicoes, int idx)
    {
        if (condicoes == null || idx <= 0 || idx >= condicoes.Count) return -1;
        List<string[]> baixo = Clausulas(condicoes[idx]);
        for (int i = 0; i < idx; i++)
        {
            CondicaoPeca c = condicoes[i];
            if (c == null || string.IsNullOrWhiteSpace(c.TagFamiliaNome)) continue;
            if (RegrasSigla.ClausulasImplicam(baixo, Clausulas(c))) return i;
        }
        return -1;
    }
}
