/*
 * Describes one view discipline by its sigla, name, color and description, derives every
 * configuration key the discipline owns, and reads those keys through ArtemisConfig with layered
 * fallbacks. A read usually tries the key for the type first, then the parent type (elevacao falls
 * back to corte), then an older key without the sigla, and finally a factory default from
 * PadraoFabrica or a hardcoded value. Titles, view names and templates all follow this cascade.
 * Elevation titles and names can be rewritten from the section's by swapping the word corte. Band
 * offsets are parsed as invariant doubles, and their sign may be flipped by a reference field. No
 * value is cached, so every property reads configuration again on each access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Sigla and Protegida are fixed at construction, while Nome, CorHex and Descricao can be
    /// edited; every key is built from Sigla, so renaming a discipline does not move its stored
    /// keys.
    /// </summary>
    public sealed class DisciplinaVistaDef
    {
        /// <summary>
        /// A global key, not one per discipline. When it holds "1", FaixaTopoDe and FaixaBaseDe
        /// return stored offsets with their own sign; otherwise the reference field chooses the
        /// sign.
        /// </summary>
        public const string CHAVE_SINAL = "faixa_offset_assinado";

        public string Sigla    { get; }
        public string Nome     { get; set; }
        public string CorHex   { get; set; }
        public string Descricao { get; set; }
        public bool   Protegida { get; }
        /// <summary>
        /// A null name falls back to the sigla and a blank color falls back to a fixed hex, trimmed
        /// when given. The sigla is stored as passed, and Slug needs it to be non-null.
        /// </summary>
        public DisciplinaVistaDef(string sigla, string nome, string corHex, string descricao,
            bool protegida) { Sigla = sigla; Nome = nome ?? sigla;
            CorHex = string.IsNullOrWhiteSpace(corHex) ? "#5A6B8C" : corHex.Trim();
            Descricao = descricao ?? ""; Protegida = protegida; }

        /// <summary>
        /// Template, name and band keys use the lowercase sigla, while meta, title and scale keys
        /// use it as written. For sigla HID this gives tmpl_hid_prancha, nome_planta_hid and
        /// faixa_hid_topo, but disc_HID_ativa.
        /// </summary>
        private string Slug { get { return Sigla.ToLowerInvariant(); } }
        public string ChaveTemplate(string tipo)    { return "tmpl_" + Slug + "_" + tipo; }
        public string ChaveNome(string tipo)        { return "nome_" + tipo + "_" + Slug; }
        public string ChaveFaixa(string qual)       { return "faixa_" + Slug + "_" + qual; }
        public string ChaveMeta(string campo)       { return "disc_" + Sigla + "_" + campo; }
        public string ChaveVinculos(string tipo)    { return RegrasVinculosVista.Chave(Sigla, tipo); }

        // desligável por disciplina — sem valor gravado, fica ligada.
        public string ChaveAtiva { get { return ChaveMeta("ativa"); } }
        /// <summary>
        /// After trimming, only an empty value or exactly "1" reads as active, so "0", "true" or
        /// any other text turns the discipline off.
        /// </summary>
        public bool   Ativa
        { get { var t = (ArtemisConfig.GetRaw(ChaveAtiva, "") ?? "").Trim(); return t.Length == 0 || t == "1"; } }

        public string ChaveTitulo(string qual) { return "disc_" + Sigla + "_titulo_" + qual; }
        public string ChaveEscala(string tipo) { return "disc_" + Sigla + "_escala_" + tipo; }

        // A elevação cai no corte; os demais tipos não têm pai.
        public static string TipoFallback(string tipo)
        {
            // Escala, Template and _RawFaixa use this to climb one level when the type has nothing
            // stored.
            switch (tipo)
            {
                case "elevacao": return "corte";
                default:         return null;   // planta, corte, 3d, areas... sem pai
            }
        }

        // O título da elevação a partir do do corte: troca a palavra de corte; sem ela, se o
        // título tem letras fora dos {campos}, vale o padrão de fábrica da elevação.
        public static string ElevacaoHerdada(string doCorte, string fabricaElevacao)
        {
            // If the word swap changed the text, the swapped text wins, e.g. "Det. Corte - " gives
            // "Det. Elevação - ". Unchanged "Vista {area}" has letters outside the braces, so the
            // elevation factory default is returned. "{area} - {detalhe}" is kept as is. A null
            // input comes back as null.
            string derivado = TituloElevacaoDoCorte(doCorte);
            if (!string.Equals(derivado, doCorte, StringComparison.Ordinal)) return derivado;
            string semMarcas = System.Text.RegularExpressions.Regex.Replace(doCorte ?? "", @"\{[^}]*\}", "");
            for (int i = 0; i < semMarcas.Length; i++)
                if (char.IsLetter(semMarcas[i])) return fabricaElevacao;
            return derivado;
        }

        // "Det. Corte - " vira "Det. Elevação - "; "Cortes" vira "Elevações", mantendo a caixa.
        // Palavras dentro de {campos} ficam intocadas.
        public static string TituloElevacaoDoCorte(string tituloCorte)
        {
            if (string.IsNullOrEmpty(tituloCorte)) return tituloCorte;
            // The lookarounds reject a letter or an opening brace before the word and a letter or
            // a closing brace after it. So "recorte" and "{corte}" are left alone. IgnoreCase lets
            // CORTE and Cortes match.
            return System.Text.RegularExpressions.Regex.Replace(
                tituloCorte,
                @"(?<![\p{L}{])(cortes?)(?![\p{L}}])",
                m => {
                    // A 6-letter match is the plural cortes. CORTE gives ELEVAÇÃO and Corte gives
                    // Elevação. Any other casing, including cORTE, gives lowercase elevação.
                    string alvo = m.Groups[1].Value, repl = (alvo.Length == 6 ? "elevações" : "elevação");
                    if (alvo.ToUpperInvariant() == alvo) return repl.ToUpperInvariant();
                    if (char.IsUpper(alvo[0]))           return char.ToUpperInvariant(repl[0]) + repl.Substring(1);
                    return repl;
                },
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The hardcoded fallback handed to PadraoFabrica is 100 for areas, 50 for subareas and 25
        /// for every other type.
        /// </summary>
        public int EscalaPadrao(string tipo)
            { return PadraoFabrica.ValorInt(ChaveEscala(tipo),
                  tipo == "areas" ? 100 : tipo == "subareas" ? 50 : 25); }
        public int Escala(string tipo)
        {
            int val;
            string raw = ArtemisConfig.GetRaw(ChaveEscala(tipo), null);
            // Only a positive integer counts, so blank, non-numeric, zero or negative values fall
            // through.
            if (!string.IsNullOrWhiteSpace(raw) && int.TryParse(raw, out val) && val > 0) return val;
            // A type with a parent returns the parent's scale right away. Elevacao with nothing
            // stored therefore returns Escala("corte") and never reads escala_elevacao or its own
            // default.
            string fb = TipoFallback(tipo);
            if (fb != null) return Escala(fb);
            // a chave antiga, sem a sigla da disciplina
            raw = ArtemisConfig.GetRaw("escala_" + tipo, null);
            if (!string.IsNullOrWhiteSpace(raw) && int.TryParse(raw, out val) && val > 0) return val;
            return EscalaPadrao(tipo);
        }

        /// <summary>
        /// Kinds outside the five listed return an empty string without consulting PadraoFabrica.
        /// </summary>
        public string TituloPadrao(string qual)
        {
            switch (qual)
            {
                case "titulo":   return PadraoFabrica.Valor(ChaveTitulo(qual), "Título da página");
                case "detalhe":  return PadraoFabrica.Valor(ChaveTitulo(qual), "Det. - ");
                case "corte":    return PadraoFabrica.Valor(ChaveTitulo(qual), "Det. Corte - ");
                case "elevacao": return PadraoFabrica.Valor(ChaveTitulo(qual), "Det. Elevação - ");
                case "3d":       return PadraoFabrica.Valor(ChaveTitulo(qual), "Det. 3D - ");
                default:         return "";
            }
        }
        public string Titulo(string qual)
        {
            // Only for the page title does a blank stored value count as absent and fall through.
            // For the other kinds, a stored empty string is returned as is.
            bool vazio = (qual == "titulo");
            string raw = ArtemisConfig.GetRaw(ChaveTitulo(qual), null);
            if (raw != null && (!vazio || !string.IsNullOrWhiteSpace(raw)))
            {
                // corte, elevação e 3D trocam a palavra de detalhe pelo termo do tipo
                if (qual == "corte" || qual == "elevacao" || qual == "3d")
                    return Artemis.Shared.NomeVistaPadrao.TrocarDetalhePeloTermo(raw,
                        Artemis.Shared.NomeVistaPadrao.TermoDoTipo(qual));
                return raw;
            }
            // sem título gravado, a elevação herda o do corte
            if (qual == "elevacao") return ElevacaoHerdada(Titulo("corte"), TituloPadrao("elevacao"));

            string legacy;
            // Older keys are param_titulo for the page title and otherwise prefix_ plus the kind,
            // e.g. prefix_corte. Values found here are returned without the term swap applied
            // above.
            legacy = ArtemisConfig.GetRaw(vazio ? "param_titulo" : "prefix_" + (qual == "3d" ? "3d" : qual), null);
            if (legacy != null && (!vazio || !string.IsNullOrWhiteSpace(legacy))) return legacy;
            return TituloPadrao(qual);
        }

        // todas as chaves de configuração que pertencem a esta disciplina
        public IEnumerable<string> TodasAsChaves()
        {
            // Built lazily, so each enumeration recomputes the keys in this order. Per-type band
            // keys skip planta, because ChaveFaixaTipo maps planta onto the discipline-level
            // ChaveFaixa keys.
            foreach (var t in DisciplinasVista.TIPOS_MODELO) yield return ChaveTemplate(t);
            foreach (var t in DisciplinasVista.TIPOS_NOME) yield return ChaveNome(t);
            foreach (var q in DisciplinasVista.FAIXAS) yield return ChaveFaixa(q);
            foreach (var q in DisciplinasVista.FAIXAS_REF) yield return ChaveFaixa(q);
            foreach (var t in TIPOS_FAIXA)
            {
                if (t == "planta") continue;
                foreach (var q in new[] { "topo", "base", "topo_ref", "base_ref", "corte" })
                    yield return ChaveFaixaTipo(t, q);
            }
            foreach (var q in DisciplinasVista.TIPOS_TITULO) yield return ChaveTitulo(q);
            yield return ChaveAtiva;
            foreach (var t in new[] { "areas", "subareas", "detalhes", "corte", "elevacao", "3d" })
                yield return ChaveEscala(t);
            foreach (var t in RegrasVinculosVista.TIPOS) yield return ChaveVinculos(t);
            yield return ChaveMeta("nome");
            yield return ChaveMeta("cor");
            yield return ChaveMeta("desc");
        }

        // os templates de fábrica existem só para as duas disciplinas pré-carregadas
        public string TemplatePadrao(string tipo)
        {
            // Elevacao always gets the section default. Only HID and ESG have factory names:
            // prancha and depend share the Prancha template, corte has its own, and any other
            // type, 3d included, gets the 3D one. Other siglas get an empty string.
            if (tipo == "elevacao") return TemplatePadrao("corte");
            string fabrica;
            if (Sigla == "HID")
                fabrica = tipo == "prancha" || tipo == "depend" ? "RALTATIX - HID - Prancha"
                        : tipo == "corte" ? "RALTATIX - HID - Corte"
                        : "RALTATIX - HID - 3D - Prancha";
            else if (Sigla == "ESG")
                fabrica = tipo == "depend" || tipo == "prancha" ? "RALTATIX - ESG - Prancha"
                        : tipo == "corte" ? "RALTATIX - ESG - Corte"
                        : "RALTATIX - ESG - 3D - Prancha";
            else
                return "";
            return PadraoFabrica.Valor(ChaveTemplate(tipo), fabrica);
        }

        public string NomePadrao(string tipo)
        {
            // HID and ESG use fixed words, while any other discipline uses its display name. For
            // HID, depend gives "{area} - {subarea} Hidraulico".
            string nome = Sigla == "HID" ? "Hidraulico" : Sigla == "ESG" ? "Sanitario" : (Nome ?? Sigla);
            string padrao;
            switch (tipo)
            {
                case "planta": padrao = "{area} " + nome; break;
                case "depend": padrao = "{area} - {subarea} " + nome; break;
                default:       padrao = "{area} - {subarea} - {detalhe} " + nome; break;
            }
            // Only HID and ESG consult PadraoFabrica; for other siglas the pattern built above is
            // final, and detail types still pass through PadraoDeDetalhe with their term.
            string valor = (Sigla == "HID" || Sigla == "ESG") ? PadraoFabrica.Valor(ChaveNome(tipo), padrao) : padrao;
            if (tipo == "corte" || tipo == "elevacao" || tipo == "3d")
                return Artemis.Shared.NomeVistaPadrao.PadraoDeDetalhe(valor, valor,
                    Artemis.Shared.NomeVistaPadrao.TermoDoTipo(tipo));
            return valor;
        }

        public double FaixaPadrao(string qual)
        {
            // Corte defaults to 2.2 for every sigla. Any other band defaults to -0.5 for ESG and
            // -0.1 otherwise. Only HID or ESG asking for corte, topo or base go to PadraoFabrica.
            double padrao = qual == "corte" ? 2.2 : Sigla == "ESG" ? -0.5 : -0.1;
            if (Sigla != "HID" && Sigla != "ESG") return padrao;
            if (qual != "corte" && qual != "topo" && qual != "base") return padrao;
            return PadraoFabrica.ValorDouble(ChaveFaixa(qual), padrao);
        }

        /// <summary>
        /// These four read only their own key, with TemplatePadrao as default, and do not climb
        /// TipoFallback; only TemplateElevacao goes through Template.
        /// </summary>
        public string TemplatePrancha { get { return ArtemisConfig.GetRaw(ChaveTemplate("prancha"), TemplatePadrao("prancha")); } }
        public string TemplateCorte   { get { return ArtemisConfig.GetRaw(ChaveTemplate("corte"), TemplatePadrao("corte")); } }
        public string TemplateDepend  { get { return ArtemisConfig.GetRaw(ChaveTemplate("depend"), TemplatePadrao("depend")); } }
        public string Template3D      { get { return ArtemisConfig.GetRaw(ChaveTemplate("3d"), TemplatePadrao("3d")); } }
        public string TemplateElevacao { get { return Template("elevacao"); } }

        // um tipo com pai e sem valor gravado segue o template do pai
        public string Template(string tipo)
        {
            string fb = TipoFallback(tipo);
            // Only a null from GetRaw climbs to the parent, so an empty stored string is returned
            // as is. Unset elevacao returns Template("corte").
            if (fb != null) return ArtemisConfig.GetRaw(ChaveTemplate(tipo), null) ?? Template(fb);
            return ArtemisConfig.GetRaw(ChaveTemplate(tipo), TemplatePadrao(tipo));
        }

        public string NomePlanta { get { return ArtemisConfig.GetRaw(ChaveNome("planta"), NomePadrao("planta")); } }
        public string NomeDepend { get { return ArtemisConfig.GetRaw(ChaveNome("depend"), NomePadrao("depend")); } }
        /// <summary>
        /// Both the stored name and the default pass through PadraoDeDetalhe with the term Corte,
        /// whereas NomePlanta and NomeDepend are returned as stored.
        /// </summary>
        public string NomeCorte
        { get { return Artemis.Shared.NomeVistaPadrao.PadraoDeDetalhe(
                  ArtemisConfig.GetRaw(ChaveNome("corte"), NomePadrao("corte")), NomePadrao("corte"), "Corte"); } }
        public string Nome3D
        { get { return Artemis.Shared.NomeVistaPadrao.PadraoDeDetalhe(
                  ArtemisConfig.GetRaw(ChaveNome("3d"), NomePadrao("3d")), NomePadrao("3d"), "3D"); } }
        // sem nome gravado, a elevação herda o nome do corte
        public string NomeElevacao
        {
            get
            {
                string raw = ArtemisConfig.GetRaw(ChaveNome("elevacao"), null);
                if (raw != null)
                    return Artemis.Shared.NomeVistaPadrao.PadraoDeDetalhe(raw, NomePadrao("elevacao"), "Elevação");
                // The section name usually holds letters such as the discipline word, so it
                // becomes elevation text only when the word corte appears; otherwise the elevation
                // factory name is used.
                return ElevacaoHerdada(NomeCorte, NomePadrao("elevacao"));
            }
        }

        /// <summary>
        /// Types that can carry their own band. Planta has no separate keys of its own and uses the
        /// discipline-level ones.
        /// </summary>
        public static readonly string[] TIPOS_FAIXA = { "planta", "depend", "corte", "elevacao", "3d" };

        /// <summary>
        /// These discipline-wide values are the planta readings, which fall back only to
        /// FaixaPadrao.
        /// </summary>
        public double FaixaTopo  { get { return FaixaTopoDe("planta"); } }
        public double FaixaBase  { get { return FaixaBaseDe("planta"); } }
        public double FaixaCorte { get { return FaixaCorteDe("planta"); } }

        public double FaixaCorteDe(string tipo)
        {
            // Only two levels apply here: the type key, then the discipline key for non-planta
            // types. Unlike topo and base, elevacao does not read the section band, and no sign
            // handling is done.
            string tpl = ArtemisConfig.GetRaw(ChaveFaixaTipo(tipo, "corte"), "");
            if (string.IsNullOrWhiteSpace(tpl) && tipo != "planta") tpl = ArtemisConfig.GetRaw(ChaveFaixa("corte"), "");
            return _Dbl(tpl, FaixaPadrao("corte"));
        }

        public string FaixaTopoRef
        { get { return DisciplinasVista.NormalizarTopoRef(ArtemisConfig.GetRaw(ChaveFaixa("topo_ref"), "")); } }
        public string FaixaBaseRef
        { get { return DisciplinasVista.NormalizarBaseRef(ArtemisConfig.GetRaw(ChaveFaixa("base_ref"), "")); } }

        // a planta (ou tipo vazio) usa a chave da disciplina; os demais tipos, a própria
        public string ChaveFaixaTipo(string tipo, string qual)
        {
            // (corte, topo) gives faixa_hid_corte_topo; (planta, topo) and ("", topo) both give
            // faixa_hid_topo.
            if (tipo == "planta" || string.IsNullOrEmpty(tipo)) return ChaveFaixa(qual);
            return ChaveFaixa(tipo + "_" + qual);
        }

        // Cascata: o do tipo, o do tipo pai e, por fim, o da disciplina.
        private string _RawFaixa(string tipo, string qual)
        {
            // For elevacao/topo this tries faixa_hid_elevacao_topo, then faixa_hid_corte_topo,
            // then faixa_hid_topo. Planta has no parent and already uses the discipline key, so it
            // reads once.
            string raw = ArtemisConfig.GetRaw(ChaveFaixaTipo(tipo, qual), "");
            string fb = TipoFallback(tipo);
            if (string.IsNullOrWhiteSpace(raw) && fb != null) raw = ArtemisConfig.GetRaw(ChaveFaixaTipo(fb, qual), "");
            if (string.IsNullOrWhiteSpace(raw) && tipo != "planta") raw = ArtemisConfig.GetRaw(ChaveFaixa(qual), "");
            return raw ?? "";
        }

        public static bool   OffsetAssinado
        { get { return (ArtemisConfig.GetRaw(CHAVE_SINAL, "") ?? "").Trim() == "1"; } }

        // topo: sem valor gravado, cai no FaixaPadrao
        public double FaixaTopoDe(string tipo)
        {
            string tpl = _RawFaixa(tipo, "topo");
            if (string.IsNullOrWhiteSpace(tpl)) return FaixaPadrao("topo");
            double valor = _Dbl(tpl, FaixaPadrao("topo"));
            if (OffsetAssinado) return valor;
            // When offsets are unsigned, a stored 0.30 with reference acima returns -0.30, and any
            // other reference keeps +0.30. A blank value returns FaixaPadrao earlier with no sign
            // step, so the negative defaults stay as they are.
            return FaixaTopoRefDe(tipo) == "acima" ? -valor : valor;
        }

        public double FaixaBaseDe(string tipo)
        {
            string tpl = _RawFaixa(tipo, "base");
            if (string.IsNullOrWhiteSpace(tpl)) return FaixaPadrao("base");
            double valor = _Dbl(tpl, FaixaPadrao("base"));
            if (OffsetAssinado) return valor;
            // With unsigned offsets, a stored 0.20 whose reference is vista returns -0.20.
            return FaixaBaseRefDe(tipo) == "vista" ? -valor : valor;
        }

        // a referência de cada campo segue a mesma cascata do valor
        public string FaixaTopoRefDe(string tipo) { return DisciplinasVista.NormalizarTopoRef(_RawFaixa(tipo, "topo_ref")); }
        public string FaixaBaseRefDe(string tipo) { return DisciplinasVista.NormalizarBaseRef(_RawFaixa(tipo, "base_ref")); }

        /// <summary>
        /// Covers only the planta band, printed with two decimals in the current culture. The + or
        /// − in the text comes from the reference, and the number is printed with its own sign.
        /// </summary>
        public string DescricaoFaixa()
        {
            var i = System.Globalization.CultureInfo.CurrentCulture;
            string topo = FaixaTopoRef == "vista"
                ? "topo +" + FaixaTopo.ToString("0.00", i) + " m do piso"
                : "topo −" + FaixaTopo.ToString("0.00", i) + " m do nível de topo";
            string baixo = FaixaBaseRef == "abaixo"
                ? "base +" + FaixaBase.ToString("0.00", i) + " m do nível abaixo"
                : "base −" + FaixaBase.ToString("0.00", i) + " m do piso";
            return topo + " · " + baixo;
        }

        // double invariante: a vírgula vira ponto antes da leitura
        private static double _Dbl(string raw, double padrao)
        {
            // " 1,5 " becomes "1.5" and then 1.5; text that still fails to parse, such as
            // "1,234.5" turned into "1.234.5", returns padrao.
            if (string.IsNullOrWhiteSpace(raw)) return padrao;
            raw = raw.Trim().Replace(",", ".");
            double val;
            if (!double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out val)) return padrao;
            return val;
        }
        public Color Cor { get { return DisciplinasVista.ParseCor(CorHex); } }
        /// <summary>
        /// A new brush is created on every access.
        /// </summary>
        public SolidColorBrush Pincel { get { return new SolidColorBrush(Cor); } }
        public override string ToString() { return Sigla + " — " + Nome; }
    }
}
