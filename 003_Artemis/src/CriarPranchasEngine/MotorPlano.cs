/*
 * Holds the rules of a sheet plan, whose rows are grouped by discipline and each carry a sheet
 * (Prancha) that the code edits in place. Avaliar links rows to sheets already in Revit and then
 * calls Numerar, which fills numbers and names from the plan's masks. Derivar rebuilds every
 * non-model row of a group from the group's model sheet, applying each zone's rule and the row's
 * exceptions, and stores a clone in Derivada plus base positions in BaseDaZona. CapturarExcecoes
 * needs that snapshot: it turns later manual edits into exceptions, which DescreverExcecoes lists
 * and VoltarAoModelo removes by key. LerColagem turns pasted spreadsheet text into rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CriarPranchasEngine;

/// <summary>
/// A lógica do plano de pranchas: numeração pela máscara, a cadeia modelo → derivadas, as exceções de cada linha,
/// a avaliação das linhas e a leitura de listas coladas.
/// </summary>
public static class MotorPlano
{
    /// <summary>
    /// Converts the item's Revit id to a number through ElementIdCompat.ValorId; any exception
    /// during the conversion gives -1L, so callers always receive a number instead of an error.
    /// </summary>
    private static long _Id(PlaceableItem it)
    { try { return Autodesk.Revit.DB.ElementIdCompat.ValorId(it.Id); } catch { return -1L; } }

    /// <summary>Preenche os campos entre chaves: {disc} (disciplina), {n} (número com dois dígitos) e {pav} (pavimento).
    /// Tira os espaços e os traços que sobram no fim.</summary>
    public static string Expandir(string mascara, string disc, int n, string pav)
    {
        // A null mask becomes empty, and null disc or pav become empty text, so the result is
        // never null.
        string s = mascara ?? "";
        s = _Trocar(s, "{disc}", disc ?? "");
        // The number is padded to at least two digits: 3 gives "03" and 123 gives "123".
        s = _Trocar(s, "{n}", n.ToString("00", CultureInfo.InvariantCulture));
        s = _Trocar(s, "{pav}", pav ?? "");
        s = s.Trim();
        while (s.EndsWith("-") || s.EndsWith("–")) s = s.Substring(0, s.Length - 1).Trim();
        return s;
    }

    /// <summary>Troca todas as ocorrências da ficha (ignorando maiúsculas/minúsculas) pelo valor.</summary>
    private static string _Trocar(string s, string ficha, string valor)
    {
        int i;
        // After each replacement the search starts again from the beginning of the new text, and
        // the case-insensitive match means "{N}" or "{Disc}" are filled in as well.
        while ((i = s.IndexOf(ficha, StringComparison.OrdinalIgnoreCase)) >= 0)
            s = s.Substring(0, i) + valor + s.Substring(i + ficha.Length);
        return s;
    }

    /// <summary>Numera as linhas por grupo: o número segue a máscara do plano a partir do número inicial, pulando as desmarcadas
    /// e os números já ocupados; quem já existe conserva o número do Revit.</summary>
    public static void Numerar(PlanoPranchas p)
    {
        // With no plan nothing is numbered, and every row keeps its current number and name.
        if (p == null) return;
        // Números que já existem no Revit: as linhas criadas entram na numeração avançando para os livres
        var ocupados = new HashSet<string>(StringComparer.Ordinal);
        // Only rows already linked to a Revit sheet (by Avaliar) feed the occupied set; a number
        // whose key from SheetGenerator.ChaveNumero is empty is not recorded.
        foreach (PlanoLinha ol in p.Linhas)
            if (ol.Existente != null) { string ok0 = SheetGenerator.ChaveNumero(ol.Existente.Numero); if (ok0.Length > 0) ocupados.Add(ok0); }
        foreach (PlanoGrupo g in p.Grupos)
        {
            // Each group restarts its count at the plan's starting number, so groups with
            // different keys can share n and differ only through {disc} in the mask.
            int n = p.Inicio;
            foreach (PlanoLinha l in p.LinhasDo(g.Chave))
            {
                // A row takes a slot in the sequence if it is checked or already exists. An
                // existing sheet therefore consumes a number even though it keeps the one Revit
                // gives it.
                bool criar = l.Marcada || l.Existente != null;
                if (l.Existente != null)
                {
                    // A linked row always shows the Revit sheet number, even if a number was typed
                    // for it. Its name follows Revit only while the name is not manual.
                    l.Numero = l.Existente.Numero;
                    if (!l.NomeManual) l.Nome = l.Existente.Nome;
                }
                else
                {
                    // Evita colisão com pranchas já existentes (avança se necessário)
                    if (criar && !l.NumeroManual) n = _ProximoLivre(p.MascaraNumero, g.Chave, n, l.Pavimento, ocupados);
                    // O número dado à mão fica como está
                    if (!l.NumeroManual) l.Numero = criar ? Expandir(p.MascaraNumero, g.Chave, n, l.Pavimento) : "";
                    // O nome segue a máscara de nome do plano
                    if (!l.NomeManual) l.Nome = Expandir(p.MascaraNome, g.Chave, n, l.Pavimento);
                }
                // The counter moves only for rows that take a slot. An unchecked row gets an empty
                // number, but its name is still expanded with the current n. With start 1 and rows
                // A (checked), B (unchecked) and C (checked), A gets 01, B's name uses 02, and C
                // gets 02. Numbers given to new rows are not added to the occupied set, so repeats
                // among them are reported later by Avaliar.
                if (criar) n++;
            }
        }
    }

    /// <summary>Próximo número (a partir de n0) que não coincide com nenhuma prancha existente; senão n0.</summary>
    private static int _ProximoLivre(string mascara, string disc, int n0, string pav, HashSet<string> ocupados)
    {
        // With nothing occupied, the requested number is already free.
        if (ocupados == null || ocupados.Count == 0) return n0;
        // Tries at most 1000 numbers from n0. For example, with mask "{disc}-{n}", disc "ARQ" and
        // "ARQ-01" occupied, n0 = 1 is skipped and 2 is returned.
        for (int n = n0; n < n0 + 1000; n++)
        {
            string num = Expandir(mascara, disc, n, pav);
            if (!ocupados.Contains(SheetGenerator.ChaveNumero(num))) return n;
            // If the expansion at a later n equals the one at n0, the mask has no {n} and every
            // attempt would give the same text, so the search stops. A fixed mask such as "CAPA"
            // returns n0 this way.
            if (n > n0 && num == Expandir(mascara, disc, n0, pav)) break; // máscara sem variação: não há o que avançar
        }
        // When no free number is found, n0 is used anyway, and the clash shows up as an error in
        // Avaliar.
        return n0;
    }

    /// <summary>Move a linha dentro do seu grupo e passa a ordem do grupo a manual. Devolve se mudou algo.</summary>
    public static bool MoverLinha(PlanoPranchas p, string linhaId, int novoIndice)
    {
        // The row is looked up by id, and its group through the row's GrupoChave. A missing plan,
        // row or group gives false without changes.
        PlanoLinha l = p?.Linha(linhaId);
        if (l == null) return false;
        PlanoGrupo g = p.Grupo(l.GrupoChave);
        if (g == null) return false;
        List<PlanoLinha> ordem = p.LinhasDo(g.Chave);
        int atual = ordem.IndexOf(l);
        // The target index is clamped to the group: moving the first of three rows to index 5
        // places it at index 2.
        novoIndice = Math.Max(0, Math.Min(ordem.Count - 1, novoIndice));
        // A move to the same place is a no-op only when the group is already manual. Otherwise the
        // code below still rewrites Ordem and sets OrdemManual, but the method returns false.
        if (atual < 0 || (atual == novoIndice && g.OrdemManual)) return false;
        ordem.RemoveAt(atual);
        ordem.Insert(novoIndice, l);
        // Rewrites every row's Ordem as 0..count-1 in the new list order, so the stored order
        // stays gap-free.
        for (int i = 0; i < ordem.Count; i++) ordem[i].Ordem = i;
        g.OrdemManual = true;
        return atual != novoIndice;
    }

    /// <summary>Sugestão sem o pavimento do modelo.</summary>
    public static RegraZona SugerirRegra(PlaceableItem it) { return SugerirRegra(it, null); }

    /// <summary>A regra sugerida ao amarrar uma vista: legenda, tabela e lista ficam no mesmo lugar em todas as pranchas;
    /// a vista com nível vale por pavimento, e também a sem nível cujo nome traz o pavimento do modelo; o resto fica só na prancha.</summary>
    public static RegraZona SugerirRegra(PlaceableItem it, string pavModelo)
    {
        // The checks run in order: sheet-wide types first (fixed even if they have a level), then
        // views with a level, then views without a level that name the model's floor. Everything
        // else stays on this sheet only.
        if (it == null) return RegraZona.SoNesta;
        if (it.Type == PlaceableType.Legenda || it.Type == PlaceableType.Tabela || it.Type == PlaceableType.ListaMateriais)
            return RegraZona.Fixa;
        if (it.NivelId >= 0) return RegraZona.PorPavimento;
        // Sem nível: conta o pavimento do modelo no nome da vista
        if (_SemNivelComPavimento(it.Type) && !string.IsNullOrEmpty(pavModelo) && _AchaComBorda(it.Name, pavModelo) >= 0)
            return RegraZona.PorPavimento;
        return RegraZona.SoNesta;
    }

    /// <summary>Os tipos que podem ser amarrados a um pavimento mesmo sem nível: 3D, corte, detalhe, desenho e elevação.</summary>
    private static bool _SemNivelComPavimento(PlaceableType t)
    { return t == PlaceableType.Vista3D || t == PlaceableType.Corte || t == PlaceableType.Detalhe || t == PlaceableType.Desenho || t == PlaceableType.Elevacao; }
    /// <summary>Atalho que lê a regra sem o plano.</summary>
    public static RegraZona RegraDe(PlanoGrupo g, string idVistaModelo, PlaceableItem it)
    { return RegraDe(g, idVistaModelo, it, null); }

    /// <summary>A regra usada ao replicar: a registrada no grupo, ou a sugestão com o pavimento do modelo.
    /// "Por pavimento" só vale se a vista pode ser amarrada a um pavimento; a vista que não pode ir em várias pranchas não fica fixa.</summary>
    public static RegraZona RegraDe(PlanoGrupo g, string idVistaModelo, PlaceableItem it, PlanoPranchas p)
    {
        // The model row's floor of this group feeds the suggestion; without a plan or group it is
        // null, and name-based per-floor suggestions cannot apply.
        string pavOrigem = p != null && g != null ? p.ModeloDo(g)?.Pavimento : null;
        RegraZona r;
        // Rules are keyed by the model view's id as text; a missing id is looked up as "". An
        // unregistered view gets the suggested rule.
        if (g == null || !g.Regras.TryGetValue(idVistaModelo ?? "", out r)) r = SugerirRegra(it, pavOrigem);
        // Registered rules go through the same checks as suggested ones, so a stored "per floor"
        // or "fixed" can still come out as "only here".
        if (r == RegraZona.PorPavimento && !PodePorPavimento(p, g, idVistaModelo, it))
            r = RegraZona.SoNesta; // a vista não tem pavimento: não pode ser amarrada a um
        // Vista que só pode estar numa prancha não se repete em todas
        if (r == RegraZona.Fixa && it != null && !it.CanBePlacedMultiple) r = RegraZona.SoNesta;
        return r;
    }

    /// <summary>Dá para amarrar esta vista a um pavimento: vista com nível, ou vista de um tipo que pode ir por pavimento
    /// cuja máscara do nome leva {pav}, ou com pavimento dado à mão.</summary>
    public static bool PodePorPavimento(PlanoPranchas p, PlanoGrupo g, string idVistaModelo, PlaceableItem it)
    {
        // A view with a level always qualifies; without a plan, only such views qualify.
        if (it == null) return false;
        if (it.NivelId >= 0) return true;
        if (p == null || !_SemNivelComPavimento(it.Type)) return false;
        // The mask used is the registered one or the one derived from the name, so a view whose
        // name contains the model's floor qualifies through the derived {pav}.
        if (MascaraDe(p, g, idVistaModelo, it).IndexOf("{pav}", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        // The manual floor table is keyed by the view id as text, the same key used for rules and
        // masks.
        return p.PavimentoManual.ContainsKey(idVistaModelo ?? "");
    }

    /// <summary>Deriva a máscara do nome sozinho: troca o texto do pavimento por {pav} e a sigla da disciplina por {disc}
    /// (só onde o texto tem borda de palavra).</summary>
    public static string MascaraDoNome(string nome, string sigla, string pav)
    {
        string m = nome ?? "";
        // Replaces only the first whole-word match. The cut uses the trimmed length because
        // _AchaComBorda trims the target before searching. Example: "CORTE AA - ARQ - 1º
        // PAVIMENTO" with pav "1º Pavimento" and sigla "ARQ" becomes "CORTE AA - {disc} - {pav}".
        if (!string.IsNullOrEmpty(pav)) { int i = _AchaComBorda(m, pav); if (i >= 0) m = m.Substring(0, i) + "{pav}" + m.Substring(i + pav.Trim().Length); }
        // The floor is replaced first, so the discipline is then searched in text that already
        // holds {pav}.
        if (!string.IsNullOrEmpty(sigla)) { int i = _AchaComBorda(m, sigla); if (i >= 0) m = m.Substring(0, i) + "{disc}" + m.Substring(i + sigla.Trim().Length); }
        return m;
    }

    /// <summary>A máscara que vale para a vista: a registrada no grupo, ou a derivada do nome com o pavimento do modelo
    /// e a disciplina do grupo (ou a sigla da vista).</summary>
    public static string MascaraDe(PlanoPranchas p, PlanoGrupo g, string idVistaModelo, PlaceableItem it)
    {
        string m;
        // A registered mask wins only if it is not blank; a blank entry falls through to the
        // derived mask.
        if (g != null && g.Mascaras != null && g.Mascaras.TryGetValue(idVistaModelo ?? "", out m) && !string.IsNullOrWhiteSpace(m)) return m;
        string pavModelo = p != null && g != null ? p.ModeloDo(g)?.Pavimento : null;
        // The group key serves as the discipline; a group without a key uses the view's own
        // abbreviation instead.
        return MascaraDoNome(it?.Name, g == null || string.IsNullOrEmpty(g.Chave) ? it?.Sigla : g.Chave, pavModelo);
    }

    /// <summary>Substituição direta (para expandir uma máscara em um nome esperado, ex.: para achar a vista correspondente no outro pavimento).</summary>
    public static string ExpandirNome(string mascara, string disc, string pav)
    { return _Trocar(_Trocar(mascara ?? "", "{disc}", disc ?? ""), "{pav}", pav ?? ""); }

    /// <summary>Nome normalizado para comparar nomes de vista entre pavimentos: maiúsculas, sem acento, com espaços únicos.</summary>
    public static string NormNome(string s)
    {
        // The result is used for exact, ordinal equality between view and zone names, so both
        // sides must pass through this method.
        StringBuilder b = new StringBuilder();
        bool sp = false;
        string t = _SemAcento(s ?? "").ToUpperInvariant().Trim();
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            // Collapses each run of whitespace into one space: "  Planta   Térreo " becomes
            // "PLANTA TERREO". The leading and trailing spaces are already gone through Trim.
            if (char.IsWhiteSpace(c)) { if (!sp) b.Append(' '); sp = true; }
            else { b.Append(c); sp = false; }
        }
        return b.ToString();
    }

    /// <summary>O pavimento de uma vista: o nível (a vista é gerada a partir dele) ou o dado à mão; se nada dado, tenta o nome.
    /// Devolve o nível e a fonte ("nível", "pelo nome", "à mão") — null se a vista não tem de onde tirar o pavimento.</summary>
    public static NivelDoPlano PavimentoDaVista(PlanoPranchas p, PlaceableItem it, out string fonte)
    {
        // fonte stays null whenever the method returns null.
        fonte = null;
        if (it == null) return null;
        List<NivelDoPlano> niveis = p != null ? p.Niveis : null;
        if (niveis == null) niveis = new List<NivelDoPlano>();
        if (it.NivelId >= 0)
        {
            fonte = "nível";
            // A view with a level always returns that level. If the plan does not list it, a level
            // object is built from the item's own level fields.
            NivelDoPlano n = niveis.FirstOrDefault<NivelDoPlano>(delegate(NivelDoPlano x) { return x.Id == it.NivelId; });
            if (n == null) { n = new NivelDoPlano(); n.Id = it.NivelId; n.UniqueId = it.NivelUniqueId; n.Nome = it.NivelNome; n.Cota = it.NivelCota; }
            return n;
        }
        if (p != null)
        {
            string uid;
            // A manual floor is stored as the level's UniqueId under the view id. It counts only
            // if that level is in the plan's list; otherwise the name is tried.
            if (p.PavimentoManual.TryGetValue(_Id(it).ToString(), out uid))
            {
                NivelDoPlano n = niveis.FirstOrDefault<NivelDoPlano>(delegate(NivelDoPlano x) { return x.UniqueId == uid; });
                if (n != null) { fonte = "à mão"; return n; }
            }
        }
        // The name fallback picks the longest level name found as a whole word.
        NivelDoPlano porNome = NivelPeloNome(it.Name, niveis);
        if (porNome != null) fonte = "pelo nome";
        return porNome;
    }

    /// <summary>O texto contém a palavra por inteiro (borda não-alfanumérica dos dois lados), ignorando acento e caixa.</summary>
    public static bool ContemPalavra(string s, string alvo) { return _AchaComBorda(s, alvo) >= 0; }

    /// <summary>Índice da primeira ocorrência da palavra (ignorando acento e caixa) com borda não-alfanumérica dos dois lados; -1 se não tem.
    /// Se tirar o acento muda o tamanho do texto, compara só sem caixa.</summary>
    private static int _AchaComBorda(string s, string alvo)
    {
        // An empty text or target never matches.
        if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(alvo)) return -1;
        string hs = _SemAcento(s).ToUpperInvariant(), ha = _SemAcento(alvo).ToUpperInvariant().Trim();
        // The index must be valid in the original string, because callers cut it at that position.
        // When removing accents changes the length, the comparison falls back to case-only
        // matching on the original text.
        if (hs.Length != s.Length || ha.Length == 0) { hs = s.ToUpperInvariant(); ha = alvo.Trim().ToUpperInvariant(); }
        int a = 0;
        while (a <= hs.Length - ha.Length)
        {
            int i = hs.IndexOf(ha, a, StringComparison.Ordinal);
            if (i < 0) return -1;
            // A match needs a non-letter, non-digit character (or the text edge) on both sides. In
            // "PLANTA 10", the target "1" is found at 7 but is followed by "0", so the search
            // moves on and returns -1. The target "10" returns 7.
            bool ee = i == 0 || !char.IsLetterOrDigit(hs[i - 1]), fd = i + ha.Length >= hs.Length || !char.IsLetterOrDigit(hs[i + ha.Length]);
            if (ee && fd) return i;
            a = i + 1;
        }
        return -1;
    }

    /// <summary>
    /// Gives the label for a rule; every value other than per floor and fixed reads as "only here".
    /// </summary>
    public static string NomeDaRegra(RegraZona r)
    {
        switch (r) { case RegraZona.PorPavimento: return "por pavimento"; case RegraZona.Fixa: return "fixa"; default: return "só nesta"; }
    }

    /// <summary>As vistas do mesmo tipo, do nível da linha e da mesma disciplina. Primeiro a que tem o nome esperado
    /// (o pavimento do modelo trocado pelo da linha), depois a própria vista-modelo, depois pela distância do nome e pelo nome.</summary>
    public static List<PlaceableItem> Candidatas(PlaceableItem doModelo, string pavModelo, string sigla, long nivelId, string pavLinha,
        IEnumerable<PlaceableItem> todos)
    {
        List<PlaceableItem> ach = new List<PlaceableItem>();
        // A model view or row without a level yields no candidates.
        if (doModelo == null || todos == null || nivelId < 0) return ach;
        // A discipline passed in wins; otherwise the model view's abbreviation is used. A view
        // whose abbreviation is null is compared as "".
        string disc = !string.IsNullOrEmpty(sigla) ? sigla : (doModelo.Sigla ?? "");
        foreach (PlaceableItem it in todos)
        {
            if (it == null || it.Type != doModelo.Type || it.NivelId != nivelId) continue;
            if (string.Equals(it.Sigla ?? "", disc, StringComparison.OrdinalIgnoreCase)) ach.Add(it);
        }
        // Only the floor is swapped in the model's name: "PLANTA TÉRREO" with floors "Térreo" →
        // "1º Pavimento" gives "PLANTA 1º Pavimento". The swap ignores case but not accents.
        string esperado = _NomeEsperado(doModelo.Name, pavModelo, pavLinha, null, null);
        // Sort keys in order: exact match with the expected name (trimmed, upper case) first; then
        // views sharing the model view's ModeloVistaId; then the smallest edit distance; then the
        // name, ignoring case. Callers take element 0.
        return ach.OrderBy(it => !string.Equals(_Norm(it.Name), _Norm(esperado), StringComparison.Ordinal) ? 1 : 0)
            .ThenBy(it => !(it.ModeloVistaId == doModelo.ModeloVistaId) ? 1 : 0)
            .ThenBy(it => _Distancia(_Norm(it.Name), _Norm(esperado))).ThenBy(it => it.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>As candidatas para a linha: vista-modelo com nível usa <see cref="Candidatas"/>; sem nível, as vistas do mesmo tipo
    /// cujo nome bate com a máscara expandida (se ela leva {pav}) ou que têm à mão o pavimento da linha e a mesma disciplina.</summary>
    public static List<PlaceableItem> CandidatasPorPavimento(PlanoPranchas p, PlanoGrupo gFonte, PlanoGrupo gAlvo, PlaceableItem doModelo, string idVistaModelo, PlanoLinha linha, IEnumerable<PlaceableItem> todos)
    {
        List<PlaceableItem> ach = new List<PlaceableItem>();
        // A row without a level gets no candidates, even for views placed by name.
        if (doModelo == null || linha == null || todos == null || linha.NivelId < 0) return ach;
        PlanoLinha modeloLinha = p?.ModeloDo(gFonte);
        // The discipline comes from the target group, so copying between groups looks for views of
        // the destination discipline.
        string disc = gAlvo == null || string.IsNullOrEmpty(gAlvo.Chave) ? (doModelo.Sigla ?? "") : gAlvo.Chave;
        // Views with a level are matched by level through Candidatas, using the source group's
        // model floor as the text to replace.
        if (doModelo.NivelId >= 0) return Candidatas(doModelo, modeloLinha != null ? modeloLinha.Pavimento : null, disc, linha.NivelId, linha.Pavimento, todos);
        // "{pav}" na máscara do nome da vista ou um pavimento marcado à mão
        string mascara = MascaraDe(p, gFonte, idVistaModelo, doModelo);
        bool comPav = mascara.IndexOf("{pav}", StringComparison.OrdinalIgnoreCase) >= 0;
        // The expected name is the mask filled with the target discipline and the row's floor,
        // normalized like the view names it is compared with.
        string esperado = NormNome(ExpandirNome(mascara, disc, linha.Pavimento));
        foreach (PlaceableItem it in todos)
        {
            if (it == null || it.Type != doModelo.Type || it.NivelId >= 0) continue; // do mesmo tipo, sem nível próprio
            // A name match counts only when the mask holds {pav}; without it every floor would
            // expect the same name.
            bool porMascara = comPav && string.Equals(NormNome(it.Name), esperado, StringComparison.Ordinal);
            string pavIt = null;
            // The manual route needs the view's stored floor to equal the row's level UniqueId. A
            // missing abbreviation on either side is accepted as the same discipline.
            bool porDono = p != null && p.PavimentoManual.TryGetValue(_Id(it).ToString(), out pavIt)
                && !string.IsNullOrEmpty(linha.NivelUniqueId) && pavIt == linha.NivelUniqueId
                && (string.IsNullOrEmpty(it.Sigla) || string.IsNullOrEmpty(disc) || string.Equals(it.Sigla, disc, StringComparison.OrdinalIgnoreCase));
            if (porMascara || porDono) ach.Add(it);
        }
        // Exact name matches come first, then the smallest edit distance, then the name, ignoring
        // case.
        return ach.OrderBy(it => !string.Equals(NormNome(it.Name), esperado, StringComparison.Ordinal) ? 1 : 0)
            .ThenBy(it => _Distancia(NormNome(it.Name), esperado)).ThenBy(it => it.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>O nome esperado: troca a primeira ocorrência do pavimento e depois a da disciplina (ignorando caixa).</summary>
    private static string _NomeEsperado(string nome, string pavDe, string pavPara, string discDe, string discPara)
    {
        // A null name gives "". Each replacement needs a non-empty "from" value and a non-null
        // "to" value.
        string n = nome ?? "";
        if (!string.IsNullOrEmpty(pavDe) && pavPara != null) n = _TrocarPalavra(n, pavDe, pavPara);
        if (!string.IsNullOrEmpty(discDe) && discPara != null) n = _TrocarPalavra(n, discDe, discPara);
        return n;
    }

    /// <summary>
    /// Replaces only the first occurrence, ignoring case and without checking word borders, unlike
    /// _AchaComBorda.
    /// </summary>
    private static string _TrocarPalavra(string s, string de, string para)
    {
        if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(de)) return s;
        int i = s.IndexOf(de, StringComparison.OrdinalIgnoreCase);
        if (i < 0) return s;
        return s.Substring(0, i) + para + s.Substring(i + de.Length);
    }
    /// <summary>
    /// Trims and upper-cases without removing accents, so "Térreo" and "Terreo" stay different
    /// here.
    /// </summary>
    private static string _Norm(string s) { return (s ?? "").Trim().ToUpperInvariant(); }

    /// <summary>Distância de edição entre dois textos.</summary>
    private static int _Distancia(string a, string b)
    {
        // Callers pass normalized, non-null text, so the null case is not handled.
        if (a == b) return 0;
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;
        // Keeps a single row of the edit-distance table; diag holds the previous row's value at
        // j-1 before it is overwritten. "ABC" and "ABD" give 1; "ABC" and "" give 3.
        int[] linha = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) linha[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            int diag = linha[0];
            linha[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int acima = linha[j];
                // Takes the minimum of deletion, insertion, and substitution (free when the
                // characters match).
                linha[j] = Math.Min(Math.Min(linha[j] + 1, linha[j - 1] + 1), diag + (a[i - 1] == b[j - 1] ? 0 : 1));
                diag = acima;
            }
        }
        return linha[b.Length];
    }

    /// <summary>
    /// Derives without a context, so layouts are used as stored, zones are treated as identical
    /// across layouts, and no zone centres are available.
    /// </summary>
    public static void Derivar(PlanoPranchas p, PlanoGrupo g, IList<PlaceableItem> todos)
    { Derivar(p, g, todos, null); }

    /// <summary>Deriva as pranchas do grupo a partir da prancha-modelo: carimbo, layout, vistas por regra e posições,
    /// aplicando as exceções de cada linha.</summary>
    public static void Derivar(PlanoPranchas p, PlanoGrupo g, IList<PlaceableItem> todos, ContextoDerivacao ctx)
    {
        // Nothing happens without a model row that has a sheet.
        if (p == null || g == null) return;
        PlanoLinha modelo = p.ModeloDo(g);
        if (modelo == null || modelo.Prancha == null) return;
        SheetGroup fonte = modelo.Prancha;
        // The model row is the source and carries no exceptions. Its exceptions are replaced if
        // they hold anything, and its derived snapshot and bases are cleared.
        modelo.NotasDerivacao.Clear();
        if (modelo.Excecoes == null || !modelo.Excecoes.Vazia) modelo.Excecoes = new ExcecoesLinha();
        modelo.AvisosExcecao.Clear();
        modelo.Derivada = null;
        modelo.BaseDaZona = null;
        todos = todos ?? new List<PlaceableItem>();
        // Vistas por pavimento do modelo que são de outro pavimento
        foreach (KeyValuePair<string, long> kv in fonte.RegionAssignments)
        {
            PlaceableItem it = fonte.Items.FirstOrDefault(x => _Id(x) == kv.Value);
            if (it == null) continue;
            // Only per-floor views are checked, and only when the model row has a floor.
            if (RegraDe(g, kv.Value.ToString(), it, p) != RegraZona.PorPavimento || modelo.NivelId < 0) continue;
            if (it.NivelId >= 0)
            {
                // Views with a level compare level ids; views without one compare the UniqueId of
                // the floor resolved by PavimentoDaVista, and the note names the source of that
                // floor.
                if (it.NivelId != modelo.NivelId)
                    modelo.NotasDerivacao.Add("a vista '" + it.Name + "' é de outro pavimento (" + (it.NivelNome ?? "?") + ")");
            }
            else
            {
                string fontePav;
                NivelDoPlano nv = PavimentoDaVista(p, it, out fontePav);
                if (nv != null && !string.IsNullOrEmpty(modelo.NivelUniqueId) && nv.UniqueId != modelo.NivelUniqueId)
                    modelo.NotasDerivacao.Add("a vista '" + it.Name + "' é de outro pavimento (" + (nv.Nome ?? "?") + ", " + fontePav + ")");
            }
        }
        // The model's layout goes through the context's substitution, and its zones are read once
        // for the whole group.
        string layoutModelo = _LayoutEfetivo(ctx, fonte.LayoutTemplateId);
        // Without a context or zone reader, zone lists are null, and every zone id is treated as
        // valid in every layout.
        IList<LayoutRegion> zonasModelo = ctx != null ? ctx.Regioes?.Invoke(layoutModelo) : null;
        foreach (PlanoLinha n in p.LinhasDo(g.Chave))
        {
            if (n.Id == modelo.Id) continue;
            // A row without a sheet or an exception set gets an empty one, so the code below can
            // write to both.
            if (n.Prancha == null) n.Prancha = new SheetGroup();
            if (n.Excecoes == null) n.Excecoes = new ExcecoesLinha();
            SheetGroup c = n.Prancha;
            ExcecoesLinha ex = n.Excecoes;
            n.NotasDerivacao.Clear();
            // A layout exception overrides the model's layout, and the result also passes through
            // the context's substitution.
            c.LayoutTemplateId = _LayoutEfetivo(ctx, ex.LayoutTemplateId ?? fonte.LayoutTemplateId);
            // A layout exception equal to the model's layout is not a difference and is cleared.
            if (ex.LayoutTemplateId != null && ex.LayoutTemplateId == layoutModelo) ex.LayoutTemplateId = null;
            c.SheetSizeName = fonte.SheetSizeName;
            // A title block exception of "" means "no title block" and becomes null on the sheet;
            // a null exception inherits the model's title block.
            c.TitleBlockId = ex.TitleBlockId != null ? (ex.TitleBlockId.Length == 0 ? null : ex.TitleBlockId) : fonte.TitleBlockId;
            c.LogoPath = fonte.LogoPath;
            // Assignments, items and positions start empty on every derivation. Manual edits to
            // this sheet survive only as exceptions recorded earlier by CapturarExcecoes.
            c.RegionAssignments = new Dictionary<string, long>();
            c.Items = new List<PlaceableItem>();
            c.Posicoes = new Dictionary<long, PosicaoNaFolha>();
            // Stores each filled zone's base position (null when none) so that CapturarExcecoes
            // can later measure offsets from it.
            var baseDaZona = new Dictionary<string, PosicaoNaFolha?>();
            bool mesmoLayout = string.Equals(c.LayoutTemplateId ?? "", layoutModelo ?? "", StringComparison.Ordinal);
            // With the same layout the model's zones are reused; otherwise the row's own layout is
            // read.
            IList<LayoutRegion> zonas = mesmoLayout ? zonasModelo : (ctx != null ? ctx.Regioes?.Invoke(c.LayoutTemplateId) : null);
            string layoutAnterior = n.Derivada?.LayoutTemplateId;
            // O layout mudou desde a última derivação: as exceções passam para as zonas correspondentes
            if (zonas != null && layoutAnterior != null && !string.Equals(layoutAnterior, c.LayoutTemplateId ?? "", StringComparison.Ordinal))
            {
                IList<LayoutRegion> zonasAnteriores = ctx != null ? ctx.Regioes?.Invoke(layoutAnterior) : null;
                if (zonasAnteriores != null)
                {
                    var vista = new Dictionary<string, long>();
                    var desvio = new Dictionary<string, DesvioMm>();
                    foreach (KeyValuePair<string, long> ev in ex.Vista)
                    {
                        string nova = _ZonaCorrespondente(ev.Key, zonasAnteriores, zonas);
                        if (nova == null)
                            n.AvisosExcecao.Add("exceção da zona '" + _NomeZona(ev.Key, zonasAnteriores, null) + "' descartada: o layout mudou e a zona não existe mais");
                        else if (!vista.ContainsKey(nova)) vista[nova] = ev.Value;
                    }
                    foreach (KeyValuePair<string, DesvioMm> ed in ex.Desvio)
                    {
                        string nova = _ZonaCorrespondente(ed.Key, zonasAnteriores, zonas);
                        if (nova == null)
                            n.AvisosExcecao.Add("exceção de posição da zona '" + _NomeZona(ed.Key, zonasAnteriores, null) + "' descartada: o layout mudou e a zona não existe mais");
                        else if (!desvio.ContainsKey(nova)) desvio[nova] = ed.Value;
                    }
                    ex.Vista = vista;
                    ex.Desvio = desvio;
                }
            }
            // Drops exceptions whose zone id is absent from the current layout, covering keys that
            // no remapping could carry.
            if (zonas != null)
            {
                var ids = new HashSet<string>(zonas.Select(z => z.Id));
                foreach (string k in ex.Vista.Keys.Concat(ex.Desvio.Keys).Distinct().Where(k => !ids.Contains(k)).ToList())
                {
                    ex.Vista.Remove(k);
                    ex.Desvio.Remove(k);
                    n.AvisosExcecao.Add("exceção da zona '" + _NomeZona(k, zonasModelo, zonas) + "' descartada: o layout mudou e a zona não existe mais");
                }
            }
            var preenchidas = new HashSet<string>();
            foreach (KeyValuePair<string, long> kv in fonte.RegionAssignments)
            {
                // With the same layout the model's zone id is used directly; otherwise it is
                // mapped by id, name or position.
                string cz = mesmoLayout ? kv.Key : _ZonaCorrespondente(kv.Key, zonasModelo, zonas);
                if (cz == null)
                {
                    n.NotasDerivacao.Add("a zona '" + _NomeZona(kv.Key, zonasModelo, null) + "' do modelo não existe no layout desta prancha");
                    continue;
                }
                if (zonas != null && !zonas.Any(z => z.Id == cz)) continue;
                // If two model zones map to the same zone here, only the first fills it.
                if (!preenchidas.Add(cz)) continue;
                PlaceableItem doModelo = fonte.Items.FirstOrDefault(x => _Id(x) == kv.Value);
                if (doModelo == null) continue;
                RegraZona regra = RegraDe(g, kv.Value.ToString(), doModelo, p);
                PlaceableItem escolhida = null;
                string nota = null;
                // Fixed reuses the model's view. Per floor takes the top candidate and notes how
                // many there were. "Only here" leaves the zone empty unless an exception fills it.
                if (regra == RegraZona.Fixa) escolhida = doModelo;
                else if (regra == RegraZona.PorPavimento)
                {
                    if (n.NivelId < 0) nota = "linha sem pavimento: a zona '" + doModelo.TypeLabel + "' fica vazia";
                    else
                    {
                        List<PlaceableItem> cands = CandidatasPorPavimento(p, g, g, doModelo, kv.Value.ToString(), n, todos);
                        if (cands.Count == 0)
                            nota = "sem vista de " + (string.IsNullOrEmpty(n.Pavimento) ? "este pavimento" : n.Pavimento)
                                + (string.IsNullOrEmpty(g.Chave) ? "" : " (" + g.Chave + ")")
                                + (doModelo.NivelId < 0 ? " pelo nome '" + ExpandirNome(MascaraDe(p, g, kv.Value.ToString(), doModelo), g.Chave, n.Pavimento) + "'" : "");
                        else
                        {
                            if (cands.Count > 1)
                                n.NotasDerivacao.Add(cands.Count.ToString() + " candidatas para '" + doModelo.TypeLabel + "': entrou '" + cands[0].Name + "'");
                            escolhida = cands[0];
                        }
                    }
                }
                long vistaExcecao;
                if (ex.Vista.TryGetValue(cz, out vistaExcecao))
                {
                    // An exception naming the view the rule already picks is redundant and is
                    // removed.
                    if (escolhida != null && vistaExcecao == _Id(escolhida)) ex.Vista.Remove(cz);
                    else if (vistaExcecao < 0)
                    {
                        escolhida = null;
                        nota = null;
                        n.NotasDerivacao.Add("zona '" + _NomeZona(cz, zonas, zonasModelo) + "' vazia nesta prancha (exceção)");
                    }
                    else
                    {
                        PlaceableItem daExcecao = todos.FirstOrDefault(x => _Id(x) == vistaExcecao);
                        // An exception view that no longer exists is dropped, and the zone keeps
                        // the rule's choice.
                        if (daExcecao == null)
                        {
                            ex.Vista.Remove(cz);
                            n.AvisosExcecao.Add("a vista da exceção na zona '" + _NomeZona(cz, zonas, zonasModelo) + "' não existe mais: voltou ao modelo");
                        }
                        else
                        {
                            escolhida = daExcecao;
                            nota = null;
                        }
                    }
                }
                if (nota != null) n.NotasDerivacao.Add(nota);
                if (escolhida == null) continue;
                long aid = _Id(escolhida);
                // A view already assigned to another zone of this sheet is not placed twice; that
                // zone is left out.
                if (c.RegionAssignments.ContainsValue(aid)) continue;
                c.RegionAssignments[cz] = aid;
                if (!c.Items.Any(x => _Id(x) == aid)) c.Items.Add(escolhida);
                PosicaoNaFolha? pos = null;
                PosicaoNaFolha daFonte;
                // The model's position is copied only with the same layout, since coordinates
                // belong to the zone arrangement.
                if (mesmoLayout && fonte.Posicoes != null && fonte.Posicoes.TryGetValue(kv.Value, out daFonte) && daFonte.Valida) pos = daFonte;
                baseDaZona[cz] = pos;
                _AplicarPosicao(c, cz, aid, pos, ex, ctx);
            }
            // Exceções em zonas que o modelo não preenche
            foreach (KeyValuePair<string, long> kv in ex.Vista.ToList())
            {
                if (preenchidas.Contains(kv.Key)) continue;
                // An "empty" exception in a zone the model leaves empty changes nothing and is
                // removed.
                if (kv.Value < 0) { ex.Vista.Remove(kv.Key); continue; }
                PlaceableItem vista = todos.FirstOrDefault(x => _Id(x) == kv.Value);
                if (vista == null)
                {
                    ex.Vista.Remove(kv.Key);
                    n.AvisosExcecao.Add("a vista da exceção na zona '" + _NomeZona(kv.Key, zonas, zonasModelo) + "' não existe mais");
                }
                else if (!c.RegionAssignments.ContainsValue(kv.Value))
                {
                    c.RegionAssignments[kv.Key] = kv.Value;
                    if (!c.Items.Any(x => _Id(x) == kv.Value)) c.Items.Add(vista);
                    baseDaZona[kv.Key] = null;
                    _AplicarPosicao(c, kv.Key, kv.Value, null, ex, ctx);
                }
            }
            // A position offset needs a view in its zone; offsets for empty zones are dropped with
            // a warning.
            foreach (string k in ex.Desvio.Keys.Where(k => !c.RegionAssignments.ContainsKey(k)).ToList())
            {
                ex.Desvio.Remove(k);
                n.AvisosExcecao.Add("exceção de posição da zona '" + _NomeZona(k, zonas, zonasModelo) + "' descartada: a zona ficou sem vista");
            }
            n.BaseDaZona = baseDaZona;
            // Stores a copy so that later edits to the row's sheet do not alter the snapshot used
            // by CapturarExcecoes.
            n.Derivada = Clonar(c);
        }
    }

    /// <summary>
    /// Maps a layout id through the context. A null result or any exception keeps the id given.
    /// </summary>
    private static string _LayoutEfetivo(ContextoDerivacao ctx, string id)
    {
        if (ctx == null || ctx.LayoutEfetivo == null) return id;
        try { return ctx.LayoutEfetivo(id) ?? id; } catch { return id; }
    }

    /// <summary>Põe a vista na posição de base, somando o desvio da exceção (sobre o centro da zona se não há base).</summary>
    private static void _AplicarPosicao(SheetGroup c, string cz, long aid, PosicaoNaFolha? baseP, ExcecoesLinha ex, ContextoDerivacao ctx)
    {
        DesvioMm desvio;
        // Without an offset for this zone, only a valid base position is written.
        if (ex != null && ex.Desvio.TryGetValue(cz, out desvio))
        {
            PosicaoNaFolha? b = baseP;
            // With an offset but no base, the zone centre from the context is the reference; a
            // failing callback counts as no centre.
            if (!b.HasValue && ctx != null && ctx.CentroDaZona != null)
            {
                try { b = ctx.CentroDaZona(c, cz); } catch { b = null; }
            }
            if (b.HasValue && b.Value.Valida)
            {
                // The offset is added in millimetres: base (100, 50) plus offset (5, -3) gives
                // (105, 47).
                PosicaoNaFolha pos = b.Value;
                pos.XMm += desvio.Dx;
                pos.YMm += desvio.Dy;
                c.Posicoes[aid] = pos;
                return;
            }
        }
        // When neither base nor offset gives a valid position, no entry is written, and the view
        // keeps no stored position.
        if (baseP.HasValue && baseP.Value.Valida) c.Posicoes[aid] = baseP.Value;
    }

    /// <summary>A zona do outro layout que corresponde à do modelo: o mesmo id, o mesmo nome ou a mesma posição na lista.</summary>
    private static string _ZonaCorrespondente(string zonaModelo, IList<LayoutRegion> zonasM, IList<LayoutRegion> zonasL)
    {
        // Without the target zone list, the model's id is returned unchanged.
        if (zonasL == null) return zonaModelo;
        if (zonasL.Any(z => z.Id == zonaModelo)) return zonaModelo;
        LayoutRegion zm = zonasM != null ? zonasM.FirstOrDefault(z => z.Id == zonaModelo) : null;
        if (zm == null) return null;
        // Names are compared after NormNome, so "Planta  baixa" and "PLANTA BAIXA" match.
        LayoutRegion porNome = zonasL.FirstOrDefault(z => !string.IsNullOrEmpty(z.Name) && string.Equals(NormNome(z.Name), NormNome(zm.Name), StringComparison.Ordinal));
        if (porNome != null) return porNome.Id;
        // The last resort is the same index: the model's third zone maps to the layout's third
        // zone, or to nothing if the layout has fewer.
        int i = zonasM.IndexOf(zm);
        if (i < 0 || i >= zonasL.Count) return null;
        return zonasL[i].Id;
    }

    private static string _NomeZona(string id, IList<LayoutRegion> a, IList<LayoutRegion> b)
    {
        // Looks in the first list, then the second, and falls back to the id itself (or "" for a
        // null id).
        LayoutRegion z = (a != null ? a.FirstOrDefault(x => x.Id == id) : null) ?? (b != null ? b.FirstOrDefault(x => x.Id == id) : null);
        if (z == null || string.IsNullOrEmpty(z.Name)) return id ?? "";
        return z.Name;
    }

    /// <summary>
    /// Copies the three collections into new ones, so adding or removing entries does not affect
    /// the source; the PlaceableItem objects themselves are shared.
    /// </summary>
    public static SheetGroup Clonar(SheetGroup s)
    {
        if (s == null) return null;
        return new SheetGroup
        {
            Id = s.Id,
            Name = s.Name,
            LayoutTemplateId = s.LayoutTemplateId,
            SheetSizeName = s.SheetSizeName,
            TitleBlockId = s.TitleBlockId,
            LogoPath = s.LogoPath,
            Items = new List<PlaceableItem>(s.Items ?? new List<PlaceableItem>()),
            RegionAssignments = new Dictionary<string, long>(s.RegionAssignments ?? new Dictionary<string, long>()),
            Posicoes = new Dictionary<long, PosicaoNaFolha>(s.Posicoes ?? new Dictionary<long, PosicaoNaFolha>())
        };
    }

    /// <summary>Compara a prancha editada com a derivada e grava as diferenças como exceções da linha. Devolve se mudou algo.</summary>
    public static bool CapturarExcecoes(PlanoPranchas p, PlanoLinha l, ContextoDerivacao ctx)
    {
        // Model rows and rows that were never derived record nothing.
        if (p == null || l == null || l.Derivada == null || l.Prancha == null || p.EhModelo(l)) return false;
        SheetGroup derivada = l.Derivada;
        SheetGroup atual = l.Prancha;
        if (l.Excecoes == null) l.Excecoes = new ExcecoesLinha();
        ExcecoesLinha ex = l.Excecoes;
        SheetGroup doModelo = p.ModeloDo(p.Grupo(l.GrupoChave))?.Prancha;
        bool mudou = false;
        if (!_MesmoTexto(atual.TitleBlockId, derivada.TitleBlockId))
        {
            // A title block that returned to the model's clears the exception. Any other title
            // block is recorded, with null stored as "", the "no title block" convention used by
            // Derivar.
            ex.TitleBlockId = doModelo == null || !_MesmoTexto(atual.TitleBlockId, doModelo.TitleBlockId) ? (atual.TitleBlockId ?? "") : null;
            mudou = true;
        }
        string layoutAtual = _LayoutEfetivo(ctx, atual.LayoutTemplateId);
        string layoutDerivado = _LayoutEfetivo(ctx, derivada.LayoutTemplateId);
        // A layout change is recorded and the method returns at once. Zone ids of different
        // layouts cannot be compared, and Derivar remaps the exceptions on the next run.
        if (!_MesmoTexto(layoutAtual, layoutDerivado))
        {
            // Choosing the model's layout again clears the layout exception instead of recording
            // it.
            ex.LayoutTemplateId = doModelo != null && _MesmoTexto(layoutAtual, _LayoutEfetivo(ctx, doModelo.LayoutTemplateId)) ? null : layoutAtual;
            l.AvisosExcecao.Clear();
            return true;
        }
        // Checks the union of zones from both sheets, so both added and removed views are caught.
        var zonas = new HashSet<string>(derivada.RegionAssignments.Keys);
        foreach (string z in atual.RegionAssignments.Keys) zonas.Add(z);
        foreach (string m in zonas)
        {
            long idDerivada, idAtual;
            bool naDerivada = derivada.RegionAssignments.TryGetValue(m, out idDerivada);
            bool naAtual = atual.RegionAssignments.TryGetValue(m, out idAtual);
            bool mesma = naDerivada && naAtual && idDerivada == idAtual;
            if (!mesma && (naDerivada || naAtual))
            {
                // A different view records its id; a zone emptied by hand records -1, which
                // Derivar reads as "empty".
                ex.Vista[m] = naAtual ? idAtual : -1L;
                mudou = true;
            }
            if (!naAtual)
            {
                // A zone without a view cannot keep a position offset.
                if (ex.Desvio.Remove(m)) mudou = true;
                continue;
            }
            PosicaoNaFolha posAtual = default(PosicaoNaFolha);
            PosicaoNaFolha posDerivada = default(PosicaoNaFolha);
            bool temAtual = atual.Posicoes != null && atual.Posicoes.TryGetValue(idAtual, out posAtual) && posAtual.Valida;
            bool temDerivada = mesma && derivada.Posicoes != null && derivada.Posicoes.TryGetValue(idAtual, out posDerivada) && posDerivada.Valida;
            // For the same view, a change in validity or a coordinate difference above 0.01 mm
            // counts as moved. For a different view, any valid position counts, since there is no
            // derived position to compare with.
            bool moveu = mesma
                ? temAtual != temDerivada || (temAtual && (Math.Abs(posAtual.XMm - posDerivada.XMm) > 0.01 || Math.Abs(posAtual.YMm - posDerivada.YMm) > 0.01))
                : temAtual;
            if (!moveu) continue;
            PosicaoNaFolha? basePos = null;
            // The stored base applies only when the view is still the derived one; otherwise the
            // zone centre is the reference.
            if (mesma && l.BaseDaZona != null) l.BaseDaZona.TryGetValue(m, out basePos);
            if (!basePos.HasValue && ctx != null && ctx.CentroDaZona != null)
            {
                try { basePos = ctx.CentroDaZona(atual, m); } catch { basePos = null; }
            }
            PosicaoNaFolha? nova = temAtual ? posAtual : (PosicaoNaFolha?)null;
            if (!nova.HasValue && ctx != null && ctx.CentroDaZona != null)
            {
                try { nova = ctx.CentroDaZona(atual, m); } catch { nova = null; }
            }
            if (basePos.HasValue && nova.HasValue)
            {
                // The base and new positions are put in the same sheet scale using the sheet
                // sizes. For example, with base width 841 and new width 594, escX ≈ 1.416; a new X
                // of 300 gives about 424.7, and a base X of 420 gives dx ≈ 4.7 mm. A missing size
                // leaves the factor at 1.
                double escX = basePos.Value.FolhaWMm > 0 && nova.Value.FolhaWMm > 0 ? basePos.Value.FolhaWMm / nova.Value.FolhaWMm : 1;
                double escY = basePos.Value.FolhaHMm > 0 && nova.Value.FolhaHMm > 0 ? basePos.Value.FolhaHMm / nova.Value.FolhaHMm : 1;
                double dx = nova.Value.XMm * escX - basePos.Value.XMm;
                double dy = nova.Value.YMm * escY - basePos.Value.YMm;
                // Offsets below 0.05 mm on both axes are treated as none and remove any stored
                // offset.
                if (Math.Abs(dx) < 0.05 && Math.Abs(dy) < 0.05) ex.Desvio.Remove(m);
                else ex.Desvio[m] = new DesvioMm { Dx = dx, Dy = dy };
                mudou = true;
            }
        }
        // Recorded changes make earlier exception warnings obsolete, so they are cleared.
        if (mudou) l.AvisosExcecao.Clear();
        return mudou;
    }

    private static bool _MesmoTexto(string a, string b)
    { return string.Equals(a ?? "", b ?? "", StringComparison.Ordinal); }

    /// <summary>As exceções da linha em texto, com a chave para voltar ao modelo ("tb", "layout", "v:zona", "d:zona").</summary>
    public static List<KeyValuePair<string, string>> DescreverExcecoes(PlanoPranchas p, PlanoLinha l, Func<string, string> nomeZona, Func<long, string> nomeVista, Func<string, string> nomeCarimbo, Func<string, string> nomeLayout)
    {
        // Each entry pairs a key that VoltarAoModelo understands with a readable text.
        var lista = new List<KeyValuePair<string, string>>();
        ExcecoesLinha ex = l != null ? l.Excecoes : null;
        if (ex == null) return lista;
        SheetGroup doModelo = p?.ModeloDo(p.Grupo(l.GrupoChave))?.Prancha;
        // The zone-name callback is optional; a null result shows the zone id.
        Func<string, string> zona = z => nomeZona == null ? z : (nomeZona(z) ?? z);
        if (ex.TitleBlockId != null)
            lista.Add(new KeyValuePair<string, string>("tb", "Carimbo: " + (nomeCarimbo != null ? nomeCarimbo(ex.TitleBlockId) : ex.TitleBlockId)
                + " (modelo: " + (nomeCarimbo == null ? (doModelo?.TitleBlockId ?? "") : nomeCarimbo(doModelo?.TitleBlockId ?? "")) + ")"));
        if (ex.LayoutTemplateId != null)
            lista.Add(new KeyValuePair<string, string>("layout", "Layout: " + (nomeLayout != null ? nomeLayout(ex.LayoutTemplateId) : ex.LayoutTemplateId)
                + " (modelo: " + (nomeLayout == null ? (doModelo?.LayoutTemplateId ?? "") : nomeLayout(doModelo?.LayoutTemplateId)) + ")"));
        // A negative view id reads as "no view", matching the "empty" convention of Derivar and
        // CapturarExcecoes.
        foreach (KeyValuePair<string, long> v in ex.Vista)
            lista.Add(new KeyValuePair<string, string>("v:" + v.Key, zona(v.Key) + ": "
                + (v.Value < 0 ? "sem vista" : "vista " + (nomeVista != null ? nomeVista(v.Value) : v.Value.ToString()))));
        foreach (KeyValuePair<string, DesvioMm> d in ex.Desvio)
        {
            var partes = new List<string>();
            // Axes below 0.05 mm are left out, the same limit under which CapturarExcecoes drops
            // an offset.
            if (Math.Abs(d.Value.Dx) >= 0.05) partes.Add(_Mm(d.Value.Dx) + " em X");
            if (Math.Abs(d.Value.Dy) >= 0.05) partes.Add(_Mm(d.Value.Dy) + " em Y");
            lista.Add(new KeyValuePair<string, string>("d:" + d.Key, zona(d.Key) + ": posição " + string.Join(", ", partes)));
        }
        return lista;
    }

    /// <summary>
    /// Shows a sign and at most one decimal in Brazilian format: 4.72 gives "+4,7 mm", and -3 gives
    /// "-3 mm".
    /// </summary>
    private static string _Mm(double v)
    { return (v >= 0 ? "+" : "") + v.ToString("0.#", CultureInfo.GetCultureInfo("pt-BR")) + " mm"; }

    /// <summary>Apaga a exceção da chave (ou todas, com "*"). Devolve se havia algo.</summary>
    public static bool VoltarAoModelo(PlanoLinha l, string chave)
    {
        ExcecoesLinha ex = l != null ? l.Excecoes : null;
        if (ex == null || string.IsNullOrEmpty(chave)) return false;
        // "*" resets every exception and the warnings, and returns true if either existed. The
        // model's values come back on the next Derivar.
        if (chave == "*")
        {
            bool havia = !ex.Vazia || l.AvisosExcecao.Count > 0;
            l.Excecoes = new ExcecoesLinha();
            l.AvisosExcecao.Clear();
            return havia;
        }
        if (chave == "tb")
        {
            bool havia = ex.TitleBlockId != null;
            ex.TitleBlockId = null;
            return havia;
        }
        if (chave == "layout")
        {
            bool havia = ex.LayoutTemplateId != null;
            ex.LayoutTemplateId = null;
            return havia;
        }
        // "v:" and "d:" prefixes remove the view or position exception of the zone named after the
        // prefix; an unknown key returns false.
        if (chave.StartsWith("v:", StringComparison.Ordinal)) return ex.Vista.Remove(chave.Substring(2));
        return chave.StartsWith("d:", StringComparison.Ordinal) && ex.Desvio.Remove(chave.Substring(2));
    }

    /// <summary>Copia a prancha-modelo de um grupo para o modelo de outro, trocando as vistas pela regra de cada zona.
    /// Devolve as zonas que ficaram sem vista.</summary>
    public static List<string> CopiarModelo(PlanoPranchas p, PlanoGrupo de, PlanoGrupo para, IList<PlaceableItem> todos)
    {
        var faltando = new List<string>();
        // Copying a group onto itself, or with any argument missing, does nothing and reports no
        // missing zones.
        if (p == null || de == null || para == null || ReferenceEquals(de, para)) return faltando;
        PlanoLinha origem = p.ModeloDo(de);
        PlanoLinha destino = p.ModeloDo(para);
        if (origem?.Prancha == null || destino == null) return faltando;
        if (destino.Prancha == null) destino.Prancha = new SheetGroup();
        SheetGroup fonte = origem.Prancha;
        SheetGroup alvo = destino.Prancha;
        // The target model takes the source's layout, size, title block and logo. Its zones,
        // items, positions, rules, masks and copy warnings start empty.
        alvo.LayoutTemplateId = fonte.LayoutTemplateId;
        alvo.SheetSizeName = fonte.SheetSizeName;
        alvo.TitleBlockId = fonte.TitleBlockId;
        alvo.LogoPath = fonte.LogoPath;
        alvo.RegionAssignments = new Dictionary<string, long>();
        alvo.Items = new List<PlaceableItem>();
        alvo.Posicoes = new Dictionary<long, PosicaoNaFolha>();
        para.Regras = new Dictionary<string, RegraZona>();
        para.AvisosCopia = new List<string>();
        Dictionary<string, string> mascaras = de.Mascaras ?? new Dictionary<string, string>();
        para.Mascaras = new Dictionary<string, string>();
        foreach (KeyValuePair<string, long> kv in fonte.RegionAssignments)
        {
            PlaceableItem it = fonte.Items.FirstOrDefault(x => _Id(x) == kv.Value);
            if (it == null) continue;
            // The rule comes from the source group, and the chosen view's rule is then stored in
            // the target group under the new view's id.
            RegraZona regra = RegraDe(de, kv.Value.ToString(), it, p);
            PlaceableItem escolhida = null;
            if (regra == RegraZona.Fixa) escolhida = it;
            else if (regra == RegraZona.PorPavimento)
            {
                // The target model row is used as the row, so a target row without a level finds
                // no per-floor view.
                escolhida = CandidatasPorPavimento(p, de, para, it, kv.Value.ToString(), destino, todos).FirstOrDefault();
                string mascara;
                // A registered mask moves to the target group under the id of the chosen view.
                if (escolhida != null && mascaras.TryGetValue(kv.Value.ToString(), out mascara) && !string.IsNullOrWhiteSpace(mascara))
                    para.Mascaras[_Id(escolhida).ToString()] = mascara;
            }
            else
            {
                // For "only here" views, the source group key in the name is replaced by the
                // target's. A name without that key stays the same, and no view is picked.
                string esperado = _NomeEsperado(it.Name, null, null, de.Chave, para.Chave);
                if (!string.Equals(_Norm(esperado), _Norm(it.Name), StringComparison.Ordinal))
                    escolhida = todos != null ? todos.FirstOrDefault(x => x != null && x.Type == it.Type && string.Equals(_Norm(x.Name), _Norm(esperado), StringComparison.Ordinal)) : null;
            }
            if (escolhida == null)
            {
                // Missing zones are reported as the view's type label with the rule name.
                faltando.Add(it.TypeLabel + " (" + NomeDaRegra(regra) + ")");
                continue;
            }
            long aid = _Id(escolhida);
            // A view already placed in another zone of the target is not placed again.
            if (alvo.RegionAssignments.ContainsValue(aid)) continue;
            alvo.RegionAssignments[kv.Key] = aid;
            para.Regras[aid.ToString()] = regra;
            if (!alvo.Items.Any(x => _Id(x) == aid)) alvo.Items.Add(escolhida);
            PosicaoNaFolha pos;
            // Positions are carried over under the new view's id, since both sheets share the
            // layout.
            if (fonte.Posicoes != null && fonte.Posicoes.TryGetValue(kv.Value, out pos) && pos.Valida) alvo.Posicoes[aid] = pos;
        }
        return faltando;
    }

    /// <summary>Liga as linhas às pranchas existentes (pela marca ou pela criada), numera e dá o estado e os motivos de cada linha.</summary>
    public static void Avaliar(PlanoPranchas p, IList<PranchaExistente> existentes, Func<SheetGroup, bool> temCarimbo, Func<PlanoLinha, KeyValuePair<List<string>, List<string>>> encaixe = null)
    {
        if (p == null) return;
        existentes = existentes ?? new List<PranchaExistente>();
        // Each existing Revit sheet links to at most one row.
        var usadasPorMarca = new HashSet<long>();
        foreach (PlanoLinha g in p.Linhas)
        {
            g.Existente = null;
            g.ExistenteAlheia = null;
            g.VistasFaltando = 0;
            foreach (PranchaExistente e in existentes)
            {
                // The first pass links by the mark stored on the sheet: the mark's row id must
                // equal the row's, and the plan id must match unless the row id starts with
                // "pav:".
                if (e.Marca == null || usadasPorMarca.Contains(e.Id) || !string.Equals(e.Marca.LinhaId, g.Id, StringComparison.Ordinal)) continue;
                if (!string.Equals(e.Marca.PlanoId, p.Id, StringComparison.Ordinal) && !(g.Id ?? "").StartsWith("pav:", StringComparison.Ordinal)) continue;
                g.Existente = e;
                usadasPorMarca.Add(e.Id);
                break;
            }
        }
        foreach (PlanoLinha l in p.Linhas)
        {
            // The second pass links rows still unlinked through the UniqueId recorded when the
            // row's sheet was created.
            if (l.Existente != null || string.IsNullOrEmpty(l.UniqueIdCriada)) continue;
            PranchaExistente criada = existentes.FirstOrDefault(x => !usadasPorMarca.Contains(x.Id) && string.Equals(x.UniqueId, l.UniqueIdCriada, StringComparison.Ordinal));
            if (criada != null)
            {
                l.Existente = criada;
                usadasPorMarca.Add(criada.Id);
            }
        }
        // Numbering runs after linking, so linked rows show their Revit numbers and new rows avoid
        // them.
        Numerar(p);
        var porNumero = new Dictionary<string, PranchaExistente>(StringComparer.Ordinal);
        foreach (PranchaExistente e in existentes)
        {
            string chave = SheetGenerator.ChaveNumero(e.Numero);
            // Only unlinked sheets are indexed by number key; when two share a key, the first is
            // kept.
            if (!usadasPorMarca.Contains(e.Id) && chave.Length > 0 && !porNumero.ContainsKey(chave)) porNumero[chave] = e;
        }
        List<PlanoLinha> aCriar = p.Linhas.Where(l => l.Existente == null && l.Marcada).ToList();
        var repeticoes = new Dictionary<string, int>(StringComparer.Ordinal);
        // Counts how many rows to create share each number key, to flag masks that repeat a
        // number.
        foreach (PlanoLinha l in aCriar)
        {
            string chave = SheetGenerator.ChaveNumero(l.Numero);
            if (chave.Length == 0) continue;
            int vezes;
            repeticoes.TryGetValue(chave, out vezes);
            repeticoes[chave] = vezes + 1;
        }
        var linhasDaVista = new Dictionary<long, List<PlanoLinha>>();
        foreach (PlanoLinha l in aCriar)
        {
            if (l.Prancha == null) continue;
            foreach (PlaceableItem it in l.Prancha.Items)
            {
                // Only views that may appear on just one sheet are tracked, listing the rows to
                // create that use each of them.
                if (it == null || it.CanBePlacedMultiple) continue;
                long id = _Id(it);
                List<PlanoLinha> linhas;
                if (!linhasDaVista.TryGetValue(id, out linhas)) linhasDaVista[id] = linhas = new List<PlanoLinha>();
                if (!linhas.Contains(l)) linhas.Add(l);
            }
        }
        foreach (PlanoLinha l in p.Linhas)
        {
            l.Motivos = new List<string>();
            if (l.Existente != null)
            {
                l.Estado = EstadoLinha.JaExiste;
                l.Motivos.Add("já existe no Revit: " + l.Existente.Numero + " - " + l.Existente.Nome);
                if (l.Existente.Vistas != null && l.Prancha != null)
                {
                    // Counts plan views missing from the existing sheet, ignoring single-placement
                    // views already placed on some sheet.
                    l.VistasFaltando = l.Prancha.Items.Count(it => it != null && !l.Existente.Vistas.Contains(_Id(it)) && (it.CanBePlacedMultiple || !it.IsOnSheet));
                    if (l.VistasFaltando > 0)
                        l.Motivos.Add("faltam " + l.VistasFaltando.ToString() + (l.VistasFaltando == 1 ? " vista" : " vistas") + " do plano nesta prancha (Completar)");
                }
                continue;
            }
            if (l.Marcada)
            {
                PranchaExistente alheia;
                string chave = SheetGenerator.ChaveNumero((l.Numero ?? "").Trim());
                // A checked new row whose number belongs to an unlinked sheet is marked as
                // existing, with that sheet stored in ExistenteAlheia.
                if (chave.Length > 0 && porNumero.TryGetValue(chave, out alheia))
                {
                    l.ExistenteAlheia = alheia;
                    l.Estado = EstadoLinha.JaExiste;
                    l.Motivos.Add("existe (outra origem): " + alheia.Numero + " - " + alheia.Nome + " · Usar próximos livres ou Adotar");
                    continue;
                }
            }
            if (!l.Marcada)
            {
                l.Estado = EstadoLinha.Desmarcada;
                l.Motivos.Add(l.SemVistaAoCriar ? "sem vista" : "desmarcada");
                continue;
            }
            var erros = new List<string>();
            var avisos = new List<string>();
            string numero = (l.Numero ?? "").Trim();
            if (numero.Length == 0) erros.Add("sem número");
            else
            {
                string chave = SheetGenerator.ChaveNumero(numero);
                int vezes;
                if (repeticoes.TryGetValue(chave, out vezes) && vezes > 1)
                    erros.Add("a máscara repete " + numero + " em " + vezes.ToString() + " linhas");
                // A new row also clashes with a number held by a sheet linked to another row.
                PlanoLinha dona = p.Linhas.FirstOrDefault(o => o.Existente != null && SheetGenerator.ChaveNumero(o.Existente.Numero) == chave);
                if (dona != null)
                    erros.Add("o número " + numero + " já é da prancha " + dona.Existente.Numero + " - " + dona.Existente.Nome);
            }
            // A missing sheet or a failing title-block check both produce the same error.
            if (l.Prancha == null || (temCarimbo != null && !temCarimbo(l.Prancha))) erros.Add("escolha o carimbo");
            if (l.Prancha != null)
            {
                foreach (PlaceableItem it in l.Prancha.Items)
                {
                    if (it == null || it.CanBePlacedMultiple) continue;
                    if (it.IsOnSheet) erros.Add("'" + it.Name + "' já está na prancha " + it.SheetNumber + " do Revit");
                    List<PlanoLinha> linhas;
                    // The first row listing a single-placement view is accepted, and later rows
                    // get the error. With rows R1 and R2 both using view V, only R2 is flagged.
                    if (linhasDaVista.TryGetValue(_Id(it), out linhas) && linhas.Count > 1 && !ReferenceEquals(linhas[0], l))
                        erros.Add("vista repetida: '" + it.Name + "' já está em " + (string.IsNullOrEmpty(linhas[0].Numero) ? linhas[0].Nome : linhas[0].Numero));
                }
                if (l.Prancha.Items.Count == 0) avisos.Add("prancha sem vistas");
            }
            if (string.IsNullOrEmpty(l.GrupoChave)) avisos.Add("sem grupo");
            avisos.AddRange(l.NotasDerivacao);
            avisos.AddRange(l.AvisosExcecao);
            // The optional fit check adds errors (Key) and warnings (Value); an exception it
            // throws is ignored.
            if (encaixe != null)
            {
                try
                {
                    KeyValuePair<List<string>, List<string>> r = encaixe(l);
                    if (r.Key != null) erros.AddRange(r.Key);
                    if (r.Value != null) avisos.AddRange(r.Value);
                }
                catch { }
            }
            l.Motivos.AddRange(erros);
            l.Motivos.AddRange(avisos);
            // Any error makes the row an error; otherwise any warning makes it a warning;
            // otherwise it is OK.
            l.Estado = erros.Count > 0 ? EstadoLinha.Erro : avisos.Count > 0 ? EstadoLinha.Aviso : EstadoLinha.Ok;
        }
    }

    /// <summary>Lê linhas coladas de planilha (número e nome separados por tabulação). A primeira linha é pulada se for cabeçalho;
    /// "A01..A05" vira uma faixa de números.</summary>
    public static List<LinhaColada> LerColagem(string texto)
    {
        var lista = new List<LinhaColada>();
        if (string.IsNullOrWhiteSpace(texto)) return lista;
        // CRLF and lone CR line endings become LF before splitting, and blank lines are skipped.
        string[] linhas = texto.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        bool primeira = true;
        foreach (string linha in linhas)
        {
            if (string.IsNullOrWhiteSpace(linha)) continue;
            string[] cel = linha.Split('\t').Select(c => (c ?? "").Trim()).ToArray();
            string numero = cel.Length != 0 ? cel[0] : "";
            string nome = cel.Length > 1 ? cel[1] : "";
            // Only the first non-blank line is checked as a header, through its first cell after
            // removing accents, "º" and dots and upper-casing it.
            if (primeira)
            {
                primeira = false;
                string cab = _SemAcento(numero).ToUpperInvariant().Replace("º", "").Replace(".", "").Trim();
                if (cab == "N" || cab == "NO" || cab == "NUMERO" || cab == "NUMBER" || cab == "N°") continue;
            }
            // A range in the first cell expands into one row per number, each with the same name,
            // or null if the name is empty.
            List<string> faixa = _Faixa(numero);
            if (faixa != null)
            {
                foreach (string num in faixa)
                    lista.Add(new LinhaColada { Numero = num, Nome = cel.Length > 1 && nome.Length > 0 ? nome : null });
            }
            else if (cel.Length >= 2 && nome.Length > 0)
                lista.Add(new LinhaColada { Numero = numero.Length > 0 ? numero : null, Nome = nome });
            else if (numero.Length > 0)
                lista.Add(new LinhaColada { Numero = null, Nome = numero });
        }
        return lista;
    }

    /// <summary>Os números da faixa "prefixo+início..prefixo+fim" (até 500 passos), com a largura do início; null se não é faixa.</summary>
    private static List<string> _Faixa(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        int i = s.IndexOf("..", StringComparison.Ordinal);
        // Needs text before and after "..".
        if (i <= 0 || i + 2 >= s.Length) return null;
        string de = s.Substring(0, i).Trim();
        string ate = s.Substring(i + 2).Trim();
        string prefDe, prefAte;
        int nDe, nAte, largura, larguraAte;
        if (!_PrefixoNumero(de, out prefDe, out nDe, out largura)) return null;
        if (!_PrefixoNumero(ate, out prefAte, out nAte, out larguraAte)) return null;
        // Both ends must share the prefix (ignoring case), run upward, and span at most 501
        // numbers; otherwise the text is not a range.
        if (!string.Equals(prefDe, prefAte, StringComparison.OrdinalIgnoreCase) || nAte < nDe || nAte - nDe > 500) return null;
        var lista = new List<string>();
        // The start's prefix and digit count are used: "A08..A10" gives A08, A09, A10, and
        // "A8..A10" gives A8, A9, A10.
        for (int n = nDe; n <= nAte; n++)
            lista.Add(prefDe + n.ToString(new string('0', Math.Max(1, largura)), CultureInfo.InvariantCulture));
        return lista;
    }

    private static bool _PrefixoNumero(string s, out string prefixo, out int numero, out int largura)
    {
        prefixo = "";
        numero = 0;
        largura = 0;
        // Walks back over the trailing digits; text that does not end in a digit is not a number.
        int i = s.Length;
        while (i > 0 && char.IsDigit(s[i - 1])) i--;
        if (i == s.Length) return false;
        prefixo = s.Substring(0, i);
        string digitos = s.Substring(i);
        largura = digitos.Length;
        // Only plain digits parse; a digit run too long for int returns false.
        return int.TryParse(digitos, NumberStyles.None, CultureInfo.InvariantCulture, out numero);
    }

    private static string _SemAcento(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Decomposes characters, drops combining marks and recomposes, so "Térreo" becomes
        // "Terreo".
        string d = s.Normalize(NormalizationForm.FormD);
        StringBuilder b = new StringBuilder();
        for (int i = 0; i < d.Length; i++)
            if (CharUnicodeInfo.GetUnicodeCategory(d[i]) != UnicodeCategory.NonSpacingMark) b.Append(d[i]);
        return b.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>O nível cujo nome aparece por inteiro no texto (ignorando acento e caixa); o de nome mais longo ganha.</summary>
    public static NivelDoPlano NivelPeloNome(string texto, IEnumerable<NivelDoPlano> niveis)
    {
        if (string.IsNullOrWhiteSpace(texto) || niveis == null) return null;
        // Padding with spaces gives every match a border character, even at the start or end of
        // the text.
        string t = " " + _SemAcento(texto).ToUpperInvariant() + " ";
        NivelDoPlano melhor = null;
        int tamanho = 0;
        foreach (NivelDoPlano n in niveis)
        {
            if (n == null || string.IsNullOrWhiteSpace(n.Nome)) continue;
            string nome = _SemAcento(n.Nome).ToUpperInvariant().Trim();
            // Names no longer than the current best are skipped, so the longest whole-word match
            // wins whatever the list order.
            if (nome.Length <= tamanho) continue;
            int i = t.IndexOf(nome, StringComparison.Ordinal);
            if (i < 0) continue;
            char antes = t[i - 1 < 0 ? 0 : i - 1];
            char depois = i + nome.Length < t.Length ? t[i + nome.Length] : ' ';
            // Only the first occurrence is checked. With levels "PAVIMENTO 1" and "PAVIMENTO 10",
            // the text "PLANTA PAVIMENTO 10" rejects the first (followed by "0") and picks the
            // second.
            if (!char.IsLetterOrDigit(antes) && !char.IsLetterOrDigit(depois))
            {
                melhor = n;
                tamanho = nome.Length;
            }
        }
        return melhor;
    }

    /// <summary>
    /// One row read by LerColagem; a null Numero means no number was given, and a null Nome means
    /// no name was given.
    /// </summary>
    public sealed class LinhaColada
    {
        public string Numero;
        public string Nome;
    }
}
