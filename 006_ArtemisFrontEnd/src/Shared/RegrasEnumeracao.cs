using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ListaMateriaisCore.CondicoesAvancadas;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Regras de enumeração de conexões: avaliação do condicionamento, casamento da regra,
    /// persistência nas preferências do usuário e resumo legível.
    /// </summary>
    public static class RegrasEnumeracao
    {
        public const string PREFIXO_CFG = "regra_conexao_";

        // Resto: regra e prefixo próprios, guardados em chaves fixas das preferências do usuário.
        public const string PREFIXO_RESTO = "G";
        public const string PREFIXO_RESTO_CFG = "resto_conexao_";
        public const string CHAVE_RESTO_ROTULO = "resto_conexao_rotulo";
        public const string CHAVE_RESTO_PREFIXO = "resto_conexao_prefixo";
        public const string CHAVE_RESTO_DIGITOS = "resto_conexao_digitos";
        public const bool MOTOR_LE_RESTO = true;

        /// <summary>Proteção contra grupo que se (direta ou indiretamente) contenha.</summary>
        public const int PROFUNDIDADE_MAX = 8;

        /// <summary>Nome da "pseudo-família": leitura sintética que diz se a peça está em uma família
        /// no local. Aceito no lugar de um parâmetro de instância real.</summary>
        public const string PSEUDO_FAMILIA_NO_LOCAL = "Família no local";

        /// <summary>Valores canônicos da pseudo-família.</summary>
        public const string VALOR_SIM = "Sim";

        public const string VALOR_NAO = "Não";

        /// <summary>Fontes de descrição, na ordem em que são consultadas.</summary>
        public static string[] FontesDaDescricao()
        {
            return new[]
            {
                "Descrição", "UnMEP",
                FONTE_DESCRICAO_DO_TIPO, "DarivaBIM: Descrição"
            };
        }

        /// <summary>Entrada que significa "usar a descrição do tipo de elemento
        /// built-in do Revit", e não um parâmetro por nome.</summary>
        public const string FONTE_DESCRICAO_DO_TIPO = "<Descrição do tipo (built-in)>";

        /// <summary>Descrição de UMA peça: percorre as fontes de <see cref="FontesDaDescricao"/> na ordem
        /// e devolve a primeira não vazia. <see cref="FONTE_DESCRICAO_DO_TIPO"/> é lida por
        /// <paramref name="descricaoDoTipo"/>, as demais por <paramref name="lerPorNome"/>.
        /// Nenhuma fonte com valor → "".</summary>
        public static string DescricaoDaPeca(Func<string, string> lerPorNome, Func<string> descricaoDoTipo)
        {
            // The first non-empty source wins in the order of FontesDaDescricao. An exception or
            // null from a reader only skips that source.
            foreach (string fonte in FontesDaDescricao())
            {
                string v = "";
                try
                {
                    if (fonte == FONTE_DESCRICAO_DO_TIPO)
                        v = descricaoDoTipo != null ? descricaoDoTipo() : "";
                    else
                        v = lerPorNome != null ? lerPorNome(fonte) : "";
                }
                catch { v = ""; }
                // A value made only of spaces counts as filled and stops the search.
                if (!string.IsNullOrEmpty(v))
                    return v;
            }
            return "";
        }

        // ---------------------------------------------------------------------
        // Normalização: minúsculo + sem acento.
        // ---------------------------------------------------------------------
        public static string Normalizar(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";

            // Decomposing (FormD) splits the accent from its letter. Dropping the NonSpacingMark
            // characters removes it, and FormC then recomposes whatever is left: "Ação" becomes
            // "acao".
            string fd = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(fd.Length);
            foreach (char c in fd)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);

            return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
        }

        // =====================================================================
        // AVALIAÇÃO
        // =====================================================================

        /// <summary>
        /// Avalia um nó contra o contexto do conector. Grupo: E = TODOS os filhos; OU = QUALQUER filho.
        /// Grupo SEM filho é falso. Folha: aplica o operador no campo escolhido.
        /// </summary>
        /// <param name="profundidade">Nível a partir da raiz (raiz = 0). Acima de
        /// <see cref="PROFUNDIDADE_MAX"/> a avaliação para e o nó é falso.</param>
        public static bool Avaliar(No no, ContextoConexao ctx, int profundidade = 0)
        {
            if (no == null || ctx == null)
                return false;

            // The depth is counted from the root, so a cycle of groups stops after
            // PROFUNDIDADE_MAX levels instead of overflowing the stack. Every node below that
            // level counts as false.
            if (profundidade > PROFUNDIDADE_MAX)           // contido em si mesmo → ramo inferior para
                return false;

            bool resultado;
            if (string.Equals(no.Tipo, "Grupo", StringComparison.OrdinalIgnoreCase))
            {
                List<No> filhos = no.Filhos ?? new List<No>();
                if (filhos.Count == 0)                      // vazio → falso
                    return false;

                // A null Composicao is read as the enum default; any value other than E is treated
                // as OU.
                if (no.Composicao.GetValueOrDefault() == TipoComposicao.E)
                    resultado = filhos.All(f => Avaliar(f, ctx, profundidade + 1));
                else // OU
                    resultado = filhos.Any(f => Avaliar(f, ctx, profundidade + 1));
            }
            else
            {
                // Operador de presença sem parâmetro interrogável: não casa, nem negado.
                if (no.Operador.HasValue && EhOperadorSemValor(no.Operador.Value))
                {
                    // Checked here, before negation, so that Existe or NaoExiste on a field that
                    // cannot be queried yields false whether or not the node is negated; without
                    // this guard a negated node would turn the false from _AvaliarRegra into true.
                    bool? presenca = _TemParametro(no, ctx);   // null: não interrogável (campo não é custom)
                    if (presenca == null)
                        return false;
                }
                resultado = _AvaliarRegra(no, ctx);
            }

            // Negation is applied after the group or leaf result, so a negated empty group or a
            // negated failed lookup becomes true; only the early returns above bypass it and stay
            // false even when Negado is set.
            return no.Negado ? !resultado : resultado;
        }

        /// <summary>O parâmetro do nó existe na peça?
        /// → <c>true</c>/<c>false</c>; nulo quando não interrogável (campo não é parâmetro
        /// de instância nomeado, nome vazio, pseudo-família ou sem ContextoConexao.ExisteParametro).</summary>
        private static bool? _TemParametro(No no, ContextoConexao ctx)
        {
            string nome = (no.NomeParametroCustom ?? "").Trim();
            if (no.Campo != CampoRegra.ParametroCustom || nome.Length == 0
                || EhPseudoFamiliaNoLocal(nome) || ctx == null || ctx.ExisteParametro == null)
                return null;
            try { return ctx.ExisteParametro(nome); }
            catch { return null; }
        }

        private static bool _AvaliarRegra(No no, ContextoConexao ctx)
        {
            OperadorRegra? opN = no.Operador;
            if (opN == null)
                return false;
            OperadorRegra op = opN.Value;

            // --- Operadores de presença SEM valor (Existe / Não existe) ---
            if (EhOperadorSemValor(op))
            {
                bool? tem = _TemParametro(no, ctx);
                if (tem == null)
                    return false;
                return op == OperadorRegra.Existe ? tem.Value : !tem.Value;
            }

            // --- Operadores numéricos ---
            if (op == OperadorRegra.Maior || op == OperadorRegra.Menor
                || op == OperadorRegra.IgualNum || op == OperadorRegra.Entre)
            {
                double? v = _ValorNumerico(no, ctx);
                if (v == null || no.ValorNum1 == null) return false;
                switch (op)
                {
                    case OperadorRegra.Maior: return v.Value > no.ValorNum1.Value;
                    case OperadorRegra.Menor: return v.Value < no.ValorNum1.Value;
                    // Equality uses a tolerance of 0.0001, so 25.00005 is equal to 25.
                    case OperadorRegra.IgualNum: return Math.Abs(v.Value - no.ValorNum1.Value) < 0.0001;
                    case OperadorRegra.Entre:
                        {
                            if (no.ValorNum2 == null) return false;
                            // The bounds may be given in either order: Entre 50 and 20 is the same
                            // as 20 to 50, and both ends are included.
                            double min = Math.Min(no.ValorNum1.Value, no.ValorNum2.Value);
                            double max = Math.Max(no.ValorNum1.Value, no.ValorNum2.Value);
                            return v.Value >= min && v.Value <= max;
                        }
                    default: return false;
                }
            }

            // --- Operadores de texto ---
            string val = _ValorTexto(no, ctx) ?? "";
            string esperado = no.ValorTexto ?? "";

            // Campo sem valor e contexto em modo "sem dado não casa": as negações não casam.
            if (ctx.SemDadoNaoCasa && val.Length == 0 &&
                (op == OperadorRegra.NaoContem || op == OperadorRegra.Diferente))
                return false;

            if (op == OperadorRegra.Regex)
            {
                if (esperado.Length == 0) return false;
                try
                {
                    // Regex does not go through Normalizar: IgnorarCase only adds IgnoreCase, so
                    // accents still count. An invalid pattern is caught and the node is false.
                    RegexOptions opts = no.IgnorarCase ? RegexOptions.IgnoreCase : RegexOptions.None;
                    return Regex.IsMatch(val, esperado, opts);
                }
                catch { return false; }
            }

            // With IgnorarCase both sides are lowercased and stripped of accents, so "Água" and
            // "agua" compare equal; otherwise the comparison is exact ordinal.
            string a = no.IgnorarCase ? Normalizar(val) : val;
            string b = no.IgnorarCase ? Normalizar(esperado) : esperado;

            switch (op)
            {
                case OperadorRegra.Contem:
                    return b.Length > 0 && a.IndexOf(b, StringComparison.Ordinal) >= 0;
                case OperadorRegra.NaoContem:
                    // An empty expected text counts as "does not contain", so the node is true;
                    // Contem, ComecaCom and TerminaCom do the opposite and are false on an empty
                    // expected text.
                    return b.Length == 0 || a.IndexOf(b, StringComparison.Ordinal) < 0;
                case OperadorRegra.Igual:
                    return string.Equals(a, b, StringComparison.Ordinal);
                case OperadorRegra.Diferente:
                    return !string.Equals(a, b, StringComparison.Ordinal);
                case OperadorRegra.ComecaCom:
                    return b.Length > 0 && a.StartsWith(b, StringComparison.Ordinal);
                case OperadorRegra.TerminaCom:
                    return b.Length > 0 && a.EndsWith(b, StringComparison.Ordinal);
                default:
                    return false;
            }
        }

        private static string _ValorTexto(No no, ContextoConexao ctx)
        {
            // Numeric fields are formatted with the invariant culture, so text operators on
            // Diametro see "25.4" and never "25,4".
            switch (no.Campo ?? CampoRegra.NomeSistema)
            {
                case CampoRegra.NomeSistema: return ctx.Sistema;
                case CampoRegra.NomeFamilia: return ctx.Familia;
                case CampoRegra.NomeTipo: return ctx.Tipo;
                case CampoRegra.Descricao: return ctx.Descricao;
                case CampoRegra.Categoria: return ctx.Categoria;
                case CampoRegra.NomeMaterial: return ctx.Segmento;
                case CampoRegra.ParametroCustom:
                    if (string.IsNullOrWhiteSpace(no.NomeParametroCustom)) return "";
                    try { return ctx.LookupParametro(no.NomeParametroCustom) ?? ""; }
                    catch { return ""; }
                case CampoRegra.Diametro: return ctx.Diametro.HasValue
                    ? ctx.Diametro.Value.ToString(CultureInfo.InvariantCulture) : "";
                case CampoRegra.Angulo: return ctx.Angulo.HasValue
                    ? ctx.Angulo.Value.ToString(CultureInfo.InvariantCulture) : "";
                case CampoRegra.Comprimento: return ctx.Comprimento.HasValue
                    ? ctx.Comprimento.Value.ToString(CultureInfo.InvariantCulture) : "";
                default: return "";
            }
        }

        private static double? _ValorNumerico(No no, ContextoConexao ctx)
        {
            // A missing field defaults to Diametro here, but to NomeSistema in _ValorTexto, so the
            // same node reads a different field depending on whether its operator is numeric or
            // text.
            switch (no.Campo ?? CampoRegra.Diametro)
            {
                case CampoRegra.Diametro: return ctx.Diametro;
                case CampoRegra.Angulo: return ctx.Angulo;
                case CampoRegra.Comprimento: return ctx.Comprimento;
                case CampoRegra.ParametroCustom:
                    {
                        double t;
                        string s = _ValorTexto(no, ctx) ?? "";
                        // The comma is swapped for a dot before an invariant parse, so "12,5"
                        // reads as 12.5. A value with a thousands comma such as "1,234.5" becomes
                        // "1.234.5" and fails, which gives null and makes the node false.
                        return double.TryParse(s.Replace(",", "."), NumberStyles.Any,
                                CultureInfo.InvariantCulture, out t)
                            ? t : (double?)null;
                    }
                default: return null;                      // campo sem núcleo numérico
            }
        }

        // =====================================================================
        // CASAMENTO
        // =====================================================================

        /// <summary>
        /// Varre as regras HABILITADAS na ordem da lista e devolve a PRIMEIRA que casa o contexto.
        /// Nenhuma casa → null. Regra sem prefixo é ignorada.
        /// </summary>
        public static RegraEnumeracao Casar(List<RegraEnumeracao> regras, ContextoConexao ctx)
        {
            if (regras == null || ctx == null) return null;
            foreach (var r in regras)
            {
                if (r == null || !r.Ativa) continue;
                if (string.IsNullOrWhiteSpace(r.Prefixo)) continue;
                // Order matters: the first enabled rule that matches wins, so a broader rule
                // placed earlier hides any later rule that would also match.
                if (Avaliar(r.Raiz, ctx)) return r;
            }
            return null;
        }

        /// <summary>
        /// Casamento por SISTEMA APENAS: o contexto só traz o nome do sistema, então só regras cujo
        /// condicionamento usa apenas o campo "Nome do sistema" podem casar.
        /// </summary>
        public static RegraEnumeracao CasarPorSistema(List<RegraEnumeracao> regras, string sistema)
        {
            // Every other field of the context stays empty, so a rule that also tests family,
            // type, description or numbers will usually fail, or will match only through negations
            // of empty values.
            return Casar(regras, new ContextoConexao { Sistema = sistema ?? "" });
        }

        // =====================================================================
        // PERSISTÊNCIA
        // =====================================================================

        /// <summary>
        /// Regras padrão: "Hidráulica" (H) e "Esgoto" (E), por palavras no nome do sistema,
        /// nome do tipo ou descrição.
        /// </summary>
        public static List<RegraEnumeracao> Padrao()
        {
            return new List<RegraEnumeracao>
            {
                _RegraPorPalavras("Hidráulica", "H", new[] { "agua", "recircula", "hidraulic", "potavel" },
                    vetos: new[] { "esgoto", "sanitari", "gordura", "sabao", "espuma", "pluvial" }),
                _RegraPorPalavras("Esgoto", "E", new[] { "esgoto", "sanitari", "gordura", "sabao", "espuma", "ventila" },
                    vetos: null),
            };
        }

        private static RegraEnumeracao _RegraPorPalavras(string rotulo, string prefixo,
            string[] palavras, string[] vetos)
        {
            CampoRegra[] campos = { CampoRegra.NomeSistema, CampoRegra.NomeTipo, CampoRegra.Descricao };

            No raiz = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
            No ou = RegraEnumeracao.NovoGrupo(TipoComposicao.OU);
            // Every word is tested in every field under OU. For example, 4 words times 3 fields
            // gives 12 leaves, so a match in any single field is enough.
            foreach (string wp in palavras)
                foreach (CampoRegra c in campos)
                    ou.Filhos.Add(RegraEnumeracao.NovaRegra(c, OperadorRegra.Contem, wp));
            raiz.Filhos.Add(ou);

            if (vetos != null && vetos.Length > 0)
            {
                // The vetoes are combined under E: the veto word must be absent from all three
                // fields, because one occurrence anywhere rejects the rule.
                No no = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
                foreach (string vt in vetos)
                    foreach (CampoRegra c in campos)
                        no.Filhos.Add(RegraEnumeracao.NovaRegra(c, OperadorRegra.NaoContem, vt));
                raiz.Filhos.Add(no);
            }

            return new RegraEnumeracao { Rotulo = rotulo, Prefixo = prefixo, Digitos = 1, Raiz = raiz };
        }

        // ---- serialização ---- //
        [DataContract]
        internal class RegraDto
        {
            [DataMember] public bool Ativa { get; set; }
            [DataMember] public string Rotulo { get; set; }
            [DataMember] public string Prefixo { get; set; }
            [DataMember] public int Digitos { get; set; }
            [DataMember] public No Raiz { get; set; }
        }

        private static string _Serializar(RegraEnumeracao r)
        {
            var dto = new RegraDto
            {
                Ativa = r.Ativa, Rotulo = r.Rotulo ?? "", Prefixo = r.Prefixo ?? "",
                Digitos = r.Digitos, Raiz = r.Raiz
            };
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(RegraDto)).WriteObject(ms, dto);
                // The line breaks are flattened so that the JSON fits on a single "key=value" line
                // of the preferences.
                return Encoding.UTF8.GetString(ms.ToArray())
                    .Replace("\r", " ").Replace("\n", " ");
            }
        }

        private static RegraEnumeracao _Desserializar(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var dto = (RegraDto)new DataContractJsonSerializer(typeof(RegraDto)).ReadObject(ms);
                    // An entry without a prefix is discarded here, just as Casar ignores rules
                    // that have no prefix.
                    if (dto == null || string.IsNullOrWhiteSpace(dto.Prefixo)) return null;
                    return new RegraEnumeracao
                    {
                        Ativa = dto.Ativa,
                        Rotulo = dto.Rotulo ?? "",
                        Prefixo = dto.Prefixo,
                        Digitos = dto.Digitos < 1 ? 1 : dto.Digitos,
                        Raiz = dto.Raiz ?? RegraEnumeracao.NovoGrupo(TipoComposicao.E)
                    };
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Carrega as regras da faixa <see cref="PREFIXO_CFG"/>. Sem nenhuma entrada → <see cref="Padrao"/>.
        /// Entrada única "0" (marcador de vazio) → lista vazia de propósito (o usuário apagou tudo).
        /// </summary>
        public static List<RegraEnumeracao> Carregar()
        {
            var entradas = ArtemisConfig.GetPrefixEntries(PREFIXO_CFG);
            if (entradas == null || entradas.Count == 0)
                return Padrao();
            // The lone marker "0" tells "the user deleted everything" apart from "nothing was ever
            // saved". Without it the defaults would come back after every reload.
            if (entradas.Count == 1 && entradas.ContainsKey("0"))
                return new List<RegraEnumeracao>();          // lista deliberadamente vazia

            var lista = new List<RegraEnumeracao>();
            // Ordena pelo texto da chave (as chaves são gravadas com dois dígitos).
            foreach (var kv in entradas.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (kv.Key == "0") continue;                 // marcador de lista vazia
                RegraEnumeracao r = _Desserializar(kv.Value);
                if (r != null) lista.Add(r);
            }
            return lista;
        }

        /// <summary>
        /// Linhas "chave=valor" a persistir.
        /// Lista vazia vira a entrada-marcador "vazio" para que o vazio sobreviva ao recarregamento.
        /// </summary>
        public static List<string> LinhasParaSalvar(List<RegraEnumeracao> regras)
        {
            var linhas = new List<string>();
            if (regras == null || regras.Count == 0)
            {
                linhas.Add(PREFIXO_CFG + "0=vazio");
                return linhas;
            }
            // Numbering starts at 1 because 0 is reserved for the empty marker, which Carregar
            // skips.
            int i = 1;                                       // 0 é reservado ao marcador de vazio
            foreach (var r in regras)
            {
                // Rules without a prefix are skipped, and the index only advances for rules that
                // are written, so the saved keys stay consecutive.
                if (r == null || string.IsNullOrWhiteSpace(r.Prefixo)) continue;
                linhas.Add(PREFIXO_CFG + i.ToString("00") + "=" + _Serializar(r));
                i++;
            }
            // If every rule was skipped, the empty marker is written anyway, so Carregar does not
            // bring back the defaults.
            if (linhas.Count == 0) linhas.Add(PREFIXO_CFG + "0=vazio");
            return linhas;
        }

        // =====================================================================
        // RESTO -- regra e prefixo próprios, guardados nas preferências gerais do usuário
        // e não numa entrada da lista.
        // =====================================================================

        /// <summary>Lê o Resto das preferências (chaves fixas
        /// <see cref="CHAVE_RESTO_ROTULO"/>/<see cref="CHAVE_RESTO_PREFIXO"/>/<see cref="CHAVE_RESTO_DIGITOS"/>).
        /// Faltando a chave ou valor vazio, cai no default (<see cref="RestoEnumeracao.Padrao"/>).</summary>
        public static RestoEnumeracao CarregarResto()
        {
            Dictionary<string, string> entradas = null;
            // Exceptions from the config are swallowed on purpose, so the defaults still apply.
            try { entradas = ArtemisConfig.GetPrefixEntries(PREFIXO_RESTO_CFG); }
            catch { entradas = null; }                       // config indisponível → default governa
            return RestoDeEntradas(entradas);
        }

        /// <summary>Monta o Resto a partir de um dicionário de entradas (rotulo/prefixo/digitos). Faltando
        /// chave ou valor vazio, cai no default. Dígitos limitados a 1..3.</summary>
        public static RestoEnumeracao RestoDeEntradas(IDictionary<string, string> entradas)
        {
            RestoEnumeracao r = RestoEnumeracao.Padrao();
            if (entradas == null) return r;

            string v;
            // Blank values are ignored so that each field keeps its default, which means the
            // rotulo and prefixo cannot be saved as empty.
            if (_Pegar(entradas, "rotulo", out v) && !string.IsNullOrWhiteSpace(v))
                r.Rotulo = v.Trim();
            if (_Pegar(entradas, "prefixo", out v) && !string.IsNullOrWhiteSpace(v))
                r.Prefixo = v.Trim();
            if (_Pegar(entradas, "digitos", out v))
            {
                int d;
                if (int.TryParse((v ?? "").Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out d))
                    r.Digitos = d < 1 ? 1 : (d > 3 ? 3 : d);
            }
            return r;
        }

        /// <summary>Busca de chave sem diferenciar maiúsculas.</summary>
        private static bool _Pegar(IDictionary<string, string> e, string chave, out string valor)
        {
            valor = null;
            // This is a linear search, so keys that differ only in case are allowed; if there are
            // duplicates, the first one found in enumeration order wins.
            foreach (var kv in e)
                if (string.Equals(kv.Key, chave, StringComparison.OrdinalIgnoreCase)) { valor = kv.Value; return true; }
            return false;
        }

        /// <summary>Linhas "chave=valor" pro Resto. Sempre TRÊS chaves
        /// (rotulo/prefixo/digitos). Rótulo: troca quebras que furariam a linha "chave=valor".</summary>
        public static List<string> LinhasResto(RestoEnumeracao r)
        {
            if (r == null) r = RestoEnumeracao.Padrao();
            // Only the label gets its line breaks replaced; the prefix and digits are written as
            // they are.
            string rot = r.RotuloEfetivo.Replace("\r", " ").Replace("\n", " ");
            return new List<string>
            {
                CHAVE_RESTO_ROTULO + "=" + rot,
                CHAVE_RESTO_PREFIXO + "=" + r.PrefixoEfetivo,
                CHAVE_RESTO_DIGITOS + "=" + r.DigitosEfetivos.ToString(CultureInfo.InvariantCulture)
            };
        }

        // =====================================================================
        // RESUMO LEGÍVEL
        // =====================================================================

        public static string Resumir(No no, int profundidade = 0)
        {
            if (no == null) return "";
            // The same depth limit as Avaliar, so a cyclic tree shows "..." instead of recursing
            // without end.
            if (profundidade > PROFUNDIDADE_MAX) return "...";   // profundidade excedida → corta o detalhe
            if (string.Equals(no.Tipo, "Grupo", StringComparison.OrdinalIgnoreCase))
            {
                var partes = (no.Filhos ?? new List<No>())
                    .Select(f => Resumir(f, profundidade + 1))
                    .Where(t => t.Length > 0).ToList();
                // Children with an empty summary are dropped, and a group with nothing left shows
                // nothing, so its connector and any NÃO disappear too.
                if (partes.Count == 0) return "";
                string liga = (no.Composicao.GetValueOrDefault() == TipoComposicao.E) ? " E " : " OU ";
                string miolo = string.Join(liga, partes);
                // Parentheses are added only when more than one part joins, so a single child is
                // not wrapped.
                if (partes.Count > 1) miolo = "(" + miolo + ")";
                return no.Negado ? "NÃO " + miolo : miolo;
            }

            string campo = RotuloCampo(no.Campo ?? CampoRegra.NomeSistema);
            if (no.Campo.GetValueOrDefault() == CampoRegra.ParametroCustom
                && EhPseudoFamiliaNoLocal(no.NomeParametroCustom))
                campo = PSEUDO_FAMILIA_NO_LOCAL;          // pseudo-família: o usuário lê o nome amigável
            // A null operator is shown with the enum default's label, while Avaliar treats the
            // same node as false.
            string op = RotuloOperador(no.Operador.GetValueOrDefault());
            if (no.Operador != null && EhOperadorSemValor(no.Operador.Value))
            {
                // For Existe/NaoExiste the summary shows the name as it was typed, even for the
                // pseudo-family, instead of the friendly label set above.
                string crua = (no.Campo.GetValueOrDefault() == CampoRegra.ParametroCustom && !string.IsNullOrWhiteSpace(no.NomeParametroCustom))
                    ? no.NomeParametroCustom.Trim() : campo;
                string meio = crua + " " + op;
                return no.Negado ? "NÃO (" + meio + ")" : meio;
            }
            string val;
            if (no.Operador != null && (no.Operador.Value == OperadorRegra.Maior
                || no.Operador.Value == OperadorRegra.Menor
                || no.Operador.Value == OperadorRegra.IgualNum
                || no.Operador.Value == OperadorRegra.Entre))
            {
                // Entre only shows the first bound; ValorNum2 does not appear in the summary.
                val = no.ValorNum1.HasValue ? no.ValorNum1.Value.ToString(CultureInfo.InvariantCulture) : "?";
            }
            else
            {
                val = no.ValorTexto ?? "";
            }

            string termo = campo + " " + op + " " + val;
            return no.Negado ? "NÃO (" + termo + ")" : termo;
        }

        /// <summary>Verdadeiro quando o nome digitado como parâmetro de instância é, na verdade, a
        /// pseudo-leitura <see cref="PSEUDO_FAMILIA_NO_LOCAL"/>. Comparação normalizada:
        /// maiúsculas/acentos não importam.</summary>
        public static bool EhPseudoFamiliaNoLocal(string nomeParametro)
        {
            // Both sides go through Normalizar, so "familia no LOCAL" is recognized as the
            // pseudo-family.
            return !string.IsNullOrWhiteSpace(nomeParametro)
                && string.Equals(Normalizar(nomeParametro.Trim()), Normalizar(PSEUDO_FAMILIA_NO_LOCAL), StringComparison.Ordinal);
        }

        /// <summary><see cref="VALOR_SIM"/>/<see cref="VALOR_NAO"/> canônico de um estado booleano.</summary>
        public static string SimNao(bool v)
        {
            return v ? VALOR_SIM : VALOR_NAO;
        }

        /// <summary>Leitor de campos para o ContextoConexao: intercepta a pseudo-leitura
        /// "Família no local" devolvendo o estado calculado; qualquer outro campo delega a
        /// <paramref name="lerParametro"/>.</summary>
        public static Func<string, string> LeitorComPseudoCampos(bool familiaNoLocal, Func<string, string> lerParametro)
        {
            return nome =>
            {
                // The pseudo-name is intercepted before the real read, so a real parameter with
                // the same normalized name is never consulted.
                if (EhPseudoFamiliaNoLocal(nome))
                    return SimNao(familiaNoLocal);               // pseudo-nome → estado sintético
                string v = lerParametro != null ? lerParametro(nome) : "";
                return v ?? "";                                  // campo ausente vira vazio
            };
        }

        public static string RotuloCampo(CampoRegra c)
        {
            switch (c)
            {
                case CampoRegra.NomeSistema: return "Nome do sistema";
                case CampoRegra.NomeFamilia: return "Nome da família";
                case CampoRegra.NomeTipo: return "Nome do tipo";
                case CampoRegra.Descricao: return "Descrição";
                case CampoRegra.Categoria: return "Categoria";
                case CampoRegra.Diametro: return "Diâmetro";
                case CampoRegra.Angulo: return "Ângulo";
                case CampoRegra.Comprimento: return "Comprimento (mm)";
                case CampoRegra.ParametroCustom: return "Parâmetro…";
                case CampoRegra.NomeMaterial: return "Segmento da tubulação";
                case CampoRegra.ClasseRevit: return "Classe do Revit";
                case CampoRegra.NomeParametro: return "Nome do parâmetro";
                default: return c.ToString();
            }
        }

        public static string RotuloOperador(OperadorRegra o)
        {
            switch (o)
            {
                case OperadorRegra.Contem: return "contém";
                case OperadorRegra.NaoContem: return "não contém";
                case OperadorRegra.Igual: return "igual a";
                case OperadorRegra.Diferente: return "diferente de";
                case OperadorRegra.ComecaCom: return "começa com";
                case OperadorRegra.TerminaCom: return "termina com";
                case OperadorRegra.Regex: return "padrão (regex)";
                case OperadorRegra.Maior: return "maior que";
                case OperadorRegra.Menor: return "menor que";
                case OperadorRegra.IgualNum: return "igual (nº)";
                case OperadorRegra.Entre: return "entre";
                case OperadorRegra.Existe: return "existe";
                case OperadorRegra.NaoExiste: return "não existe";
                default: return o.ToString();
            }
        }

        /// <summary>Operador que não pede valor no campo: Existe/Não existe. Presença do parâmetro na peça.</summary>
        public static bool EhOperadorSemValor(OperadorRegra o)
        {
            return o == OperadorRegra.Existe || o == OperadorRegra.NaoExiste;
        }

        public static bool EhOperadorNumerico(OperadorRegra o)
        {
            return o == OperadorRegra.Maior || o == OperadorRegra.Menor
                || o == OperadorRegra.IgualNum || o == OperadorRegra.Entre;
        }
    }
}
