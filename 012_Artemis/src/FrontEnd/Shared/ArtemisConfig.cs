/*
 * Holds the program's user preferences as case-insensitive key=value pairs read from
 * preferencias.cfg in the roaming application-data folder Artemis, and exposes each setting as a
 * static typed property with a built-in default. The first property read calls _Garantir. Under a
 * lock, _Garantir runs the CfgTexto preference migration, parses the file, applies the one-time
 * Elevation migration and the PadraoFabrica layers, then publishes the dictionary. Later reads
 * come from memory until Recarregar or GravarChaves clears the loaded flag and raises
 * ConfigChanged. GetInt, GetDouble, GetBool and GetList all read through Get and fall back to the
 * default on missing, empty or unparsable text. Detail switches pass their stored value through
 * TravaDetalhamento.Executa, and helper methods build, recognize and migrate the det_* keys per
 * tab and pipe group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;

namespace Artemis.FrontEnd.Shared
{
    public static class ArtemisConfig
    {

        /// <summary>
        /// Parsed pairs, compared case-insensitively. This stays null until the first _Garantir
        /// finishes and is replaced as a whole on each reload, so code holding the old reference
        /// keeps a consistent set of values.
        /// </summary>
        private static Dictionary<string, string> _vals = null;
        /// <summary>
        /// Set true only at the end of _Garantir, after _vals is assigned. Recarregar sets it false
        /// so the next read parses the file again.
        /// </summary>
        private static bool _carregado = false;
        /// <summary>
        /// Serializes loading, reloading and rewriting, so two threads never parse or rewrite
        /// preferencias.cfg at the same time.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Name of a view template that EhModeloInterno treats as internal.
        /// </summary>
        public const string ModeloVistaPreview3D = "RALTATIX - COOP. - 3D";

        /// <summary>
        /// Pipe group names. They become key suffixes in TagTuboFamilia, TagTuboTipos and
        /// TagTuboPosicao, and TuboDiscAntigaDoGrupo maps only seminc to the "hidr" suffix.
        /// </summary>
        public const string TUBO_GRUPO_COM_INC = "cominc";
        public const string TUBO_GRUPO_SEM_INC = "seminc";

        /// <summary>
        /// Keys read by the four flow properties marked Obsolete further down.
        /// </summary>
        public const string CHAVE_TUBO_FLUXO_FAMILIA   = "tag_tubo_fluxo_familia";
        public const string CHAVE_TUBO_FLUXO_TIPOS     = "tag_tubo_fluxo_tipos";
        public const string CHAVE_TUBO_FLUXO_POSICAO   = "tag_tubo_fluxo_posicao";
        public const string CHAVE_TUBO_FLUXO_ATIVO     = "tag_tubo_fluxo_ativo";

        /// <summary>
        /// Raised by Recarregar after the dictionary has been reloaded, so handlers that read any
        /// property see the new values. GravarChaves also raises it through Recarregar.
        /// </summary>
        public static event Action ConfigChanged;

        /// <summary>
        /// GravarChaves creates this folder when the file does not exist yet.
        /// </summary>
        private static readonly string PREF_DIR  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
        private static readonly string PREF_PATH = Path.Combine(PREF_DIR, "preferencias.cfg");

        /// <summary>
        /// Each property reads through Get on every access and keeps no cache of its own, so after
        /// a reload it returns the new value. The literal is used only when the key is absent.
        /// </summary>
        public static string TemplateHidPrancha  { get { return Get("tmpl_hid_prancha",  "RALTATIX - HID - Prancha");       } }
        public static string TemplateEsgPrancha  { get { return Get("tmpl_esg_prancha",  "RALTATIX - ESG - Prancha");       } }
        public static string TemplateHidCorte    { get { return Get("tmpl_hid_corte",    "RALTATIX - HID - Corte");         } }
        public static string TemplateEsgCorte    { get { return Get("tmpl_esg_corte",    "RALTATIX - ESG - Corte");         } }
        public static string TemplateHid3D       { get { return Get("tmpl_hid_3d",       "RALTATIX - HID - 3D - Prancha");  } }
        public static string TemplateEsg3D       { get { return Get("tmpl_esg_3d",       "RALTATIX - ESG - 3D - Prancha");  } }
        /// <summary>
        /// The name defaults carry {area}, {subarea} and {detalhe} placeholders; this class returns
        /// the text and substitutes nothing.
        /// </summary>
        public static string NomePlantaHid       { get { return Get("nome_planta_hid",   "{area} Hidraulico");              } }
        public static string NomePlantaEsg       { get { return Get("nome_planta_esg",   "{area} Sanitario");               } }
        public static string NomeDependHid       { get { return Get("nome_depend_hid",   "{area} - {subarea} Hidraulico");  } }
        public static string NomeDependEsg       { get { return Get("nome_depend_esg",   "{area} - {subarea} Sanitario");   } }

        public static string RotuloSubAvulsa { get { return Get("rotulo_sub_avulsa", "Subareas"); } }
        public static string NomeCorteHid     { get { return Get("nome_corte_hid",    "{area} - {subarea} - {detalhe} Hidraulico"); } }
        public static string NomeCorteEsg     { get { return Get("nome_corte_esg",    "{area} - {subarea} - {detalhe} Sanitario");  } }
        public static string Nome3DHid        { get { return Get("nome_3d_hid",       "{area} - {subarea} - {detalhe} Hidraulico"); } }
        public static string Nome3DEsg        { get { return Get("nome_3d_esg",       "{area} - {subarea} - {detalhe} Sanitario");  } }

        public static string ParamTitulo    { get { return Get("param_titulo",     "Titulo da pagina");            } }
        public static string PrefixDetalhe  { get { return Get("prefix_detalhe",   "Det. - ");                     } }
        public static string PrefixCorte    { get { return Get("prefix_corte",     "Det. Corte - ");               } }
        public static string Prefix3D       { get { return Get("prefix_3d",        "Det. 3D - ");                  } }

        /// <summary>
        /// Scales are whole numbers. GetInt keeps only the part before a decimal separator, so a
        /// stored "50,5" reads as 50.
        /// </summary>
        public static int EscalaAreas       { get { return GetInt("escala_areas",      100); } }
        public static int EscalaSubAreas    { get { return GetInt("escala_subareas",    50); } }
        public static int EscalaDetalhes    { get { return GetInt("escala_detalhes",    25); } }
        public static int EscalaCorte       { get { return GetInt("escala_corte",       25); } }
        public static int Escala3D          { get { return GetInt("escala_3d",          25); } }
        public static int EscalaElevacao    { get { return GetInt("escala_elevacao",    25); } }

        /// <summary>
        /// GetDouble accepts a comma or a point as the decimal separator, so "0,5" and "0.5" give
        /// the same value.
        /// </summary>
        public static double FaixaEsgTopo   { get { return GetDouble("faixa_esg_topo",   0.5); } }
        public static double FaixaEsgBase   { get { return GetDouble("faixa_esg_base",   0.5); } }
        public static double FaixaEsgCorte  { get { return GetDouble("faixa_esg_corte",  2.2); } }
        public static double FaixaHidTopo   { get { return GetDouble("faixa_hid_topo",   0.1); } }
        public static double FaixaHidBase   { get { return GetDouble("faixa_hid_base",   0.1); } }
        public static double FaixaHidCorte  { get { return GetDouble("faixa_hid_corte",  2.2); } }

        /// <summary>
        /// Null becomes empty, surrounding spaces are trimmed and case is ignored, so a name that
        /// differs only in case or outer spaces still counts as the internal template.
        /// </summary>
        public static bool EhModeloInterno(string nomeTemplate)
        {
            return string.Equals((nomeTemplate ?? "").Trim(), ModeloVistaPreview3D, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false for a null view and also when reading Name throws, so callers can pass any
        /// view without their own guard.
        /// </summary>
        public static bool EhModeloInterno(View v)
        {
            if (v == null) return false;
            try { return EhModeloInterno(v.Name); }
            catch { return false; }
        }

        /// <summary>
        /// Each system value is one comma-separated string of words. No splitting happens here;
        /// callers get the text exactly as stored.
        /// </summary>
        public static string SisAF  { get { return Get("sis_af",  "fria, frio, abastecimento, agua"); } }
        public static string SisAQ  { get { return Get("sis_aq",  "quente, recircula"); } }
        public static string SisEG  { get { return Get("sis_eg",  "sanitario, esgoto, esgot"); } }
        public static string SisPL  { get { return Get("sis_pl",  "pluvial"); } }
        public static string SisCV  { get { return Get("sis_cv",  "ventilacao, ventila, vent"); } }
        public static string SisRC  { get { return Get("sis_rc",  "recirculacao, recircula"); } }
        public static string SisES  { get { return Get("sis_es",  "sabao"); } }
        public static string SisGD  { get { return Get("sis_gd",  "gordura, gorduroso, cozinha"); } }
        public static string SisDR  { get { return Get("sis_dr",  "irrigacao, drenagem"); } }

        public static string ParamClassificacao { get { return Get("param_classificacao", "Classificacao do sistema"); } }
        public static string ParamNomeSistema   { get { return Get("param_nome_sistema",   "Nome do sistema"); } }

        public static string ParamColuna    { get { return Get("param_coluna",       "Coluna"); } }
        public static string FamiliaColuna  { get { return Get("fam_coluna",         "Anotacao_Coluna_Parelio"); } }
        public static string FamColunaFormato { get { return Get("fam_col_fmt",      "Coluna - {sistema} - {direcao}"); } }

        /// <summary>
        /// Category names are kept as plain text; this class returns them and converts nothing.
        /// </summary>
        public static string CatTubos       { get { return Get("cat_tubos",      "OST_PipeCurves"); } }
        public static string CatConexoes    { get { return Get("cat_conexoes",   "OST_PipeFitting"); } }
        public static string CatAcessorios  { get { return Get("cat_acessorios", "OST_PipeAccessory"); } }
        public static string CatPecas       { get { return Get("cat_pecas",      "OST_PlumbingFixtures"); } }

        /// <summary>
        /// Booleans accept 1/0 or true/false in any case; any other text falls back to the default
        /// shown.
        /// </summary>
        public static bool OrgOrganizar  { get { return GetBool("org_organizar", true); } }
        public static bool OrgDuplicadas { get { return GetBool("org_duplicadas",true); } }
        public static bool OrgEscala     { get { return GetBool("org_escala",    true); } }
        public static bool OrgConflitos  { get { return GetBool("org_conflitos", true); } }

        /// <summary>
        /// Read with the same GetDouble parsing. The literal is returned when the key is missing,
        /// empty or not a number.
        /// </summary>
        public static double TolDistBusca   { get { return GetDouble("tol_dist_busca", 0.05); } }
        public static double ToleranciaGrupo { get { return GetDouble("tol_dist_grupo", 0.5);  } }
        public static double TolAngular     { get { return GetDouble("tol_ang",        10.0); } }
        public static double TolMinColuna   { get { return GetDouble("tol_min_coluna", 1.0);  } }

        public static double EspHorizontalTags { get { return GetDouble("esp_h_tags", 10); } }
        public static double EspVerticalTags   { get { return GetDouble("esp_v_tags", 8);  } }

        /// <summary>
        /// BatchLogHabilitado and FamiliaTagCacheDisco default to on; the other three default to
        /// off.
        /// </summary>
        public static bool ExibirLog           { get { return GetBool("diag_log",      false); } }
        public static bool PararEmErros        { get { return GetBool("diag_erros",    false); } }
        public static bool BatchLogHabilitado  { get { return GetBool("diag_batchlog", true);  } }
        public static bool FamiliaTagCacheDisco { get { return GetBool("familia_tag_cache_disco", true); } }
        public static bool DiagRenderSoftware  { get { return GetBool("diag_render_software", false); } }

        public static string Idioma { get { return Get("idioma", "Portugues (PT-BR)"); } }

        /// <summary>
        /// "family : type" labels built by _CompatFamTipo from the _familia and _tipos keys. When
        /// either part is missing, the value of the single bare key is used instead.
        /// </summary>
        public static string TagTuboComprida  { get { return _CompatFamTipo("tag_tubo_comprida"); } }
        public static string TagTuboMedia     { get { return _CompatFamTipo("tag_tubo_media"); } }
        public static string TagTuboCompacta  { get { return _CompatFamTipo("tag_tubo_compacta"); } }

        /// <summary>
        /// Family text and type lists without a discipline suffix. Lists come from GetList, which
        /// splits on '|' and drops blank entries.
        /// </summary>
        public static string TagTuboCompridaFamilia  { get { return Get("tag_tubo_comprida_familia", ""); } }
        public static List<string> TagTuboCompridaTipos  { get { return GetList("tag_tubo_comprida_tipos"); } }
        public static string TagTuboMediaFamilia     { get { return Get("tag_tubo_media_familia", ""); } }
        public static List<string> TagTuboMediaTipos     { get { return GetList("tag_tubo_media_tipos"); } }
        public static string TagTuboCompactaFamilia  { get { return Get("tag_tubo_compacta_familia", ""); } }
        public static List<string> TagTuboCompactaTipos  { get { return GetList("tag_tubo_compacta_tipos"); } }

// Overrides por disciplina
// Se o cfg tiver tag_tubo_*_familia_esgoto/_hidr (por disciplina), o getter
// disciplinado usa esse valor. Senao, fallback no valor padrao (sem sufixo).
// Backward-compat: configuracoes antigas sem sufixo continuam funcionando.
        public static string TagTuboCompridaFamiliaEsgoto  { get { return _FamComFallback("tag_tubo_comprida_familia", "esgoto"); } }
        /// <summary>
        /// Example: with tag_tubo_comprida_familia_esgoto absent and
        /// tag_tubo_comprida_familia=TagA, the Esgoto getter gives TagA. A suffixed type list
        /// stored as "| |" has no items, so it also falls back to the bare list.
        /// </summary>
        public static List<string> TagTuboCompridaTiposEsgoto { get { return _TiposComFallback("tag_tubo_comprida_tipos", "esgoto"); } }
        public static string TagTuboMediaFamiliaEsgoto     { get { return _FamComFallback("tag_tubo_media_familia", "esgoto"); } }
        public static List<string> TagTuboMediaTiposEsgoto { get { return _TiposComFallback("tag_tubo_media_tipos", "esgoto"); } }
        public static string TagTuboCompactaFamiliaEsgoto  { get { return _FamComFallback("tag_tubo_compacta_familia", "esgoto"); } }
        public static List<string> TagTuboCompactaTiposEsgoto { get { return _TiposComFallback("tag_tubo_compacta_tipos", "esgoto"); } }

        public static string TagTuboCompridaFamiliaHidr  { get { return _FamComFallback("tag_tubo_comprida_familia", "hidr"); } }
        public static List<string> TagTuboCompridaTiposHidr { get { return _TiposComFallback("tag_tubo_comprida_tipos", "hidr"); } }
        public static string TagTuboMediaFamiliaHidr     { get { return _FamComFallback("tag_tubo_media_familia", "hidr"); } }
        public static List<string> TagTuboMediaTiposHidr { get { return _TiposComFallback("tag_tubo_media_tipos", "hidr"); } }
        public static string TagTuboCompactaFamiliaHidr  { get { return _FamComFallback("tag_tubo_compacta_familia", "hidr"); } }
        public static List<string> TagTuboCompactaTiposHidr { get { return _TiposComFallback("tag_tubo_compacta_tipos", "hidr"); } }

        /// <summary>
        /// Only seminc, in any case, gives "hidr". Cominc, null and any other text give "esgoto".
        /// </summary>
        public static string TuboDiscAntigaDoGrupo(string grupo)
        {
            return string.Equals(grupo, TUBO_GRUPO_SEM_INC, StringComparison.OrdinalIgnoreCase)
                ? "hidr" : "esgoto";
        }

        /// <summary>
        /// Lookup order: first tag_tubo_&lt;variante&gt;_familia_&lt;grupo&gt; if that key exists
        /// at all, then the discipline-suffixed key from TuboDiscAntigaDoGrupo, then the bare key.
        /// Example: variante "media", grupo "seminc", with only tag_tubo_media_familia_hidr=F
        /// stored, gives F.
        /// </summary>
        public static string TagTuboFamilia(string variante, string grupo)
        {
            string baseKey  = "tag_tubo_" + variante + "_familia";
            // A null default separates an absent key from one stored empty. A stored empty value
            // is returned as is and stops the fallback, whereas _FamComFallback treats empty as
            // missing.
            string rawNovo  = GetRaw(baseKey + "_" + grupo, null);
            if (rawNovo == null)
                return _FamComFallback(baseKey, TuboDiscAntigaDoGrupo(grupo));
            return rawNovo;
        }

        /// <summary>
        /// Same order as TagTuboFamilia. Once the group key exists, even with an empty value, its
        /// list is returned, and an empty list does not fall back.
        /// </summary>
        public static List<string> TagTuboTipos(string variante, string grupo)
        {
            string baseKey = "tag_tubo_" + variante + "_tipos";
            if (GetRaw(baseKey + "_" + grupo, null) != null)
                return GetList(baseKey + "_" + grupo);
            return _TiposComFallback(baseKey, TuboDiscAntigaDoGrupo(grupo));
        }

        /// <summary>
        /// Reads the group-specific position, then the general det_pb_tubo_posicao, and normalizes
        /// the result. With both empty the answer is "acima".
        /// </summary>
        public static string TagTuboPosicao(string variante, string grupo)
        {
            string pos = Get("tag_tubo_" + variante + "_posicao_" + grupo, "");
            if (string.IsNullOrWhiteSpace(pos))
                pos = Get("det_pb_tubo_posicao", "");
            return NormalizarPosicaoTubo(pos);
        }

        /// <summary>
        /// Folds Portuguese and English synonyms into three values after trimming and lowercasing.
        /// Any unrecognized or empty text becomes "acima". Example: " Middle " gives "meio" and
        /// "top" gives "acima".
        /// </summary>
        public static string NormalizarPosicaoTubo(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant();
            if (s == "meio" || s == "centro" || s == "middle") return "meio";
            if (s == "abaixo" || s == "baixo" || s == "below") return "abaixo";
            return "acima";
        }

        [Obsolete("D-138 (29/09): a flecha e o modelo Flecha da lista (ModelosTagTubo) - sem leitor")]
        public static string TagTuboFluxoFamilia       { get { return Get(CHAVE_TUBO_FLUXO_FAMILIA, ""); } }
        [Obsolete("D-138 (29/09): a flecha e o modelo Flecha da lista (ModelosTagTubo) - sem leitor")]
        public static List<string> TagTuboFluxoTipos   { get { return GetList(CHAVE_TUBO_FLUXO_TIPOS); } }
        [Obsolete("D-138 (29/09): a flecha e o modelo Flecha da lista (ModelosTagTubo) - sem leitor")]
        public static string TagTuboFluxoPosicao
        {
            get
            {
                // Unlike TagTuboPosicao, an empty stored position here gives "meio" rather than
                // the "acima" that normalization would give.
                string pos = Get(CHAVE_TUBO_FLUXO_POSICAO, "");
                if (!string.IsNullOrWhiteSpace(pos)) return NormalizarPosicaoTubo(pos);
                return "meio";
            }
        }
        [Obsolete("D-138 (29/09): a flecha e o modelo Flecha da lista (ModelosTagTubo) - sem leitor")]
        public static bool TagTuboFluxoAtivo           { get { return GetBool(CHAVE_TUBO_FLUXO_ATIVO, true); } }

        /// <summary>
        /// Returns the suffixed value when it is non-empty, otherwise the bare key's value,
        /// otherwise an empty string.
        /// </summary>
        private static string _FamComFallback(string baseKey, string disc)
        {
            string comDisc = Get(baseKey + "_" + disc, "");
            if (!string.IsNullOrEmpty(comDisc)) return comDisc;
            return Get(baseKey, "");
        }
        /// <summary>
        /// A suffixed list counts only if it has at least one non-blank item after splitting on
        /// '|'.
        /// </summary>
        private static List<string> _TiposComFallback(string baseKey, string disc)
        {
            var comDisc = GetList(baseKey + "_" + disc);
            if (comDisc.Count > 0) return comDisc;
            return GetList(baseKey);
        }

        /// <summary>
        /// Both parts must be present, and only the first type is used. Example: _familia=TagX and
        /// _tipos="A|B" give "TagX : A". With no types, the bare key's value is returned, or an
        /// empty string.
        /// </summary>
        private static string _CompatFamTipo(string baseKey)
        {
            string fam  = Get(baseKey + "_familia", "");
            var    tipos = GetList(baseKey + "_tipos");
            if (!string.IsNullOrEmpty(fam) && tipos.Count > 0) return fam + " : " + tipos[0];
            return Get(baseKey, "");
        }

        /// <summary>
        /// Family and type pairs for the other annotations, read with no discipline fallback.
        /// </summary>
        public static string TagFluxoFamilia       { get { return Get("fluxo_familia", ""); } }
        public static List<string> TagFluxoTipos   { get { return GetList("fluxo_tipos"); } }

        public static string TagComprimentoFamilia  { get { return Get("comprimento_familia", ""); } }
        public static List<string> TagComprimentoTipos { get { return GetList("comprimento_tipos"); } }

        public static string AnotCorteFamilia       { get { return Get("anot_corte_familia", ""); } }
        public static List<string> AnotCorteTipos   { get { return GetList("anot_corte_tipos"); } }

        public static string AnotTipoVistaFamilia   { get { return Get("anot_tipo_vista_familia", ""); } }
        public static List<string> AnotTipoVistaTipos { get { return GetList("anot_tipo_vista_tipos"); } }

        public static string AnotViewerFamilia       { get { return Get("anot_viewer_familia", ""); } }
        public static List<string> AnotViewerTipos   { get { return GetList("anot_viewer_tipos"); } }

        public static string AnotElevacaoFamilia     { get { return Get("anot_elevacao_familia", ""); } }
        public static List<string> AnotElevacaoTipos { get { return GetList("anot_elevacao_tipos"); } }

        public static string AnotChamadaFamilia       { get { return Get("anot_chamada_familia", ""); } }
        public static List<string> AnotChamadaTipos   { get { return GetList("anot_chamada_tipos"); } }

        /// <summary>
        /// Collects every viewer_condicao line from the file itself rather than from _vals, because
        /// the dictionary keeps only the last value of a repeated key.
        /// </summary>
        public static List<string> ViewerCondicoes
        {
            get
            {
                // Loading first also runs CfgTexto.GarantirMigracaoPreferencias before the file is
                // read here.
                _Garantir();
                var list = new List<string>();
                if (!File.Exists(PREF_PATH)) return list;
                try
                {
                    foreach (var l in CfgTexto.LerLinhas(PREF_PATH))
                    {
                        // Each line is trimmed before the prefix test, and the prefix match
                        // ignores case. Spaces right after '=' are kept in the value, and the
                        // order follows the file.
                        var t = l.Trim();
                        if (t.StartsWith("viewer_condicao=", StringComparison.OrdinalIgnoreCase))
                            list.Add(t.Substring("viewer_condicao=".Length));
                    }
                }
                catch { }
                // A read error returns the conditions collected up to that point, or an empty
                // list.
                return list;
            }
        }

        /// <summary>
        /// The fallback itself comes from PadraoFabrica.ValorInt, with 50 as its own fallback. So a
        /// stored value overrides the factory value, which overrides 50.
        /// </summary>
        public static int PoluicaoAcessorio { get { return GetInt("poluicao_acessorio", PadraoFabrica.ValorInt("poluicao_acessorio", 50)); } }
        public static int PoluicaoEquipMec  { get { return GetInt("poluicao_equipmec",  PadraoFabrica.ValorInt("poluicao_equipmec", 50)); } }
        public static int PoluicaoEquipHidr { get { return GetInt("poluicao_equiphidr", PadraoFabrica.ValorInt("poluicao_equiphidr", 50)); } }
        public static int PoluicaoEquipEle  { get { return GetInt("poluicao_equipele",  PadraoFabrica.ValorInt("poluicao_equipele", 50)); } }

        /// <summary>
        /// Every detail switch goes through _Det, so TravaDetalhamento.Executa still decides the
        /// final value. In this tab all defaults are on.
        /// </summary>
        public static bool DetPB_Tubos          { get { return _Det("det_pb_tubos",          true); } }
        public static bool DetPB_Colunas        { get { return _Det("det_pb_colunas",        true); } }
        public static bool DetPB_Pecas          { get { return _Det("det_pb_pecas",          true); } }
        public static bool DetPB_Conexoes       { get { return _Det("det_pb_conexoes",       true); } }
        public static bool DetPB_Acessorios     { get { return _Det("det_pb_acessorios",     true); } }
        public static bool DetPB_Cotas          { get { return _Det("det_pb_cotas",          true); } }
        public static bool DetPB_Fluxo          { get { return _Det("det_pb_fluxo",          true); } }
        public static bool DetPB_Comprimento    { get { return _Det("det_pb_comprimento",    true); } }
        public static bool DetPB_AnotCorte      { get { return _Det("det_pb_anotcorte",      true); } }
        public static bool DetPB_AnotTipoVista  { get { return _Det("det_pb_anottipovista",  true); } }
        public static bool DetPB_AnotViewer     { get { return _Det("det_pb_anotviewer",     true); } }
        public static bool DetPB_AnotElevacao   { get { return _Det("det_pb_anotelevacao",   true); } }
        public static bool DetPB_Organizar      { get { return _Det("det_pb_organizar",      true); } }

        /// <summary>
        /// In the pbl tab every switch defaults to off.
        /// </summary>
        public static bool DetPBL_Tubos         { get { return _Det("det_pbl_tubos",         false); } }
        public static bool DetPBL_Colunas       { get { return _Det("det_pbl_colunas",       false); } }
        public static bool DetPBL_Pecas         { get { return _Det("det_pbl_pecas",         false); } }
        public static bool DetPBL_Conexoes      { get { return _Det("det_pbl_conexoes",      false); } }
        public static bool DetPBL_Acessorios    { get { return _Det("det_pbl_acessorios",    false); } }
        public static bool DetPBL_Cotas         { get { return _Det("det_pbl_cotas",         false); } }
        public static bool DetPBL_Fluxo         { get { return _Det("det_pbl_fluxo",         false); } }
        public static bool DetPBL_Comprimento   { get { return _Det("det_pbl_comprimento",   false); } }
        public static bool DetPBL_AnotCorte     { get { return _Det("det_pbl_anotcorte",     false); } }
        public static bool DetPBL_AnotTipoVista { get { return _Det("det_pbl_anottipovista", false); } }
        public static bool DetPBL_AnotViewer    { get { return _Det("det_pbl_anotviewer",    false); } }
        public static bool DetPBL_AnotElevacao  { get { return _Det("det_pbl_anotelevacao",  false); } }
        /// <summary>
        /// True when any of the twelve pbl switches is on after the Executa step. Evaluation stops
        /// at the first true.
        /// </summary>
        public static bool DetPBL_QualquerLigada { get { return DetPBL_Tubos || DetPBL_Colunas || DetPBL_Pecas || DetPBL_Conexoes || DetPBL_Acessorios || DetPBL_Cotas || DetPBL_Fluxo || DetPBL_Comprimento || DetPBL_AnotCorte || DetPBL_AnotTipoVista || DetPBL_AnotViewer || DetPBL_AnotElevacao; } }

        public static bool DetCorte_Tubos         { get { return _Det("det_corte_tubos",         true); } }
        public static bool DetCorte_Pecas         { get { return _Det("det_corte_pecas",         true); } }
        public static bool DetCorte_Conexoes      { get { return _Det("det_corte_conexoes",      true); } }
        public static bool DetCorte_Acessorios    { get { return _Det("det_corte_acessorios",    true); } }
        public static bool DetCorte_Cotas         { get { return _Det("det_corte_cotas",         true); } }
        public static bool DetCorte_Fluxo         { get { return _Det("det_corte_fluxo",         true); } }
        public static bool DetCorte_Comprimento   { get { return _Det("det_corte_comprimento",   true); } }
        public static bool DetCorte_AnotCorte     { get { return _Det("det_corte_anotcorte",     true); } }
        public static bool DetCorte_AnotTipoVista { get { return _Det("det_corte_anottipovista", true); } }
        public static bool DetCorte_AnotViewer    { get { return _Det("det_corte_anotviewer",    true); } }
        public static bool DetCorte_AnotElevacao  { get { return _Det("det_corte_anotelevacao",  true); } }
        public static bool DetCorte_Organizar     { get { return _Det("det_corte_organizar",     true); } }
        public static bool DetCorte_Colunas       { get { return _Det("det_corte_colunas",       true); } }

        public static bool Det3D_Colunas         { get { return _Det("det_3d_colunas",         true); } }
        /// <summary>
        /// This is the only 3D switch that defaults to off.
        /// </summary>
        public static bool Det3D_Tubos           { get { return _Det("det_3d_tubos",           false); } }
        public static bool Det3D_Pecas           { get { return _Det("det_3d_pecas",           true); } }
        public static bool Det3D_Conexoes        { get { return _Det("det_3d_conexoes",        true); } }
        public static bool Det3D_Acessorios      { get { return _Det("det_3d_acessorios",      true); } }
        public static bool Det3D_Cotas           { get { return _Det("det_3d_cotas",           true); } }
        public static bool Det3D_Fluxo           { get { return _Det("det_3d_fluxo",           true); } }
        public static bool Det3D_Comprimento     { get { return _Det("det_3d_comprimento",     true); } }
        public static bool Det3D_AnotCorte       { get { return _Det("det_3d_anotcorte",       true); } }
        public static bool Det3D_AnotTipoVista   { get { return _Det("det_3d_anottipovista",   true); } }
        public static bool Det3D_AnotViewer      { get { return _Det("det_3d_anotviewer",      true); } }
        public static bool Det3D_AnotElevacao    { get { return _Det("det_3d_anotelevacao",    true); } }
        public static bool Det3D_Organizar       { get { return _Det("det_3d_organizar",       true); } }

        public static bool DetElev_Tubos         { get { return _Det("det_elev_tubos",         true); } }
        public static bool DetElev_Pecas         { get { return _Det("det_elev_pecas",         true); } }
        public static bool DetElev_Conexoes      { get { return _Det("det_elev_conexoes",      true); } }
        public static bool DetElev_Acessorios    { get { return _Det("det_elev_acessorios",    true); } }
        public static bool DetElev_Cotas         { get { return _Det("det_elev_cotas",         true); } }
        public static bool DetElev_Fluxo         { get { return _Det("det_elev_fluxo",         true); } }
        public static bool DetElev_Comprimento   { get { return _Det("det_elev_comprimento",   true); } }
        public static bool DetElev_AnotCorte     { get { return _Det("det_elev_anotcorte",     true); } }
        public static bool DetElev_AnotTipoVista { get { return _Det("det_elev_anottipovista", true); } }
        public static bool DetElev_AnotViewer    { get { return _Det("det_elev_anotviewer",    true); } }
        public static bool DetElev_AnotElevacao  { get { return _Det("det_elev_anotelevacao",  true); } }
        public static bool DetElev_Organizar     { get { return _Det("det_elev_organizar",     true); } }
        public static bool DetElev_Colunas       { get { return _Det("det_elev_colunas",       true); } }

        /// <summary>
        /// Final switch value: the stored value, with factory and legacy fallbacks from
        /// _DetGravado, is passed through TravaDetalhamento.Executa, and its result is returned.
        /// </summary>
        private static bool _Det(string chave, bool padrao)
        {
            return Artemis.Shared.TravaDetalhamento.Executa(chave, _DetGravado(chave, padrao));
        }

        private static bool _DetGravado(string chave, bool padrao)
        {
            // The coded default is first replaced by whatever PadraoFabrica.ValorBool returns for
            // this key.
            padrao = PadraoFabrica.ValorBool(chave, padrao);
            // Chave nova com fallback de migracao: se a chave nativa nao aparecer no cfg, tenta a legada (se houver).
            string legada = Artemis.Shared.TravaDetalhamento.ChaveLegada(chave);
            // Order is native key, then legacy key, then default. Each level is used only if the
            // one before is missing, empty or not 0/1/true/false. Example: with the native key
            // absent and the legacy key stored as "0", the result is false even with a default of
            // true.
            return GetBool(chave, legada != null ? GetBool(legada, padrao) : padrao);
        }

        // ---- Detalhamento por tipo de tubo ----
        // Uma chave por subitem: det_<aba>_tubos_<grupo>. A raiz (det_<aba>_tubos)
        // curto-circuita os filhos.

        public static string AbaDetTubo(string aba)
        {
            // Normalizes a tab name or alias to its short code: "PlantaBaixa" gives "pb" and
            // "Vista3D" gives "3d". Unknown or null text gives null, which makes the key builders
            // below return null.
            switch ((aba ?? "").Trim().ToLowerInvariant())
            {
                case "pb": case "plantabaixa": return "pb";
                case "pbl": case "plantabaixalocal": return "pbl";
                case "corte": return "corte";
                case "3d": case "vista3d": return "3d";
                case "elev": case "elevacao": return "elev";
                default: return null;
            }
        }

        public static string ChaveDetTubo(string aba)
        {
            // Example: "elevacao" gives "det_elev_tubos".
            string a = AbaDetTubo(aba);
            return a != null ? "det_" + a + "_tubos" : null;
        }

        public static string ChaveDetTuboSubitem(string aba, string grupo)
        {
            // The group is trimmed and lowercased, and an unknown tab or blank group gives null.
            // Example: ("pbl", " ComInc ") gives "det_pbl_tubos_cominc".
            string raiz = ChaveDetTubo(aba);
            string g = (grupo ?? "").Trim().ToLowerInvariant();
            if (raiz == null || g.Length == 0) return null;
            return raiz + "_" + g;
        }

        // Chave de subitem: det_<aba>_tubos_ seguido de sufixo nao vazio so de
        // letras minusculas e digitos. Exclui a raiz det_*_tubos.
        public static bool EhChaveDetTuboSubitem(string chave)
        {
            // The key is lowercased first, so uppercase letters in the suffix are accepted.
            // Example: "det_pb_tubos_cominc" is a subitem, while "det_pb_tubos_" and
            // "det_pb_tubos_com-inc" are not. The pb prefix cannot match a pbl key, because the
            // underscore after pb differs from the l.
            string c = (chave ?? "").Trim().ToLowerInvariant();
            string[] abas = new string[] { "pb", "pbl", "corte", "3d", "elev" };
            for (int a = 0; a < abas.Length; a++)
            {
                string pfx = "det_" + abas[a] + "_tubos_";
                if (!c.StartsWith(pfx, StringComparison.Ordinal)) continue;
                // The first prefix that matches decides the answer; no other tab is tried after
                // it.
                string resto = c.Substring(pfx.Length);
                if (resto.Length == 0) return false;
                for (int i = 0; i < resto.Length; i++)
                {
                    char ch = resto[i];
                    if ((ch < 'a' || ch > 'z') && (ch < '0' || ch > '9')) return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the tab's root pipe switch after the Executa step. Unknown tabs count as off.
        /// </summary>
        public static bool DetTuboGrupo(string aba)
        {
            switch (AbaDetTubo(aba))
            {
                case "pb":   return DetPB_Tubos;
                case "pbl":  return DetPBL_Tubos;
                case "corte":return DetCorte_Tubos;
                case "3d":   return Det3D_Tubos;
                case "elev": return DetElev_Tubos;
                default:     return false;
            }
        }

        /// <summary>
        /// Returns the raw stored value of a subitem, defaulting to on. A key that cannot be built
        /// counts as on here, whereas DetTuboSubitem counts it as off.
        /// </summary>
        public static bool DetTuboSubitemGravado(string aba, string grupo)
        {
            string c = ChaveDetTuboSubitem(aba, grupo);
            return c == null || GetBool(c, true);
        }

        /// <summary>
        /// The root short-circuits: with the tab's pipe switch off, every group is off, whatever
        /// its own key says.
        /// </summary>
        public static bool DetTuboSubitem(string aba, string grupo)
        {
            if (!DetTuboGrupo(aba)) return false;
            string c = ChaveDetTuboSubitem(aba, grupo);
            if (c == null) return false;
            // Subitems default to on, so a group with no line in the file follows the root.
            return Artemis.Shared.TravaDetalhamento.Executa(c, GetBool(c, true));
        }

        public static string TextoTravasDet(string prefixo)
        {
            // AbaDaChave classifies whole keys, so one character is appended to turn the prefix
            // into a sample key of that tab. An unknown prefix returns the message at once.
            string aba = Artemis.Shared.TravaDetalhamento.AbaDaChave(prefixo + "x");
            if (aba == null) return "[TRAVA] prefixo desconhecido: " + prefixo;
            _Garantir();
            var ligadasGravadas = new List<string>();   // gravadas ligadas no cfg
            var travadas = new List<string>();          // travadas em desenvolvimento (subconjunto)
            // The empty fallback covers only the case where _vals is still null.
            var vals = _vals ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys that the factory layer switched on in the last load. They are left out so the
            // count shows only values stored by the user.
            System.Collections.Generic.HashSet<string> deFab = _chavesDeFabricaNaCarga;
            foreach (var kv in vals)
            {
                string chave = kv.Key;
                string rotulo = kv.Key;
                // Chave legada: conta sob o nome novo, a menos que a nova tambem esteja gravada.
                string nova = Artemis.Shared.TravaDetalhamento.ChaveNovaDoLegado(kv.Key);
                if (nova != null)
                {
                    // When the file holds both the legacy key and the new one, the legacy entry is
                    // skipped and the new key is counted on its own turn, so nothing is counted
                    // twice.
                    if (vals.ContainsKey(nova)) continue;
                    chave = nova;
                    rotulo = nova + " (gravada como " + kv.Key + ")";
                }
                // Skipped: keys of other tabs, pipe subitems, the migration marker, factory-set
                // keys and keys not stored as true.
                if (!string.Equals(Artemis.Shared.TravaDetalhamento.AbaDaChave(chave), aba, StringComparison.Ordinal)) continue;
                if (EhChaveDetTuboSubitem(chave) || EhMarcaElevacaoD312(chave)) continue;
                if (deFab != null && deFab.Contains(kv.Key)) continue;
                // The value is read from the key as written in the file, which is the legacy key
                // when it was renamed.
                if (!GetBool(kv.Key, false)) continue;
                ligadasGravadas.Add(rotulo);
                // A key counts as blocked when Executa returns false even for a stored true.
                if (!Artemis.Shared.TravaDetalhamento.Executa(chave, true))
                    travadas.Add(rotulo);
            }
            // Sorted case-insensitively so the log text comes out in the same order from run to
            // run.
            ligadasGravadas.Sort(StringComparer.OrdinalIgnoreCase);
            travadas.Sort(StringComparer.OrdinalIgnoreCase);
            // There are two message forms. When TravaCongelaValor holds for the tab, the text
            // describes stored preservations and the local plan filter. Otherwise it reports how
            // many steps are stored on and how many are blocked.
            if (Artemis.Shared.TravaDetalhamento.TravaCongelaValor(aba))
            {
                return "[TRAVA] " + prefixo + "*: " + ligadasGravadas.Count + " preservacao(oes) gravada(s) ligada(s) no cfg"
                    + (ligadasGravadas.Count > 0 ? " (" + string.Join(", ", ligadasGravadas.ToArray()) + ")" : "")
                    + "; filtro da Planta Baixa (Local): remove so o que esta rodada lancou com chave liberada gravada 0"
                    + " (" + string.Join(", ", Artemis.Shared.TravaDetalhamento.ChavesPblLiberadas()) + "); ficam as anotacoes que ja estavam na vista"
                    + " (usuario, terceiros, rodada anterior), chave travada, cotas e componentes de detalhe";
            }
            return "[TRAVA] " + prefixo + "*: " + ligadasGravadas.Count + " etapa(s) gravada(s) ligada(s) no cfg, "
                + travadas.Count + " travada(s) EM DESENVOLVIMENTO (nao executam)"
                + (travadas.Count > 0 ? ": " + string.Join(", ", travadas.ToArray()) : "")
                + (Artemis.Shared.TravaDetalhamento.AbaEmDesenvolvimento(aba) ? " - aba inteira em desenvolvimento" : "");
        }

        /// <summary>
        /// Marca de que a migracao de Elevacao (D-312) ja rodou.
        /// </summary>
        public const string CHAVE_MARCA_ELEV_D312 = "det_elev_d312";

        /// <summary>Prefixos das chaves de Elevacao e de Corte (padrao e personalizadas).</summary>
        private const string _PFX_ELEV = "det_elev_";
        /// <summary>
        /// Prefixes that pair Corte keys with Elevation keys; only the text after the prefix is
        /// carried over.
        /// </summary>
        private const string _PFX_CORTE = "det_corte_";
        private const string _PFX_CUSTOM_ELEV = "det_custom_elevacao_";
        private const string _PFX_CUSTOM_CORTE = "det_custom_corte_";

        public static bool EhMarcaElevacaoD312(string chave)
        {
            // Exact match after trimming, ignoring case.
            return string.Equals((chave ?? "").Trim(), CHAVE_MARCA_ELEV_D312, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Chave de Elevacao a migrar (comeca por det_elev_ ou os personalizados det_custom_elevacao_),
        /// mas NAO e a propria marca det_elev_d312.
        /// </summary>
        private static bool _EhChaveElevMigravel(string chave)
        {
            // A bare prefix such as det_elev_ with nothing after it is not migratable. The marker
            // key is excluded even though it starts with det_elev_.
            string c = (chave ?? "").Trim();
            if (EhMarcaElevacaoD312(c)) return false;
            if (c.StartsWith(_PFX_ELEV, StringComparison.OrdinalIgnoreCase) && c.Length > _PFX_ELEV.Length) return true;
            if (c.StartsWith(_PFX_CUSTOM_ELEV, StringComparison.OrdinalIgnoreCase) && c.Length > _PFX_CUSTOM_ELEV.Length) return true;
            return false;
        }

        /// <summary>Chave de Corte que vira a de Elevacao correspondente (det_corte_x -> det_elev_x); null se nao for.</summary>
        public static string ChaveElevDoCorte(string chaveCorte)
        {
            // Example: "det_corte_cotas" gives "det_elev_cotas", and "det_custom_corte_x" gives
            // "det_custom_elevacao_x". The new prefix is always lowercase, while the suffix keeps
            // its case.
            string c = (chaveCorte ?? "").Trim();
            if (c.StartsWith(_PFX_CORTE, StringComparison.OrdinalIgnoreCase) && c.Length > _PFX_CORTE.Length)
                return _PFX_ELEV + c.Substring(_PFX_CORTE.Length);
            if (c.StartsWith(_PFX_CUSTOM_CORTE, StringComparison.OrdinalIgnoreCase) && c.Length > _PFX_CUSTOM_CORTE.Length)
                return _PFX_CUSTOM_ELEV + c.Substring(_PFX_CUSTOM_CORTE.Length);
            return null;
        }

        /// <summary>
        /// Migra a camada da Elevacao (D-312): remove as chaves det_elev_*/det_custom_elevacao_* e grava em
        /// cada uma o valor da chave de Corte correspondente (det_corte_*/det_custom_corte_*); depois grava
        /// det_elev_d312=1. Uma vez so: se a marca ja estiver presente, nao mexe.
        /// </summary>
        public static bool MigrarElevacaoD312(System.Collections.Generic.IDictionary<string, string> vals)
        {
            // Returns true only when it changed the dictionary. Both passes collect first and edit
            // afterwards, because changing a Dictionary while enumerating it throws.
            try
            {
                if (vals == null) return false;
                bool temElev = false;
                foreach (var k in vals.Keys)
                {
                    // The marker anywhere stops the migration before any change.
                    if (EhMarcaElevacaoD312(k)) return false; // ja migrado - nada a fazer
                    if (_EhChaveElevMigravel(k) || ChaveElevDoCorte(k) != null) temElev = true;
                }
                // With neither Elevation nor Corte keys there is nothing to migrate and no marker
                // is written, so a later load can still run the migration.
                if (!temElev) return false;

                var remover = new List<string>();
                var copiar = new List<System.Collections.Generic.KeyValuePair<string, string>>();
                foreach (var kv in vals)
                {
                    if (_EhChaveElevMigravel(kv.Key)) remover.Add(kv.Key);
                    string viraCorte = ChaveElevDoCorte(kv.Key);
                    if (viraCorte != null) copiar.Add(new System.Collections.Generic.KeyValuePair<string, string>(viraCorte, kv.Value));
                }
                // Removal runs before copying, so an Elevation key with a Corte counterpart ends
                // up with the Corte value. Example: det_elev_cotas=1 and det_corte_cotas=0 end as
                // det_elev_cotas=0 plus the marker. An Elevation key with no Corte counterpart is
                // simply gone, so its getter falls back to the default.
                foreach (var k in remover) vals.Remove(k); // chaves antigas de Elevacao saem
                foreach (var kv in copiar) vals[kv.Key] = kv.Value; // Elevacao recebe o valor do Corte
                vals[CHAVE_MARCA_ELEV_D312] = "1"; // migracao registrada (uma vez so)
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Mesma migracao D-312, mas na forma de linhas do cfg. Remove cada det_elev_*/det_custom_elevacao_*,
        /// acrescenta no fim a chave de Elevacao correspondente a cada chave de Corte, com o valor do Corte,
        /// e assina com det_elev_d312=1 (uma vez so). Preserva as demais linhas.
        /// </summary>
        public static System.Collections.Generic.List<string> MigrarElevacaoD312NasLinhas(System.Collections.Generic.IList<string> linhas)
        {
            // Builds a new list and leaves the input untouched. Comments, blank lines and lines
            // without '=' pass through in place.
            var saida = new System.Collections.Generic.List<string>();
            // A null input is treated as an empty list, which still receives the appended block.
            if (linhas == null) linhas = new string[0];

            // Ja migrado -> devolve como esta.
            foreach (var l in linhas)
            {
                string k = _ChaveDaLinha(l);
                // Any line whose key is the marker returns an unchanged copy of the input.
                if (k != null && EhMarcaElevacaoD312(k)) return new System.Collections.Generic.List<string>(linhas);
            }

            var copias = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var ordemCorte = new System.Collections.Generic.List<string>();
            foreach (var l in linhas)
            {
                string k = _ChaveDaLinha(l);
                if (k == null)
                {
                    saida.Add(l); // comentario/branco/sem '=': mantem como estava
                    continue;
                }
                if (_EhChaveElevMigravel(k)) continue; // det_elev_* e det_custom_elevacao_* saem
                saida.Add(l);
                string viraCorte = ChaveElevDoCorte(k);
                if (viraCorte != null)
                {
                    string c = (l ?? "").Trim();
                    // ordemCorte keeps the first position of each Elevation key, while copias
                    // keeps the last value. A Corte key repeated in the file therefore yields one
                    // appended line carrying its final value.
                    if (!copias.ContainsKey(viraCorte)) ordemCorte.Add(viraCorte);
                    // The value is everything after the first '=', trimmed. Example: "
                    // det_corte_fluxo = 0 " appends "det_elev_fluxo=0".
                    copias[viraCorte] = c.Substring(c.IndexOf('=') + 1).Trim();
                }
            }
            // The blank line, header comment and marker are appended whenever the marker was
            // absent, even if no Corte key was found.
            saida.Add("");
            saida.Add("# Elevacao migrada do Corte (D-312, uma vez)");
            foreach (var viraCorte in ordemCorte)
                saida.Add(viraCorte + "=" + copias[viraCorte]);
            saida.Add(CHAVE_MARCA_ELEV_D312 + "=1");
            return saida;
        }

        /// <summary>Extrai a chave de uma linha do cfg ("chave=valor"); null se comentario, vazia ou sem '='.</summary>
        private static string _ChaveDaLinha(string linha)
        {
            // eq < 1 rejects lines that start with '=', since they have no key. Example: "  a = b
            // " gives "a".
            string c = (linha ?? "").Trim();
            if (c.Length == 0 || c.StartsWith("#")) return null;
            int eq = c.IndexOf('=');
            if (eq < 1) return null;
            return c.Substring(0, eq).Trim();
        }

        /// <summary>
        /// Variante para o layout salvo por planta baixa: se o layout ainda nao tem a marca e tem chaves de
        /// Elevacao, tira det_elev_*/det_custom_elevacao_* das SELECIONADAS e grava nelas a chave de Elevacao
        /// correspondente a cada chave de Corte, com o valor do Corte. Retorna quantas chaves ajustou (0 = nada).
        /// </summary>
        public static int MigrarElevacaoD312DoLayout(System.Collections.Generic.IDictionary<string, string> layout,
                                                     System.Collections.Generic.IDictionary<string, string> selecionadas)
        {
            // Checks the layout for the marker and for Elevation keys, but edits only selecionadas
            // and writes no marker. The count adds one per removal and one per copy, so
            // det_elev_tubos plus det_corte_tubos in selecionadas gives 2.
            try
            {
                if (layout == null || selecionadas == null) return 0;
                bool temElev = false;
                foreach (var k in layout.Keys)
                {
                    if (EhMarcaElevacaoD312(k)) return 0; // ja migrado
                    if (_EhChaveElevMigravel(k)) temElev = true;
                }
                if (!temElev) return 0;

                int n = 0;
                var remover = new List<string>();
                var copiar = new List<System.Collections.Generic.KeyValuePair<string, string>>();
                foreach (var kv in selecionadas)
                {
                    if (_EhChaveElevMigravel(kv.Key)) remover.Add(kv.Key);
                    string viraCorte = ChaveElevDoCorte(kv.Key);
                    if (viraCorte != null) copiar.Add(new System.Collections.Generic.KeyValuePair<string, string>(viraCorte, kv.Value));
                }
                foreach (var k in remover) { selecionadas.Remove(k); n++; }
                foreach (var kv in copiar) { selecionadas[kv.Key] = kv.Value; n++; }
                return n;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Ultima carga rodou a migracao de Elevacao D-312.
        /// </summary>
        public static bool UltimaCargaMigrouElevacao { get; private set; }

        public static string PranchaTitleBlock { get { return Get("prancha_titleblock", ""); } }
        public static string PranchaLogoPath   { get { return Get("prancha_logo_path",  ""); } }

        /// <summary>
        /// Clears the loaded flag under the lock, reloads at once, then raises ConfigChanged. The
        /// handler is copied to a local first, so one removed between the null test and the call
        /// does not cause a null invocation.
        /// </summary>
        public static void Recarregar() { lock (_lock) { _carregado = false; } _Garantir();
            var h = ConfigChanged; if (h != null) h(); }

        /// <summary>
        /// Rewrites the file in place. Lines whose key is in valores are replaced where they stand;
        /// other lines, comments included, are kept; keys not yet in the file are appended at the
        /// end. Returns the file path after reloading.
        /// </summary>
        public static string GravarChaves(IDictionary<string, string> valores)
        {
            lock (_lock)
            {
                // A case-insensitive copy. Each entry is set to null once written, which marks it
                // as done.
                var novo = new Dictionary<string, string>(valores, StringComparer.OrdinalIgnoreCase);
                var saida = new List<string>();
                if (File.Exists(PREF_PATH))
                {
                    foreach (var linha in CfgTexto.LerLinhas(PREF_PATH))
                    {
                        var t   = linha.Trim();
                        int eq  = t.IndexOf('=');
                        // Same key rule as the reader: the text before the first '=' of a trimmed
                        // line that is not a comment.
                        string chaveLinha = (eq > 0 && !t.StartsWith("#")) ? t.Substring(0, eq).Trim() : null;
                        string valovo;
                        if (chaveLinha != null && novo.TryGetValue(chaveLinha, out valovo))
                        {
                            // A null value in valores removes that key's line. After the first
                            // match the entry is null, so later duplicate lines of the same key
                            // are dropped and the file ends with one line per key.
                            if (valovo != null) saida.Add(chaveLinha + "=" + valovo);
                            novo[chaveLinha] = null; // marca como já gravado
                        }
                        else saida.Add(linha);
                    }
                }
                else
                {
                    Directory.CreateDirectory(PREF_DIR);
                }
                // Keys still non-null were not found in the file and are appended, in dictionary
                // order.
                foreach (var kv in novo)
                    if (kv.Value != null) saida.Add(kv.Key + "=" + kv.Value);
                CfgTexto.GravarLinhas(PREF_PATH, saida);
            }
            Recarregar();
            return PREF_PATH;
        }

        /// <summary>
        /// Public access to Get. Passing null as the default lets callers tell a missing key from a
        /// stored empty value.
        /// </summary>
        public static string GetRaw(string chave, string padrao = "") { return Get(chave, padrao); }

        // Retorna todos os pares cuja chave comeca com o prefixo, SEM o prefixo no resultado.
        public static System.Collections.Generic.Dictionary<string, string> GetPrefixEntries(string prefixo)
        {
            // Example: prefix det_custom_ with key det_custom_corte_a gives the entry corte_a.
            // Matching ignores case.
            _Garantir();
            var r = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var vals = _vals;
            if (vals == null) { _Garantir(); vals = _vals; }
            if (vals == null) return r;
            foreach (var kv in vals)
            {
                if (kv.Key.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                {
                    string resto = kv.Key.Substring(prefixo.Length);
                    r[resto] = kv.Value;
                }
            }
            return r;
        }

        // ----- Diagnostico: o que a carga de preferencias.cfg encontrou -----
        private static int _chavesDoArquivo = 0;
        /// <summary>
        /// Filled by _Garantir. The public getters below load first, so they never report the state
        /// before a load.
        /// </summary>
        private static bool _leituraFalhou = false;

        /// <summary>
        /// Checks the disk directly and does not trigger a load.
        /// </summary>
        public static bool ArquivoExiste { get { return File.Exists(PREF_PATH); } }
        public static int ChavesDoArquivo { get { _Garantir(); return _chavesDoArquivo; } private set { _chavesDoArquivo = value; } }
        public static bool LeituraFalhou { get { _Garantir(); return _leituraFalhou; } private set { _leituraFalhou = value; } }
        public static string CaminhoArquivo { get { return PREF_PATH; } }

        /// <summary>
        /// The flag is tested once without the lock and again inside it, so only one thread parses
        /// the file and later calls return at once.
        /// </summary>
        private static void _Garantir()
        {
            if (_carregado) return;
            lock (_lock)
            {
                if (_carregado) return;
                CfgTexto.GarantirMigracaoPreferencias(PREF_PATH);
                bool falhou;
                var vals = _LerArquivo(PREF_PATH, out falhou);
                // Counted right after parsing, before the migration or the factory layer can add
                // keys, so the number reflects the file's own distinct keys.
                ChavesDoArquivo = vals.Count;
                LeituraFalhou = falhou;
                // D-312: uma vez so, ja na carga (leitura de cfg em erro nao migra).
                UltimaCargaMigrouElevacao = !falhou && MigrarElevacaoD312(vals);
                // Captura as chaves ligadas pela camada de fabrica, para os
                // logs de trava distinguirem fabrica de usuario.
                var deFab = new System.Collections.Generic.HashSet<string>(
                        (System.Collections.Generic.IEqualityComparer<string>)StringComparer.OrdinalIgnoreCase);
                // When the read failed, neither factory layer is applied to the partial values;
                // each is told of the failure instead.
                if (falhou)
                {
                    // Com o cfg inconsistente, nao se aplica base nem se diz quais
                    // chaves vieram da fabrica.
                    PadraoFabrica.RegistrarLeituraFalhou();
                }
                else
                {
                    PadraoFabrica.AplicarNaCarga(vals);
                    foreach (string mudanca in PadraoFabrica.UltimaCargaMudancas)
                    {
                        // Only change entries starting with "R1 " are used, and the key is the
                        // text between that prefix and the first '='. Example: "R1 det_pb_tubos=1"
                        // gives det_pb_tubos; eq > 3 rules out an empty key.
                        if (!mudanca.StartsWith("R1 ")) continue;
                        int eq = mudanca.IndexOf('=');
                        if (eq > 3) deFab.Add(mudanca.Substring(3, eq - 3));
                    }
                }
                if (falhou)
                    PadraoFabricaTagTubo.RegistrarLeituraFalhou();
                else
                    PadraoFabricaTagTubo.AplicarNaLeitura(vals);
                // Assigned in this order: the factory key set, then the dictionary, then the flag.
                _chavesDeFabricaNaCarga = deFab;
                _vals = vals;
                _carregado = true;
            }
        }
        /// <summary>
        /// Rebuilt on each load. TextoTravasDet reads it to leave out keys switched on by the
        /// factory layer.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> _chavesDeFabricaNaCarga =
                new System.Collections.Generic.HashSet<string>(
                        (System.Collections.Generic.IEqualityComparer<string>)StringComparer.OrdinalIgnoreCase);

        // Le um arquivo de configuracao no formato chave=valor.
        // Linhas vazias, comentarios (#) e linhas sem '=' sao ignorados.
        private static Dictionary<string, string> _CarregarDe(string caminho)
        {
            // Same parse as _LerArquivo, with the failure flag discarded.
            bool falhou;
            return _LerArquivo(caminho, out falhou);
        }
        private static Dictionary<string, string> _LerArquivo(string caminho, out bool falhou)
        {
            // A missing file is not a failure: it gives an empty dictionary with falhou false.
            falhou = false;
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(caminho)) return d;
            try
            {
                foreach (var linha in CfgTexto.LerLinhas(caminho))
                {
                    var l   = linha.Trim();
                    if (string.IsNullOrEmpty(l) || l.StartsWith("#")) continue;
                    int eq  = l.IndexOf('=');
                    if (eq < 1) continue;
                    string k = l.Substring(0, eq).Trim();
                    string v = l.Substring(eq + 1).Trim();
                    // Keys and values are trimmed, and a later line overwrites an earlier one with
                    // the same key, ignoring case. Example: "Escala_Areas = 75" followed by
                    // "escala_areas=80" leaves 80.
                    d[k] = v;
                }
            }
            catch
            {
                // With falhou true, _Garantir skips the Elevation migration and both factory
                // layers.
                falhou = true;
                // Melhor devolver o que foi lido ate o erro do que nao carregar nada.
            }
            return d;
        }

        /// <summary>
        /// Returns the stored text even when it is empty; only the typed readers treat empty as
        /// missing.
        /// </summary>
        private static string Get(string chave, string padrao)
        {
            _Garantir();
            var vals = _vals;
            // _vals is null only before the first completed load, so the second _Garantir call is
            // a retry. If it is still null, the default is returned.
            if (vals == null) { _Garantir(); vals = _vals; }
            if (vals == null) return padrao;
            string v;
            if (!vals.TryGetValue(chave, out v)) return padrao;
            return v;
        }

        private static int GetInt(string chave, int padrao)
        {
            string v = Get(chave, "");
            if (string.IsNullOrEmpty(v)) return padrao;
            // A comma becomes a point and everything from the first point on is dropped, with no
            // rounding. "12,7" gives 12, "-3.9" gives -3, and "1e3" fails to parse and gives the
            // default.
            v = v.Replace(",", ".").Split('.')[0];
            int r;
            if (!int.TryParse(v, out r)) return padrao;
            return r;
        }

        private static double GetDouble(string chave, double padrao)
        {
            string v = Get(chave, "");
            if (string.IsNullOrEmpty(v)) return padrao;
            // Uses the invariant culture with commas mapped to points, so "0,25" gives 0.25 on any
            // machine. A form like "1.000,5" becomes "1.000.5" and falls back to the default.
            v = v.Replace(",", ".");
            double r;
            if (!double.TryParse(v, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out r)) return padrao;
            return r;
        }

        private static List<string> GetList(string chave)
        {
            string v = Get(chave, "");
            var lista = new List<string>();
            if (string.IsNullOrEmpty(v)) return lista;
            // Example: "A | B ||C" gives [A, B, C]. A missing key gives a new empty list, never
            // null.
            foreach (var t in v.Split('|'))
            {
                string cl = t.Trim();
                if (!string.IsNullOrEmpty(cl)) lista.Add(cl);
            }
            return lista;
        }

        private static bool GetBool(string chave, bool padrao)
        {
            string v = Get(chave, "");
            if (string.IsNullOrEmpty(v)) return padrao;
            // "1" and "0" are compared exactly, while the words ignore case. Text such as "yes" or
            // "2" gives the default.
            if (v == "1" || v.Equals("true",  StringComparison.OrdinalIgnoreCase)) return true;
            if (v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return padrao;
        }
    }
}
