using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.Shared;

/// <summary>
/// Decide se o plugin pode gravar em um parametro que ja tinha texto.
///
/// Regra: se o valor preexistente do projeto NAO foi produzido pelo plugin,
/// o plugin nao escreve; preserva o do projeto. Se foi produzido pelo plugin
/// (igual ao que o plugin produziria agora, ou reconhecido pelo teste do
/// plugin), pode regerar. Valor VAZIO e sempre seguro de escrever.
///
/// <see cref="Decidir"/> e funcao PURA: recebe o texto atual e quem eh "do plugin".
/// </summary>
public static class PoliticaEscrita
{
    /// <summary>
    /// Ate quantos textos DISTINTOS o registro guarda. Passou disso, o aviso
    /// novo nao entra; os ja registrados continuam contando.
    /// </summary>
    private const int MAX_AVISOS_DISTINTOS = 40;

    /// <summary>
    /// Destino opcional do log detalhado por elemento.
    /// </summary>
    public static Action<string> AoLogarDetalhe;
    private const int MAX_DETALHES_NO_LOG = 25;
    private static int _detalhesEscritos;

    /// <summary>
    /// Num LOTE, o escopo nao limpa os avisos nem mostra o dialogo ao fechar;
    /// isso fica para o fim do lote.
    /// </summary>
    public static bool EmLote;
    private static int _profundidade;

    // Lock do registro de avisos, que pode ser chamado de qualquer thread.
    private static readonly object _lock = new();

    /// <summary>
    /// Registro dos avisos por texto, com a contagem de cada um.
    /// </summary>
    private static readonly Dictionary<string, int> _avisos = new();

    // --- Decisao pura ----------------------------------------------------

    public static DecisaoEscrita Decidir(string atual, string novo, Func<string, bool> ehValorDoPlugin)
    {
        if (string.IsNullOrWhiteSpace(atual))
            // Vazio: sempre seguro escrever.
            return DecisaoEscrita.Escrever;

        // The comparison is ordinal on trimmed text, so "A1 " and "A1" count as equal while "a1"
        // and "A1" do not.
        string a = atual.Trim(), n = (novo ?? "").Trim();
        if (string.Equals(a, n, StringComparison.Ordinal))
            // Valor e o mesmo, nao faz nada (nao mostrar no log).
            return DecisaoEscrita.Igual;

        bool doPlugin = false;
        // If the test throws, the value is treated as the user's own, so on doubt the text is
        // preserved.
        try { doPlugin = ehValorDoPlugin != null && ehValorDoPlugin(a); }
        catch { doPlugin = false; }

        // Valor do plugin: sobrescreve; do usuario: preserva.
        return doPlugin ? DecisaoEscrita.Sobrescrever : DecisaoEscrita.Preservar;
    }

    // --- Aplicacao com guarda pelo preservador de tipo -------------------

    /// <summary>
    /// Grava <paramref name="novo"/> em <paramref name="p"/> se a politica permitir.
    /// Retorna true se gravou.
    /// </summary>
    public static bool Aplicar(Parameter p, string novo,
        Func<string, bool> ehValorDoPlugin, string etapa)
    {
        if (p == null || p.IsReadOnly) return false;
        if (!GrupoDoRevit.PodeGravar(p)) return false;
        if (p.StorageType != StorageType.String) return false;

        // An empty new value is never written, so an existing text is never erased to blank.
        if (string.IsNullOrWhiteSpace(novo)) return false;

        string atual;
        try { atual = p.AsString(); } catch { return false; }

        var d = Decidir(atual, novo, ehValorDoPlugin);
        switch (d)
        {
            case DecisaoEscrita.Igual:
                return false; // Mesmo texto, nao escreve.
            case DecisaoEscrita.Preservar:
                _Avisar(etapa, p, atual, novo);
                return false;
            case DecisaoEscrita.Escrever:
            default: // Vazio ou valor do plugin: grava.
                try
                {
                    p.Set(novo);
                    return true;
                }
                catch
                {
                    return false;
                }
        }
    }

    /// <summary>
    /// Registra o aviso da etapa atual. Detalhe extra so com log ligado e ate o
    /// teto de <c>MAX_DETALHES_NO_LOG</c>.
    /// </summary>
    private static void _Avisar(string etapa, Parameter p, string atual, string novo)
    {
        string nome = "?";
        try { nome = p.Definition?.Name ?? "?"; } catch { }

        // Contabiliza sempre: o resumo mostra cada tipo de aviso uma vez, com a contagem.
        RegistrarAviso((etapa ?? "Detalhamento") + " · texto do usuário preservado em \"" + nome + "\"");

        // Detalhe por elemento so com log ligado.
        var log = AoLogarDetalhe;
        if (log == null) return;

        // The counter is atomic; only the increment that reaches 26 writes the omission line, and
        // from then on nothing more is logged.
        var visto = System.Threading.Interlocked.Increment(ref _detalhesEscritos);
        if (visto > MAX_DETALHES_NO_LOG)
        {
            if (visto == MAX_DETALHES_NO_LOG + 1)
            {
                try
                {
                    log("  [politica] (demais ocorrencias omitidas do log; a CONTAGEM completa continua no relatorio final)");
                }
                catch { }
            }

            return;
        }

        string idEl = "?";
        try { idEl = p.Element != null ? p.Element.Id.ToString() : "?"; }
        catch { }
        try
        {
            log($"  [politica] PRESERVADO {etapa ?? "?"} / \"{nome}\" / elemento {idEl}: tinha \"{_Curto(atual)}\", nao gravei \"{_Curto(novo)}\"");
        }
        catch { /* log nunca derruba a ferramenta */ }
    }

    /// <summary>Encurta valor longo pro log nao virar metade do relatorio.</summary>
    private static string _Curto(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        s = s.Replace("\r", " ").Replace("\n", " ").Trim();
        // Example: 80 characters become the first 57 plus "...", for 60 in total.
        return s.Length <= 60 ? s : s.Substring(0, 57) + "...";
    }

    // --- Registro de avisos (atomico, para o que se paraleliza) ------

    /// <summary>Conta um tipo de aviso. Seguro de chamar de qualquer thread.</summary>
    public static void RegistrarAviso(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return;
        lock (_lock)
        {
            if (_avisos.TryGetValue(texto, out var n))
            {
                _avisos[texto] = n + 1;
                return;
            }

            // A new text arriving when 40 are already stored is dropped without being counted,
            // while texts already stored keep counting.
            if (_avisos.Count >= MAX_AVISOS_DISTINTOS) return;
            _avisos[texto] = 1;
        }
    }

    /// <summary>
    ///     Copia do registro de avisos.
    /// </summary>
    public static Dictionary<string, int> SnapshotAvisos()
    {
        lock (_lock)
            return new Dictionary<string, int>(_avisos);
    }

    /// <summary>
    /// Total de avisos, somando as contagens.
    /// </summary>
    public static int TotalAvisos()
    {
        lock (_lock)
        {
            int n = 0;
            foreach (var kv in _avisos) n += kv.Value;

            return n;
        }
    }

    /// <summary>
    /// Zera os avisos e o contador de detalhes do log.
    /// </summary>
    public static void Limpar()
    {
        lock (_lock) { _avisos.Clear(); }
        _detalhesEscritos = 0;
    }

    /// <summary>Abre o escopo da ferramenta.</summary>
    public static void EntrarEscopo()
    {
        // A negative depth left by an extra SairEscopo is reset here, and the warnings are cleared
        // only on the outermost entry.
        if (_profundidade <= 0)
        {
            _profundidade = 0;
            if (!EmLote) Limpar();          // numa ferramenta: uma janela, um escopo.
        }
        _profundidade++;
    }

    /// <summary>Fecha o escopo.</summary>
    public static void SairEscopo(string titulo)
    {
        // Only the outermost exit shows the dialog; an inner exit just decrements the depth.
        _profundidade--;
        if (_profundidade > 0) return;

        _profundidade = 0;
        // No lote, o aviso fica para o fim do lote.
        if (EmLote) return;

        int total;
        total = TotalAvisos();
        if (total == 0) return;

        // Fora do try: uma falha de dialogo nao pode parecer um escopo que nao fechou.
        try
        {
            var snap = new List<KeyValuePair<string, int>>(SnapshotAvisos());
            // Sorted by count in descending order, so the most frequent warnings appear at the
            // top.
            snap.Sort((a, b) => b.Value.CompareTo(a.Value));

            var linhas = new List<string>();
            foreach (var kv in snap)
                linhas.Add(kv.Value > 1 ? $"{kv.Key}  ({kv.Value}x)" : kv.Key);

            // O titulo da ferramenta ja leva o prefixo no nome, o dialogo
            // repetiria "RaltaTix —" antes do titulo.
            var nota = (titulo ?? "").Trim();
            foreach (var pref in new[] { "RaltaTix — ", "RaltaTix - " })
                if (nota.StartsWith(pref, StringComparison.Ordinal)) nota = nota.Substring(pref.Length).Trim();

            FrontEnd.Shared.DialogoAviso.Alerta(null,
                "Estes campos já tinham um texto escrito por você, e o RaltaTix não sobrescreve o que você escreveu." +
                " Para que sejam preenchidos, apague o texto do campo e rode a ferramenta de novo.",
                "Alguns elementos não foram alterados",
                new FrontEnd.Shared.OpcoesAviso
                {
                    Itens = linhas,
                    Nota = string.IsNullOrEmpty(nota) ? null : "Ferramenta: " + nota
                });
        }
        catch
        {
            /* Nao derruba a ferramenta por causa de um dialogo. */
        }
    }

    /// <summary>
    /// Resumo dos avisos em texto para o usuario (vazio se nao houve aviso).
    /// </summary>
    public static string ResumoParaUsuario()
    {
        var snap = SnapshotAvisos();

        if (snap.Count == 0)
            return "";

        var linhas = new List<KeyValuePair<string, int>>(snap);
        linhas.Sort((a, b) => b.Value.CompareTo(a.Value));

        var sb = new System.Text.StringBuilder();
        foreach (var kv in linhas)
        {
            sb.Append("• ").Append(kv.Key);
            if (kv.Value > 1) sb.Append("  (").Append(kv.Value).Append("x)");
            sb.AppendLine();
        }

        sb.AppendLine();
        sb.Append("O Artemis não sobrescreve texto que você escreveu. Limpe o campo se quiser que ele seja preenchido.");
        return sb.ToString();
    }

    // --- Politica de texto (helpers para ferramentas opt-in) ------------

    /// <summary>
    ///     Texto com cara de nomenclatura do plugin: depois de tirar o sufixo de
    ///     fase, 2 a 24 caracteres, letras e separadores (<c>-</c>, <c>.</c>,
    ///     <c>_</c>, espaco) seguidos de 1 a 3 digitos.
    /// </summary>
    public static bool EhNomenclaturaValida(string v, string sufExistente, string sufDemolido)
    {
        if (string.IsNullOrWhiteSpace(v)) return false;
        v = v.Trim();

        try
        {
            // Only one suffix is removed, and the existing-phase suffix takes priority when it
            // matches.
            if (!string.IsNullOrEmpty(sufExistente) && v.EndsWith(sufExistente.Trim(), StringComparison.Ordinal))
                v = v.Substring(0, v.Length - sufExistente.Trim().Length).TrimEnd();
            else if (!string.IsNullOrEmpty(sufDemolido) && v.EndsWith(sufDemolido.Trim(), StringComparison.Ordinal))
                v = v.Substring(0, v.Length - sufDemolido.Trim().Length).TrimEnd();
        }
        catch
        {
        }

        // Length is checked after the phase suffix is removed: for "AB-12 (E)" with suffix "(E)",
        // "AB-12" is what gets tested.
        if (v.Length < 2 || v.Length > 24) return false;

        // Tem que terminar em 1 a 3 digitos, com algo antes.
        int d = v.Length - 1, nd = 0;
        while (d >= 0 && char.IsDigit(v[d])) { d--; nd++; }
        // d < 0 means the text is all digits; "123" fails because there is nothing before the
        // digits.
        if (nd < 1 || nd > 3 || d < 0) return false;

        // Corpo so letras e separadores.
        for (int i = 0; i <= d; i++)
        {
            char c = v[i];
            if (!char.IsLetter(c) && c != '-' && c != '.' && c != '_' && c != ' ') return false;
        }

        return true;
    }

    /// <summary>
    ///     Compatibilidade para chamadas sem sufixo de fase.
    /// </summary>
    public static bool EhNomenclaturaValida(string v) =>
        EhNomenclaturaValida(v, null, null);

    /// <summary>
    /// Fábrica do teste "valor do plugin" por <paramref name="prefixo"/>: nomenclatura
    /// valida e, sem o prefixo e sem o sufixo de fase, nenhum espaco dentro.
    /// </summary>
    public static Func<string, bool> TestePorPrefixo(string prefixo,
        string sufExistente = null, string sufDemolido = null)
    {
        string pref = (prefixo ?? "").Trim();
        return s =>
        {
            if (!EhNomenclaturaValida(s, sufExistente, sufDemolido)) return false;

            string t = _SemSufixoFase(s, sufExistente, sufDemolido).TrimStart();

            // The prefix match ignores case; whatever remains after the prefix must contain no
            // whitespace.
            if (pref.Length > 0 && t.StartsWith(pref, StringComparison.OrdinalIgnoreCase))
                return !_TemEspaco(t.Substring(pref.Length).Trim());

            return !_TemEspaco(_SemSufixoFase(s, sufExistente, sufDemolido));
        };
    }

    /// <summary>Tira um sufixo de FASE do fim do texto, espelho da logica de EhNomenclaturaValida.</summary>
    private static string _SemSufixoFase(string v, string sufExistente, string sufDemolido)
    {
        if (string.IsNullOrWhiteSpace(v)) return v ?? "";
        v = v.Trim();

        try
        {
            if (!string.IsNullOrEmpty(sufExistente) && v.EndsWith(sufExistente.Trim(), StringComparison.Ordinal))
                return v.Substring(0, v.Length - sufExistente.Trim().Length).TrimEnd();
            if (!string.IsNullOrEmpty(sufDemolido) && v.EndsWith(sufDemolido.Trim(), StringComparison.Ordinal))
                return v.Substring(0, v.Length - sufDemolido.Trim().Length).TrimEnd();
        }
        catch
        {
        }

        return v;
    }

    /// <summary>Tem espaco/tab/nova linha dentro.</summary>
    private static bool _TemEspaco(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;

        var t = s.Trim();
        for (var i = 0; i < t.Length; i++)
            if (char.IsWhiteSpace(t[i])) return true;

        return false;
    }
}
