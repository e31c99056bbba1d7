/*
 * Records per-connection audit rows as semicolon-separated text and backs the numbering pass with
 * parameter, family, collection and worksharing checks. Each of the three Sonda row methods
 * appends one 15-column row to the shared _sondaLinhas buffer when SondaLigada accepts the element
 * id. Positions in these rows are taken relative to the element's UEl/VEl origin. SondaGravar then
 * writes the buffer to a per-connection file under the roaming application data folder and resets
 * both the buffer and _sondaPecaAtual. The numbering helpers set shared fields
 * (_familiaPadraoComX, _estadoX), log through _LogNumera, collect the document's eligible
 * elements, build the known prefix list that _DecidirNumeracao turns into a digit map, and sort
 * out elements that cannot be edited under worksharing.
 */
using Artemis.BackEnd;
using System;
using System.Collections.Generic;
using System.Globalization;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Appends a verdict row for a candidate position: column four holds the culprit id and the
        /// rank column holds -1, unlike the fan rows, whose ranks start at 1.
        /// </summary>
        private void SondaMorteFaseA(long idEl, double u, double v,
            ElementEntry e, string veredito, long culpado)
        {
            if (!SondaLigada(idEl)) return;
            // Every offset from the element origin is divided by this same factor, so all
            // coordinate columns in a row share one scale.
            double fMm = MmP(1);
            // Fifteen fields, the same width as the other Sonda rows, so the columns line up in
            // the written file.
            _sondaLinhas.Add(string.Join(";", new[]
            {
                N((u - e.UEl) / fMm), N((v - e.VEl) / fMm),
                veredito, culpado.ToString(CultureInfo.InvariantCulture),
                "", "", "", "", "", "", "-1", "", "", "", ""
            }));
        }
        /// <summary>
        /// Records a position where no branch was found: the verdict text is fixed, the culprit is
        /// 0, the body score goes in column six and distMm in column nine, and a null detalhe
        /// becomes an empty field.
        /// </summary>
        private void SondaSemRamificacao(long idEl, double u, double v,
            ElementEntry e, int notaCorpo, double distMm, string detalhe)
        {
            if (!SondaLigada(idEl)) return;
            double fMm = MmP(1);
            _sondaLinhas.Add(string.Join(";", new[]
            {
                N((u - e.UEl) / fMm), N((v - e.VEl) / fMm),
                "SEM_RAMIFICACAO", "0", detalhe ?? "",
                notaCorpo.ToString(CultureInfo.InvariantCulture),
                "", "", N(distMm), "", "-1", "", "", "", ""
            }));
        }
        /// <summary>
        /// Writes one row per candidate in the given order, so the rank column (i + 1) is 1 for the
        /// first candidate; a null list writes nothing.
        /// </summary>
        private void SondaLeque(long idEl, List<PossibilidadeTag> ordenadas,
            ElementEntry e, HashSet<long> ign)
        {
            if (!SondaLigada(idEl) || ordenadas == null) return;
            double fMm = MmP(1);
            for (int i = 0; i < ordenadas.Count; i++)
            {
                PossibilidadeTag p = ordenadas[i];
                string desenho = "";
                // A failure to build the note text does not stop the loop: the row is still
                // written, with "(falhou)" as its text.
                try { desenho = TextoDaNota(p, e, ign); }
                catch { desenho = "(falhou)"; }
                // ponto e virgula vira virgula pra nao quebrar o CSV
                if (desenho != null) desenho = desenho.Replace(';', ',');
                // Column five is prefixed with FORA_CROP when foraCrop is 1; the last four columns
                // are the p.rot coordinates, each taken relative to the element origin like the
                // first two.
                _sondaLinhas.Add(string.Join(";", new[]
                {
                    N((p.u - e.UEl) / fMm), N((p.v - e.VEl) / fMm),
                    "NO_LEQUE", "0", (p.foraCrop == 1 ? "FORA_CROP " : "") + desenho,
                    p.nota.ToString(CultureInfo.InvariantCulture),
                    FaixaLeader(p.leaderMm).ToString(CultureInfo.InvariantCulture),
                    N(p.leaderMm), N(p.distMm), N(p.densidade),
                    (i + 1).ToString(CultureInfo.InvariantCulture),
                    N((p.rot.uToque - e.UEl) / fMm), N((p.rot.vToque - e.VEl) / fMm),
                    N((p.rot.cotU - e.UEl) / fMm), N((p.rot.cotV - e.VEl) / fMm)
                }));
            }
        }
        /// <summary>
        /// Returns without clearing anything when no connection is set or the buffer holds at most
        /// one line; the logged row count leaves out that first line. When data output is off, the
        /// rows are discarded rather than written.
        /// </summary>
        private void SondaGravar()
        {
            if (_sondaPecaAtual == 0 || _sondaLinhas.Count <= 1) return;
            if (Artemis.SaidaDeDados.Ligada)
            {
                try
                {
                    string pasta = System.IO.Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.ApplicationData), "Artemis");
                    if (!System.IO.Directory.Exists(pasta))
                        System.IO.Directory.CreateDirectory(pasta);
                    // One file per connection id; WriteAllText replaces any earlier file for the
                    // same id.
                    string arq = System.IO.Path.Combine(pasta,
                        "auditoria_" + _sondaPecaAtual.ToString(CultureInfo.InvariantCulture) + ".csv");
                    System.IO.File.WriteAllText(arq,
                        string.Join(Environment.NewLine, _sondaLinhas), System.Text.Encoding.UTF8);
                    LogMotor("  [SONDA] auditoria da conexao " + _sondaPecaAtual.ToString() + ": "
                        + (_sondaLinhas.Count - 1).ToString() + " linha(s) em " + arq);
                }
                catch (Exception ex) { LogMotor("  [SONDA] FALHOU ao gravar a auditoria: " + ex.Message); }
            }
            // Reached whether the write was skipped, succeeded or failed, so the next connection
            // starts with an empty buffer.
            _sondaPecaAtual = 0;
            _sondaLinhas.Clear();
        }

        /// <summary>Log do numerador. Passa pelo log unico do plugin (BatchLog);
        /// uma falha ao gravar e ignorada.</summary>
        private static void _LogNumera(string s)
        {
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(s); }
            catch { }
        }

        /// <summary>O parametro "RaltaTix - Conexão - Tag" na instancia.</summary>
        private Parameter ParametroDaPeca(Element el)
        {
            return ConexaoTagParametro.Parametro(el);
        }

        /// <summary>Reconhece a familia padrao PELO GUID do parametro entre os parametros
        /// da tag, nao pelo nome, e registra no log onde o numero sera gravado.</summary>
        private void ReconhecerFamiliaPadraoPeloGuid(List<FamilySymbol> familiaEscolhida)
        {
            // Reset before the scan so a value from an earlier pass does not carry over; it
            // becomes true only when some GUID in _paramsSharedDaTag equals the part parameter's
            // GUID.
            _familiaPadraoComX = false;
            foreach (var (g, _) in _paramsSharedDaTag)
            {
                if (g == ConexaoTagParametro.GUID) { _familiaPadraoComX = true; break; }
            }
            // Stays "?" when the list is null or empty, its first symbol has no Family, or reading
            // the name throws; the name only feeds the log and the old/current-name checks below.
            string nomeFam = "?";
            try
            {
                if (familiaEscolhida != null && familiaEscolhida.Count > 0
                    && familiaEscolhida[0].Family != null)
                    nomeFam = familiaEscolhida[0].Family.Name;
            }
            catch { }
            // Three cases: the GUID was found, so the number is written only to the part
            // parameter; the family name matches the current or old standard tag but lacks the
            // GUID; or the family is any other. In the last two cases the number also goes to the
            // mirror. When _numerar is false, every case logs that nothing is written.
            if (_familiaPadraoComX)
                _LogNumera("  [PARAM-TAG] familia padrao reconhecida pelo GUID "
                    + ConexaoTagParametro.GUID.ToString()
                    + " (familia escolhida '" + nomeFam + "'"
                    + (_escolhidaTemGuidDaPeca ? "" : ", que NAO tem o GUID: ele veio de outra familia da coleta")
                    + (TagConexaoPadrao.EhNomeDaPadraoAntiga(nomeFam)
                        ? ", nome antigo - a padrao atual e 'RaltaTix - Tag Conexão'" : "")
                    + ")" + (_numerar
                        ? " - numero gravado so no parametro da peca, sem espelho"
                        : " - regras de enumeracao desligadas: NENHUM numero gravado nesta passada"));
            else if (TagConexaoPadrao.EhNomeDaPadraoAtual(nomeFam)
                || TagConexaoPadrao.EhNomeDaPadraoAntiga(nomeFam))
                _LogNumera("  [PARAM-TAG] familia padrao desatualizada: '" + nomeFam
                    + "' nao tem o parametro 'RaltaTix - Conexão - Tag' (GUID "
                    + ConexaoTagParametro.GUID.ToString() + ")" + (_numerar
                        ? " - numero gravado no parametro da peca E no espelho que ela le"
                        : " - regras de enumeracao desligadas: NENHUM numero gravado nesta passada"));
            else
                _LogNumera("  [PARAM-TAG] familia de tag de terceiros '" + nomeFam
                    + "' (sem o GUID " + ConexaoTagParametro.GUID.ToString() + ")" + (_numerar
                        ? " - numero gravado no parametro da peca E no espelho"
                        : " - regras de enumeracao desligadas: NENHUM numero gravado nesta passada"));
        }

        /// <summary>Garante o parametro na peca e registra o estado resultante;
        /// uma falha ao garantir e ignorada.</summary>
        private void GarantirParametroDaPeca()
        {
            // Preset so that if Garantir throws, the state stays InexistenteOuFoiRemovido and the
            // log below reports the mirror-only path.
            _estadoX = EstadoParametroConexao.InexistenteOuFoiRemovido;
            try
            {
                _estadoX = ConexaoTagParametro.Garantir(_doc, m => _LogNumera("  [PARAM-TAG] " + m));
            }
            catch (Exception ex)
            {
                _LogNumera("  [PARAM-TAG] Garantir falhou (ignorado): " + ex.GetType().Name + ": " + ex.Message);
            }
            _LogNumera("  [PARAM-TAG] parametro da peca: " + _estadoX.ToString()
                + (ConexaoTagParametro.EstaOk(_estadoX)
                    ? " - fonte da verdade do numero"
                    : " - SEM ele: o numero e lido e gravado so no espelho"));
        }

        /// <summary>Universo do documento: os elementos da categoria das conexoes e, se
        /// ligado, os acessorios; ficam so os alvos legitimos.</summary>
        private List<Element> ColetarUniversoDoDocumento()
        {
            var universo = new List<Element>();
            try
            {
                // Each collector runs in its own try, so a failure on the main category still lets
                // the accessories be collected and vice versa; the result may be empty.
                universo.AddRange(new FilteredElementCollector(_doc)
                    .OfCategory(CAT_ELEMENTO).WhereElementIsNotElementType().ToElements());
            }
            catch { }
            if (INCLUIR_ACESSORIOS)
            {
                try
                {
                    universo.AddRange(new FilteredElementCollector(_doc)
                        .OfCategory(BuiltInCategory.OST_PipeAccessory).WhereElementIsNotElementType().ToElements());
                }
                catch { }
            }
            var vivos = new List<Element>(universo.Count);
            foreach (Element e in universo)
            {
                // An element whose check throws is dropped, the same as one that fails the check.
                try { if (AlvoLegitimoDeConexaoSemContador(e)) vivos.Add(e); }
                catch { }
            }
            return vivos;
        }

        /// <summary>Prefixos conhecidos: o padrao (G), o do resto, o das regras e o da
        /// nomenclatura, sem repetir.</summary>
        private List<string> _PrefixosConhecidos()
        {
            var l = new List<string>();
            // Blank or null values are skipped, and duplicates are found by exact ordinal
            // comparison after trimming. For example, " G " is skipped once "G" is in, but "g" is
            // kept.
            Action<string> add = s =>
            {
                if (string.IsNullOrWhiteSpace(s)) return;
                s = s.Trim();
                foreach (string x in l) if (string.Equals(x, s, StringComparison.Ordinal)) return;
                l.Add(s);
            };
            // "G" goes in first, so it always leads the list; the other prefixes follow in the
            // order resto, rules, nomenclature.
            add("G");
            add(_PrefixoResto);
            if (_regrasEnum != null)
                foreach (var r in _regrasEnum) { if (r != null) add(r.Prefixo); }
            if (_nomenclaturaPorChave != null)
                foreach (var kv in _nomenclaturaPorChave) add(kv.Value);
            return l;
        }

        /// <summary>Decide a numeracao sobre o conjunto vivo ja lido, com os digitos de
        /// cada prefixo conhecido.</summary>
        private ResultadoNumeracao _DecidirNumeracao(IList<PecaSnapshot> pecas,
            List<string> prefixosConhecidos, double tolV)
        {
            var olas = new Dictionary<string, int>(StringComparer.Ordinal);
            // Each prefix maps to its digit count from _DigitosDoPrefixo; the list is already
            // deduplicated, so no entry is overwritten.
            foreach (string pf in prefixosConhecidos) olas[pf] = _DigitosDoPrefixo(pf);
            // _numerar and tolV pass straight through, and _PrefixoResto is also passed on its
            // own, apart from the known list.
            return NumeracaoPorPeca.Numerar(pecas, _numerar, tolV, olas, prefixosConhecidos,
                _PrefixoResto);
        }

        /// <summary>Editavel no worksharing: nao pertence a outro usuario e nao foi alterada
        /// nem apagada no central; os ids que nao sao entram nos conjuntos dados.</summary>
        private bool _EditavelNoWorksharing(Element el,
            HashSet<long> donoOutro, HashSet<long> desatualizadas)
        {
            long vid = ElementIdCompat.ValorId(el.Id);
            try
            {
                // Checkout is tested first: an element owned by another user goes only into
                // donoOutro, and its central update status is never queried.
                if (WorksharingUtils.GetCheckoutStatus(_doc, el.Id)
                    == CheckoutStatus.OwnedByOtherUser) { donoOutro.Add(vid); return false; }
            }
            catch { }
            try
            {
                ModelUpdatesStatus us = WorksharingUtils.GetModelUpdatesStatus(_doc, el.Id);
                // Both updated-in-central and deleted-in-central elements go into desatualizadas.
                if (us == ModelUpdatesStatus.UpdatedInCentral
                    || us == ModelUpdatesStatus.DeletedInCentral)
                { desatualizadas.Add(vid); return false; }
            }
            catch { }
            // If either query throws, that check counts as passed, so an element whose status
            // cannot be read is treated as editable.
            return true;
        }

        /// <summary>" (ids 3, 4, 78, ...)" - os primeiros ids, em ordem, pro log.</summary>
        private static string _Ids(IEnumerable<long> ids)
        {
            // The ids are copied into a new list before sorting, so the caller's sequence keeps
            // its order; an empty sequence yields an empty string.
            var l = new List<long>(ids);
            if (l.Count == 0) return "";
            l.Sort();
            var ss = new List<string>();
            // At most 10 ids are shown. With a limit of 2, for example, ids
            // {78, 3, 4} give " (ids 3, 4, ...)".
            for (int i = 0; i < l.Count && i < 10; i++)
                ss.Add(l[i].ToString());
            // Example: 12 ids give the ten smallest followed by ", ..."; exactly 10 ids give no
            // ellipsis.
            return " (ids " + string.Join(", ", ss) + (l.Count > 10 ? ", ..." : "") + ")";
        }

        /// <summary>O "Comentários" so e provado quando as familias de etiqueta da categoria
        /// da tag o confirmam.</summary>
        private bool _ComentariosProvadoPelaTag(List<Element> universo)
        {
            // Any exception outside the per-element and per-family guards makes the answer false.
            try
            {
                string tagShared = null;
                // Takes the definition name of the instance comments parameter from the first
                // element that has one; with an empty universe or no such parameter, the method
                // returns false without looking at families.
                foreach (Element el in universo)
                {
                    try
                    {
                        Parameter tg = el.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                        if (tg != null && tg.Definition != null) { tagShared = tg.Definition.Name; break; }
                    }
                    catch { }
                }
                if (string.IsNullOrEmpty(tagShared)) return false;
                var tags = new List<long>();
                // Collects the ids of every family whose category is CAT_TAG; NativoProvado makes
                // the final decision from those ids and the parameter name.
                foreach (Element e in new FilteredElementCollector(_doc).OfClass(typeof(Family)))
                {
                    try
                    {
                        if (e is Family f && f.FamilyCategory != null
                            && ElementIdCompat.BicOf(f.FamilyCategory) == CAT_TAG)
                            tags.Add(ElementIdCompat.ValorId(f.Id));
                    }
                    catch { }
                }
                return SeltaDex.AlvoParametroTag.NativoProvado(_doc, tags, tagShared);
            }
            catch { return false; }
        }

        /// <summary>Espelho com conteudo misto: aplica a politica de escrita, conta o
        /// parametro preservado e devolve true.</summary>
        private static bool _EspelhoPreserva(Parameter pe, string codigo,
            Func<string, bool> ehCodigo, Dictionary<string, int> preservadosPorParam)
        {
            // Returns false without writing for a null parameter, or when the write policy decides
            // anything other than preserving mixed content.
            if (pe == null) return false;
            string cur = null;
            // An unreadable value is passed to Decidir as null.
            try { cur = pe.AsString(); } catch { }
            if (PoliticaEscrita.Decidir(cur, codigo, ehCodigo) != DecisaoEscrita.PreservarMixto)
                return false;
            // A failure while applying is ignored, and the parameter is still counted as
            // preserved.
            try { PoliticaEscrita.Aplicar(pe, codigo, ehCodigo, ETAPA_POLITICA); } catch { }
            string nome = "?"; try { nome = pe.Definition?.Name ?? "?"; } catch { }
            // Counts are keyed by definition name, or "?" when the name cannot be read, so
            // different parameters with the same name share one count.
            preservadosPorParam[nome] = preservadosPorParam.TryGetValue(nome, out int n) ? n + 1 : 1;
            return true;
        }
    }
}
