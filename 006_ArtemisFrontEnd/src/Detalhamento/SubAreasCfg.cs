using System;
using System.Collections.Generic;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace Artemis.FrontEnd.Detalhamento;

// O que pode entrar como subárea dos cards de detalhamento, com a chave de pref
// em cada modo. O Tag de tubos é de fora do pacote (carregado do arquivo do
// usuário), então a lista é montada sempre que precisa.
public static class SubAreasCfg
{
    /// <summary>
    /// Plain mutable fields; instances are rebuilt on every Tipos() call, so edits are not kept
    /// between calls.
    /// </summary>
    public sealed class Tipo
    {
        public string Id, Nome, ChaveDensidade; // ChaveDensidade null = sem densidade
        public bool DaTagDeTubos;               // seção do Tag de tubos
    }

    /// <summary>
    /// The order is fixed: the two pipe sections first, then extra sessions, then colunas, pecas,
    /// acessorios, conexoes. Load errors drop only the extra sessions.
    /// </summary>
    public static List<Tipo> Tipos()
    {
        var l = new List<Tipo> {
            new() { Id = "cominc",   Nome = "Com inclinação", DaTagDeTubos = true },
            new() { Id = "seminc",   Nome = "Sem inclinação", DaTagDeTubos = true }
        };
        // Sessões extras do Tag de Tubos (ex.: vertical, inserido): cada uma vira
        // uma sub-área da aba, ligada na sessão da vida real — mesmo mecanismo.
        try {
            foreach (var s in SessoesTagTubo.Carregar()) {
                // Sessions without an Id are skipped. A blank Nome falls back to the Id.
                if (s == null || string.IsNullOrEmpty(s.Id)) continue;
                l.Add(new Tipo {
                    Id = s.Id, Nome = string.IsNullOrWhiteSpace(s.Nome) ? s.Id : s.Nome.Trim(),
                    DaTagDeTubos = true   // liga na sessão da vida real, igual cominc/seminc
                });
            }
        } catch { }
        // An extra session whose Id matches a fixed entry is not removed. De returns the first
        // match, which comes earlier in the list.
        l.Add(new Tipo { Id = "colunas",     Nome = "Colunas" });
        l.Add(new Tipo { Id = "pecas",       Nome = "Peças hidrossanitárias", ChaveDensidade = "poluicao_peca" });
        l.Add(new Tipo { Id = "acessorios",  Nome = "Acessórios",             ChaveDensidade = "poluicao_acessorio" });
        l.Add(new Tipo { Id = "conexoes",    Nome = "Conexões",               ChaveDensidade = "poluicao_conexao" });
        return l;
    }

    /// <summary>
    /// The match ignores case and rebuilds the list on each call. An unknown or null id returns
    /// null.
    /// </summary>
    public static Tipo De(string id)
    {
        foreach (var t in Tipos()) if (string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) return t;
        return null;
    }

    // Os tipos de tubo são seções do Tag de tubos.
    public static bool EhPassadaDeTubo(string id)
    {
        var t = De(id);
        return t != null && t.DaTagDeTubos;
    }
    public static bool TemDensidade(string id)
    {
        // This check runs before the lookup, so "colunas" never has density even though it has no
        // ChaveDensidade either.
        if (id == "colunas") return false;  // sinal de pertencer à coluna — não há ponto intermédio
        if (EhPassadaDeTubo(id)) return true;
        var t = De(id);
        return t != null && t.ChaveDensidade != null;
    }

    // Chaves da geometria que ligam este item.
    // Seção de tubo: a chave do subitem de tubo, na aba. Outros: o Detalhar próprio.
    public static List<string> ChavesLigado(string id, string aba)
    {
        var l = new List<string>();
        // For pipe sections, a null key from ArtemisConfig yields an empty list.
        if (EhPassadaDeTubo(id)) { var c = ArtemisConfig.ChaveDetTuboSubitem(aba, id); if (c != null) l.Add(c); return l; }
        l.Add("det_" + aba + "_" + id);
        return l;
    }
    // Chave do ponto da densidade: de seção de tubo o da vida real (espelho,
    // igual ao de sub-área), os demais o próprio.
    public static List<string> ChavesDensidade(string id)
    {
        var l = new List<string>();
        // Pipe sections always return exactly one key, whatever the Tipo holds.
        if (EhPassadaDeTubo(id)) { l.Add(SessoesTagTubo.ChaveDensidade(id)); return l; }
        var t = De(id);
        if (t != null && t.ChaveDensidade != null) l.Add(t.ChaveDensidade);
        return l;
    }

    // Lê das preferências; a trava do detalhamento dá a palavra final.
    public static bool LigadoNasPrefs(string id, string aba)
    {
        try {
            if (EhPassadaDeTubo(id)) return ArtemisConfig.DetTuboSubitem(aba, id);
            var ch = "det_" + aba + "_" + id;
            string rw = (ArtemisConfig.GetRaw(ch, "") ?? "").Trim().ToLowerInvariant();
            // Only "0" or "false", after trimming and ignoring case, turn it off. An empty or
            // missing value means on.
            bool l = !(rw == "0" || rw == "false");
            // The raw preference passes through TravaDetalhamento, which can override it for this
            // key.
            return TravaDetalhamento.Executa(ch, l);
        } catch { return true; }
    }

    // Densidade do item em %, limitada a 0..100; sem chave, 100.
    public static int DensidadeNasPrefs(string id)
    {
        try {
            var ks = ChavesDensidade(id);
            if (ks.Count == 0) return 100;
            // Pipe sections combine their own value with poluicao_tubo inside SessoesTagTubo. The
            // 0..100 clamp below does not apply to them.
            if (EhPassadaDeTubo(id)) return SessoesTagTubo.DensidadeDaAba(ArtemisConfig.GetRaw(ks[0], ""), ArtemisConfig.GetRaw("poluicao_tubo", ""));
            // Non-numeric values count as 100. For example, 150 clamps to 100 and -5 to 0.
            int d; if (!int.TryParse((ArtemisConfig.GetRaw(ks[0], "") ?? "").Trim(), out d)) d = 100;
            return Math.Max(0, Math.Min(100, d));
        } catch { return 100; }
    }

    /// <summary>
    /// Locked means no key stays on when TravaDetalhamento is asked with true. An empty key list
    /// also counts as locked, while an error counts as unlocked.
    /// </summary>
    public static bool Travado(string id, string aba)
    {
        try {
            foreach (string ch in ChavesLigado(id, aba)) if (TravaDetalhamento.Executa(ch, true)) return false;
            return true;
        } catch { return false; }
    }

    // Atalhos do caso típico (pbl) — mantêm quem já chama em pé.
    public static bool Ligado(string id) { return LigadoNasPrefs(id, "pbl"); }

    // Ponto gravado abaixo de 10 sobe a 10.
    public static int Densidade(string id) { return Math.Max(10, DensidadeNasPrefs(id)); }
    /// <summary>
    /// The three shortcuts always use aba "pbl". Densidade raises results below 10 to 10, so 5
    /// becomes 10.
    /// </summary>
    public static bool TravadoNasSubAreas(string id) { return Travado(id, "pbl"); }
}
