using System;
using System.Collections.Generic;

namespace Artemis.Shared
{
    /// <summary>
    /// Regras da trava do Detalhamento (aba Anotações).
    /// </summary>
    public static class TravaDetalhamento
    {
        public const string OPCAO_TAG_CONEXOES    = "Tag de Conexoes";
        public const string OPCAO_TAG_PECAS       = "Tag de Pecas Hidrossanitarias";
        public const string OPCAO_TAG_ACESSORIOS  = "Tag de Acessorios";
        public const string OPCAO_TAG_COLUNAS     = "Tag de Colunas Verticais";

        public const string ETAPA_CONEXOES   = "conexoes";
        public const string ETAPA_PECAS      = "pecas";
        public const string ETAPA_ACESSORIOS = "acessorios";
        public const string ETAPA_COLUNAS    = "colunas";
        public const string ETAPA_ORGANIZAR  = "organizar";

        // Aba que congela o valor (FILTRO PBL).
        public const string ABA_QUE_CONGELA  = "PlantaBaixaLocal";
        public const string ABA_ELEVACAO     = "Elevacao";

        public const string OPCAO_TAG_TUBOS = "Tag de Tubos";
        public const string ETAPA_TUBOS     = "tubos";

        public const string ABA_PLANTA_BAIXA = "PlantaBaixa";
        public const string ABA_CORTE        = "Corte";
        public const string ABA_VISTA3D      = "Vista3D";

        public const string OPCAO_COTAS_PLANTA   = "Cotas Lineares";
        public const string OPCAO_COTAS_VERTICAIS = "Cotas Verticais";
        // Etapa das cotas.
        public const string ETAPA_COTAS          = "cotas";

        // Separador entre opção e subitem nos campos de config. O '|' separa EM qual aba a
        // opção vale; o '>' separa a opção do subitem.
        public const string SEP_SUBITEM = ">";

        // ---- Aba EM DESENVOLVIMENTO ------------------------------------------------------------
        // A aba de Colorizacao ainda nao tem tela: nenhuma opcao vale nela.
        public static bool AbaEmDesenvolvimento(string aba)
        {
            return string.Equals(aba, "Colorizacao", StringComparison.Ordinal);
        }

        /// <summary>Aba de anotação com tela: prefixo conhecido e fora de desenvolvimento.</summary>
        private static bool AbaDeAnotacaoComTela(string aba)
        {
            if (string.IsNullOrEmpty(aba)) return false;
            if (AbaEmDesenvolvimento(aba)) return false;
            // Screen tabs are exactly the tab names in PREFIXOS, so a tab added there becomes a
            // screen tab unless it is marked as in development.
            for (int i = 0; i < PREFIXOS.Length; i++)
                if (string.Equals(PREFIXOS[i][1], aba, StringComparison.Ordinal)) return true;
            return false;
        }

        // ---- Opção liberada POR ABA ------------------------------------------------------------
        //
        // Opcoes que valem somente em certas abas: aba, opcao, etapa.
        private static readonly string[][] LIBERADAS_NA_ABA = new string[][]
        {
            new string[] { ABA_PLANTA_BAIXA, OPCAO_TAG_TUBOS,       ETAPA_TUBOS },
            new string[] { ABA_QUE_CONGELA,  OPCAO_TAG_TUBOS,       ETAPA_TUBOS },
            new string[] { ABA_CORTE,        OPCAO_TAG_TUBOS,       ETAPA_TUBOS },
            new string[] { ABA_VISTA3D,      OPCAO_TAG_TUBOS,       ETAPA_TUBOS },
            new string[] { ABA_ELEVACAO,     OPCAO_TAG_TUBOS,       ETAPA_TUBOS },
            // Cotas: Planta → Cotas Lineares; Corte e Elevação → Cotas Verticais.
            new string[] { ABA_PLANTA_BAIXA, OPCAO_COTAS_PLANTA,    ETAPA_COTAS },
            new string[] { ABA_CORTE,        OPCAO_COTAS_VERTICAIS, ETAPA_COTAS },
            new string[] { ABA_ELEVACAO,     OPCAO_COTAS_VERTICAIS, ETAPA_COTAS },
            new string[] { ABA_QUE_CONGELA,  OPCAO_COTAS_PLANTA,    ETAPA_COTAS },
        };

        /// <summary>A opção está liberada para ESTA aba?</summary>
        public static bool OpcaoLiberada(string aba, string opcao)
        {
            if (string.IsNullOrEmpty(opcao)) return false;
            // The subitem after '>' is cut before matching, so "Tag de Tubos>x" is unlocked
            // wherever "Tag de Tubos" is.
            opcao = OpcaoDoGrupo(opcao);
            if (!AbaDeAnotacaoComTela(aba)) return false;

            // LIBERADAS entries are unlocked on every screen tab, before the per-tab table is
            // consulted.
            for (int i = 0; i < LIBERADAS.Length; i++)
                if (string.Equals(opcao, LIBERADAS[i][0], StringComparison.Ordinal)) return true;

            for (int i = 0; i < LIBERADAS_NA_ABA.Length; i++)
                if (string.Equals(aba, LIBERADAS_NA_ABA[i][0], StringComparison.Ordinal) &&
                    string.Equals(opcao, LIBERADAS_NA_ABA[i][1], StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>Etapa de detalhamento de uma opção liberada; null se a opção não está
        /// em nenhuma lista.</summary>
        public static string EtapaDaOpcaoLiberada(string opcao)
        {
            if (string.IsNullOrEmpty(opcao)) return null;
            // EtapaDaOpcaoLiberada ignores the tab and does not strip a subitem; a composite name
            // returns null.
            for (int i = 0; i < LIBERADAS.Length; i++)
                if (string.Equals(opcao, LIBERADAS[i][0], StringComparison.Ordinal)) return LIBERADAS[i][1];
            for (int i = 0; i < LIBERADAS_NA_ABA.Length; i++)
                if (string.Equals(opcao, LIBERADAS_NA_ABA[i][1], StringComparison.Ordinal)) return LIBERADAS_NA_ABA[i][2];
            return null;
        }

        /// <summary>Esta aba CONGELA o valor (FILTRO PBL)?</summary>
        public static bool TravaCongelaValor(string aba)
        {
            return string.Equals(aba, ABA_QUE_CONGELA, StringComparison.Ordinal);
        }

        /// <summary>Valor mostrado: o gravado se a opção está liberada na aba ou se a aba
        /// congela o valor; senão nada.</summary>
        public static bool ValorMostrado(string aba, string opcao, bool valorGravado)
        {
            // On the PlantaBaixaLocal tab even a locked option shows its stored value; on any
            // other tab a locked option always shows false.
            if (OpcaoLiberada(aba, opcao)) return valorGravado;   // liberado: o valor
            if (TravaCongelaValor(aba)) return valorGravado;      // congela: carimbo/estado
            return false;                                         // senão: nada
        }

        /// <summary>Aba que o prefixo do campo de trava do Config representa.</summary>
        public static string AbaDaChave(string chaveCfg)
        {
            if (string.IsNullOrEmpty(chaveCfg)) return null;
            for (int i = 0; i < PREFIXOS.Length; i++)
                if (chaveCfg.StartsWith(PREFIXOS[i][0], StringComparison.OrdinalIgnoreCase)) return PREFIXOS[i][1];
            return null;
        }

        /// <summary>Etapa do campo SEM o prefixo da aba (det_pbl_ | det_pb_ | det_corte_ |
        /// det_3d_ | det_elev_); null se o prefixo é desconhecido.</summary>
        public static string EtapaDaChave(string chaveCfg)
        {
            if (string.IsNullOrEmpty(chaveCfg)) return null;
            for (int i = 0; i < PREFIXOS.Length; i++)
                if (chaveCfg.StartsWith(PREFIXOS[i][0], StringComparison.OrdinalIgnoreCase))
                    return chaveCfg.Substring(PREFIXOS[i][0].Length);
            return null;
        }

        /// <summary>A etapa desta chave de config (det_pbl_conexoes, det_3d_acessorios, ...)
        /// está liberada NA aba desse prefixo? Organizar e as etapas de LIBERADAS valem em
        /// todas as abas com tela; tubos e cotas só nas abas de LIBERADAS_NA_ABA. Abas sem
        /// tela nunca passam.</summary>
        public static bool ChaveLiberada(string chaveCfg)
        {
            string aba = AbaDaChave(chaveCfg);
            if (!AbaDeAnotacaoComTela(aba)) return false;
            // Example: "det_corte_tubos_x" gives the step "tubos_x", which is grouped to "tubos"
            // and unlocked on Corte through LIBERADAS_NA_ABA.
            string etapa = EtapaDoGrupo(EtapaDaChave(chaveCfg));
            // Organizar is unlocked on every screen tab even though it appears in neither table.
            if (string.Equals(etapa, ETAPA_ORGANIZAR, StringComparison.OrdinalIgnoreCase)) return true;
            for (int i = 0; i < LIBERADAS.Length; i++)
                if (string.Equals(etapa, LIBERADAS[i][1], StringComparison.OrdinalIgnoreCase)) return true;
            for (int i = 0; i < LIBERADAS_NA_ABA.Length; i++)
                if (string.Equals(aba, LIBERADAS_NA_ABA[i][0], StringComparison.Ordinal) &&
                    string.Equals(etapa, LIBERADAS_NA_ABA[i][2], StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>Na PlantaBaixaLocal, um campo LIBERADO cujo valor ainda não foi gravado sai
        /// do FILTRO PBL. Campos de OUTRAS abas nunca são tocados por este caminho.</summary>
        public static bool FiltroPblRemove(string chavePbl, bool valorGravado)
        {
            if (string.IsNullOrEmpty(chavePbl)) return false;
            // Only det_pbl_ keys can leave the filter; an unlocked key stays once its value is
            // true.
            if (!string.Equals(AbaDaChave(chavePbl), ABA_QUE_CONGELA, StringComparison.Ordinal)) return false;
            return ChaveLiberada(chavePbl) && !valorGravado;
        }

        /// <summary>Como <see cref="FiltroPblRemove"/>, mas só para vistas criadas nesta
        /// rodada.</summary>
        public static bool FiltroPblRemoveNaRodada(string chavePbl, bool valorGravado, bool criadaNestaRodada)
        {
            if (!criadaNestaRodada) return false;
            return FiltroPblRemove(chavePbl, valorGravado);
        }

        /// <summary>Chaves de config (det_pbl_*) cuja ETAPA está liberada na PBL: as de
        /// LIBERADAS e as de LIBERADAS_NA_ABA com aba PlantaBaixaLocal.</summary>
        public static string[] ChavesPblLiberadas()
        {
            List<string> chaves = new List<string>();
            for (int i = 0; i < LIBERADAS.Length; i++)
            {
                string c = "det_pbl_" + LIBERADAS[i][1];
                // Each candidate is rechecked with ChaveLiberada and the list has no duplicates,
                // even though tubos and cotas appear several times in the tables.
                if (ChaveLiberada(c) && !chaves.Contains(c)) chaves.Add(c);
            }
            for (int i = 0; i < LIBERADAS_NA_ABA.Length; i++)
            {
                if (!string.Equals(LIBERADAS_NA_ABA[i][0], ABA_QUE_CONGELA, StringComparison.Ordinal)) continue;
                string c = "det_pbl_" + LIBERADAS_NA_ABA[i][2];
                if (ChaveLiberada(c) && !chaves.Contains(c)) chaves.Add(c);
            }
            return chaves.ToArray();
        }

        /// <summary>A execução respeita a trava em toda aba, menos na que congela o valor.</summary>
        public static bool ExecucaoRespeitaTrava(string chaveCfg)
        {
            return !TravaCongelaValor(AbaDaChave(chaveCfg));
        }

        /// <summary>Valor que a execução usa: onde a trava vale, só o gravado de chave
        /// liberada; senão o gravado.</summary>
        public static bool Executa(string chaveCfg, bool valorGravado)
        {
            // The PlantaBaixaLocal tab runs with the stored value even for locked keys; every
            // other tab, including unknown prefixes, also requires the key to be unlocked.
            if (!ExecucaoRespeitaTrava(chaveCfg)) return valorGravado;
            return valorGravado && ChaveLiberada(chaveCfg);
        }

        /// <summary>Concatena a opção com o subitem — o campo de trava grava o NOME
        /// COMPOSTO.</summary>
        public static string OpcaoSubitem(string opcaoGrupo, string subitem)
        {
            return opcaoGrupo + SEP_SUBITEM + subitem;
        }

        /// <summary>Opção BASE do cartão: corta o `>` e o que vier depois — a opção base é o
        /// que casa nas listas existentes.</summary>
        public static string OpcaoDoGrupo(string opcao)
        {
            if (string.IsNullOrEmpty(opcao)) return opcao;
            int p = opcao.IndexOf(SEP_SUBITEM, StringComparison.Ordinal);
            // p > 0 keeps a leading '>' intact: ">x" is returned unchanged rather than as an empty
            // option.
            return p > 0 ? opcao.Substring(0, p) : opcao;
        }

        /// <summary>Etapa "tubos_*" (com algo depois do prefixo) vira a ETAPA DE TUBOS; as
        /// demais ficam como estão.</summary>
        public static string EtapaDoGrupo(string etapa)
        {
            if (string.IsNullOrEmpty(etapa)) return etapa;
            string p = ETAPA_TUBOS + "_";
            // Plain "tubos" and the bare "tubos_" are returned unchanged; only "tubos_" followed
            // by at least one character is grouped.
            if (etapa.Length > p.Length && etapa.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                return ETAPA_TUBOS;
            return etapa;
        }

        /// <summary>Chave de config nova → chave LEGADA; null se não houver.</summary>
        public static string ChaveLegada(string chaveCfg)
        {
            if (string.IsNullOrEmpty(chaveCfg)) return null;
            for (int i = 0; i < LEGADOS.Length; i++)
                if (string.Equals(LEGADOS[i][0], chaveCfg, StringComparison.OrdinalIgnoreCase)) return LEGADOS[i][1];
            return null;
        }

        /// <summary>Chave LEGADA → chave NOVA; null se não houver.</summary>
        public static string ChaveNovaDoLegado(string chaveCfg)
        {
            if (string.IsNullOrEmpty(chaveCfg)) return null;
            for (int i = 0; i < LEGADOS.Length; i++)
                if (string.Equals(LEGADOS[i][1], chaveCfg, StringComparison.OrdinalIgnoreCase)) return LEGADOS[i][0];
            return null;
        }

        /// <summary>MESCLA a marcação do MENU (detalhamento) no Config: as linhas `det_*` do
        /// Config saem se a chave (ou a LEGADA dela) vem de um card liberado ("aba|opção",
        /// campo) ou de <paramref name="linhaPosicaoTubo"/>; as demais linhas ficam, na mesma
        /// ordem, sem as de cabeçalho "# Detalhamento". No fim vêm o
        /// <paramref name="cabecalho"/>, as linhas do menu e a posição do tubo.</summary>
        public static List<string> MesclarDetNoCfg(
            IList<string> linhasCfg, IList<string[]> cards, IList<bool> marcados,
            string cabecalho, string linhaPosicaoTubo)
        {
            // cards and marcados are paired by index, so unequal lengths are rejected before any
            // output is built.
            if (cards == null || marcados == null || cards.Count != marcados.Count)
                throw new ArgumentException("cards e marcados precisam ter o mesmo tamanho");

            Dictionary<string, bool> menu = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            List<string> ordemMenu = new List<string>();
            for (int i = 0; i < cards.Count; i++)
            {
                // A card without '|' has an empty tab, which never passes OpcaoLiberada, so such a
                // card is dropped.
                string abaOpcao = cards[i][0] ?? "", campo = cards[i][1];
                int barra = abaOpcao.IndexOf('|');
                string aba = barra >= 0 ? abaOpcao.Substring(0, barra) : "";
                string opcao = barra >= 0 ? abaOpcao.Substring(barra + 1) : abaOpcao;
                if (string.IsNullOrEmpty(campo)) continue;
                if (!OpcaoLiberada(aba, opcao)) continue;
                // Locked cards are neither written nor removed: their existing config lines stay
                // untouched.
                menu[campo] = true;
                string leg = ChaveLegada(campo);
                if (leg != null) menu[leg] = true;   // a linha legada da mesma chave também sai
                // Menu lines keep card order; a field that appears on two unlocked cards is
                // written twice.
                ordemMenu.Add(campo + "=" + (marcados[i] ? "1" : "0"));
            }
            if (!string.IsNullOrEmpty(linhaPosicaoTubo))
            {
                // A linha de posição do tubo substitui a do Config com a mesma chave.
                int eq = linhaPosicaoTubo.IndexOf('=');
                // Only the text before the first '=' is used as the key; a position line without a
                // key removes nothing but is still appended.
                if (eq > 0) menu[linhaPosicaoTubo.Substring(0, eq).Trim()] = true;
            }

            List<string> saida = new List<string>();
            if (linhasCfg != null)
            foreach (string linha in linhasCfg)
            {
                string t = (linha ?? "").Trim();
                // Old "# Detalhamento" headers are dropped so repeated merges leave only the
                // single header added at the end.
                if (t.StartsWith("# Detalhamento", StringComparison.Ordinal)) continue;
                // Only det_ lines owned by the menu are removed; comments and other settings keep
                // their original text and order.
                if (t.StartsWith("det_", StringComparison.Ordinal))
                {
                    int eq = t.IndexOf('=');
                    string chave = eq > 0 ? t.Substring(0, eq).Trim() : t;
                    if (menu.ContainsKey(chave)) continue;   // o menu manda
                }
                saida.Add(linha);
            }
            // A blank line always separates the kept lines from the new block, even when the
            // config was empty; a null header is added as is.
            saida.Add("");
            saida.Add(cabecalho);
            saida.AddRange(ordemMenu);
            if (!string.IsNullOrEmpty(linhaPosicaoTubo)) saida.Add(linhaPosicaoTubo);
            return saida;
        }

        // Opções liberadas em QUALQUER aba com tela: opção, etapa.
        private static readonly string[][] LIBERADAS = new string[][]
        {
            new string[] { OPCAO_TAG_CONEXOES,    ETAPA_CONEXOES },
            new string[] { OPCAO_TAG_PECAS,        ETAPA_PECAS },
            new string[] { OPCAO_TAG_ACESSORIOS,   ETAPA_ACESSORIOS },
            new string[] { OPCAO_TAG_COLUNAS,     ETAPA_COLUNAS },
        };

        // Prefixos das chaves de config POR ABA: prefixo, aba.
        private static readonly string[][] PREFIXOS = new string[][]
        {
            new string[] { "det_pbl_", ABA_QUE_CONGELA },
            new string[] { "det_pb_",  ABA_PLANTA_BAIXA },
            new string[] { "det_corte_", ABA_CORTE },
            new string[] { "det_3d_",    ABA_VISTA3D },
            new string[] { "det_elev_",  ABA_ELEVACAO },
        };

        // Chave nova → chave legada.
        private static readonly string[][] LEGADOS = new string[][]
        {
            new string[] { "det_corte_colunas", "det_custom_corte_tag_de_colunas_verticais" },
            new string[] { "det_elev_colunas",  "det_custom_elevacao_tag_de_colunas_verticais" },
        };
    }

    public sealed class MarcaVistaRaltaTix
    {
        public int Versao;
        public string Dono;
        public string Origem;
        public string Papel;
        public string Pavimento;
        public string NivelUniqueId;
        public string Area;
        public string Sub;
        public string Detalhe;
        public string Disciplina;
        public string CriadoEm;
        public string VersaoPlugin;
        public string Extra;

        /// <summary>
        /// The copy is shallow; since every field is an int or a string, the copy shares no state
        /// that can be changed in place.
        /// </summary>
        public MarcaVistaRaltaTix Copia() { return (MarcaVistaRaltaTix)MemberwiseClone(); }
    }

    public sealed class CandidatoMarcadorVista
    {
        public long Id;
        public string UniqueId;
        public bool EhModelo;
        public string Dono;
    }
}
