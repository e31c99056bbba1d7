/*
 * Finds project columns that lie outside the view (the "fecho") so that column naming can plan
 * with them, reusing per-batch cached data when the batch measures are on. Every pipe id forms a
 * state string, and the light list of vertical pipes is reused only while that state matches.
 * Candidates come from FechoColuna and become project items, with the heavy per-pipe data memoized
 * on the cached list. The fecho is switched off for the rest of the batch on ceiling overflow, on
 * an exception, when phase differentiation is on, or when a column rule reads a custom parameter.
 * The rest covers tag arrowheads, a name-plan audit, and the TENTATIVAS effect for column tags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Artemis.BackEnd.Detalhamento;
namespace DetalharColunas
{
    public partial class Detalhamento : global::Autodesk.Revit.UI.IExternalCommand
    {
        // Garante a ponta de seta nas familias de tag de coluna usadas no lote
        // (symbols do cache e os das regras de coluna).
        private void GarantirPontaDeSetaDaTagColuna()
        {
            try
            {
                var syms = new List<FamilySymbol>();
                var vistos = new HashSet<long>();
                // The set keyed by id value means a symbol found in both the cache and the rule
                // map is passed only once; null or invalid symbols are skipped, and an error on
                // one symbol is swallowed without stopping the others.
                Action<FamilySymbol> add = s =>
                {
                    try
                    {
                        if (s == null || !s.IsValidObject) return;
                        if (vistos.Add(global::Autodesk.Revit.DB.ElementIdCompat.ValorId(s.Id))) syms.Add(s);
                    }
                    catch { }
                };
                foreach (var kv in _cacheSyms) add(kv.Value);
                // The rule map may be null and is then skipped, while _cacheSyms is iterated with
                // no null check.
                if (_symPorRegraColuna != null) foreach (var kv in _symPorRegraColuna) add(kv.Value);
                Artemis.BackEnd.Detalhamento.PontaDeSetaTagPecaAcessorio.GarantirColuna(_doc, syms, _guidsPorFamiliaTag,
                    s => Artemis.BackEnd.Detalhamento.BatchLog.Log("  [SETA] [05.1] " + s));
            }
            catch (Exception ex)
            {
                // Any failure, including one inside GarantirColuna, is only logged, so the batch
                // goes on without the arrowhead step.
                try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [SETA] [05.1] nao rodou: " + ex.GetType().Name + ": " + ex.Message); } catch { }
            }
        }

        // Chave do cache por lote (prefixo + caminho + titulo do documento). NULO quando as medidas do lote estao desligadas.
        private string ChaveDoLoteEt05(string prefixo)
        {
            // Different prefixes keep the light list and the off flag under separate keys for the
            // same document; if reading Ligado throws, the method also returns null.
            try { if (Artemis.BackEnd.Detalhamento.MedidasDoLote.Ligado) return prefixo + "|" + _doc.PathName + "|" + _doc.Title; } catch { }
            return null;
        }

        // Estado do mundo para o cache do fecho: ids de todos os tubos do documento.
        private string EstadoDosTubos(out int quantos)
        {
            // Ids of every pipe instance are gathered, vertical or not; quantos hands the count
            // back for the summary.
            var ids = new List<long>();
            foreach (var el in new FilteredElementCollector(_doc)
                .OfCategory(global::Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves)
                .WhereElementIsNotElementType().ToElementIds())
                ids.Add(global::Autodesk.Revit.DB.ElementIdCompat.ValorId(el));
            quantos = ids.Count;
            return Artemis.BackEnd.Detalhamento.FechoColuna.EstadoDeIds(ids);
        }

        // Leve dos tubos verticais do projeto: do cache do lote quando o estado bate.
        private ColunasLeves LeveDoProjeto(string chave, string estado, out bool doCache)
        {
            doCache = false;
            object cached;
            // A null key (measures off) skips the cache, so every call rescans.
            if (chave != null && Artemis.BackEnd.Detalhamento.MedidasDoLote.TentarObj(chave, out cached))
            {
                var c = cached as ColunasLeves;
                // A hit needs both the right type and an equal state string; anything else falls
                // through to a fresh scan that overwrites the entry.
                if (c != null && c.Estado == estado) { doCache = true; return c; }
            }
            var res = new ColunasLeves { Estado = estado };
            foreach (var pe in new FilteredElementCollector(_doc)
                .OfCategory(global::Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves)
                .WhereElementIsNotElementType())
            {
                // Counts every enumerated pipe, including the ones later skipped as non-vertical,
                // curveless or failing.
                res.TubosEnumerados++;
                try
                {
                    if (!TuboEhVertical(pe)) continue;
                    var lc = pe.Location as global::Autodesk.Revit.DB.LocationCurve;
                    var crv = lc?.Curve;
                    if (crv == null) continue;
                    var p0 = crv.GetEndPoint(0);
                    var p1 = crv.GetEndPoint(1);
                    // X and Y are the curve midpoint, and the Z range is ordered whatever the
                    // curve direction: end points at z 10 and z 0 give ZBase 0 and ZTopo 10. The
                    // radius is read in mm and converted to feet.
                    res.Leves.Add(new Artemis.BackEnd.Detalhamento.TuboLeve
                    {
                        Id = global::Autodesk.Revit.DB.ElementIdCompat.ValorId(pe.Id),
                        X = (p0.X + p1.X) / 2.0,
                        Y = (p0.Y + p1.Y) / 2.0,
                        ZBase = System.Math.Min(p0.Z, p1.Z),
                        ZTopo = System.Math.Max(p0.Z, p1.Z),
                        RaioFt = M2Ft(GetRaioMm(pe)),
                    });
                    // Els[i] must stay the element of Leves[i]; ItensForaPeloFecho reads both
                    // lists by the same index, and Pesados is keyed by that index.
                    res.Els.Add(pe); // paralelo ao Leves, indice a indice
                }
                catch { }
            }
            // The stored object also carries the Pesados memo, so later calls in the batch with
            // the same state reuse the heavy data already read.
            if (chave != null) Artemis.BackEnd.Detalhamento.MedidasDoLote.GuardarObj(chave, res);
            return res;
        }

        // Fecho restrito ao extremo do nome: itens FORA da vista. NULO = estourou o teto.
        private List<Artemis.BackEnd.Detalhamento.ItemColunaProjeto> ItensForaPeloFecho(
            Dictionary<long, TuboEntry> daVista,
            List<Artemis.BackEnd.Detalhamento.ItemColunaProjeto> itensDaVista,
            Dictionary<long, Autodesk.Revit.DB.Element> elPorId,
            Dictionary<string, Func<string, bool>> testePorSigla,
            int tetoPct, bool injetarFalha, CronoTrechos tempo, out ResumoFechoEt05 r)
        {
            // The summary is created before any work so that the overflow path can still report
            // its counters.
            r = new ResumoFechoEt05 { Teto = tetoPct };
            // Entra switches the timed section; the numbers match those read back in the shadow
            // log: 10 state, 11 light list, 3 names, 12 fecho, 13 heavy reads, 2 items.
            tempo.Entra(10);
            var estado = EstadoDosTubos(out int ids);
            r.Ids = ids;
            tempo.Entra(11);
            var leve = LeveDoProjeto(ChaveDoLoteEt05("col-projeto-leve"), estado, out bool doCache);
            r.DoCache = doCache;
            r.Tubos = leve.TubosEnumerados;
            int k = leve.Leves.Count;
            r.K = k;
            // The test failure is raised after the light list was built and cached, so it
            // exercises only the fallback in FechoOuNulo.
            if (injetarFalha) throw new System.InvalidOperationException("falha injetada (teste)");
            tempo.Entra(3);
            var naVista = new bool[k];
            var temNome = new bool[k];
            var nomePorIdx = new string[k];
            // Names are read only for pipes outside the view; of those, each non-empty name counts
            // as a seed.
            for (int i = 0; i < k; i++)
            {
                naVista[i] = daVista.ContainsKey(leve.Leves[i].Id);
                if (naVista[i]) continue;
                nomePorIdx[i] = _NomeAtualDaColuna(leve.Els[i]);
                temNome[i] = !string.IsNullOrEmpty(nomePorIdx[i]);
                if (temNome[i]) r.Sementes++;
            }
            tempo.Entra(12);
            // Millimetre limits are converted to feet, the Revit internal unit, like the light
            // coordinates.
            var candidatos = Artemis.BackEnd.Detalhamento.FechoColuna.Candidatos(leve.Leves, naVista, temNome,
                itensDaVista, M2Ft(DIST_RUIM_MM), M2Ft(LIMITE_FAM_MM));
            r.Candidatos = candidatos.Count;
            // On overflow it returns null with Estourou set, and the caller then disables the
            // fecho for the batch.
            if (Artemis.BackEnd.Detalhamento.FechoColuna.EstourouTeto(candidatos.Count, k, tetoPct))
            { r.Estourou = true; return null; }
            tempo.Entra(2);
            var itensForaProds = new List<Artemis.BackEnd.Detalhamento.ItemColunaProjeto>(candidatos.Count);
            foreach (int i in candidatos)
            {
                // Heavy data is memoized per light-list index, including a null entry, so a pipe
                // whose entry could not be built is not retried within the same cached state.
                if (!leve.Pesados.TryGetValue(i, out var pe))
                {
                    tempo.Entra(13);
                    r.PesadosNovos++;
                    var t = _EntradaDoProjeto(leve.Els[i]);
                    pe = new Detalhamento.PesadoDoTubo { T = t, Pref = t != null ? PrefixoSemContar(t) : null };
                    leve.Pesados[i] = pe; // memo por tubo
                    tempo.Entra(2);
                }
                // Candidates without an entry or without a prefix are dropped and do not count in
                // M.
                if (pe.T == null) continue;
                if (string.IsNullOrWhiteSpace(pe.Pref)) continue;
                // Registers the out-of-view element by id so later lookups by id can reach it; in
                // shadow mode this map is a throwaway one.
                elPorId[leve.Leves[i].Id] = leve.Els[i];
                var it = _ItemDoProjeto(pe.T, pe.Pref, nomePorIdx[i]);
                it.NaVista = false; it.Sufixo = null;
                Func<string, bool> teste;
                // One test per prefix is built on first use and kept in testePorSigla; a test that
                // throws marks the item as not named by the plugin.
                if (!testePorSigla.TryGetValue(pe.Pref, out teste)) testePorSigla[pe.Pref] = teste = _TesteDoPluginDaColuna(pe.Pref);
                try { it.NomeDoPlugin = teste(nomePorIdx[i]); } catch { it.NomeDoPlugin = false; }
                itensForaProds.Add(it);
            }
            r.M = itensForaProds.Count;
            return itensForaProds;
        }

        // Fecho com desligamento por lote: uma vez desligado, o resto do lote segue o caminho de hoje.
        // Em sombra o fecho roda ao lado, em dicionarios descartaveis, so para o log.
        private List<Artemis.BackEnd.Detalhamento.ItemColunaProjeto> FechoOuNulo(
            Dictionary<long, TuboEntry> daVista,
            List<Artemis.BackEnd.Detalhamento.ItemColunaProjeto> itensDaVista,
            Dictionary<long, Autodesk.Revit.DB.Element> elPorId,
            Dictionary<string, Func<string, bool>> testePorSigla,
            bool sombra, out ResumoFechoEt05 r)
        {
            // r stays null on every early exit, so callers must not assume a summary.
            r = null;
            string chOff = ChaveDoLoteEt05("col-projeto-fecho-off");
            object ja;
            // Only the presence of the off flag is checked; once set under the batch key, every
            // later call in that batch returns null at once.
            if (chOff != null && Artemis.BackEnd.Detalhamento.MedidasDoLote.TentarObj(chOff, out ja))
                return null; // ja desligado neste lote
            // These two checks run on each call that gets past the off flag; each one stores the
            // flag, so with measures on they log only once per batch.
            if (DIFERENCIAR_FASE) { DesligarFechoNoLote(chOff, "  [ET05-FALLBACK] coluna_diferenciar_fase ligada: a fase depende da vista e o pesado do fecho seria lido na vista da vez: caminho de hoje"); return null; }
            // qualquer regra de sigla de coluna com a fonte PARAMETRO desliga o fecho
            string paramFonte = ParametroLidoPorRegraDeColuna();
            if (paramFonte != null) { DesligarFechoNoLote(chOff, "  [ET05-FALLBACK] regra de sigla de coluna le o parametro '" + paramFonte + "': o pesado do fecho seria lido depois do que o lote grava: caminho de hoje"); return null; }
            var tCronoEt05 = new Detalhamento.CronoTrechos(14, 9);
            var sw2 = System.Diagnostics.Stopwatch.StartNew();
            // Any exception inside clears r, disables the fecho for the batch with the elapsed
            // time logged, and returns null.
            try
            {
                // In shadow mode the fecho writes into fresh dictionaries, so the caller's element
                // and test maps stay as the normal path left them.
                var elPorIdU = sombra ? new System.Collections.Generic.Dictionary<long, Autodesk.Revit.DB.Element>() : elPorId;
                var testesU = sombra ? new System.Collections.Generic.Dictionary<string, System.Func<string, bool>>(System.StringComparer.Ordinal) : testePorSigla;
                // The ceiling percentage and the failure switch are read from configuration on
                // each call, with the default ceiling when unset.
                int tetoU = Artemis.BackEnd.Detalhamento.CfgLeitura.LerIntCfg(CHAVE_NOMES_TETO, TETO_FECHO_PCT_PADRAO);
                bool injU = Artemis.BackEnd.Detalhamento.CfgLeitura.LerBoolCfg(CHAVE_NOMES_INJETAR, false);
                var foraFecho = ItensForaPeloFecho(daVista, itensDaVista, elPorIdU, testesU, tetoU, injU, tCronoEt05, out r);
                tCronoEt05.Entra(9);
                r.Relogio = tCronoEt05;
                // After an overflow the method still reaches the shadow log, which then shows
                // "teto", and returns null.
                if (foraFecho == null)
                { // estourou o teto: desliga no lote inteiro
                    DesligarFechoNoLote(chOff, "  [ET05-TETO] " + r.Candidatos + " candidatos de " + r.K + " (mais de " + r.Teto + " %, " + r.Sementes + " sementes): caminho de hoje, ate o fim do lote | tentativa " + sw2.ElapsedMilliseconds + " ms");
                }
                if (sombra)
                {
                    Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "  [ET05-SOMBRA] caminho leve ao lado (o de hoje vale; em sombra os tempos de hoje nao servem de medida): estado {0} ms | leve {1} ms ({2}) | nomes {3} ms | fecho {4} ms ({5} sementes, {6} candidatos de {7}) | pesado {8} ms ({9} novos) | itens {10}",
                        tCronoEt05.Ms(10), tCronoEt05.Ms(11), r.DoCache ? "do cache do lote" : "varredura nova", tCronoEt05.Ms(3), tCronoEt05.Ms(12),
                        r.Sementes, r.Candidatos, r.K, tCronoEt05.Ms(13), r.PesadosNovos, foraFecho == null ? "teto" : foraFecho.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                }
                return foraFecho;
            }
            catch (System.Exception ex) { r = null; DesligarFechoNoLote(chOff, "  [ET05-FALLBACK] fecho falhou (" + ex.GetType().Name + ": " + ex.Message + "): caminho de hoje, ate o fim do lote | tentativa " + sw2.ElapsedMilliseconds + " ms"); return null; }
        }

        // Nome do parametro 'own' lido por alguma regra de sigla de coluna. NULO quando nao ha.
        private string ParametroLidoPorRegraDeColuna()
        {
            try
            {
                // The rules are scanned in table order and the first custom parameter found is
                // returned; any error gives null.
                if (_tabelaRegrasColuna == null || _tabelaRegrasColuna.Regras == null) return null;
                foreach (var r in _tabelaRegrasColuna.Regras)
                {
                    string nome = r != null ? ParametroDoNo(r.Raiz) : null;
                    if (nome != null) return nome;
                }
            }
            catch { }
            return null;
        }

        // Nome do parametro 'own' lido por algum no (filhos inclusos). NULO se nao ha.
        private static string ParametroDoNo(ListaMateriaisCore.CondicoesAvancadas.No no)
        {
            if (no == null) return null;
            // A node counts only when its field is a custom parameter with a non-blank name that
            // is not a pseudo-family local name; the node is tested before its children, depth
            // first.
            if (no.Campo == ListaMateriaisCore.CondicoesAvancadas.CampoRegra.ParametroCustom
                && !string.IsNullOrWhiteSpace(no.NomeParametroCustom)
                && !Artemis.FrontEnd.Shared.RegrasEnumeracao.EhPseudoFamiliaNoLocal(no.NomeParametroCustom))
                return no.NomeParametroCustom.Trim();
            if (no.Filhos != null)
                foreach (var f in no.Filhos) { string p = ParametroDoNo(f); if (p != null) return p; }
            return null;
        }

        // Desliga o fecho de coluna no lote e registra o motivo.
        private void DesligarFechoNoLote(string chOff, string linha)
        {
            // The stored value is never read, only its presence; with a null key nothing is stored
            // and only the log line is written.
            try { if (chOff != null) Artemis.BackEnd.Detalhamento.MedidasDoLote.GuardarObj(chOff, "off"); } catch { }
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(linha); } catch { }
        }

        // Auditoria do fecho: planeja os nomes com o conjunto completo e compara por ID do
        // Revit com o plano do fecho. Nunca atrapalha: qualquer excecao e engolida.
        private void CompararFecho(string qual, Artemis.BackEnd.Detalhamento.PlanoNomesColuna plano,
            List<Artemis.BackEnd.Detalhamento.ItemColunaProjeto> itensDaVista, List<Artemis.BackEnd.Detalhamento.ItemColunaProjeto> foraFecho,
            Artemis.BackEnd.Detalhamento.OpcoesPlanoColuna op, int itensHoje)
        {
            try
            {
                // The full plan runs over the view items plus the fecho items, and both plans are
                // compared by Revit id.
                var planCompleto = Artemis.BackEnd.Detalhamento.NomeColunaProjeto.Planejar(
                    itensDaVista.Concat(foraFecho).ToList(), op);
                // diffNomes counts ids whose name differs or is missing, plus ids present only in
                // the full plan. With 10 names in the fecho plan, one differing and 2 ids only in
                // the full plan, the log reads "7 de 10".
                int resp = plano.NomePorId.Count;
                int diffNomes = 0, diffSiglas = 0;
                foreach (var kv in plano.NomePorId)
                {
                    string nomeV2;
                    if (!planCompleto.NomePorId.TryGetValue(kv.Key, out nomeV2) || nomeV2 != kv.Value) diffNomes++;
                }
                foreach (var kv in planCompleto.NomePorId) if (!plano.NomePorId.ContainsKey(kv.Key)) diffNomes++;
                foreach (var kv in plano.SiglaPorId)
                {
                    string sufV2;
                    if (!planCompleto.SiglaPorId.TryGetValue(kv.Key, out sufV2) || sufV2 != kv.Value) diffSiglas++;
                }
                foreach (var kv in planCompleto.SiglaPorId) if (!plano.SiglaPorId.ContainsKey(kv.Key)) diffSiglas++;
                // itensHoje is the item count of the normal path, logged against the view plus
                // fecho count.
                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "  [ET05-IGUAL] {0}: fecho x completo: {1} de {2} nome(s) iguais, {3} sigla(s) diferente(s) | colunas {4}/{5}, com nome {6}/{7}, novas {8}/{9}, duplicatas {10}/{11}, unificadas {12}/{13}, pontes {14}/{15}, sem numero {16}/{17} | itens {18} x {19}",
                    qual, resp - diffNomes, resp, diffSiglas,
                    plano.Colunas, planCompleto.Colunas, plano.ComNome, planCompleto.ComNome,
                    plano.Novas, planCompleto.Novas, plano.Duplicatas, planCompleto.Duplicatas,
                    plano.Unificadas, planCompleto.Unificadas, plano.Pontes, planCompleto.Pontes,
                    plano.NovasSemNumero, planCompleto.NovasSemNumero, itensHoje,
                    itensDaVista.Count + foraFecho.Count));
            }
            catch (System.Exception ex) { try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [ET05-IGUAL] " + qual + ": comparacao falhou (ignorado): " + ex.Message); } catch { } }
        }

        // Efeito TENTATIVAS das tags de coluna: so mostra quando todas as tags finais estao
        // escondidas e a fonte da vista foi registrada.
        private void MostrarEfeitoTentativasColuna(List<Detalhamento.TuboEntry> paraTagear)
        {
            // Batch cancellation is rethrown so it can stop the batch; any other error is logged
            // and the effect is skipped.
            try
            {
                if (paraTagear == null || paraTagear.Count == 0 || _view == null || _uidoc == null || _doc == null) return;
                if (!Artemis.BackEnd.Detalhamento.EfeitoTentativas.Ativo) return;
                // New "Colunas" elements are hidden first, and the check below requires every
                // final tag to be hidden; otherwise the whole column effect is skipped.
                Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.EsconderNovasAgora("Colunas");
                var ids = new List<long>();
                foreach (var t in paraTagear)
                    if (t != null && t.tagId != null) ids.Add(global::Autodesk.Revit.DB.ElementIdCompat.ValorId(t.tagId));
                if (!Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.TodasEscondidas(ids))
                {
                    Artemis.BackEnd.Detalhamento.EfeitoTentativas.LogPulado("coluna", _view,
                        "as " + ids.Count + " tag(s) finais da coluna NAO estao escondidas (05.1 avulso, esconder desligado ou sonda reprovada): a coluna fica fora dos quadros (final e candidata apareceriam juntas)");
                    return;
                }
                int comAlt;
                // comAlt counts the tags that got more than one ranked position.
                var itens = MontarItensEfeitoColuna(paraTagear, out comAlt);
                if (itens.Count == 0) return;
                // The source is given a lambda that returns the same list, along with the final
                // tag ids.
                bool fonteRegistrada = Artemis.BackEnd.Detalhamento.EfeitoTentativas.RegistrarFonteDaVista(_uidoc, _view, "coluna",
                    () => itens, ids);
                string nomeVista = "?"; try { nomeVista = _view.Name; } catch { }
                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "  [EFEITO] coluna '{0}': {1} tag(s) nos quadros da vista - {2} com alternativas do ET.08 (05.1.20), {3} so na posicao FINAL (individual: o 05.1 nao guarda os candidatos radiais){4}",
                    nomeVista, itens.Count, comAlt, itens.Count - comAlt, fonteRegistrada ? "" : " | a fonte NAO foi registrada"));
                // Without a registered source nothing is shown; the log line above has already
                // noted it.
                if (!fonteRegistrada) return;

                string motivo;
                // PodeMostrar supplies the reason that is logged when showing is not allowed.
                if (Artemis.BackEnd.Detalhamento.EfeitoTentativas.PodeMostrar(_uidoc, _view, out motivo))
                    Artemis.BackEnd.Detalhamento.EfeitoTentativas.Mostrar(_uidoc, _view, "coluna", itens);
                else
                    Artemis.BackEnd.Detalhamento.EfeitoTentativas.LogPulado("coluna", _view, motivo);
            }
            catch (Artemis.BackEnd.Detalhamento.CancelamentoDoLote) { throw; }
            catch (System.Exception ex) { try { Artemis.BackEnd.Detalhamento.BatchLog.LogErro("MostrarEfeitoTentativasColuna (05.1.40)", ex); } catch { } }
        }

        // Um item por tag final: as posicoes do ranking (com a memoria de alternativas, quando
        // ligada), todas com leader, usando o simbolo da tag que ficou no final.
        private List<Artemis.BackEnd.Detalhamento.ItemTentativa> MontarItensEfeitoColuna(List<Detalhamento.TuboEntry> paraTagear, out int comAlt)
        {
            comAlt = 0;
            var itens = new List<Artemis.BackEnd.Detalhamento.ItemTentativa>();
            // The view id and the host element id form the key into the alternatives memory.
            long vistaId = global::Autodesk.Revit.DB.ElementIdCompat.ValorId(_view.Id);
            // Free leaders apply only outside plan views and only when LEADER_LIVRE_CORTE3D is on.
            bool livre = !_ehPlanta && LEADER_LIVRE_CORTE3D; // "Livre" so vale fora da planta.
            foreach (var t in paraTagear)
            {
                // A failure on one tag drops only that tag's item.
                try
                {
                    if (t == null || t.el == null || t.tagId == null) continue;
                    ElementId simboloAtual = null;
                    var tTag = _doc.GetElement(t.tagId) as global::Autodesk.Revit.DB.IndependentTag;
                    if (tTag != null && tTag.IsValidObject) simboloAtual = tTag.GetTypeId();
                    // Tags whose type cannot be read are skipped, since each position reuses the
                    // symbol of the final tag.
                    if (simboloAtual == null || simboloAtual == global::Autodesk.Revit.DB.ElementId.InvalidElementId) continue;

                    System.Collections.Generic.IList<Artemis.BackEnd.Detalhamento.AlternativaDeTagColuna> alts = null;
                    // The memory is queried only when MEMORIA_ALTERNATIVAS is on; without a
                    // record, alts stays null and the ranking gets no alternatives.
                    var reg = MEMORIA_ALTERNATIVAS
                        ? Artemis.BackEnd.Detalhamento.MemoriaAlternativasColunas.Consultar(vistaId,
                            global::Autodesk.Revit.DB.ElementIdCompat.ValorId(t.el.Id))
                        : null;
                    if (reg != null) alts = reg.alternativas;

                    // More than one returned solution means the tag has alternatives, which counts
                    // toward comAlt.
                    var solutions = RankingEfeitoColuna.Montar(t.uTag, t.vTag, t.leaderVertical, alts, 0.0001);
                    if (solutions.Count > 1) comAlt++;

                    var tagWorld = new global::Autodesk.Revit.DB.XYZ(t.cx, t.cy, t.zTag);
                    // Plan views, or a NaN touch height, use the pipe's v; otherwise the touch
                    // point's v is the target height.
                    double alvoV = (_ehPlanta || double.IsNaN(t.vToque)) ? t.vPipe : t.vToque;

                    var tentativas = new List<Artemis.BackEnd.Detalhamento.ColocacaoTentativa>();
                    foreach (var s in solutions)
                    {
                        var tent = new Artemis.BackEnd.Detalhamento.ColocacaoTentativa
                        {
                            Hospedeiro = t.el,
                            Simbolo = simboloAtual,
                            Cabeca = PtDeUv(s.uTag, s.vTag, tagWorld),
                            ComLeader = true,
                            LeaderNoCreate = false,
                            Orientacao = global::Autodesk.Revit.DB.TagOrientation.Horizontal,
                        };
                        // A vertical leader bends under the position's u at the target height; a
                        // horizontal one bends on the pipe axis at the position's v.
                        tent.Cotovelo = s.leaderVertical
                            ? PtDeUv(s.uTag, alvoV, tagWorld)                  // vertical: centro da alternativa, altura alvo
                            : PtDeUv(t.uPipe, s.vTag, tagWorld);               // horiz: u do eixo do tubo, v da alternativa
                        // Only free leaders get an explicit end point, at the pipe axis and target
                        // height.
                        if (livre) tent.FimLeader = PtDeUv(t.uPipe, alvoV, tagWorld);
                        tentativas.Add(tent);
                    }

                    // Each item's closure captures its own list, so later loop iterations do not
                    // change it.
                    var retrato = tentativas;
                    itens.Add(new Artemis.BackEnd.Detalhamento.ItemTentativa
                    {
                        Tamanho = retrato.Count,
                        IdxFinal = 0,
                        Tipo = "coluna",
                        Colocar = k =>
                        {
                            // Both -1 and 0 give the first position, which is the final one
                            // (IdxFinal 0); an index outside the list gives null.
                            if (k == -1) return retrato[0];
                            if (k < 0 || k >= retrato.Count) return null;
                            return retrato[k];
                        },
                    });
                }
                catch { }
            }
            return itens;
        }
    }
}
