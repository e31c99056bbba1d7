/*
 * Loads the tag family used for connection detailing and prepares the command's per-run state.
 * CarregarFamiliaTag resets its fields and gathers candidate FamilySymbols. With batch measurement
 * on, it reuses a stored list; otherwise it collects symbols whose family passes the multicategory
 * filter, falling back to every tag-category symbol. It groups them by family name and lets
 * TagConexaoPadrao.EscolherFamiliaDaTag pick one. The chosen family then fills the name cache and
 * default symbol. Shared parameters of eligible families are read through
 * LerFamiliaTagConexaoDoLote, which memoises reads per batch in a lock-guarded dictionary.
 * FamiliasNecessariasDaColeta builds the deduplicated name list used by both the symbol filter and
 * the parameter collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Artemis.Shared;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Returns false when no symbols exist, when the mode is ConfiguradaAusente (which also
        /// sets the abort flag and warns), or for any other unhandled mode; returns true only after
        /// every follow-up resolution step has run.
        /// </summary>
        private bool CarregarFamiliaTag()
        {
            // Every field is reset first so a false return leaves nothing from a previous call;
            // the symbol cache ignores case, so "Tipo A" and "tipo a" share one entry.
            _cacheSyms = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
            _tagSymbolPadrao = null;
            _tagSymbol = null;
            _abortouPorFamiliaConfiguradaAusente = false;
            _simbolosDaFamiliaEscolhida = new List<FamilySymbol>();
            _nomeFamiliaEscolhida = null;
            _escolhidaTemGuidDaPeca = false;

            string chaveLote = null;
            // The batch key holds both path and title, so unsaved documents with an empty path are
            // still told apart by title.
            if (Artemis.BackEnd.Detalhamento.MedidasDoLote.Ligado)
                chaveLote = "conexao-syms|" + _doc.PathName + "|" + _doc.Title;

            List<FamilySymbol> simbolos = null;
            object emCache;
            if (chaveLote != null && Artemis.BackEnd.Detalhamento.MedidasDoLote.TentarObj(chaveLote, out emCache))
            {
                // The cached list is copied so work here cannot alter the stored one; a cached
                // object that is not a list leaves simbolos null and forces a fresh collection.
                List<FamilySymbol> doLote = emCache as List<FamilySymbol>;
                if (doLote != null)
                    simbolos = new List<FamilySymbol>(doLote);
            }
            if (simbolos == null)
            {
                string[] pedidasMulti = _PedidasMulticategoriaConexao();
                simbolos = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .Where(fs => fs.Family != null && fs.Family.FamilyCategory != null
                        && _FamiliaEntraNoMotorConexao(fs.Family, pedidasMulti))
                    .ToList();
                // Empty results are not stored, so a document without candidates is collected
                // again on the next call.
                if (chaveLote != null && simbolos.Count > 0)
                    Artemis.BackEnd.Detalhamento.MedidasDoLote.GuardarObj(chaveLote, new List<FamilySymbol>(simbolos));
            }

            // Fallback when the multicategory filter finds nothing: any symbol of the tag category
            // is accepted, with no name filtering.
            if (simbolos.Count == 0)
            {
                simbolos = new FilteredElementCollector(_doc)
                    .OfCategory(CAT_TAG)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .ToList();
            }
            if (simbolos.Count == 0)
                return false;

            // Grouping ignores case, so families "X" and "x" merge into one entry; nomesFamilias
            // keeps first-appearance order, which is the order indice refers to.
            Dictionary<string, List<FamilySymbol>> porFamilia = simbolos
                .GroupBy(fs => fs.Family.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            List<FamilySymbol> escolhidos = null;
            List<string> nomesFamilias = porFamilia.Keys.ToList();
            int indice;
            Artemis.Shared.EscolhaFamiliaTagConexao modo =
                Artemis.Shared.TagConexaoPadrao.EscolherFamiliaDaTag(nomesFamilias, _cfgFamilia, out indice);
            // indice is bounds-checked here only for the log text; the branches below index
            // nomesFamilias directly, so EscolherFamiliaDaTag must return a valid index for those
            // modes.
            string linha = LinhaEscolhaFamiliaConexao(modo, _cfgFamilia,
                indice >= 0 && indice < nomesFamilias.Count ? nomesFamilias[indice] : null,
                indice, nomesFamilias.Count);

            if (modo == Artemis.Shared.EscolhaFamiliaTagConexao.Configurada)
            {
                escolhidos = porFamilia[nomesFamilias[indice]];
                // For Configurada the line is null unless the stored preference was migrated, so a
                // normal configured pick logs nothing.
                if (linha != null)
                {
                    // Logging failures are swallowed so they cannot stop the tag from loading.
                    try { Artemis.BackEnd.Detalhamento.BatchLog.Log(linha); } catch { }
                }
            }
            else if (modo == Artemis.Shared.EscolhaFamiliaTagConexao.ConfiguradaAusente)
            {
                Artemis.BackEnd.Detalhamento.EscolhaConfigurada.LogarAusencia(_cfgFamilia, "família de tag de conexão", "neste projeto");
                // The flag lets callers tell this abort apart from the plain false returned when
                // no symbols exist.
                _abortouPorFamiliaConfiguradaAusente = true;
                AvisarNaTelaOuNoLog("Família de tag de conexão não encontrada",
                    Artemis.BackEnd.Detalhamento.EscolhaConfigurada.MensagemAusente(_cfgFamilia, "família de tag de conexão", "neste projeto"));
                return false;
            }
            else if (modo == Artemis.Shared.EscolhaFamiliaTagConexao.SemConfigLidaComoPadrao
                || modo == Artemis.Shared.EscolhaFamiliaTagConexao.SemConfigSemAmbas)
            {
                string adotada = nomesFamilias[indice];
                escolhidos = porFamilia[adotada];
                // The adoption notice is skipped for a migrated old preference, since the
                // [escolha] line already covers that case.
                if (!Artemis.Shared.TagConexaoPadrao.PreferenciaMigradaDaAntiga(_cfgFamilia))
                    Artemis.BackEnd.Detalhamento.EscolhaConfigurada.LogarAdocaoSemConfiguracao("família de tag de conexão", adotada);
                try { Artemis.BackEnd.Detalhamento.BatchLog.Log(linha); } catch { }
            }
            else
            {
                return false;
            }

            // When two symbols share a name, the first in the family's list wins and later ones
            // are ignored.
            foreach (FamilySymbol simbolo in escolhidos)
            {
                string nome = simbolo.Name;
                if (!_cacheSyms.ContainsKey(nome))
                    _cacheSyms[nome] = simbolo;
            }
            // The first symbol of the chosen family becomes both default and current tag; groups
            // built by GroupBy are never empty, so First cannot throw here.
            _tagSymbolPadrao = escolhidos.First();
            _tagSymbol = _tagSymbolPadrao;
            _simbolosDaFamiliaEscolhida = new List<FamilySymbol>(escolhidos);
            _nomeFamiliaEscolhida = escolhidos[0].Family != null ? escolhidos[0].Family.Name : null;
            // The whole porFamilia map is passed on, not just the chosen family, so
            // condition-specific families can resolve to their own symbols.
            ResolverSimbolosDasCondicoesConexao(porFamilia);
            ColetarSharedParamsTag(porFamilia, escolhidos[0].Family != null ? escolhidos[0].Family.Name : null);
            Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
            ReconhecerFamiliaPadraoPeloGuid(escolhidos);
            GarantirBindingsNoFitting();
            GarantirParametroDaPeca();
            return true;
        }

        /// <summary>
        /// Builds the "[escolha]" log line for a mode, or null when there is nothing to log.
        /// Example: no config, SemConfigLidaComoPadrao, indice 2 and 5 families gives "posicao 3 de
        /// 5 familia(s)..." because the position is shown one-based.
        /// </summary>
        internal static string LinhaEscolhaFamiliaConexao(
            Artemis.Shared.EscolhaFamiliaTagConexao modo, string cfgFamilia,
            string adotada, int indice, int familiasNoDocumento)
        {
            // O '[escolha]' deve DIZER que o selfam_conexao gravado é
            // a tag ANTIGA (retirada pela D-018) e que o caminho tomado é o 'lida como a padrão'
            // por migração na LEITURA — ao usuário e ao /conferir (REGRAS §I: medir, não inferir).
            bool veioDaAntiga = Artemis.Shared.TagConexaoPadrao.PreferenciaMigradaDaAntiga(cfgFamilia);
            string padrao = "RaltaTix - Tag Conexão";
            // A null config becomes "" so the quoted value never prints as missing text.
            string atualizada = (cfgFamilia ?? "").Trim();
            switch(modo)
            {
                case Artemis.Shared.EscolhaFamiliaTagConexao.Configurada:
                    return veioDaAntiga
                        ? "  [escolha] selfam_conexao = '" + atualizada + "' (a antiga, retirada pela D-018; T02): a padrao '" + padrao + "' NAO esta neste projeto - usada a antiga que o usuario gravou ('" + (adotada ?? "?") + "'), sem o modal de 'configurada e ausente'"
                        : null;
                case Artemis.Shared.EscolhaFamiliaTagConexao.SemConfigLidaComoPadrao:
                    return (veioDaAntiga
                        ? "  [escolha] selfam_conexao = '" + atualizada + "' (a antiga, retirada pela D-018) lida como a padrao '" + padrao + "' (T02: migracao na LEITURA, o cfg so muda no Salvar da tela) - posicao "
                        : "  [escolha] sem selfam_conexao: a padrao RaltaTix, posicao ")
                        + (indice + 1) + " de " + familiasNoDocumento + " familia(s) de tag de conexao do documento";
                case Artemis.Shared.EscolhaFamiliaTagConexao.SemConfigSemAmbas:
                    return veioDaAntiga
                        ? "  [escolha] selfam_conexao = '" + atualizada + "' (a antiga, D-018) lida como a padrao '" + padrao + "' (T02), mas NEM a padrao NEM a antiga estao neste projeto - adotada a 1a de " + familiasNoDocumento + ": '" + (adotada ?? "?") + "' (pode ser de terceiros: decisao de produto em aberto, rev L1 achado 6)"
                        : "  [escolha] sem selfam_conexao: a padrao '" + padrao + "' NAO esta neste projeto - adotada a 1a de " + familiasNoDocumento;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Any exception while gathering names yields an empty array, so the family filter still
        /// runs, only with no requested names.
        /// </summary>
        private string[] _PedidasMulticategoriaConexao()
        {
            try
            {
                return FamiliasNecessariasDaColeta(_cfgFamilia,
                    (_familiaOverridePorChave == null ? Enumerable.Empty<string>()
                        : _familiaOverridePorChave.Values)
                    .Concat(FamiliasDasCondicoesConexao()));
            }
            catch { return new string[0]; }
        }

        /// <summary>
        /// A family with no category is rejected before EntraNoMotor is asked; the allowed category
        /// list holds only CAT_TAG, and the requested names are passed through for it to match.
        /// </summary>
        private static bool _FamiliaEntraNoMotorConexao(Autodesk.Revit.DB.Family fam, string[] pedidas)
        {
            if(fam == null || fam.FamilyCategory == null) return false;
            return Artemis.Shared.TagMulticategoria.EntraNoMotor(
                fam.FamilyCategory.Id.ValorId(),
                new List<long>{ (long)CAT_TAG },
                fam.Name, pedidas);
        }

        /// <summary>
        /// Keeps order: the effective configured family, then the raw name when migrated from the
        /// old one, then overrides in enumeration order. Null or empty names are dropped and
        /// duplicates ignore case. Example: cfg "A" with FamiliaEfetiva returning "A", not
        /// migrated, and overrides ["a", "B", ""] gives ["A", "B"].
        /// </summary>
        internal static string[] FamiliasNecessariasDaColeta(string cfgFamilia, IEnumerable<string> overrides)
        {
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var lista = new List<string>();
            Action<string> incluir = s =>
            {
                if (string.IsNullOrEmpty(s)) return;
                if (vistos.Add(s)) lista.Add(s);
            };
            if (!string.IsNullOrEmpty(cfgFamilia))
            {
                incluir(Artemis.Shared.TagConexaoPadrao.FamiliaEfetiva(cfgFamilia));
                // The trimmed raw name is requested in addition to its effective one, so the old
                // family can still be collected.
                if (Artemis.Shared.TagConexaoPadrao.PreferenciaMigradaDaAntiga(cfgFamilia))
                    incluir(cfgFamilia.Trim());
            }
            if (overrides != null)
            {
                foreach (string nome in overrides)
                    incluir(nome);
            }
            return lista.ToArray();
        }

        /// <summary>
        /// Both shared-parameter lists are cleared and refilled on each call. The two GUID sets
        /// keep each parameter at most once per list across all families, and the first family read
        /// wins.
        /// </summary>
        private void ColetarSharedParamsTag(Dictionary<string, List<FamilySymbol>> porFamilia, string nomeFamiliaEscolhida)
        {
            _paramsSharedDaTag.Clear();
            _sharedParaVincular.Clear();
            var guidsTexto = new HashSet<Guid>();
            var guidsVinculo = new HashSet<Guid>();
            string[] pedidas = FamiliasNecessariasDaColeta(_cfgFamilia,
                (_familiaOverridePorChave == null ? Enumerable.Empty<string>()
                    : _familiaOverridePorChave.Values)
                .Concat(FamiliasDasCondicoesConexao()));
            // Names of families carrying the part GUID, handed to MarcarCondicoesConexaoSemX once
            // every family has been read.
            var familiasComGuidDaPeca = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (Family fam in new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>().ToList())
            {
                // A family is skipped unless it is requested for collection, has a category, and
                // passes the same multicategory filter used for symbols.
                if (!Artemis.Shared.NumeracaoPorPeca.FamiliaEntraNaColeta(fam.Name, pedidas, nomeFamiliaEscolhida)
                    || fam.FamilyCategory == null
                    || !_FamiliaEntraNoMotorConexao(fam, _PedidasMulticategoriaConexao()))
                    continue;

                FamiliaTagLidaConexao lida = LerFamiliaTagConexaoDoLote(fam);
                // A null read means the reader already logged why, so the family is passed over.
                if (lida == null) continue;

                HashSet<Guid> guidsDaFamilia = lida.Guids;
                bool lancaTag = Artemis.Shared.NumeracaoPorPeca.FamiliaLancaTag(fam.Name, nomeFamiliaEscolhida);
                // Families of connection conditions count as command families even when they do
                // not place the tag.
                bool familiaDoComando = lancaTag || EhFamiliaDeCondicaoConexao(fam.Name);

                foreach (SpeLidoConexao spe in lida.Spes)
                {
                    // A failure on one entry drops only that entry; the remaining entries and
                    // families are still processed.
                    try
                    {
                        // This GUID check runs before the TemDef test, so a part GUID without a
                        // definition still flags the chosen family and is recorded.
                        if (lancaTag && spe.Guid == Artemis.Shared.ConexaoTagParametro.GUID)
                            _escolhidaTemGuidDaPeca = true;
                        if (spe.Guid == Artemis.Shared.ConexaoTagParametro.GUID)
                            familiasComGuidDaPeca.Add(fam.Name);
                        if (!spe.TemDef) continue;

                        string nome = spe.Nome ?? "";
                        if (string.IsNullOrWhiteSpace(nome)) continue;

                        ForgeTypeId spec = spe.Spec;
                        // Only text-spec parameters whose lowercased name contains no excluded
                        // fragment become text parameters.
                        bool ehTexto = spec != null && spec == SpecTypeId.String.Text
                            && !_NomeContemExcluido(nome.ToLowerInvariant());
                        if (ehTexto && !guidsTexto.Contains(spe.Guid))
                        {
                            guidsTexto.Add(spe.Guid);
                            _paramsSharedDaTag.Add((spe.Guid, nome));
                        }
                        // guidsVinculo.Add runs only when SharedEntraNoVinculo agrees, so a GUID
                        // rejected for one family can still be added from a later one.
                        if (Artemis.Shared.NumeracaoPorPeca.SharedEntraNoVinculo(ehTexto, guidsDaFamilia.Contains(spe.Guid), familiaDoComando)
                            && guidsVinculo.Add(spe.Guid))
                        {
                            _sharedParaVincular.Add((spe.Guid, nome, spec, fam.Name));
                        }
                    }
                    catch { }
                }
            }
            MarcarCondicoesConexaoSemX(familiasComGuidDaPeca);
        }

        /// <summary>
        /// The key joins batch id, document path (or title), family id and VersionGuid, so a family
        /// reloaded with a new version is read again within the same batch.
        /// </summary>
        private FamiliaTagLidaConexao LerFamiliaTagConexaoDoLote(Family fam)
        {
            string versao = "";
            // If VersionGuid cannot be read, the key simply ends with an empty version.
            try { versao = fam.VersionGuid.ToString(); } catch { }
            string chave = Artemis.BackEnd.Detalhamento.EtapasEmVoo.LoteId.ToString() + "|"
                + (_doc.PathName ?? _doc.Title) + "|"
                + fam.Id.ValorId().ToString() + "|"
                + versao;

            // Entries from other batches are purged before the lookup, under the same lock, so the
            // dictionary only ever holds the current batch.
            lock (_familiasTagDoLote)
            {
                string prefixoLote = Artemis.BackEnd.Detalhamento.EtapasEmVoo.LoteId.ToString() + "|";
                // Keys are gathered first because removing while enumerating the dictionary's Keys
                // would throw.
                var deOutrosLotes = new List<string>();
                foreach (string k in _familiasTagDoLote.Keys)
                {
                    if (!k.StartsWith(prefixoLote, StringComparison.Ordinal))
                        deOutrosLotes.Add(k);
                }
                foreach (string k in deOutrosLotes)
                    _familiasTagDoLote.Remove(k);
                FamiliaTagLidaConexao jaLida;
                if (_familiasTagDoLote.TryGetValue(chave, out jaLida))
                    return jaLida;
            }

            // The read happens outside the lock, so two callers may read the same family; the
            // later store overwrites the earlier one.
            Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
            bool daCache;
            string motivo;
            Artemis.Shared.LeituraDeFamiliaTag leitura = Artemis.Shared.FamiliaTagCache.Obter(_doc, fam, out daCache, out motivo);
            if (leitura == null)
            {
                _LogNumera("  [PARAM-TAG-TERC] familia de tag '" + fam.Name + "': " + motivo + " - shared dela NAO conferidos");
                return null;
            }

            var lida = new FamiliaTagLidaConexao();
            // Guids collects the GUID of every shared parameter present in the family, later used
            // to test whether a shared entry is actually in the family.
            foreach (Artemis.Shared.ParametroLidoDaFamilia p in leitura.Parametros)
            {
                if (p.Shared)
                    lida.Guids.Add(p.Guid);
            }
            foreach (Artemis.Shared.SharedLidoDaFamilia s in leitura.Shared)
            {
                // A null spec id stays null, which the text test in ColetarSharedParamsTag treats
                // as not text.
                lida.Spes.Add(new SpeLidoConexao
                {
                    Guid = s.Guid,
                    TemDef = s.TemDef,
                    Nome = s.Nome,
                    Spec = s.SpecTypeId != null ? new ForgeTypeId(s.SpecTypeId) : null
                });
            }

            lock (_familiasTagDoLote)
            {
                _familiasTagDoLote[chave] = lida;
            }
            return lida;
        }

        /// <summary>
        /// A case-sensitive substring test; callers pass the name already lowercased, so only
        /// lowercase PARAM_NOME_EXCLUIR entries can match.
        /// </summary>
        private static bool _NomeContemExcluido(string nomeLower)
        {
            foreach (string trecho in PARAM_NOME_EXCLUIR)
            {
                if (nomeLower.Contains(trecho))
                    return true;
            }
            return false;
        }
    }
}
