/*
 * Holds the rules for organizing a project's Revit Project Browser by two view parameters: the
 * setting keys and their defaults, checks on the Group and Subgroup patterns, how each subgroup
 * folder name is built, how the browser's current organization is classified, and the preview and
 * log texts. A caller reads raw settings through Ativo, Grupo1 and Grupo2 and checks them with
 * Validar. It then uses Subgrupo for each view's folder and PrecisaGravar to skip writing values
 * that are already equal. Classificar and TextoEstado turn what was read from the project into a
 * message, and Previa builds a sample tree. The class is static and keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Artemis.Shared
{
    public static class NavegadorRegra
    {
        /// <summary>
        /// Prefix shared by the three setting keys, so CHAVE_ATIVO is "nav_ativo".
        /// </summary>
        public const string PREFIXO = "nav_";

        public const string CHAVE_ATIVO  = PREFIXO + "ativo";
        public const string CHAVE_GRUPO1 = PREFIXO + "grupo1";
        public const string CHAVE_GRUPO2 = PREFIXO + "grupo2";

        /// <summary>
        /// Ativo turns the feature on only for "1", so this default leaves it off.
        /// </summary>
        public const string PADRAO_ATIVO  = "0";
        /// <summary>Grupo (1º nível): pasta fixa. Nasce sem "(1)"; se já existe, o Revit sufixa.</summary>
        public const string PADRAO_GRUPO1 = "Vistas - RaltaTix";
        /// <summary>Subgrupo (2º nível): {area} = "SUBSOLO" / "TERREO" / "TORRE". A planta e suas referências caem aqui.</summary>
        public const string PADRAO_GRUPO2 = "{area}";

        public const string NOME_GRUPO    = "RaltaTix - Navegador - Grupo";
        public const string NOME_SUBGRUPO = "RaltaTix - Navegador - Subgrupo";
        public const string TRANSACAO     = "RaltaTix - Organizar Navegador";

        /// <summary>Pasta usada quando o subgrupo não tem área.</summary>
        public const string SUBGRUPO_VAZIO = "(sem área)";

        /// <summary>
        /// Block names allowed in the Subgroup pattern, written in braces such as "{area}";
        /// BlocosGrupo2 lists them for Validar.
        /// </summary>
        public const string BLOCO_PAVIMENTO  = "pavimento";
        public const string BLOCO_AREA       = "area";
        public const string BLOCO_DISCIPLINA = "disciplina";

        /// <summary>
        /// Result codes; LinhaLog and LinhaLogSemLeitura print a result text right after
        /// "[navegador] ".
        /// </summary>
        public const string RES_DESLIGADO             = "desligado";
        public const string RES_CONFIG_INVALIDA       = "configuracao-invalida";
        public const string RES_SEM_DOCUMENTO         = "sem-documento";
        public const string RES_PARAMETROS_INDISPONIVEIS = "parametros-indisponiveis";
        public const string RES_NADA_A_GRAVAR         = "nada-a-gravar";
        public const string RES_ORGANIZADO            = "organizado";
        public const string RES_FALHOU                = "falhou";

        /// <summary>
        /// Values for NoPreviaNavegador.Tipo, telling what kind of node a preview line is.
        /// </summary>
        public const string NO_GRUPO       = "grupo";
        public const string NO_SUBGRUPO    = "subgrupo";
        public const string NO_PASTA_REVIT = "pasta-revit";
        public const string NO_VISTA       = "vista";
        public const string NO_MAE         = "mae";
        public const string NO_DEPENDENTE  = "dependente";
        public const string NO_SEM_GRUPO   = "sem-grupo";
        public const string NO_MANUAL      = "manual";

        /// <summary>
        /// Builds a new list on each call, so a caller can change it without affecting later calls.
        /// </summary>
        public static List<string> Chaves()
        {
            return new List<string> { CHAVE_ATIVO, CHAVE_GRUPO1, CHAVE_GRUPO2 };
        }

        public static List<string> BlocosGrupo2()
        {
            return new List<string> { BLOCO_PAVIMENTO, BLOCO_AREA, BLOCO_DISCIPLINA };
        }

        /// <summary>
        /// Only "1", after trimming spaces, turns it on; null, "", "0", "true" and "01" all read as
        /// off.
        /// </summary>
        public static bool Ativo(string cru)
        {
            return cru != null && cru.Trim() == "1";
        }

        /// <summary>
        /// Null means the setting was never stored and yields the default; an empty or blank value
        /// stays "" after trimming so that Validar can reject it, e.g. Grupo1(null) gives "Vistas -
        /// RaltaTix" but Grupo1("  ") gives "".
        /// </summary>
        public static string Grupo1(string cru)  { return cru != null ? cru.Trim() : PADRAO_GRUPO1; }
        public static string Grupo2(string cru)  { return cru != null ? cru.Trim() : PADRAO_GRUPO2; }

        /// <summary>
        /// Collects every problem rather than stopping at the first one; an empty list means both
        /// values are acceptable, and a null value is checked as "".
        /// </summary>
        public static List<string> Validar(string grupo1, string padraoGrupo2)
        {
            var erros = new List<string>();
            string a = grupo1 ?? "";
            string s = padraoGrupo2 ?? "";

            if (a.Trim().Length == 0) erros.Add("O Grupo (1º nível) não pode ficar vazio.");
            if (s.Trim().Length == 0) erros.Add("O Subgrupo (2º nível) não pode ficar vazio.");
            if (TemControle(a)) erros.Add("O Grupo não pode ter quebra de linha nem caractere invisível.");
            if (TemControle(s)) erros.Add("O Subgrupo não pode ter quebra de linha nem caractere invisível.");

            // A null allowed list makes every "{...}" in the Group invalid, because the Group is
            // fixed text, e.g. "Vistas {area}" reports "{area}".
            var invG = BlocosInvalidos(a, null);
            if (invG.Count > 0)
                erros.Add("O Grupo é um texto fixo: " + string.Join(", ", invG) + " não é substituído por nada.");

            var inv = BlocosInvalidos(s, BlocosGrupo2());
            if (inv.Count > 0)
                erros.Add("Bloco desconhecido no Subgrupo: " + string.Join(", ", inv) +
                    ". Use {pavimento}, {area} ou {disciplina}.");

            // The comparison ignores case and surrounding spaces, so "Torre" and " TORRE " clash;
            // it is skipped when the Group is blank, since that error was already added.
            if (a.Trim().Length > 0 && string.Equals(a.Trim(), s.Trim(), StringComparison.OrdinalIgnoreCase))
                erros.Add("O Subgrupo é igual ao Grupo: as duas pastas teriam o mesmo nome.");

            return erros;
        }

        /// <summary>
        /// Control characters here are codes 0 to 31, which include tab, CR and LF, plus DEL (127);
        /// null or empty gives false.
        /// </summary>
        public static bool TemControle(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (c < 32 || c == 127) return true;
            return false;
        }

        /// <summary>
        /// Scans left to right and checks each "{...}" body by exact, case-sensitive match against
        /// permitidos; each distinct problem is returned once, in order of first appearance, and a
        /// null or empty pattern gives an empty list.
        /// </summary>
        public static List<string> BlocosInvalidos(string padrao, IList<string> permitidos)
        {
            var bad = new List<string>();
            if (string.IsNullOrEmpty(padrao)) return bad;
            int i = 0;
            while (i < padrao.Length)
            {
                char c = padrao[i];
                if (c == '{')
                {
                    int f = padrao.IndexOf('}', i + 1);
                    int prox = padrao.IndexOf('{', i + 1);
                    // A "{" with no later "}", or with another "{" before its "}", is reported as
                    // unclosed and the scan moves on by one character, so in "{a{area}" only the
                    // first brace is flagged and "{area}" is then read normally.
                    if (f < 0 || (prox >= 0 && prox < f)) { _AddUnico(bad, "“{” sem “}”"); i++; continue; }
                    string corpo = padrao.Substring(i + 1, f - i - 1);
                    bool ok = false;
                    if (permitidos != null)
                        foreach (string p in permitidos) if (string.Equals(p, corpo, StringComparison.Ordinal)) { ok = true; break; }
                    // Empty braces "{}" give an empty body and are reported as "{}" unless
                    // permitidos contains "".
                    if (!ok) _AddUnico(bad, "{" + corpo + "}");
                    i = f + 1;
                }
                else
                {
                    // A "}" reached here sits outside any block, since matched closers are skipped
                    // by jumping to f + 1.
                    if (c == '}') _AddUnico(bad, "“}” sem “{”");
                    i++;
                }
            }
            return bad;
        }

        private static void _AddUnico(List<string> l, string s)
        {
            if (!l.Contains(s)) l.Add(s);
        }

        /// <summary>Pasta do subgrupo: o padrão do 2º nível com os blocos da área. Vazio vira "(sem área)".</summary>
        public static string Subgrupo(string padraoGrupo2, string pavimento, string area, string disciplinaNome)
        {
            // {pavimento} and {disciplina} are replaced here with null read as ""; the area then
            // goes through NomeVistaPadrao.Aplicar with two empty extra values, and a result that
            // is blank after trimming becomes "(sem área)".
            string r = (padraoGrupo2 ?? "").Replace("{pavimento}", pavimento ?? "")
                                             .Replace("{disciplina}", disciplinaNome ?? "");
            r = NomeVistaPadrao.Aplicar(r, area, "", "").Trim();
            return r.Length > 0 ? r : SUBGRUPO_VAZIO;
        }

        /// <summary>Só gravar quando precisa: nunca reescrever valor igual.</summary>
        public static bool PrecisaGravar(string atual, string desejado)
        {
            // Null and "" count as equal; the comparison is ordinal, so a change of case alone
            // still needs a write.
            return !string.Equals(atual ?? "", desejado ?? "", StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks run in order and the first match wins; -1 marks a parameter missing from the
        /// project, and the state is ParametrosAusentes only when both are -1. The grouping ids are
        /// then matched: both found gives OrganizadoPeloRaltaTix and one found gives
        /// ParcialRaltaTix, e.g. idGrupo 10, idSubgrupo -1 and ids {10} give ParcialRaltaTix. None
        /// found, or a null list, gives OutraOrganizacao.
        /// </summary>
        public static EstadoOrganizacaoNavegador Classificar(bool temProjeto, bool leuOrganizacao,
            long idGrupo, long idSubgrupo, int vistasMarcadas, IEnumerable<long> idsAgrupamento)
        {
            if (!temProjeto) return EstadoOrganizacaoNavegador.SemProjeto;
            if (!leuOrganizacao) return EstadoOrganizacaoNavegador.Desconhecido;
            if (idGrupo == -1 && idSubgrupo == -1) return EstadoOrganizacaoNavegador.ParametrosAusentes;
            if (vistasMarcadas <= 0) return EstadoOrganizacaoNavegador.SemVistasMarcadas;

            bool g = false, s = false;
            if (idsAgrupamento != null)
                foreach (long id in idsAgrupamento)
                {
                    if (idGrupo != -1 && id == idGrupo) g = true;
                    if (idSubgrupo != -1 && id == idSubgrupo) s = true;
                }
            if (g && s) return EstadoOrganizacaoNavegador.OrganizadoPeloRaltaTix;
            if (g || s) return EstadoOrganizacaoNavegador.ParcialRaltaTix;
            return EstadoOrganizacaoNavegador.OutraOrganizacao;
        }

        public static string TextoEstado(EstadoOrganizacaoNavegador e, string nomeOrganizacao)
        {
            // Suffix naming the active organization, appended to most messages and left out when
            // the name is null or empty.
            string o = string.IsNullOrEmpty(nomeOrganizacao) ? "" : " Organização atual: “" + nomeOrganizacao + "”.";
            switch (e)
            {
                case EstadoOrganizacaoNavegador.SemProjeto:
                    return "Abra um projeto para ver como o Navegador dele está organizado.";
                case EstadoOrganizacaoNavegador.ParametrosAusentes:
                    return "Neste projeto os 2 parâmetros ainda não existem: nascem no próximo Criar Vistas, se a opção estiver ligada." + o;
                case EstadoOrganizacaoNavegador.SemVistasMarcadas:
                    return "Neste projeto ainda não há vistas criadas pelo RaltaTix." + o;
                case EstadoOrganizacaoNavegador.OutraOrganizacao:
                    return "A organização atual não agrupa pelos parâmetros do RaltaTix: as vistas dele seguem nas pastas de sempre." + o;
                case EstadoOrganizacaoNavegador.ParcialRaltaTix:
                    return "A organização atual usa só um dos 2 parâmetros do RaltaTix." + o;
                case EstadoOrganizacaoNavegador.OrganizadoPeloRaltaTix:
                    return "Navegador organizado pelo RaltaTix." + o;
                // Covers Desconhecido and any value not listed above.
                default:
                    return "Não foi possível ler a organização do Navegador deste projeto.";
            }
        }

        /// <summary>
        /// Builds a flat list in display order where Nivel is the indent depth: 0 for a group, 1
        /// for a Revit folder, 2 for a view. A null example falls back to a default
        /// ExemploPreviaNavegador, and the elevation folder appears only when PadraoElevacao is not
        /// null.
        /// </summary>
        public static List<NoPreviaNavegador> Previa(string grupo1, string padraoGrupo2, ExemploPreviaNavegador ex)
        {
            var e = ex ?? new ExemploPreviaNavegador();
            var arv = new List<NoPreviaNavegador>();

            string a = (grupo1 ?? "").Trim();
            // A blank Group is shown as a placeholder, so the root node never has empty text.
            if (a.Length == 0) a = "(Grupo vazio)";
            string s = Subgrupo(padraoGrupo2, e.Pavimento, e.Area, e.DisciplinaNome);

            _No(arv, 0, a, NO_GRUPO, true);

            _No(arv, 1, "Plantas de piso", NO_PASTA_REVIT, true);
            _No(arv, 2, NomeVistaPadrao.Aplicar(e.PadraoPlanta, e.Area, "", ""), NO_VISTA, false);
            _No(arv, 2, NomeVistaPadrao.Aplicar(e.PadraoDepend, e.Area, e.Sub, ""), NO_VISTA, false);

            _No(arv, 1, "Cortes", NO_PASTA_REVIT, true);
            _No(arv, 2, NomeVistaPadrao.Aplicar(e.PadraoCorte, e.Area, e.Sub, e.Detalhe), NO_VISTA, false);

            if (e.PadraoElevacao != null)
            {
                _No(arv, 1, "Elevações (Elevação interior)", NO_PASTA_REVIT, true);
                _No(arv, 2, NomeVistaPadrao.Aplicar(e.PadraoElevacao, e.Area, e.Sub, "Elevação 01"), NO_VISTA, false);
            }

            _No(arv, 1, "Vistas 3D", NO_PASTA_REVIT, true);
            _No(arv, 2, NomeVistaPadrao.Aplicar(e.Padrao3D, e.Area, e.Sub, e.Detalhe), NO_VISTA, false);

            // Vistas com Grupo vazio não saem do agrupamento por parâmetro: caem no grupo padrão do próprio
            // Revit, que aqui NÃO tem nome.
            _No(arv, 0, "???", NO_SEM_GRUPO, true);
            _No(arv, 1, "as suas vistas criadas à mão (sem Grupo)", NO_MANUAL, false);

            return arv;
        }

        /// <summary>
        /// Null text is stored as "", so every node has a non-null Texto.
        /// </summary>
        private static void _No(List<NoPreviaNavegador> l, int nivel, string texto, string tipo, bool exp)
        {
            l.Add(new NoPreviaNavegador { Nivel = nivel, Texto = texto ?? "", Tipo = tipo, Expansivel = exp });
        }

        /// <summary>
        /// A null result prints as "?", and motivo is appended unchanged.
        /// </summary>
        public static string LinhaLogSemLeitura(string resultado, string motivo)
        {
            return "[navegador] " + (resultado ?? "?") + ": " + motivo + " (vistas nao lidas)";
        }

        /// <summary>
        /// Prints every counter in a fixed order, so log lines can be compared side by side; a null
        /// summary gives a fixed line, and the parameters part is added only when it is non-empty.
        /// </summary>
        public static string LinhaLog(ResumoNavegador r)
        {
            if (r == null) return "[navegador] (sem resumo)";
            var sb = new StringBuilder();
            sb.Append("[navegador] ").Append(r.Resultado ?? "?");
            sb.Append(": marcadas ").Append(r.Marcadas);
            sb.Append(", gravadas ").Append(r.Gravadas);
            sb.Append(", ja certas ").Append(r.JaCertas);
            sb.Append(", outro dono ").Append(r.OutroDono);
            sb.Append(", controladas pelo modelo de vista ").Append(r.ControladasPeloModelo);
            sb.Append(", releitura diverge ").Append(r.ReleituraDiverge);
            sb.Append(", sem parametro ").Append(r.SemParametro);
            sb.Append(", falhas ").Append(r.Falhas);
            sb.Append(", sem area ").Append(r.SemArea);
            if (!string.IsNullOrEmpty(r.Parametros))
                sb.Append("; parametros: ").Append(r.Parametros);
            return sb.ToString();
        }

        // GUIDs: não trocar, são como a família acha os parâmetros de novo no projeto.
        public static readonly Guid GUID_GRUPO    = new Guid("fbfc976f-835b-4884-bde2-62c25a8dd80a");
        public static readonly Guid GUID_SUBGRUPO = new Guid("f67b3346-6404-4820-8758-89bf27d40ff8");
    }
}
