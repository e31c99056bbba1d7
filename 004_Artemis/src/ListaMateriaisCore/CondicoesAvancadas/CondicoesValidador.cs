/*
 * Checks a ConfiguracaoAvancada and returns readable error messages. Categories are walked first,
 * so their Ids are known when each condition's CategoriaId is checked. Each condition's tree is
 * then checked recursively by ValidarNo, which appends to the same error list and stops descending
 * past a fixed depth. Repeated priorities are counted along the way and reported only as warnings.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ListaMateriaisCore.CondicoesAvancadas
{
    public static class CondicoesValidador
    {
        /// <summary>
        /// The root is depth 0. A node at depth 9 is reported and its subtree is not walked, so
        /// depths 0 to 8 are allowed.
        /// </summary>
        private const int MAX_PROFUNDIDADE = 8;

        /// <summary>
        /// Lista de problemas encontrados na configuração. Vazia = válida. Os avisos (prioridade
        /// repetida) não a invalidam: vão para <paramref name="avisos"/>, se informada.
        /// </summary>
        public static List<string> Validar(ConfiguracaoAvancada cfg, List<string> avisos = null)
        {
            var erros = new List<string>();
            if (cfg == null) { erros.Add("Configuracao nula."); return erros; }

            // Filled by the category pass. When Categorias is null it stays empty, and every
            // condition then fails the CategoriaId check.
            var idsCat = new HashSet<string>();
            if (cfg.Categorias != null)
            {
                int i = 0;
                foreach (var c in cfg.Categorias)
                {
                    // Null entries still advance the index, so the #n in each message matches the
                    // position in the list.
                    if (c == null) { erros.Add("Categoria #" + i + " nula."); i++; continue; }
                    if (string.IsNullOrWhiteSpace(c.Nome)) erros.Add("Categoria #" + i + " sem nome.");
                    if (string.IsNullOrWhiteSpace(c.Id)) erros.Add("Categoria '" + (c.Nome ?? "?") + "' sem Id.");
                    else if (!idsCat.Add(c.Id)) erros.Add("Categoria '" + c.Nome + "' tem Id duplicado.");
                    i++;
                }
            }

            if (cfg.Condicoes != null)
            {
                int i = 0;
                var prioridades = new Dictionary<int, int>();
                foreach (var cond in cfg.Condicoes)
                {
                    if (cond == null) { erros.Add("Condicao #" + i + " nula."); i++; continue; }
                    string pref = "Condicao '" + (cond.Nome ?? "?") + "'";

                    if (string.IsNullOrWhiteSpace(cond.CategoriaId) || !idsCat.Contains(cond.CategoriaId))
                        erros.Add(pref + " sem CategoriaId valido.");

                    if (cond.Raiz == null) erros.Add(pref + " sem Raiz (arvore de regras vazia).");
                    else ValidarNo(cond.Raiz, pref, 0, erros);

                    // Counts how many conditions share each priority. Priorities 1, 2, 1 give {1:
                    // 2, 2: 1}, which produces one warning for priority 1.
                    int p = cond.Prioridade;
                    if (prioridades.ContainsKey(p)) prioridades[p]++;
                    else prioridades[p] = 1;
                    i++;
                }
                // Repeated priorities are only a warning: they go to avisos when the caller passes
                // it, never to the error list, so they don't make the configuration invalid.
                foreach (var kv in prioridades)
                    if (kv.Value > 1 && avisos != null)
                        avisos.Add("AVISO: Prioridade " + kv.Key + " usada por " + kv.Value + " condicoes (pode dar ordem instavel).");
            }

            return erros;
        }

        private static void ValidarNo(No no, string rotuloCond, int prof, List<string> erros)
        {
            // A null child is skipped without an error.
            if (no == null) return;
            if (prof > MAX_PROFUNDIDADE) { erros.Add(rotuloCond + ": profundidade da arvore excede " + MAX_PROFUNDIDADE + "."); return; }

            // Tipo is trimmed but compared case-sensitively, so " Regra " passes while "regra" is
            // reported as invalid.
            string tipo = (no.Tipo ?? "").Trim();
            if (tipo == "Regra")
            {
                if (!no.Campo.HasValue) erros.Add(rotuloCond + ": regra sem Campo definido.");
                if (!no.Operador.HasValue) erros.Add(rotuloCond + ": regra sem Operador definido.");

                if (no.Operador.HasValue)
                {
                    var op = no.Operador.Value;
                    bool precisaTexto = (op == OperadorRegra.Contem
                        || op == OperadorRegra.NaoContem || op == OperadorRegra.Igual
                        || op == OperadorRegra.Diferente || op == OperadorRegra.ComecaCom
                        || op == OperadorRegra.TerminaCom || op == OperadorRegra.Regex);
                    bool precisaNum1 = (op == OperadorRegra.Maior || op == OperadorRegra.Menor
                        || op == OperadorRegra.IgualNum || op == OperadorRegra.Entre);

                    if (precisaTexto && string.IsNullOrEmpty(no.ValorTexto)) erros.Add(rotuloCond + ": operador " + op + " exige ValorTexto.");
                    if (precisaNum1 && !no.ValorNum1.HasValue) erros.Add(rotuloCond + ": operador " + op + " exige ValorNum1.");
                    if (op == OperadorRegra.Entre && !no.ValorNum2.HasValue) erros.Add(rotuloCond + ": operador Entre exige ValorNum2.");
                    // Existe and NaoExiste require a named custom parameter. When Campo is
                    // missing, GetValueOrDefault compares the enum's default value instead. A
                    // custom field with no name gets this message and the one further below.
                    if (op == OperadorRegra.Existe || op == OperadorRegra.NaoExiste)
                    {
                        if (no.Campo.GetValueOrDefault() != CampoRegra.ParametroCustom || string.IsNullOrWhiteSpace(no.NomeParametroCustom))
                            erros.Add(rotuloCond + ": operador " + op + " exige um Parametro custom com nome.");
                    }

                    if (op == OperadorRegra.Regex && !string.IsNullOrEmpty(no.ValorTexto))
                    {
                        // The pattern is compiled only to check its syntax, and the constructor's
                        // exception message goes into the error.
                        try { new Regex(no.ValorTexto); }
                        catch (Exception ex) { erros.Add(rotuloCond + ": regex invalido — " + ex.Message); }
                    }
                }

                if (no.Campo.HasValue)
                {
                    if (no.Campo.Value == CampoRegra.ParametroCustom && string.IsNullOrWhiteSpace(no.NomeParametroCustom))
                        erros.Add(rotuloCond + ": ParametroCustom sem NomeParametroCustom.");
                }
            }
            else if (tipo == "Grupo")
            {
                if (!no.Composicao.HasValue) erros.Add(rotuloCond + ": grupo sem Composicao (E/OU).");
                // A null or empty child list is accepted. Each child is checked one level deeper.
                if (no.Filhos != null)
                    foreach (var f in no.Filhos) ValidarNo(f, rotuloCond, prof + 1, erros);
            }
            else
            {
                erros.Add(rotuloCond + ": No com Tipo invalido ('" + tipo + "').");
            }
        }
    }
}
