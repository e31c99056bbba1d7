/*
 * Holds the names, `.rfa` file names, configuration keys and arrow settings for the tag families,
 * plus pure decision functions that callers feed with values they have already read. The family
 * choice runs from a stored configuration value through TemPreferenciaExplicita and
 * PreferenciaMigrada to FamiliaEfetiva. IndiceDaFamiliaEfetiva then finds that name in a list, and
 * EscolherFamiliaDaTag classifies the outcome. The arrow helpers sort a family into a
 * PortaoSetaDaFamilia gate and compare an arrow type's style, fill and size with fixed targets.
 * They also decide what to do with a tag type's arrow parameter. Every member is static and no
 * state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Artemis.Shared
{
    public static class TagConexaoPadrao
    {
        public const string NOME_FAMILIA = "RaltaTix - Tag Conexão";

        /// <summary>
        /// File names are built at compile time by appending ".rfa" to the family name, so renaming
        /// a family also renames the file it is looked up by.
        /// </summary>
        public const string ARQUIVO_FAMILIA = NOME_FAMILIA + ".rfa";

        public const string NOME_FAMILIA_ANTIGA = "ID.CONEXÃO - ARTEMIS";

        public const string ARQUIVO_FAMILIA_ANTIGA = NOME_FAMILIA_ANTIGA + ".rfa";

        /// <summary>
        /// These two hashes are compared case-insensitively by EhShaDaAntigaInstalada; a file
        /// matching either one may be deleted outright instead of being backed up.
        /// </summary>
        public const string SHA256_ANTIGA_2025 = "7EE022937EA5119E6A6B55286F055C9F470BB851DA42CE9759D643EDB29B9F4E";

        public const string SHA256_ANTIGA_2022 = "4CE34335B1DF41E788FF7C8F2B39C1729AB1697A4AD1A36D9431105529BB2738";

        public const string NOME_FAMILIA_PECA = "RaltaTix - Tag Peça Hidrossanitária";

        public const string ARQUIVO_FAMILIA_PECA = NOME_FAMILIA_PECA + ".rfa";

        public const string NOME_FAMILIA_ACESSORIO = "RaltaTix - Tag Acessório de Tubo";

        public const string ARQUIVO_FAMILIA_ACESSORIO = NOME_FAMILIA_ACESSORIO + ".rfa";

        public const string NOME_FAMILIA_PECA_MAIOR = "RaltaTix - Tag Peça Hidrossanitária (maior)";

        public const string ARQUIVO_FAMILIA_PECA_MAIOR = NOME_FAMILIA_PECA_MAIOR + ".rfa";

        public const string TIPO_FAMILIA_PECA_MAIOR = "RaltaTix - Peça Hidrossanitária - Tag";

        public const string NOME_FAMILIA_TUBO_PLANTA = "RaltaTix - Tubo em Planta";

        public const string ARQUIVO_FAMILIA_TUBO_PLANTA = NOME_FAMILIA_TUBO_PLANTA + ".rfa";

        public const string NOME_FAMILIA_COLUNA = "RaltaTix - Tag Coluna";

        public const string ARQUIVO_FAMILIA_COLUNA = NOME_FAMILIA_COLUNA + ".rfa";

        public const string NOME_FAMILIA_COLUNA_LEGADA = "ID.COLUNA - ARTEMIS";

        public const string ARQUIVO_FAMILIA_COLUNA_LEGADA = NOME_FAMILIA_COLUNA_LEGADA + ".rfa";

        /// <summary>
        /// Also the last entry of SistemasTagColuna and the system used by TipoDaPreviaColuna.
        /// </summary>
        public const string SISTEMA_COLUNA_GENERICA = "Genérica";

        /// <summary>
        /// Trims the name and, when possible, applies Unicode composition (form C), so a name
        /// stored with decomposed accents still matches; if normalization throws, the trimmed text
        /// is compared as is. Null or blank input gives false.
        /// </summary>
        public static bool EhFamiliaColunaLegada(string nomeFamilia)
        {
            if (string.IsNullOrWhiteSpace(nomeFamilia)) return false;
            string n = nomeFamilia.Trim();
            try { n = n.Normalize(NormalizationForm.FormC); } catch { }
            return string.Equals(n, NOME_FAMILIA_COLUNA_LEGADA, StringComparison.OrdinalIgnoreCase);
        }

        public static IList<string> SistemasTagColuna()
            => new List<string> { "Válvula de Descarga", "Recalque", "Alimentação", "Dreno de AC",
                                  "Pluvial", "Água Quente", "Água Fria", "Ventilação", "Esgoto", SISTEMA_COLUNA_GENERICA };

        /// <summary>
        /// Null parts become empty, so TipoTagColuna(null, "Sobe") gives "Coluna -  - Sobe", with
        /// two spaces in the middle.
        /// </summary>
        public static string TipoTagColuna(string sistema, string sentido)
            => "Coluna - " + (sistema ?? "").Trim() + " - " + (sentido ?? "").Trim();

        /// <summary>
        /// Yields "Coluna - Genérica - Passa".
        /// </summary>
        public static string TipoDaPreviaColuna() => TipoTagColuna(SISTEMA_COLUNA_GENERICA, "Passa");

        /// <summary>
        /// Null gives false; otherwise the value is trimmed and compared case-insensitively with
        /// "D340".
        /// </summary>
        public static bool TemMarcaColunaD340(string valorDaMarca)
            => valorDaMarca != null
            && string.Equals(valorDaMarca.Trim(), MARCA_COLUNA_D340, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// When marcado is true the stored value is returned untouched, even if it names the legacy
        /// family. Otherwise only a legacy column family name is replaced by NOME_FAMILIA_COLUNA;
        /// blank and other values pass through unchanged.
        /// </summary>
        public static string FamiliaColunaDoCfg(string valorCfg, bool marcado)
        {
            if (marcado) return valorCfg;
            if (string.IsNullOrWhiteSpace(valorCfg)) return valorCfg;
            if (!EhFamiliaColunaLegada(valorCfg)) return valorCfg;
            return NOME_FAMILIA_COLUNA;
        }

        /// <summary>
        /// A new list is built on each call, so a caller that modifies it does not affect later
        /// callers.
        /// </summary>
        public static IList<string> FamiliasExtrasDeFabrica()
            => new List<string> { NOME_FAMILIA_PECA_MAIOR, NOME_FAMILIA_TUBO_PLANTA };
        public const string CHAVE_FAMILIA_COLUNA = "selfam_coluna";
        public const string CHAVE_MARCA_COLUNA = "coluna_padrao_fabrica";
        public const string MARCA_COLUNA_D340 = "D340";

        /// <summary>
        /// Returns a fixed explanation for each of the two extra factory families, matched after
        /// trimming, composition and ignoring case. Any other name, including null, gives an empty
        /// string.
        /// </summary>
        public static string UsoDaExtraDeFabrica(string nomeFamilia)
        {
            string n = (nomeFamilia ?? "").Trim();
            try { n = n.Normalize(NormalizationForm.FormC); } catch { }
            if (string.Equals(n, NOME_FAMILIA_TUBO_PLANTA, StringComparison.OrdinalIgnoreCase))
                return "familia de fabrica dos modelos do padrao da Tag de Tubo; sem ela o detalhamento nao lanca esses modelos";
            if (string.Equals(n, NOME_FAMILIA_PECA_MAIOR, StringComparison.OrdinalIgnoreCase))
                return "familia de fabrica das condicoes de exemplo da Tag de Peca; sem ela o detalhamento pula essas linhas";
            return "";
        }

        /// <summary>
        /// Uses the same trim-and-normalize matching as EhFamiliaColunaLegada against the names in
        /// FamiliasExtrasDeFabrica.
        /// </summary>
        public static bool EhFamiliaExtraDeFabrica(string nomeFamilia)
        {
            if (string.IsNullOrWhiteSpace(nomeFamilia)) return false;
            string n = nomeFamilia.Trim();
            try { n = n.Normalize(NormalizationForm.FormC); } catch { }
            foreach (string x in FamiliasExtrasDeFabrica())
                if (string.Equals(x, n, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Any value other than Peca and Acessorio, including Conexao and undefined enum values,
        /// falls back to the connection family.
        /// </summary>
        public static string NomeFamiliaPadrao(CategoriaTagRaltaTix categoria)
        {
            switch (categoria)
            {
                case CategoriaTagRaltaTix.Peca: return NOME_FAMILIA_PECA;
                case CategoriaTagRaltaTix.Acessorio: return NOME_FAMILIA_ACESSORIO;
                default: return NOME_FAMILIA;
            }
        }

        public static string ArquivoFamiliaPadrao(CategoriaTagRaltaTix categoria)
        {
            return NomeFamiliaPadrao(categoria) + ".rfa";
        }

        public static string ChaveFamilia(CategoriaTagRaltaTix categoria)
        {
            switch (categoria)
            {
                case CategoriaTagRaltaTix.Peca: return CHAVE_FAMILIA_PECA;
                case CategoriaTagRaltaTix.Acessorio: return CHAVE_FAMILIA_ACESSORIO;
                default: return CHAVE_FAMILIA_CONEXAO;
            }
        }

        /// <summary>
        /// Only Acessorio has a legacy key, and every other category returns null, so callers must
        /// handle null before reading settings with it.
        /// </summary>
        public static string ChaveFamiliaLegada(CategoriaTagRaltaTix categoria)
        {
            return categoria == CategoriaTagRaltaTix.Acessorio ? CHAVE_FAMILIA_ACESSORIO_LEGADA : null;
        }

        /// <summary>
        /// Conexao and any other category have no type key and get null.
        /// </summary>
        public static string ChaveTipo(CategoriaTagRaltaTix categoria)
        {
            switch (categoria)
            {
                case CategoriaTagRaltaTix.Peca: return CHAVE_TIPO_PECA;
                case CategoriaTagRaltaTix.Acessorio: return CHAVE_TIPO_ACESSORIO;
                default: return null;
            }
        }

        /// <summary>
        /// An explicit canonical value wins. Otherwise the legacy value is used, and if that is
        /// also null the blank or null canonical value is returned. Example: ("", "X") gives "X",
        /// and ("  ", null) gives "  ".
        /// </summary>
        public static string ValorDaPreferencia(string valorCanonico, string valorLegado)
        {
            if (TemPreferenciaExplicita(valorCanonico)) return valorCanonico;
            return valorLegado ?? valorCanonico;
        }

        /// <summary>
        /// True for the three categories listed and false for any other enum value.
        /// </summary>
        public static bool FamiliaPadraoJaDistribuida(CategoriaTagRaltaTix categoria)
            => new[] { CategoriaTagRaltaTix.Conexao, CategoriaTagRaltaTix.Peca, CategoriaTagRaltaTix.Acessorio }
                .Contains(categoria);

        public static IList<CategoriaTagRaltaTix> Categorias()
            => new List<CategoriaTagRaltaTix>
            {
                CategoriaTagRaltaTix.Conexao,
                CategoriaTagRaltaTix.Peca,
                CategoriaTagRaltaTix.Acessorio
            };

        public const string CHAVE_FAMILIA_CONEXAO = "selfam_conexao";

        public const string CHAVE_FAMILIA_PECA = "selfam_peca";

        public const string CHAVE_FAMILIA_ACESSORIO = "selfam_acessorio";

        public const string CHAVE_FAMILIA_ACESSORIO_LEGADA = "selfam_acc";

        public const string CHAVE_TIPO_PECA = "seltipo_peca";

        public const string CHAVE_TIPO_ACESSORIO = "seltipo_acessorio";

        public const string NOME_TIPO_SETA = "Ponto Final - RaltaTix";

        public const int SETA_ESTILO_PONTO = 3;

        public const int SETA_PREENCHIDA = 1;

        public const double SETA_TAMANHO_MM = 1.0;

        /// <summary>
        /// 304.8 mm make one foot, so TamanhoSetaPes gives 1.0 / 304.8 ≈ 0.003281 feet.
        /// </summary>
        public const double MM_POR_PE = 304.8;

        public static double TamanhoSetaPes() => SETA_TAMANHO_MM / MM_POR_PE;

        /// <summary>
        /// Allowed difference in feet between an arrow's size and TamanhoSetaPes before
        /// CorrecoesDoTipoSeta flags it.
        /// </summary>
        public const double TOL_TAMANHO_PES = 1e-6;

        /// <summary>
        /// The name is neither trimmed nor normalized, so a leading space makes it fail, while
        /// letter case is ignored.
        /// </summary>
        public static bool EhNomeDaPadraoAtual(string nomeFamilia)
        {
            if (string.IsNullOrEmpty(nomeFamilia)) return false;
            return string.Equals(nomeFamilia, NOME_FAMILIA, StringComparison.OrdinalIgnoreCase);
        }

        public static bool EhNomeDaPadraoAntiga(string nomeFamilia)
        {
            if (string.IsNullOrEmpty(nomeFamilia)) return false;
            return string.Equals(nomeFamilia, NOME_FAMILIA_ANTIGA, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The current name is checked before the old one. A name matching neither falls back to
        /// the GUID flag, which decides between SoGuid and Terceiros.
        /// </summary>
        public static PortaoSetaDaFamilia PortaoDaSeta(string nomeFamilia, bool temGuidDaPeca)
        {
            if (EhNomeDaPadraoAtual(nomeFamilia)) return PortaoSetaDaFamilia.PadraoAtual;
            if (EhNomeDaPadraoAntiga(nomeFamilia)) return PortaoSetaDaFamilia.PadraoAntiga;
            return temGuidDaPeca ? PortaoSetaDaFamilia.SoGuid : PortaoSetaDaFamilia.Terceiros;
        }

        /// <summary>
        /// Every gate except Terceiros counts as a RaltaTix family, SoGuid included.
        /// </summary>
        public static bool EhFamiliaRaltaTix(PortaoSetaDaFamilia portao)
        {
            return portao != PortaoSetaDaFamilia.Terceiros;
        }

        /// <summary>
        /// Only gates reached by a name match get the arrow, so SoGuid and Terceiros do not.
        /// </summary>
        public static bool SetaSeAplica(PortaoSetaDaFamilia portao)
        {
            return portao == PortaoSetaDaFamilia.PadraoAtual
                || portao == PortaoSetaDaFamilia.PadraoAntiga;
        }

        /// <summary>
        /// For Peca and Acessorio, only the category's own default name, or for Peca an extra
        /// factory family, yields PadraoAtual, and PadraoAntiga is never returned. All other
        /// categories go through PortaoDaSeta.
        /// </summary>
        public static PortaoSetaDaFamilia PortaoDaSetaDaCategoria(
            CategoriaTagRaltaTix categoria, string nomeFamilia, bool temGuidDaCategoria)
        {
            if (categoria != CategoriaTagRaltaTix.Peca && categoria != CategoriaTagRaltaTix.Acessorio)
                return PortaoDaSeta(nomeFamilia, temGuidDaCategoria);
            if (!string.IsNullOrEmpty(nomeFamilia) && string.Equals(nomeFamilia, NomeFamiliaPadrao(categoria), StringComparison.OrdinalIgnoreCase))
                return PortaoSetaDaFamilia.PadraoAtual;
            if (categoria == CategoriaTagRaltaTix.Peca && EhFamiliaExtraDeFabrica(nomeFamilia))
                return PortaoSetaDaFamilia.PadraoAtual;
            return temGuidDaCategoria ? PortaoSetaDaFamilia.SoGuid : PortaoSetaDaFamilia.Terceiros;
        }

        /// <summary>
        /// The name is trimmed first. The current column name is compared without normalization,
        /// while the legacy check inside EhFamiliaColunaLegada also normalizes.
        /// </summary>
        public static PortaoSetaDaFamilia PortaoDaSetaDaColuna(
            string nomeFamilia, bool temGuidDaColuna)
        {
            string n = (nomeFamilia ?? "").Trim();
            if (n.Length > 0 && string.Equals(n, NOME_FAMILIA_COLUNA, StringComparison.OrdinalIgnoreCase))
                return PortaoSetaDaFamilia.PadraoAtual;
            if (EhFamiliaColunaLegada(n))
                return PortaoSetaDaFamilia.PadraoAntiga;
            return temGuidDaColuna ? PortaoSetaDaFamilia.SoGuid : PortaoSetaDaFamilia.Terceiros;
        }

        /// <summary>
        /// Tube families have no GUID fallback, so the result is either PadraoAtual or Terceiros.
        /// </summary>
        public static PortaoSetaDaFamilia PortaoDaSetaDoTubo(string nomeFamilia)
        {
            string n = (nomeFamilia ?? "").Trim();
            try { n = n.Normalize(NormalizationForm.FormC); } catch { }
            if (n.Length > 0 && string.Equals(n, NOME_FAMILIA_TUBO_PLANTA, StringComparison.OrdinalIgnoreCase))
                return PortaoSetaDaFamilia.PadraoAtual;
            return PortaoSetaDaFamilia.Terceiros;
        }

        public static bool CarregarAntigaPelaPreferencia(string selfamConexao)
        {
            return EhNomeDaPadraoAntiga(FamiliaEfetiva(selfamConexao));
        }

        /// <summary>
        /// Only a file named exactly ARQUIVO_FAMILIA_ANTIGA (ordinal, case-sensitive) is acted on,
        /// and every other file is kept. A hash of a known installed copy means delete; any other
        /// content, including a null hash, means move to backup.
        /// </summary>
        public static AcaoArquivoFamiliaAntiga AcaoParaArquivoDaAntiga(string nomeArquivo, string sha256Hex)
        {
            if (!string.Equals(nomeArquivo, ARQUIVO_FAMILIA_ANTIGA, StringComparison.Ordinal))
                return AcaoArquivoFamiliaAntiga.Manter;
            return EhShaDaAntigaInstalada(sha256Hex)
                ? AcaoArquivoFamiliaAntiga.Remover
                : AcaoArquivoFamiliaAntiga.MoverParaBackup;
        }

        public static bool EhShaDaAntigaInstalada(string sha256Hex)
        {
            if (string.IsNullOrEmpty(sha256Hex)) return false;
            string h = sha256Hex.Trim();
            if (string.Equals(h, SHA256_ANTIGA_2025, StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals(h, SHA256_ANTIGA_2022, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a flag set, and a missing value counts as wrong. NaN needs its own test because
        /// any comparison with NaN is false and would otherwise pass. Example: (3, 0, null) gives
        /// Preenchimento | Tamanho.
        /// </summary>
        public static CorrecaoTipoSeta CorrecoesDoTipoSeta(int? estilo, int? preenchida, double? tamanhoPes)
        {
            CorrecaoTipoSeta corrigir = CorrecaoTipoSeta.Nenhuma;
            if (!estilo.HasValue || estilo.Value != SETA_ESTILO_PONTO)
                corrigir |= CorrecaoTipoSeta.Estilo;
            if (!preenchida.HasValue || preenchida.Value != SETA_PREENCHIDA)
                corrigir |= CorrecaoTipoSeta.Preenchimento;
            double alvo = TamanhoSetaPes();
            if (!tamanhoPes.HasValue || double.IsNaN(tamanhoPes.Value)
                || Math.Abs(tamanhoPes.Value - alvo) > TOL_TAMANHO_PES)
                corrigir |= CorrecaoTipoSeta.Tamanho;
            return corrigir;
        }

        /// <summary>
        /// An exact match anywhere beats a case-insensitive match that appears earlier. A null list
        /// or no match gives -1.
        /// </summary>
        public static int IndiceDoTipoSeta(IList<string> nomes)
        {
            if (nomes == null) return -1;
            for (int i = 0; i < nomes.Count; i++)
                if (string.Equals(nomes[i], NOME_TIPO_SETA, StringComparison.Ordinal)) return i;
            for (int i = 0; i < nomes.Count; i++)
                if (string.Equals(nomes[i], NOME_TIPO_SETA, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>
        /// Returns the first type already using the point style. If none uses it, returns 0 so the
        /// first type is duplicated. A null or empty list gives -1.
        /// </summary>
        public static int IndiceDaBaseParaDuplicar(IList<int?> estilos)
        {
            if (estilos == null || estilos.Count == 0) return -1;
            for (int i = 0; i < estilos.Count; i++)
                if (estilos[i].HasValue && estilos[i].Value == SETA_ESTILO_PONTO)
                    return i;
            return 0;
        }

        /// <summary>
        /// The order of checks matters. A missing arrow type (id ≤ 0) is reported first, then a
        /// missing parameter, then a value that is already right. Read-only is reported only when a
        /// change would actually be needed.
        /// </summary>
        public static AcaoSetaNoTipoDeTag DecidirSetaNoTipoDeTag(
            bool temParametro, bool somenteLeitura, long idAtual, long idTipoSeta)
        {
            if (idTipoSeta <= 0) return AcaoSetaNoTipoDeTag.SemTipoSeta;
            if (!temParametro) return AcaoSetaNoTipoDeTag.SemParametro;
            if (idAtual == idTipoSeta) return AcaoSetaNoTipoDeTag.JaCerto;
            if (somenteLeitura) return AcaoSetaNoTipoDeTag.SomenteLeitura;
            return AcaoSetaNoTipoDeTag.Ajustar;
        }

        /// <summary>
        /// Example: existia = true with Estilo | Tamanho gives "ja existia, 2 valor(es)
        /// corrigido(s): estilo, tamanho".
        /// </summary>
        public static string TextoEstadoDoTipo(bool existia, CorrecaoTipoSeta correcoes)
        {
            if (!existia) return "criado";
            if (correcoes == CorrecaoTipoSeta.Nenhuma) return "ja existia (0 correcoes)";
            var lista = new List<string>();
            if ((correcoes & CorrecaoTipoSeta.Estilo) != 0) lista.Add("estilo");
            if ((correcoes & CorrecaoTipoSeta.Preenchimento) != 0) lista.Add("preenchimento");
            if ((correcoes & CorrecaoTipoSeta.Tamanho) != 0) lista.Add("tamanho");
            return "ja existia, " + lista.Count + " valor(es) corrigido(s): " + string.Join(", ", lista.ToArray());
        }

        /// <summary>
        /// A non-empty selection wins, then the previously saved value; null when both are null or
        /// empty.
        /// </summary>
        public static string FamiliaAoSalvar(string selecionada, string gravadaAntes)
        {
            if (!string.IsNullOrEmpty(selecionada)) return selecionada;
            if (!string.IsNullOrEmpty(gravadaAntes)) return gravadaAntes;
            return null;
        }

        /// <summary>
        /// With a resolved family the combo value is saved, with null becoming empty. Otherwise the
        /// previously saved type is kept, falling back to the combo value.
        /// </summary>
        public static string TipoAoSalvar(bool familiaResolvida, string doCombo, string gravadoAntes)
        {
            if (familiaResolvida) return doCombo ?? "";
            return gravadoAntes ?? (doCombo ?? "");
        }

        /// <summary>
        /// Whitespace-only values count as no preference.
        /// </summary>
        public static bool TemPreferenciaExplicita(string valorCfg)
        {
            return valorCfg != null && valorCfg.Trim().Length > 0;
        }

        public static bool PreferenciaMigradaDaAntiga(string valorCfg)
        {
            return PreferenciaMigrada(CategoriaTagRaltaTix.Conexao, valorCfg);
        }

        /// <summary>
        /// Only the connection category migrates, and only when the explicit value, trimmed, equals
        /// the old family name ignoring case.
        /// </summary>
        public static bool PreferenciaMigrada(CategoriaTagRaltaTix categoria, string valorCfg)
        {
            if (categoria != CategoriaTagRaltaTix.Conexao) return false;
            if (!TemPreferenciaExplicita(valorCfg)) return false;
            return EhNomeDaPadraoAntiga(valorCfg.Trim());
        }

        public static string FamiliaEfetiva(string valorCfg)
        {
            return FamiliaEfetiva(CategoriaTagRaltaTix.Conexao, valorCfg);
        }

        /// <summary>
        /// A blank or migrated value resolves to the category's default name; any other value is
        /// returned trimmed.
        /// </summary>
        public static string FamiliaEfetiva(CategoriaTagRaltaTix categoria, string valorCfg)
        {
            if (!TemPreferenciaExplicita(valorCfg)) return NomeFamiliaPadrao(categoria);
            if (PreferenciaMigrada(categoria, valorCfg)) return NomeFamiliaPadrao(categoria);
            return valorCfg.Trim();
        }

        public static int IndiceDaFamiliaEfetiva(IList<string> nomes, string valorCfg)
        {
            return IndiceDaFamiliaEfetiva(CategoriaTagRaltaTix.Conexao, nomes, valorCfg);
        }

        /// <summary>
        /// When the preference was migrated and the default family is absent, the old family's
        /// index is used instead. A document that holds only the old family therefore still selects
        /// it.
        /// </summary>
        public static int IndiceDaFamiliaEfetiva(
            CategoriaTagRaltaTix categoria, IList<string> nomes, string valorCfg)
        {
            if (nomes == null) return -1;
            int exato = _IndiceDoNome(nomes, FamiliaEfetiva(categoria, valorCfg));
            if (exato < 0 && PreferenciaMigrada(categoria, valorCfg))
                exato = _IndiceDoNome(nomes, NOME_FAMILIA_ANTIGA);
            return exato;
        }

        /// <summary>
        /// Null entries are skipped and the others are trimmed. The first exact ordinal match
        /// returns at once; otherwise the first case-insensitive match is returned, or -1.
        /// </summary>
        private static int _IndiceDoNome(IList<string> nomes, string alvo)
        {
            int porIgnorarCaixa = -1;
            for (int i = 0; i < nomes.Count; i++)
            {
                if (nomes[i] == null) continue;
                string e = nomes[i].Trim();
                if (string.Equals(e, alvo, StringComparison.Ordinal)) return i;
                if (porIgnorarCaixa < 0 && string.Equals(e, alvo, StringComparison.OrdinalIgnoreCase))
                    porIgnorarCaixa = i;
            }
            return porIgnorarCaixa;
        }

        public static EscolhaFamiliaTagConexao EscolherFamiliaDaTag(
            IList<string> familiasDoDocumento, string valorCfg, out int indice)
        {
            return EscolherFamiliaDaTag(CategoriaTagRaltaTix.Conexao, familiasDoDocumento, valorCfg, out indice);
        }

        /// <summary>
        /// Outcomes in order: an empty list gives NenhumaNoDocumento. An explicit, non-migrated
        /// preference gives Configurada or ConfiguradaAusente and never falls back. A migrated
        /// preference found as the old family gives Configurada, and a found default gives
        /// NossaSemPreferencia. Otherwise index 0 is returned. Example: blank value with ["X",
        /// "RaltaTix - Tag Conexão"] gives index 1, NossaSemPreferencia.
        /// </summary>
        public static EscolhaFamiliaTagConexao EscolherFamiliaDaTag(
            CategoriaTagRaltaTix categoria, IList<string> familiasDoDocumento, string valorCfg, out int indice)
        {
            indice = -1;
            if (familiasDoDocumento == null || familiasDoDocumento.Count == 0)
                return EscolhaFamiliaTagConexao.NenhumaNoDocumento;
            int idxEfetiva = IndiceDaFamiliaEfetiva(categoria, familiasDoDocumento, valorCfg);
            bool migrada = PreferenciaMigrada(categoria, valorCfg);
            if (TemPreferenciaExplicita(valorCfg) && !migrada)
            {
                if (idxEfetiva < 0) return EscolhaFamiliaTagConexao.ConfiguradaAusente;
                indice = idxEfetiva;
                return EscolhaFamiliaTagConexao.Configurada;
            }
            if (migrada && idxEfetiva >= 0
                && EhNomeDaPadraoAntiga(familiasDoDocumento[idxEfetiva].Trim()))
            {
                indice = idxEfetiva;
                return EscolhaFamiliaTagConexao.Configurada;
            }
            if (idxEfetiva >= 0)
            {
                indice = idxEfetiva;
                return EscolhaFamiliaTagConexao.NossaSemPreferencia;
            }
            indice = 0;
            return EscolhaFamiliaTagConexao.PrimeiraSemPreferencia;
        }

        public static string[] FamiliasDeConexaoNaCarga(string valorCfg)
        {
            return FamiliasNaCarga(CategoriaTagRaltaTix.Conexao, valorCfg);
        }

        /// <summary>
        /// Always a one-element array holding the category's default family name.
        /// </summary>
        public static string[] FamiliasNaCarga(CategoriaTagRaltaTix categoria, string valorCfg)
        {
            return new[] { NomeFamiliaPadrao(categoria) };
        }

        /// <summary>
        /// The attempt counts as failed when it was not confirmed, when any failure or off-target
        /// value was counted, or when fewer symbols got the arrow than expected. Example:
        /// confirmed, no failures, 4 of 5 symbols gives true.
        /// </summary>
        public static bool TentativaDaSetaFalhou(
            bool confirmada, int falhasTipo, int falhasSimbolo,
            int valoresForaDoPadrao, int simbolosComSeta, int simbolosEsperados)
        {
            if (!confirmada) return true;
            if (falhasTipo > 0 || falhasSimbolo > 0 || valoresForaDoPadrao > 0) return true;
            return simbolosComSeta < simbolosEsperados;
        }

        /// <summary>
        /// Skips only in batch mode, and only after this batch has already failed once.
        /// </summary>
        public static bool PularNoLote(bool emLote, bool jaFalhouNesteLote)
        {
            return emLote && jaFalhouNesteLote;
        }
    }
}
