/*
 * Decides, from a read-only snapshot (RetratoParametrosTag), what must happen to the RaltaTix tag
 * fields and to the shared parameters of the tag families, and builds the report text, without
 * touching the document. Planejar is the main path. It rejects a null or failed snapshot through
 * Falhar, sorts the shared parameters into those that enter the binding and those ignored, picks
 * the fields to handle and indexes the document bindings by GUID. It then sets an action and state
 * on each field (through DecidirProprio) and on each entering shared (through NumeracaoPorPeca),
 * appending warnings to Detalhes. The field and shared objects are changed in place and the same
 * instances are put in the result, so snapshot and result share them. Resumir turns a result into
 * one report line; Alvos, RotuloCampo, RotuloShared and LinhaNaFamiliaDaPeca only format text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Artemis.Shared
{
    /// <summary>
    /// NUCLEO PURO (sem Revit) do GarantirParametrosTag: so decide sobre o retrato
    /// (RetratoParametrosTag) e monta os textos do relatorio, sem mexer no documento.
    /// - Prefixo: o prefixo da mensagem de cada categoria de tag;
    /// - DecidirProprio: a AcaoParametroProprio de um campo RaltaTix;
    /// - Planejar: a decisao sobre o retrato; Falhar: o resultado com o erro;
    /// - Resumir: a linha unica do relatorio;
    /// - HomonimosDoNosso: os parametros chamados igual ao nosso com outro GUID.
    /// </summary>
    public static class GarantirParametrosTagRegra
    {
        /// <summary>Quantos problemas entram na linha do Resumir; o resto so e contado</summary>
        public const int MAX_PROBLEMAS_NA_LINHA = 4;

        /// <summary>O campo RaltaTix esta OK para as tags?</summary>
        public static bool EstaOk(EstadoParametroTag e)
        {
            // Only Ok and Criado count as fine; Falhou, ConflitoTipo, ConflitoHomonimo and any
            // other state make Resumir list the field as a problem.
            return e == EstadoParametroTag.Ok || e == EstadoParametroTag.Criado;
        }

        /// <summary>O prefixo da mensagem de cada categoria de tag do Artemis</summary>
        public static string Prefixo(CategoriaTagRaltaTix categoria)
        {
            // The three known categories get fixed prefixes; this is also the default prefix
            // Resumir uses when it is given none.
            switch (categoria)
            {
                case CategoriaTagRaltaTix.Conexao:
                    return "[PARAM-TAG]";
                case CategoriaTagRaltaTix.Peca:
                    return "[PARAM-TAG-PECA]";
                case CategoriaTagRaltaTix.Acessorio:
                    return "[PARAM-TAG-ACESSORIO]";
                default:
                    // Any other category falls back to its numeric enum value, so a value of 7
                    // would give "[PARAM-TAG-7]".
                    return "[PARAM-TAG-" + ((int)categoria).ToString() + "]";
            }
        }

        /// <summary>Decide a AcaoParametroProprio de um campo RaltaTix. haHomonimo: ja existe parametro
        /// chamado igual com outro GUID; so vale sem binding do nosso GUID</summary>
        public static AcaoParametroProprio DecidirProprio(bool docTemAlgumaAlvo, bool temBinding, bool bindingDeTipo,
            bool bindingCobreTodasDoDoc, bool haHomonimo)
        {
            // The order of the checks sets the priority: no target category beats everything, and
            // a type binding beats coverage. A homonym is only checked when our GUID has no
            // binding at all. For example, a bound instance parameter that lacks one category
            // gives CompletarCategorias even if haHomonimo is true.
            if (!docTemAlgumaAlvo) return AcaoParametroProprio.SemCategoriaAlvo;
            if (temBinding && bindingDeTipo) return AcaoParametroProprio.ConflitoTipo;
            if (temBinding) return bindingCobreTodasDoDoc ? AcaoParametroProprio.JaVinculado : AcaoParametroProprio.CompletarCategorias;
            if (haHomonimo) return AcaoParametroProprio.ConflitoHomonimo;
            return AcaoParametroProprio.Criar;
        }

        /// <summary>Resultado "caiu": todo campo RaltaTix pedido marcado Falhou com o motivo.
        /// Sem retrato volta limpo de campos</summary>
        public static ResultadoGarantirParametrosTag Falhar(RetratoParametrosTag r, string motivo)
        {
            ResultadoGarantirParametrosTag res = new ResultadoGarantirParametrosTag();
            // A null reason is replaced, so Erro is never empty here, and Resumir always appends
            // the ERRO part for such a result.
            res.Erro = motivo ?? "motivo desconhecido";
            // With no snapshot the result carries only the error and an empty Campos list.
            if (r == null) return res;
            res.Categoria = r.Categoria;
            res.FamiliasDeTag = r.FamiliasDeTag;
            res.FamiliasNaoLidas = r.FamiliasNaoLidas;
            res.Detalhes.AddRange(r.Detalhes);
            // Only requested fields are copied. Fields that are only read by the tag are left out,
            // and each copied field is the snapshot's own object, changed in place.
            foreach (CampoLidoTag c in r.Campos)
            {
                if (c == null || !c.Pedido) continue;
                c.Acao = AcaoParametroProprio.NaoConferido;
                c.Estado = EstadoParametroTag.Falhou;
                c.Motivo = res.Erro;
                res.Campos.Add(c);
            }
            return res;
        }

        /// <summary>As families de tag do documento com os GUIDs dos seus shared parameters, na ordem
        /// em que entraram no retrato</summary>
        public static Dictionary<string, List<Guid>> GuidsPorFamilia(RetratoParametrosTag r)
        {
            // Family keys are case-insensitive, so "TagA" and "taga" merge into one entry under
            // the first spelling seen.
            Dictionary<string, List<Guid>> porFamilia = new Dictionary<string, List<Guid>>(StringComparer.OrdinalIgnoreCase);
            if (r == null || r.SharedDaTag == null) return porFamilia;
            foreach (SharedDaTagLido s in r.SharedDaTag)
            {
                // Entries with no family name cannot be keyed and are dropped.
                if (s == null || string.IsNullOrEmpty(s.Familia)) continue;
                List<Guid> guids;
                if (!porFamilia.TryGetValue(s.Familia, out guids))
                {
                    guids = new List<Guid>();
                    porFamilia[s.Familia] = guids;
                }
                // A GUID repeated within one family is kept once, at the place it first appeared.
                if (!guids.Contains(s.Guid)) guids.Add(s.Guid);
            }
            return porFamilia;
        }

        /// <summary>A decisao sobre o retrato sem mexer no documento. Nada e executado aqui: o que
        /// precisa ser criado ou completado fica marcado Falhou com "nao executado"</summary>
        public static ResultadoGarantirParametrosTag Planejar(RetratoParametrosTag r)
        {
            // A null snapshot or a read error stops the plan at once. Every requested field comes
            // back Falhou with that reason.
            if (r == null) return Falhar(null, "retrato nulo");
            if (r.ErroLeitura != null) return Falhar(r, r.ErroLeitura);

            ResultadoGarantirParametrosTag res = new ResultadoGarantirParametrosTag();
            res.Categoria = r.Categoria;
            res.FamiliasDeTag = r.FamiliasDeTag;
            res.FamiliasNaoLidas = r.FamiliasNaoLidas;
            res.Detalhes.AddRange(r.Detalhes);
            res.GuidsPorFamilia = GuidsPorFamilia(r);

            // alvo-2 so conta se a tag tem dois alvos e o documento tem a categoria-alvo 2
            bool executaAlvo1 = r.NAlvos > 1 && r.DocTemAlvo1;
            // This is the "document has any target" flag given to DecidirProprio. The second
            // target only counts through executaAlvo1.
            bool docTemAlvo = r.DocTemAlvo0 || executaAlvo1;

            // Os GUIDs dos shared que entram no vinculo
            List<Guid> pedidosNoProjeto = new List<Guid>();
            foreach (SharedDaTagLido s in r.SharedDaTag)
            {
                if (s == null) continue;
                // Entra is recomputed on every call from EhParametroDaFamiliaDeTag, so a snapshot
                // can be planned again.
                s.Entra = NumeracaoPorPeca.SharedEntraNoVinculo(false, s.EhParametroDaFamiliaDeTag, true);
                // pedidosNoProjeto holds each entering GUID once, in snapshot order.
                if (s.Entra && !pedidosNoProjeto.Contains(s.Guid)) pedidosNoProjeto.Add(s.Guid);
            }

            // Os shared lidos, um por GUID: os que entram e os ignorados (parametro da propria familia de tag)
            List<Guid> lidos = new List<Guid>();
            List<SharedDaTagLido> entram = new List<SharedDaTagLido>();
            foreach (SharedDaTagLido s in r.SharedDaTag)
            {
                // One entry is kept per GUID. A non-entering copy is skipped when another copy of
                // the same GUID enters. For example, G first with Entra false and then with Entra
                // true: the first copy is skipped, and the second is counted and added to entram.
                // SharedLidos is therefore the number of distinct GUIDs.
                if (s == null || lidos.Contains(s.Guid)) continue;
                if (!s.Entra && pedidosNoProjeto.Contains(s.Guid)) continue;
                lidos.Add(s.Guid);
                if (s.Entra) entram.Add(s);
                else res.SharedIgnorados++;
            }
            res.SharedLidos = lidos.Count;

            // Os campos RaltaTix: entram os pedidos e os lidos pela tag
            List<Guid> guidsDosCampos = new List<Guid>();
            foreach (CampoLidoTag c in r.Campos)
            {
                if (c == null) continue;
                // Every field GUID is collected, requested or not. The shared loop below uses it
                // to tell shareds that are RaltaTix fields (pedidoPeloUso).
                guidsDosCampos.Add(c.Guid);
                // A field is read by the tag when its GUID is among the entering shared GUIDs. It
                // is handled if it is requested or read.
                c.LidoPelaTag = pedidosNoProjeto.Contains(c.Guid);
                if (c.Pedido || c.LidoPelaTag) res.Campos.Add(c);
            }

            // OS BINDINGS do documento, por GUID
            Dictionary<Guid, BindingLidoTag> bindings = new Dictionary<Guid, BindingLidoTag>();
            foreach (BindingLidoTag b in r.Bindings)
            {
                // Bindings without a GUID cannot match a field or a shared and are left out. If
                // one GUID has two bindings, the later one wins.
                if (b != null && b.TemGuid) bindings[b.Guid] = b;
            }

            foreach (CampoLidoTag c in res.Campos)
            {
                BindingLidoTag b;
                // When there is no binding, b stays null, so every later use of b is guarded by
                // temBinding.
                bool temBinding = bindings.TryGetValue(c.Guid, out b);
                // HomonimosDoNosso returns an empty string when there is no homonym, which is why
                // the checks below test Length.
                c.Homonimos = HomonimosDoNosso(c.Nome, c.Guid, r);
                // A binding covers all when each active target is covered; an absent target asks
                // nothing. Example: DocTemAlvo0 true, executaAlvo1 false and CobreAlvo0 true gives
                // true even when CobreAlvo1 is false.
                bool bindingCobreTodas = temBinding && (!r.DocTemAlvo0 || b.CobreAlvo0)
                                                    && (!executaAlvo1 || b.CobreAlvo1);
                c.Acao = DecidirProprio(docTemAlvo, temBinding, temBinding && b.DeTipo, bindingCobreTodas, c.Homonimos.Length > 0);
                // Targets and reason are cleared before the switch, so a second planning pass over
                // the same objects keeps no old values.
                c.Alvo0 = false;
                c.Alvo1 = false;
                c.Motivo = null;
                string rotulo = RotuloCampo(c);
                switch (c.Acao)
                {
                    case AcaoParametroProprio.JaVinculado:
                        c.Estado = EstadoParametroTag.Ok;
                        if (c.Homonimos.Length > 0)
                            res.Detalhes.Add("aviso: alem de " + rotulo + " ha homonimo(s) com outro GUID: " + c.Homonimos);
                        break;
                    case AcaoParametroProprio.CompletarCategorias:
                        // so o alvo onde falta
                        c.Alvo0 = r.DocTemAlvo0 && !b.CobreAlvo0;
                        c.Alvo1 = executaAlvo1 && !b.CobreAlvo1;
                        // This pure planner runs nothing, so the field stays Falhou with "nao
                        // executado", and EstaOk makes Resumir list it as a problem.
                        c.Estado = EstadoParametroTag.Falhou;
                        c.Motivo = "nao executado";
                        if (c.Homonimos.Length > 0)
                            res.Detalhes.Add("aviso: alem de " + rotulo + " ha homonimo(s) com outro GUID: " + c.Homonimos);
                        break;
                    case AcaoParametroProprio.Criar:
                        // For a new parameter, every active target is marked.
                        c.Alvo0 = r.DocTemAlvo0;
                        c.Alvo1 = executaAlvo1;
                        c.Estado = EstadoParametroTag.Falhou;
                        c.Motivo = "nao executado";
                        break;
                    case AcaoParametroProprio.ConflitoTipo:
                        c.Estado = EstadoParametroTag.ConflitoTipo;
                        c.Motivo = "existe como parametro de TIPO";
                        res.Detalhes.Add("CONFLITO: " + rotulo + " existe como parametro de TIPO - nao alterei; o campo "
                            + c.Campo + " fica sem o parametro de instancia");
                        break;
                    case AcaoParametroProprio.ConflitoHomonimo:
                        c.Estado = EstadoParametroTag.ConflitoHomonimo;
                        // The homonym list ends with "; ", which is trimmed for the short reason
                        // but kept in the detail line.
                        c.Motivo = "homonimo " + c.Homonimos.TrimEnd(' ', ';');
                        res.Detalhes.Add("CONFLITO: ja existe parametro chamado '" + c.Nome + "' com outro GUID ("
                            + c.Homonimos + "); o do RaltaTix e " + c.Guid + ". Nao criei homonimo");
                        break;
                    default: // SemCategoriaAlvo
                        c.Estado = EstadoParametroTag.Falhou;
                        // Passing true and NAlvos > 1 names every target the tag has, whether or
                        // not the document has it.
                        c.Motivo = "sem " + Alvos(r, true, r.NAlvos > 1) + " neste documento";
                        res.Detalhes.Add(rotulo + ": sem " + Alvos(r, true, r.NAlvos > 1) + " neste documento - parametro nao garantido");
                        break;
                }
            }

            // OS PARAMETROS COMPARTILHADOS que entram no vinculo, na ordem do retrato
            foreach (SharedDaTagLido s in entram)
            {
                // Every entering shared goes into the result in snapshot order, whatever its
                // action turns out to be.
                res.SharedDaTag.Add(s);
                // A shared whose GUID belongs to a RaltaTix field skips the per-family counts
                // below, because all of those stay zero.
                bool pedidoPeloUso = guidsDosCampos.Contains(s.Guid);

                BindingLidoTag b;
                bool temBinding = bindings.TryGetValue(s.Guid, out b);
                bool cobreAlvo0 = temBinding && b.CobreAlvo0;
                bool cobreAlvo1 = temBinding && b.CobreAlvo1;
                // A target is missing when it is active and the binding (if any) does not cover
                // it.
                bool faltaAlvo0 = r.DocTemAlvo0 && !cobreAlvo0;
                bool faltaAlvo1 = executaAlvo1 && !cobreAlvo1;
                // So as categorias onde falta o binding contam os tipos colocados
                int colocadosAlvo0 = 0, comGuidAlvo0 = 0, semInstanciaAlvo0 = 0;
                int colocadosAlvo1 = 0, comGuidAlvo1 = 0, semInstanciaAlvo1 = 0;
                string exemploAlvo0 = null, exemploAlvo1 = null;
                // The placed-type counts are copied only for a missing target of a non-field
                // shared. Otherwise they stay zero before reaching CategoriaJaTemPelaFamilia.
                if (!pedidoPeloUso && faltaAlvo0)
                {
                    colocadosAlvo0 = s.Colocados0; comGuidAlvo0 = s.ComGuid0; semInstanciaAlvo0 = s.SemInstanciaComGuid0; exemploAlvo0 = s.Exemplo0;
                }
                if (!pedidoPeloUso && faltaAlvo1)
                {
                    colocadosAlvo1 = s.Colocados1; comGuidAlvo1 = s.ComGuid1; semInstanciaAlvo1 = s.SemInstanciaComGuid1; exemploAlvo1 = s.Exemplo1;
                }
                bool jaNaFamiliaAlvo0 = NumeracaoPorPeca.CategoriaJaTemPelaFamilia(colocadosAlvo0, comGuidAlvo0, semInstanciaAlvo0);
                bool jaNaFamiliaAlvo1 = NumeracaoPorPeca.CategoriaJaTemPelaFamilia(colocadosAlvo1, comGuidAlvo1, semInstanciaAlvo1);
                // The guarded temBinding && b.DeTipo avoids reading a null binding when there is
                // none.
                s.Acao = NumeracaoPorPeca.DecidirVinculoShared(pedidoPeloUso, temBinding, temBinding && b.DeTipo,
                    cobreAlvo0, cobreAlvo1, r.DocTemAlvo0, executaAlvo1, jaNaFamiliaAlvo0, jaNaFamiliaAlvo1);

                // vinculaNoAlvo0 and vinculaNoAlvo1 are worked out for every shared, but they are
                // copied to Alvo0 and Alvo1 only for CompletarCategorias and Criar.
                bool vinculaNoAlvo0 = NumeracaoPorPeca.VincularNaCategoria(r.DocTemAlvo0, temBinding, cobreAlvo0, jaNaFamiliaAlvo0);
                bool vinculaNoAlvo1 = NumeracaoPorPeca.VincularNaCategoria(executaAlvo1, temBinding, cobreAlvo1, jaNaFamiliaAlvo1);
                // Target flags are cleared first, so actions that bind nothing leave both false.
                s.Alvo0 = false;
                s.Alvo1 = false;
                string rotuloS = RotuloShared(s);

                // Each action adds to one counter of the result. Actions not listed here add no
                // count and no detail.
                switch (s.Acao)
                {
                    case AcaoVinculoShared.JaVinculado:
                        res.SharedJaVinculados++;
                        break;
                    case AcaoVinculoShared.CompletarCategorias:
                        res.SharedParaCompletar++;
                        s.Alvo0 = vinculaNoAlvo0;
                        s.Alvo1 = vinculaNoAlvo1;
                        break;
                    case AcaoVinculoShared.Criar:
                        res.SharedParaCriar++;
                        s.Alvo0 = vinculaNoAlvo0;
                        s.Alvo1 = vinculaNoAlvo1;
                        break;
                    case AcaoVinculoShared.SemCategoriaAlvo:
                        res.SharedSemCategoriaAlvo++;
                        break;
                    case AcaoVinculoShared.ParametroDaPeca:
                        res.SharedProprios++;
                        break;
                    case AcaoVinculoShared.ConflitoTipo:
                        res.SharedConflitoTipo++;
                        res.Detalhes.Add(rotuloS + ": CONFLITO - ja existe no projeto como parametro de TIPO em "
                            + Alvos(r, r.DocTemAlvo0, executaAlvo1) + "; nao converti (pecas diferentes do mesmo tipo dividiriam o valor). "
                            + "A tag mostra o valor do tipo");
                        break;
                    case AcaoVinculoShared.ConflitoTipoSemCategoria:
                        res.SharedConflitoTipoSemCategoria++;
                        res.Detalhes.Add(rotuloS + ": CONFLITO - existe no projeto como parametro de TIPO, mas sem "
                            + Alvos(r, faltaAlvo0, faltaAlvo1) + "; nao converti nem estendi. Nessas categorias, tipos de peca colocados que "
                            + "tem o GUID pela propria familia: " + (comGuidAlvo0 + comGuidAlvo1) + " de "
                            + (colocadosAlvo0 + colocadosAlvo1) + " (nos outros a peca nao tem o parametro e a tag sai em branco)");
                        break;
                    case AcaoVinculoShared.JaNaFamiliaDaPeca:
                        res.SharedNaFamiliaDaPeca++;
                        // The example is taken from target 0 when it has one, otherwise from
                        // target 1.
                        res.Detalhes.Add(LinhaNaFamiliaDaPeca(rotuloS, temBinding, Alvos(r, faltaAlvo0, faltaAlvo1),
                            comGuidAlvo0 + comGuidAlvo1, colocadosAlvo0 + colocadosAlvo1,
                            semInstanciaAlvo0 + semInstanciaAlvo1, exemploAlvo0 ?? exemploAlvo1));
                        break;
                }

                // O PARCIAL e o POR CIMA so valem quando vai haver binding
                if (s.Acao == AcaoVinculoShared.CompletarCategorias || s.Acao == AcaoVinculoShared.Criar)
                {
                    // PARCIAL: o binding nao cobre todas as categorias-alvo onde falta o parametro
                    bool parcAlvo0 = faltaAlvo0 && !vinculaNoAlvo0;
                    // Example: target 0 is missing but vinculaNoAlvo0 is false, so target 0 stays
                    // without binding. Only its counts and example go into the PARCIAL line.
                    bool parcAlvo1 = faltaAlvo1 && !vinculaNoAlvo1;
                    if (parcAlvo0 || parcAlvo1)
                    {
                        res.SharedParcial++;
                        res.Detalhes.Add(LinhaNaFamiliaDaPeca(rotuloS, temBinding, Alvos(r, parcAlvo0, parcAlvo1),
                            (parcAlvo0 ? comGuidAlvo0 : 0) + (parcAlvo1 ? comGuidAlvo1 : 0),
                            (parcAlvo0 ? colocadosAlvo0 : 0) + (parcAlvo1 ? colocadosAlvo1 : 0),
                            (parcAlvo0 ? semInstanciaAlvo0 : 0) + (parcAlvo1 ? semInstanciaAlvo1 : 0),
                            parcAlvo0 ? exemploAlvo0 : exemploAlvo1));
                    }

                    // POR CIMA: o parametro de projeto e vinculado em categorias onde tipos ja tem o GUID pela propria familia
                    bool porCimaAlvo0 = vinculaNoAlvo0 && (comGuidAlvo0 > 0 || semInstanciaAlvo0 > 0);
                    // A target is bound "over" the family when it will get the binding and some
                    // types there already carry the GUID, placed or not.
                    bool porCimaAlvo1 = vinculaNoAlvo1 && (comGuidAlvo1 > 0 || semInstanciaAlvo1 > 0);
                    if (porCimaAlvo0 || porCimaAlvo1)
                    {
                        res.SharedPorCima++;
                        int comGuidPorCima = (porCimaAlvo0 ? comGuidAlvo0 : 0) + (porCimaAlvo1 ? comGuidAlvo1 : 0);
                        int colocadosPorCima = (porCimaAlvo0 ? colocadosAlvo0 : 0) + (porCimaAlvo1 ? colocadosAlvo1 : 0);
                        int semInstPorCima = (porCimaAlvo0 ? semInstanciaAlvo0 : 0) + (porCimaAlvo1 ? semInstanciaAlvo1 : 0);
                        string exemploPorCima = porCimaAlvo0 ? exemploAlvo0 : exemploAlvo1;
                        // With 5 placed types of which 2 have the GUID, the line reads "3 de 5 ...
                        // NAO tem" and "2 ja tem pela PROPRIA FAMILIA".
                        res.Detalhes.Add(rotuloS + ": " + (temBinding ? "completo" : "crio") + " o parametro de projeto em "
                            + Alvos(r, porCimaAlvo0, porCimaAlvo1) + " POR CIMA da familia - "
                            + (colocadosPorCima - comGuidPorCima) + " de " + colocadosPorCima
                            + " tipo(s) colocado(s) NAO tem este GUID (a tag sairia em branco neles); "
                            + comGuidPorCima + " ja tem pela PROPRIA FAMILIA"
                            + (semInstPorCima > 0 ? " (+" + semInstPorCima + " tipo(s) sem instancia)" : "")
                            + (exemploPorCima != null ? ", ex.: '" + exemploPorCima + "'" : ""));
                    }
                }
            }

            // SHAREDS NOVOS COM NOMES IGUAIS E GUIDs DIFERENTES - a peca acabaria com parametros de mesmo nome
            List<SharedDaTagLido> vaoCriar = new List<SharedDaTagLido>();
            // vaoCriar keeps the result order; the next two warnings look only at shareds that
            // will be created.
            foreach (SharedDaTagLido s in res.SharedDaTag)
            {
                if (s.Acao == AcaoVinculoShared.Criar) vaoCriar.Add(s);
            }
            List<string> jaAvisados = new List<string>();
            foreach (SharedDaTagLido s in vaoCriar)
            {
                // Names are grouped case-insensitively. A null name becomes "", so all unnamed
                // shareds fall into one group.
                string chave = (s.Nome ?? "").ToUpperInvariant();
                if (jaAvisados.Contains(chave)) continue;
                jaAvisados.Add(chave);
                List<string> guids = new List<string>();
                foreach (SharedDaTagLido outro in vaoCriar)
                {
                    // The inner pass also counts s itself, so a warning needs at least two. Three
                    // shareds named "X" give one warning with count 3, and the later two are
                    // skipped by jaAvisados.
                    if (string.Equals(outro.Nome ?? "", s.Nome ?? "", StringComparison.OrdinalIgnoreCase))
                        guids.Add(outro.Guid.ToString());
                }
                if (guids.Count >= 2)
                    res.Detalhes.Add("aviso: " + guids.Count + " shared chamados '" + s.Nome + "' com GUIDs diferentes ("
                        + string.Join("; ", guids.ToArray()) + ")" + " vao ser criados - a peca fica com " + guids.Count + " parametros de mesmo nome");
            }

            // HOMONIMO - o projeto ja tem um parametro chamado igual com outro GUID; o nosso e criado ao lado
            foreach (SharedDaTagLido s in vaoCriar)
            {
                List<string> outrosNaPeca = new List<string>();
                foreach (BindingLidoTag b in r.Bindings)
                {
                    // A binding without a GUID is passed with a null GUID and reported as "nao
                    // compartilhado".
                    if (b != null && NumeracaoPorPeca.HomonimoDeOutroParametro(s.Nome, s.Guid, b.Nome, b.TemGuid ? new Guid?(b.Guid) : null))
                        outrosNaPeca.Add((b.TemGuid ? "GUID " + b.Guid.ToString() : "nao compartilhado") + ", " + b.Descricao);
                }

                // Fields that this plan will create also count as homonyms of a shared about to be
                // created.
                foreach (CampoLidoTag c in res.Campos)
                {
                    if (c.Acao == AcaoParametroProprio.Criar
                        && NumeracaoPorPeca.HomonimoDeOutroParametro(s.Nome, s.Guid, c.Nome, new Guid?(c.Guid)))
                        outrosNaPeca.Add("GUID " + c.Guid.ToString() + ", campo RaltaTix criado nesta execucao");
                }

                if (outrosNaPeca.Count == 0) continue;
                res.SharedHomonimos++;
                // The count plus one is the total of same-named parameters, since ours is created
                // alongside the others.
                res.Detalhes.Add(RotuloShared(s) + ": aviso - o projeto JA tem "
                    + outrosNaPeca.Count + " parametro(s) chamado(s) '" + s.Nome + "' com outro GUID ("
                    + string.Join("; ", outrosNaPeca.ToArray()) + ") - nao mexi nele(s); o da tag e criado ao lado e a peca fica com "
                    + (outrosNaPeca.Count + 1) + " parametros de mesmo nome (a tag le o GUID " + s.Guid + ")");
            }

            return res;
        }

        /// <summary>A linha unica do resultado: o prefixo, as contagens, o tempo e ate
        /// MAX_PROBLEMAS_NA_LINHA problemas</summary>
        public static string Resumir(ResultadoGarantirParametrosTag res, string prefixo)
        {
            StringBuilder sb = new StringBuilder();
            // A null prefix falls back to the Conexao prefix.
            sb.Append(prefixo ?? "[PARAM-TAG]").Append(" antes da tag: ");
            // A null result still gives a line: the prefix plus "sem resultado".
            if (res == null) return sb.Append("sem resultado").ToString();

            sb.Append(res.Campos.Count).Append(" campo(s) RaltaTix");
            if (res.Campos.Count > 0)
            {
                sb.Append(" (");
                for (int i = 0; i < res.Campos.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(res.Campos[i].Campo).Append('=').Append(res.Campos[i].Estado);
                    // An asterisk marks a field that is in the list only because the tag reads it.
                    if (!res.Campos[i].Pedido && res.Campos[i].LidoPelaTag) sb.Append("*");
                }
                sb.Append(")");
            }
            sb.Append(" | familia(s) de tag: ").Append(res.FamiliasDeTag);
            if (res.FamiliasNaoLidas > 0) sb.Append(" (").Append(res.FamiliasNaoLidas).Append(" NAO lida(s))");
            // Planejar does not set SharedCompletados, SharedCriados, SharedFalhas or the
            // transaction and time figures; this line prints whatever the result holds.
            sb.Append(", ").Append(res.SharedLidos).Append(" shared lido(s) = ")
              .Append(res.SharedJaVinculados).Append(" ja vinculado(s), ")
              .Append(res.SharedCompletados).Append(" completado(s), ")
              .Append(res.SharedCriados).Append(" criado(s), ")
              .Append(res.SharedNaFamiliaDaPeca).Append(" ja na familia da peca (nao mexi), ")
              .Append(res.SharedParcial).Append(" vinculado(s) so em parte das categorias, ")
              .Append(res.SharedPorCima).Append(" POR CIMA de tipo(s) que ja tem pela familia, ")
              .Append(res.SharedConflitoTipo).Append(" conflito(s) de TIPO, ")
              .Append(res.SharedConflitoTipoSemCategoria).Append(" de TIPO sem categoria-alvo, ")
              .Append(res.SharedFalhas).Append(" falha(s), ")
              .Append(res.SharedHomonimos).Append(" com homonimo de outro GUID, ")
              .Append(res.SharedProprios).Append(" campo(s) RaltaTix, ")
              .Append(res.SharedIgnorados).Append(" ignorado(s) (parametro da propria familia de tag)");
            if (res.SharedSemCategoriaAlvo > 0) sb.Append(", ").Append(res.SharedSemCategoriaAlvo).Append(" sem categoria-alvo no documento");
            // The reread count is shown only when SharedFeitos is above zero.
            if (res.SharedFeitos > 0) sb.Append("; relidos depois do Commit: ").Append(res.SharedRelidos).Append(" de ").Append(res.SharedFeitos);
            sb.Append(" | ").Append(res.Transacoes).Append(" transacao(oes), ")
              .Append(res.TransacoesDesfeitas).Append(" desfeita(s)");
            sb.Append(" | ").Append(res.Ms).Append(" ms");

            // Os campos que nao estao OK
            List<string> problemas = new List<string>();
            // Field problems come first and shared problems after them, which sets which ones fit
            // under the cap.
            foreach (CampoLidoTag c in res.Campos)
            {
                if (!EstaOk(c.Estado))
                    problemas.Add(c.Campo + " " + c.Estado + (string.IsNullOrEmpty(c.Motivo) ? "" : " (" + c.Motivo + ")"));
            }

            // Os shared a completar ou criar que trazem motivo
            foreach (SharedDaTagLido s in res.SharedDaTag)
            {
                // Only shareds meant to be created or completed are listed, and only when a reason
                // was recorded; Planejar itself sets no shared Motivo.
                if (s.Acao == AcaoVinculoShared.CompletarCategorias || s.Acao == AcaoVinculoShared.Criar)
                {
                    if (!string.IsNullOrEmpty(s.Motivo)) problemas.Add("'" + s.Nome + "' " + s.Motivo);
                }
            }

            if (problemas.Count > 0)
            {
                sb.Append(" | problemas: ");
                // With 6 problems, the first 4 are written and then "; +2 (Detalhes)".
                int n = Math.Min(problemas.Count, MAX_PROBLEMAS_NA_LINHA);
                for (int i = 0; i < n; i++)
                {
                    if (i > 0) sb.Append("; ");
                    sb.Append(problemas[i]);
                }
                if (problemas.Count > n) sb.Append("; +").Append(problemas.Count - n).Append(" (Detalhes)");
            }
            // The error goes last, after the counts and the problems.
            if (!string.IsNullOrEmpty(res.Erro)) sb.Append(" | ERRO: ").Append(res.Erro);
            return sb.ToString();
        }

        /// <summary>Os GUIDs dos parametros chamados igual ao nosso com outro GUID, separados por "; "</summary>
        public static string HomonimosDoNosso(string nome, Guid guid, RetratoParametrosTag r)
        {
            StringBuilder sb = new StringBuilder();
            List<string> guids = new List<string>();
            // Without a snapshot there are no homonyms, and the empty string means "none" to
            // Planejar.
            if (r == null) return "";

            // Parametros de projeto vinculados com outro GUID
            foreach (BindingLidoTag b in r.Bindings)
            {
                if (b == null) continue;
                // Several bindings without a GUID share one label, so the dedup below reports them
                // once.
                if (!NumeracaoPorPeca.HomonimoDeOutroParametro(nome, guid, b.Nome, b.TemGuid ? new Guid?(b.Guid) : null)) continue;
                string rotulo = b.TemGuid ? b.Guid.ToString() : "parametro de projeto sem GUID";
                if (guids.Contains(rotulo)) continue;
                guids.Add(rotulo);
                sb.Append(rotulo).Append("; ");
            }

            // Shared parameters do documento com outro GUID, sem binding
            foreach (SharedDoDocumentoTag s in r.SharedDoDocumento)
            {
                // Our own GUID is skipped here, so only shareds with another GUID remain.
                if (s == null || s.Guid == guid) continue;
                if (!NumeracaoPorPeca.HomonimoDeOutroParametro(nome, guid, s.Nome, new Guid?(s.Guid))) continue;
                string rotulo = s.Guid.ToString();
                if (guids.Contains(rotulo)) continue;
                guids.Add(rotulo);
                // Each entry ends with "; ", including the last; Planejar trims that for the field
                // reason.
                sb.Append(rotulo).Append(" (sem binding); ");
            }

            return sb.ToString();
        }

        /// <summary>As categorias-alvo do documento que os booleanos marcam - o texto do relatorio</summary>
        public static string Alvos(RetratoParametrosTag r, bool alvo0, bool alvo1)
        {
            if (r == null) return "nenhuma categoria-alvo";
            // The second target is named only when the tag has two; a one-target tag ignores
            // alvo1.
            bool usaAlvo1 = alvo1 && r.NAlvos > 1;
            // Empty category names fall back to generic numbered labels.
            string nome0 = string.IsNullOrEmpty(r.NomeAlvo0) ? "categoria-alvo 1" : r.NomeAlvo0;
            string nome1 = string.IsNullOrEmpty(r.NomeAlvo1) ? "categoria-alvo 2" : r.NomeAlvo1;
            // With both flags and names "A" and "B", the result is "A e B"; with neither flag it
            // is "nenhuma categoria-alvo".
            if (alvo0 && usaAlvo1) return nome0 + " e " + nome1;
            if (alvo0) return nome0;
            if (usaAlvo1) return nome1;
            return "nenhuma categoria-alvo";
        }

        /// <summary>"'Nome' (GUID, campo ENUM)"</summary>
        public static string RotuloCampo(CampoLidoTag c)
        {
            if (c == null) return "?";
            // A null field gives "?", so the report lines never fail on it.
            return "'" + c.Nome + "' (GUID " + c.Guid + ", campo " + c.Campo + ")";
        }

        /// <summary>"'Nome' (GUID, familia de tag 'F')"</summary>
        public static string RotuloShared(SharedDaTagLido s)
        {
            if (s == null) return "?";
            return "'" + s.Nome + "' (GUID " + s.Guid + ", familia de tag '" + s.Familia + "')";
        }

        /// <summary>A linha "nao mexi": a peca ja leva o GUID na propria familia em TANTOS de TANTOS
        /// tipos colocados</summary>
        public static string LinhaNaFamiliaDaPeca(string rotulo, bool tem, string categorias, int tiposComG,
            int tiposColocados, int naoColocadosComG, string exemplo)
        {
            // With 2 types holding the GUID out of 5 placed, the line says "em 2 de 5" and ends
            // with "nos 3 tipo(s) colocado(s) sem ele". The "tem" flag chooses between "completei"
            // and "criei".
            return rotulo + ": NAO " + (tem ? "completei" : "criei") + " o parametro de projeto em " + categorias
                + " - a peca ja tem este GUID pela PROPRIA FAMILIA em " + tiposComG + " de " + tiposColocados + " tipo(s) colocado(s)"
                + (naoColocadosComG > 0 ? " (+" + naoColocadosComG + " tipo(s) sem instancia)" : "")
                + (exemplo != null ? ", ex.: '" + exemplo + "'" : "")
                + "; nos " + (tiposColocados - tiposComG) + " tipo(s) colocado(s) sem ele a tag sai em branco";
        }
    }
}
