using System;
using System.Collections.Generic;
using System.Globalization;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Regras comuns da alocacao de tags de Peca hidrossanitaria e Acessorio de tubo (ET.07 / ET.08 / ET.08b) - funcoes
    /// puras, sem Revit.
    /// </summary>
    public static class RegrasComunsPecaAcessorio
    {
        /// <summary>
        /// Tolerancia (em pes, 1/10000 de pe ~ 0,03 mm) para decidir que a cabeca de uma tag mudou de lugar.
        /// </summary>
        public const double TOLERANCIA_CABECA_PES = 1e-4;

        /// <summary>
        /// Conjunto de ElementIds ja tagueados, juntando os ids de cada tag. Um id que aparece em varias tags entra
        /// uma so vez no conjunto.
        /// </summary>
        /// <param name="idsPorTag">Uma sequencia de ids tagueados por tag; sequencias nulas sao ignoradas.</param>
        public static HashSet<long> IdsJaTagueados(IEnumerable<IEnumerable<long>> idsPorTag)
        {
            HashSet<long> conjunto = new HashSet<long>();
            // A null outer sequence yields an empty set, never null, so callers can test
            // membership without a null check.
            if (idsPorTag == null) { return conjunto; }
            foreach (IEnumerable<long> ids in idsPorTag)
            {
                if (ids == null) { continue; }
                foreach (long id in ids) { conjunto.Add(id); }
            }
            return conjunto;
        }

        /// <summary>
        /// Quantos dos ids alvo ja sao tagueados (interseccao entre os alvos e os ids ja tagueados).
        /// </summary>
        public static int ContarPulados(IEnumerable<long> idsAlvos, IEnumerable<long> jaTagueados)
        {
            // Either side null means nothing can be skipped, so the result is 0 rather than an
            // exception.
            if (idsAlvos == null || jaTagueados == null) { return 0; }
            // Reuses the caller's HashSet as is, so its own comparer applies; any other sequence
            // is copied once so each lookup is a hash probe.
            HashSet<long> conjunto = jaTagueados is HashSet<long> h ? h : new HashSet<long>(jaTagueados);
            int pulados = 0;
            // Duplicates in idsAlvos are counted once per occurrence, so the result can exceed the
            // number of distinct targets.
            foreach (long id in idsAlvos) { if (conjunto.Contains(id)) { pulados++; } }
            return pulados;
        }

        /// <summary>
        /// Linha do log D-008 de Peca/Acessorio. Na mensagem: {0}=motor, {1}=tags da categoria-alvo na vista,
        /// {2}=alvos ja tagueados (pulados), {3}=alvos na vista, {4}=tags na vista (todas as categorias).
        /// </summary>
        public static string LinhaD008(string motor, int tagsNaVista, int tagsDeAlvo, int alvosNaVista, int alvosPulados)
            => string.Format(
                "  [D-008] {0}: {1} tag(s) ja existiam nesta vista na categoria-alvo - mantidas, 0 apagada(s) (so 'Apagar detalhes existentes antes' apaga) | {2} de {3} alvo(s) ja tagueado(s) = pulado(s) | {4} tag(s) na vista (todas as categorias)",
                motor ?? "?", tagsDeAlvo, alvosPulados, alvosNaVista, tagsNaVista);

        /// <summary>
        /// Linha do log D-008 com as duas categorias separadas (Pecas hidrossanitarias e Acessorios de tubo).
        /// Na mensagem: {0}=motor, {1}=tags de peca, {2}=tags de acessorio, {3}=alvos pulados, {4}=alvos na vista,
        /// {5}=tags na vista (todas as categorias).
        /// </summary>
        public static string LinhaD008PecaAcessorio(string motor, int tagsNaVista, int tagsDePeca, int tagsDeAcessorio, int alvosNaVista, int alvosPulados)
            => string.Format(
                "  [D-008] {0}: {1} tag(s) de peca (Pecas hidrossanitarias) e {2} de acessorio (Acessorios de tubo) ja existiam nesta vista - mantidas, 0 apagada(s) (so 'Apagar detalhes existentes antes' apaga) | {3} de {4} alvo(s) ja tagueado(s) = pulado(s) | {5} tag(s) na vista (todas as categorias)",
                motor ?? "?", tagsDePeca, tagsDeAcessorio, alvosPulados, alvosNaVista, tagsNaVista);

        /// <summary>
        /// Primeiro paragrafo de um texto - ate a primeira linha vazia ("\n\n"), com quebras de linha trocadas por
        /// espaco, espacos repetidos reduzidos a um e pontas aparadas.
        /// </summary>
        /// <param name="texto">Texto completo (pode estar com `\r\n`, `\n` ou `\r`).</param>
        public static string PrimeiroParagrafo(string texto)
        {
            // Null and empty both give an empty string, never null.
            if (string.IsNullOrEmpty(texto)) { return ""; }
            // CRLF must be collapsed before lone CR, otherwise "\r\n" would become "\n\n" and cut
            // the text at every line break.
            string normalizado = texto.Replace("\r\n", "\n").Replace('\r', '\n');
            int corte = normalizado.IndexOf("\n\n", StringComparison.Ordinal);
            if (corte >= 0) { normalizado = normalizado.Substring(0, corte); }
            string sumario = normalizado.Replace('\n', ' ').Trim();
            // Replace is not recursive in one pass: three spaces become two, so the loop repeats
            // until no double space remains.
            while (sumario.Contains("  ")) { sumario = sumario.Replace("  ", " "); }
            return sumario;
        }

        /// <summary>
        /// Titulo legivel do relatorio de uma etapa de detalhamento, pelo codigo da etapa contido no titulo:
        /// ET.07 = arranjo das tags; ET.08 = deslocamento de tags; ET.08b = sobreposicao de tags.
        /// Qualquer outro titulo cai em "Relatório do detalhamento".
        /// </summary>
        public static string TituloRelatorioEtapa(string titulo)
        {
            string t = titulo ?? "";
            // ET.08b antes de ET.08, porque "ET.08b" tambem contem "ET.08".
            if (t.IndexOf("ET.08b", StringComparison.OrdinalIgnoreCase) >= 0) { return "Relatório de sobreposição de tags"; }
            if (t.IndexOf("ET.08", StringComparison.OrdinalIgnoreCase) >= 0) { return "Relatório de deslocamento de tags"; }
            if (t.IndexOf("ET.07", StringComparison.OrdinalIgnoreCase) >= 0) { return "Relatório de arranjo das tags"; }
            return "Relatório do detalhamento";
        }

        // --- Indice de densidade de tags por grupo ---

        /// <summary>
        /// Cota de tag por grupo: <c>round(1 + (total - 1) * p/100)</c>, limitado a <c>1...total</c> do proprio
        /// grupo. 100% = o grupo todo; 0% ou menos = 1; grupo vazio = 0.
        /// </summary>
        public static int CotaPorDensidade(int totalNoGrupo, int densidade)
        {
            if (totalNoGrupo <= 0) { return 0; }
            // Checked before the formula so any value above 100 gives the whole group without
            // relying on the clamp.
            if (densidade >= 100) { return totalNoGrupo; }
            // A zero or negative density still tags one item per non-empty group.
            if (densidade <= 0) { return 1; }
            // Math.Round uses banker's rounding: total 4 at 50% gives 1 + 3 * 0.5 = 2.5, which
            // rounds to 2, not 3. Total 11 at 30% gives 1 + 10 * 0.3 = 4.
            int cota = (int)System.Math.Round(1.0 + (totalNoGrupo - 1) * (densidade / 100.0));
            // Both clamps keep the result within 1..total even if the floating-point product
            // drifts.
            if (cota < 1) { cota = 1; }
            if (cota > totalNoGrupo) { cota = totalNoGrupo; }
            return cota;
        }

        /// <summary>
        /// Quantas tags novas faltam num grupo para atingir a cota: cota - ja tagueados (negativos contam como 0),
        /// minimo 0.
        /// </summary>
        public static int FaltamPorDensidade(int totalNoGrupo, int jaTagueadosNoGrupo, int densidade)
        {
            int pre = jaTagueadosNoGrupo < 0 ? 0 : jaTagueadosNoGrupo;
            // Existing tags count toward the quota, so a group already at or above it needs 0 new
            // tags. For example, total 11 at 30% gives a quota of 4; with 1 already tagged, 3 are
            // missing.
            int falta = CotaPorDensidade(totalNoGrupo, densidade) - pre;
            return falta < 0 ? 0 : falta;
        }

        /// <summary>
        /// Linha do log do indice de densidade: motor, indice, grupos, elegiveis, ja tagueados, cota,
        /// tags novas e quantos estavam sem tag.
        /// </summary>
        public static string LinhaDensidade(string motor, int densidade, int grupos, int elegiveis, int jaTagueados, int cota, int semTag, int novas)
            => string.Format(
                "  [DENSIDADE] {0}: indice {1}% | {2} grupo(s) por tipo | {3} elegivel(is), {4} ja com tag | cota {5} | {6} tag(s) nova(s) de {7} sem tag (a cota conta quem ja tem tag)",
                motor ?? "?", densidade, grupos, elegiveis, jaTagueados, cota, novas, semTag);

        /// <summary>
        /// Comparacao ordinal do valor atual do parametro com o novo (nulo conta como vazio) - so vale gravar quando
        /// os dois diferem.
        /// </summary>
        public static bool ValorIgual(string atual, string novo)
            => string.Equals(atual ?? "", novo ?? "", StringComparison.Ordinal);

        /// <summary>
        /// Compara a cabeca de uma tag antes/depois: diferenca acima da tolerancia em qualquer eixo conta como "mudou".
        /// </summary>
        public static bool CabecaMudou(double ax, double ay, double az, double bx, double by, double bz)
            => System.Math.Abs(ax - bx) > TOLERANCIA_CABECA_PES
            || System.Math.Abs(ay - by) > TOLERANCIA_CABECA_PES
            || System.Math.Abs(az - bz) > TOLERANCIA_CABECA_PES;

        /// <summary>
        /// Linha do log D-008-CABECA: quantas tags de peca/acessorio ja existiam, de quantas a cabeca mudou com a
        /// gravacao de parametros, quantas foram devolvidas e quantas continuam diferentes. Com <paramref name="exemploId"/>
        /// nao negativo, acrescenta um exemplo com dx/dy/dz em pes; formatado em cultura invariante.
        /// </summary>
        public static string LinhaCabeca(string motor, string etapa, int tags, int mudaram, int devolvidas, int aindaDiferentes, long exemploId, double dx, double dy, double dz, long ms)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // A negative exemploId means no example; dx/dy/dz are then not printed at all.
            string exemplo = exemploId < 0
                ? ""
                : string.Format(inv, " (ex.: Id {0} dx={1:0.#####} dy={2:0.#####} dz={3:0.#####} pe)", exemploId, dx, dy, dz);
            // The invariant culture keeps the decimal point as "." no matter the machine's
            // regional settings, so log lines stay comparable.
            return string.Format(
            inv,
            "  [D-008-CABECA] {0} depois do {1}: {2} tag(s) de peca/acessorio que ja existiam (modelo inteiro); {3} com a cabeca mudada pela gravacao de parametros -> {4} devolvida(s), {5} ainda diferente(s){6} | {7} ms",
            motor ?? "?", etapa ?? "?", tags, mudaram, devolvidas, aindaDiferentes, exemplo, ms);
        }
    }
}
