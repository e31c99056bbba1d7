using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ListaMateriaisCore.CondicoesAvancadas;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Inversão do sentido referencial no comando Tubo Fluxo,
    /// configurável por condições sobre o item.
    /// </summary>
    public static class InversaoFluxoTubo
    {
        /// <summary>
        /// Prefixo das chaves de configuração da inversão.
        /// </summary>
        public const string PREFIXO_CFG = "tubo_fluxo_inverter_";

        /// <summary>
        /// Chave do "total" do prefixo.
        /// </summary>
        public const string CHAVE_TOTAL = "tubo_fluxo_inverter_total";

        /// <summary>
        /// Marca da condição pré-preenchida de fábrica (recalque, abastecimento,
        /// alimentação, bombeamento ou recirculação em sistema/tipo/material).
        /// </summary>
        public const string MARCA_FABRICA_D334 = "d334_fluxo_bombeado";

        /// <summary>
        /// Chave que registra, na config, quais migrações já foram aplicadas (para
        /// <see cref="ComMigracaoD334"/> não repopular a fábrica se o usuário a apagou de propósito).
        /// </summary>
        public const string CHAVE_MIGRACOES = PREFIXO_CFG + "migracoes";
        /// <summary>
        /// Migration marker recorded in the saved "migracoes" list; once present, the D334 factory
        /// condition is not added again even if the user deleted it.
        /// </summary>
        public const string MIGRACAO_D334 = "D334";

        /// <summary>
        /// Migração que adiciona recirculação à condição de fábrica do D334.
        /// </summary>
        public const string MIGRACAO_RC = "RC0211";

        /// <summary>
        /// Migração que pré-preenche a inversão para tubos de ventilação.
        /// </summary>
        public const string MIGRACAO_VENT = "VENT0411";

        /// <summary>
        /// Marca da condição pré-preenchida de fábrica de ventilação.
        /// </summary>
        public const string MARCA_FABRICA_VENT = "d583_ventilacao";

        /// <summary>
        /// Rótulo e termo da condição de fábrica de ventilação.
        /// </summary>
        public const string ROTULO_FABRICA_VENT = "ventilação";

        /// <summary>
        /// Chave pertence à inversão de tubo?
        /// </summary>
        public static bool EhChave(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return false;
            return chave.Trim().StartsWith(
                PREFIXO_CFG, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Carrega regras da config oficial. Se a leitura falhar, devolve a
        /// fábrica em memória. Nunca lança exceção.
        /// </summary>
        public static List<FiltroIgnorar> Carregar()
        {
            List<FiltroIgnorar> lista = null;
            string marcas = null;
            try
            {
                lista = FiltrosIgnorar.Carregar(PREFIXO_CFG);
                var tudo = ArtemisConfig.GetPrefixEntries(PREFIXO_CFG);
                string m;
                if (tudo != null && tudo.TryGetValue("migracoes", out m)) marcas = m;
            }
            catch { lista = null; }

            // A null list here, from a failed read, makes ComMigracaoD334 return the full factory
            // set.
            return ComMigracaoD334(lista, marcas);
        }

        /// <summary>
        /// Same as Carregar but reads "key=value" lines; the migration markers come from the line
        /// whose key equals CHAVE_MIGRACOES, ignoring case.
        /// </summary>
        public static List<FiltroIgnorar> CarregarDeLinhas(IEnumerable<string> linhas)
        {
            List<FiltroIgnorar> lista = null;
            var lista_linhas = linhas != null ? linhas.ToList() : new List<string>();
            try { lista = FiltrosIgnorar.CarregarDeLinhas(PREFIXO_CFG, lista_linhas); }
            catch { lista = null; }

            string marcas = null;
            // If several migration lines exist, the last one wins; lines without '=' or with '='
            // at position 0 are skipped.
            foreach (var l in lista_linhas)
            {
                var s = (l ?? "").Trim();
                int p = s.IndexOf('=');
                if (p > 0 && string.Equals(
                    s.Substring(0, p).Trim(), CHAVE_MIGRACOES,
                    StringComparison.OrdinalIgnoreCase))
                    marcas = s.Substring(p + 1).Trim();
            }
            return ComMigracaoD334(lista, marcas);
        }

        public static FiltroIgnorar CondicaoDeFabricaVentilacao()
        {
            var grupo = RegraEnumeracao.NovoGrupo(TipoComposicao.OU);
            grupo.Filhos.Add(RegraEnumeracao.NovaRegra(
                CampoRegra.NomeSistema, OperadorRegra.Contem,
                ROTULO_FABRICA_VENT));
            grupo.Filhos.Add(RegraEnumeracao.NovaRegra(
                CampoRegra.NomeTipo, OperadorRegra.Contem,
                ROTULO_FABRICA_VENT));
            grupo.Filhos.Add(RegraEnumeracao.NovaRegra(
                CampoRegra.NomeMaterial, OperadorRegra.Contem,
                ROTULO_FABRICA_VENT));

            var root = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
            root.Filhos.Add(grupo);
            root.Filhos.Add(RegraEnumeracao.NovaRegra(
                CampoRegra.NomeSistema, OperadorRegra.NaoContem, "água"));
            root.Filhos.Add(RegraEnumeracao.NovaRegra(
                CampoRegra.NomeSistema, OperadorRegra.NaoContem, "aqua"));

            return new FiltroIgnorar
            {
                Ativa = true,
                Rotulo = ROTULO_FABRICA_VENT,
                Raiz = root,
                Marca = MARCA_FABRICA_VENT
            };
        }

        /// <summary>
        /// Adds the ventilation factory condition once, unless VENT0411 is already recorded or a
        /// condition already carries its mark.
        /// </summary>
        private static List<FiltroIgnorar> ComVentilacao(
            List<FiltroIgnorar> lista, string marcas)
        {
            foreach (var p in (marcas ?? "").Split(','))
                if (string.Equals(p.Trim(), MIGRACAO_VENT, StringComparison.OrdinalIgnoreCase))
                    return lista;

            // An empty list whose markers already mention D334 means the user cleared everything
            // after migrating, so ventilation is not re-added to it. This is a substring test, not
            // an exact token match.
            if (lista.Count == 0
                && (marcas ?? "").IndexOf(
                    MIGRACAO_D334, StringComparison.OrdinalIgnoreCase) >= 0)
                return lista;

            foreach (var f in lista)
                if (f != null && string.Equals(
                    f.Marca, MARCA_FABRICA_VENT, StringComparison.Ordinal))
                    return lista;

            var fab = CondicaoDeFabricaVentilacao();
            // EntrouAgora flags the condition as added by this load rather than read from the
            // config.
            fab.EntrouAgora = true;
            lista.Add(fab);
            return lista;
        }

        // ---------------- fábrica: recalque / abastecimento / alimentação ----------------

        public static readonly string[] TERMOS_FABRICA_D334 =
            { "recalque", "abastecimento", "alimentação", "bombeamento", "recirculação" };
        public const string ROTULO_FABRICA_D334 =
            "recalque / abastecimento / alimentação / bombeamento / recirculação";
        private const string ROTULO_FABRICA_ANTES_RC =
            "recalque / abastecimento / alimentação / bombeamento";

        /// <summary>
        /// Condição de fábrica do D334: E(OU(termo contido em sistema/tipo/material)).
        /// </summary>
        public static FiltroIgnorar CondicaoDeFabricaD334()
        {
            var grupo = RegraEnumeracao.NovoGrupo(TipoComposicao.OU);
            foreach (var termo in TERMOS_FABRICA_D334)
            {
                grupo.Filhos.Add(RegraEnumeracao.NovaRegra(
                    CampoRegra.NomeSistema, OperadorRegra.Contem, termo));
                grupo.Filhos.Add(RegraEnumeracao.NovaRegra(
                    CampoRegra.NomeTipo, OperadorRegra.Contem, termo));
                grupo.Filhos.Add(RegraEnumeracao.NovaRegra(
                    CampoRegra.NomeMaterial, OperadorRegra.Contem, termo));
            }
            var root = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
            root.Filhos.Add(grupo);
            return new FiltroIgnorar
            {
                Ativa = true, Rotulo = ROTULO_FABRICA_D334, Raiz = root, Marca = MARCA_FABRICA_D334
            };
        }

        /// <summary>
        /// Order matters: the recirculation migration runs before ventilation, and only on lists
        /// that already had the D334 condition. A freshly added D334 condition already includes
        /// "recirculação", so it skips that step.
        /// </summary>
        public static List<FiltroIgnorar> ComMigracaoD334(List<FiltroIgnorar> lista, string marcas)
        {
            // A null list, from a failed read, gets both factory conditions, with no EntrouAgora
            // flag.
            if (lista == null) return Fabrica();

            foreach (var p in (marcas ?? "").Split(','))
                if (string.Equals(p.Trim(), MIGRACAO_D334, StringComparison.OrdinalIgnoreCase))
                    return ComVentilacao(ComTermoRecirculacao(lista, marcas), marcas);

            foreach (var f in lista)
                if (f != null && string.Equals(f.Marca, MARCA_FABRICA_D334, StringComparison.Ordinal))
                    return ComVentilacao(ComTermoRecirculacao(lista, marcas), marcas);

            var fab = CondicaoDeFabricaD334();
            fab.EntrouAgora = true;
            lista.Add(fab);
            return ComVentilacao(lista, marcas);
        }

        // ---------------- migração RC0211: recirculação ----------------

        private static List<FiltroIgnorar> ComTermoRecirculacao(List<FiltroIgnorar> lista, string marcas)
        {
            // Skipped once RC0211 is recorded, so a saved condition never receives the
            // recirculation rules twice.
            foreach (var p in (marcas ?? "").Split(','))
                if (string.Equals(p.Trim(), MIGRACAO_RC, StringComparison.OrdinalIgnoreCase))
                    return lista;

            foreach (var f in lista)
            {
                if (f == null) continue;
                if (!string.Equals(f.Marca, MARCA_FABRICA_D334, StringComparison.Ordinal)) continue;
                if (f.Raiz == null || f.Raiz.Filhos == null || f.Raiz.Filhos.Count == 0) continue;
                var grupoOu = f.Raiz.Filhos[0];
                if (grupoOu.Filhos == null) continue;

                grupoOu.Filhos.Add(RegraEnumeracao.NovaRegra(
                    CampoRegra.NomeSistema, OperadorRegra.Contem, "recirculação"));
                grupoOu.Filhos.Add(RegraEnumeracao.NovaRegra(
                    CampoRegra.NomeTipo, OperadorRegra.Contem, "recirculação"));
                grupoOu.Filhos.Add(RegraEnumeracao.NovaRegra(
                    CampoRegra.NomeMaterial, OperadorRegra.Contem, "recirculação"));

                // Only the exact old factory label is renamed, so a label the user edited stays as
                // it is.
                if (f.Rotulo == ROTULO_FABRICA_ANTES_RC)
                    f.Rotulo = ROTULO_FABRICA_D334;
            }
            return lista;
        }

        /// <summary>
        /// Compares the saved-line form of the list with the factory set after stripping every "Id"
        /// field, so regenerated node ids don't count as differences. Order and the EntrouAgora
        /// flag of items are part of the comparison only insofar as they appear in the lines.
        /// </summary>
        public static bool IgualAFabrica(List<FiltroIgnorar> lista)
        {
            if (lista == null) return false;
            // _reIdNo also removes the trailing comma, so "\"Id\":\"x\",\"Campo\"" becomes
            // "\"Campo\"".
            var mao = LinhasParaSalvar(lista).Select(s => _reIdNo.Replace(s, "")).ToList();
            var fab = LinhasParaSalvar(Fabrica()).Select(s => _reIdNo.Replace(s, "")).ToList();
            return mao.SequenceEqual(fab, System.StringComparer.Ordinal);
        }

        public static List<FiltroIgnorar> Fabrica()
        {
            return new List<FiltroIgnorar> { CondicaoDeFabricaD334(), CondicaoDeFabricaVentilacao() };
        }

        /// <summary>
        /// <see cref="FiltrosIgnorar.LinhasParaSalvar(string, List{FiltroIgnorar})"/>, gravando também
        /// <c>tubo_fluxo_inverter_migracoes=D334,RC0211,VENT0411</c> (imediatamente antes de "total").
        /// </summary>
        public static List<string> LinhasParaSalvar(List<FiltroIgnorar> lista)
        {
            var linhas = FiltrosIgnorar.LinhasParaSalvar(PREFIXO_CFG, lista ?? new List<FiltroIgnorar>());

            // Assumes the last line is the "total" entry; the marker line goes just before it, or
            // at index 0 on an empty result.
            int idxTotal = linhas.Count - 1;
            // Always writes all three markers, so any list saved through here stops every
            // migration on the next load.
            linhas.Insert(idxTotal < 0 ? 0 : idxTotal,
                PREFIXO_CFG + "migracoes=" + MIGRACAO_D334 + "," + MIGRACAO_RC + "," + MIGRACAO_VENT);
            return linhas;
        }

        /// <summary>
        /// Quantidade de condições ativas no formato nativo (Raiz).
        /// </summary>
        public static int Ativas(List<FiltroIgnorar> lista)
        {
            if (lista == null) return 0;
            int n = 0;
            foreach (var f in lista)
                if (f != null && f.Ativa && f.Raiz != null && string.IsNullOrEmpty(f.Fabrica)) n++;
            return n;
        }

        /// <summary>
        /// Primeira condição ativa que bate no contexto do tubo.
        /// </summary>
        public static FiltroIgnorar Qual(
            List<FiltroIgnorar> lista, ContextoConexao ctx)
        {
            // When no condition is active or there is no context, the result is null, meaning no
            // inversion; evaluation errors also give null.
            if (Ativas(lista) == 0 || ctx == null) return null;
            try { return FiltrosIgnorar.Qual(lista, ctx); }
            catch { return null; }
        }

        /// <summary>
        /// Inverte montante/jusante quando solicitado; caso contrário, mantém.
        /// </summary>
        public static void TrocarSeInverte<T>(
            bool inverte, ref T montante, ref T jusante)
        {
            if (!inverte) return;
            T tmp = montante; montante = jusante; jusante = tmp;
        }

        /// <summary>
        /// Devolve o sentido do fluxo do trecho com a inversão aplicada.
        /// </summary>
        public static int SentidoComInversao(
            int sentidoCalculado, bool inverte)
        {
            // Example: a computed direction of 1 with inverte true gives -1; 0 stays 0.
            return inverte ? -sentidoCalculado : sentidoCalculado;
        }

        /// <summary>
        /// Grupo inicial da tela de regras para novas condições de inversão.
        /// </summary>
        public static No ArvoreInicial()
        {
            // Novas condições começam com "Nome do Sistema contém" — uma
            // regra concreta, não a raiz vazia.
            var raiz = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
            raiz.Filhos.Add(RegraEnumeracao.NovaRegra(
                CampoRegra.NomeSistema, OperadorRegra.Contem, ""));
            return raiz;
        }

        /// <summary>
        /// Resumo dos rótulos para mensagens ao usuário.
        /// </summary>
        public static string Resumo(List<FiltroIgnorar> lista)
        {
            int n = Ativas(lista);
            if (n == 0)
                return "nenhuma";
            // The list of labels uses the same filter as Ativas, so the count and the labels
            // match.
            var rotulos = (lista ?? new List<FiltroIgnorar>())
                .Where(f => f != null && f.Ativa && f.Raiz != null
                    && string.IsNullOrEmpty(f.Fabrica))
                .Select(f => (f.Rotulo ?? "").Trim()).ToList();
            return n + " ativa(s): " + string.Join("; ", rotulos.ToArray());
        }

        public static List<FiltroIgnorar> Clonar(
            List<FiltroIgnorar> lista)
        {
            // Makes a deep copy by a save-and-load round trip. Because the saved lines include all
            // markers, the copy never gets factory conditions added back.
            return CarregarDeLinhas(LinhasParaSalvar(lista));
        }

        /// <summary>
        /// Matches a JSON "Id" string property with an optional following comma.
        /// </summary>
        private static readonly Regex _reIdNo = new Regex("\"Id\":\"[^\"]*\",?");
    }
}
