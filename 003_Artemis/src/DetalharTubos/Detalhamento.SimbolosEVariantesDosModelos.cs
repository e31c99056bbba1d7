/*
 * Chooses tag symbols for Revit pipes from configured tag models, and records why a pipe ends up
 * with none. Tag family symbols from a cache are grouped by family, each with a direction and a
 * position, and a model's positive and negative type names are resolved against that grouping,
 * with opposite-position siblings added after each found type. For each pipe, the models of the
 * group picked by comInc are filtered by a condition context built from the pipe's system, type,
 * segment, diameter, length and parameters. The survivors become parallel arrays of symbol lists
 * and position strings. Counters and missing-type notes live in the shared _modTubo state, which
 * VariantesDoTuboPelosModelos creates on its first call; the counting and logging helpers do
 * nothing until then.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Artemis.FrontEnd.Shared;
using ListaMateriaisCore.CondicoesAvancadas;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Resolves a model's positive (+1) and negative (-1) type names inside one family into an
        /// ordered symbol list: found types first with Irmao false, then their siblings with Irmao
        /// true. naoAchados counts non-empty names that did not resolve, so with an unknown family
        /// every non-empty name counts as missing and the list comes back empty.
        /// </summary>
        private static List<SimboloDoModeloTubo> PlanejarSimbolosDoModeloTubo(string familia, string tipoPositivo, string tipoNegativo, string posicao, IDictionary<string, System.Collections.Generic.List<TipoDaFamiliaTubo>> porFamilia, out int naoAchados)
        {
            naoAchados = 0;
            var s = new List<SimboloDoModeloTubo>();
            List<TipoDaFamiliaTubo> lista = null;
            string fam = (familia ?? "").Trim();
            // The dictionary lookup itself follows the comparer of porFamilia; an empty or
            // whitespace family skips it and leaves lista null.
            if (porFamilia != null && fam.Length > 0) porFamilia.TryGetValue(fam, out lista);
            var achados = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<TipoDaFamiliaTubo, int>>();
            // Positive is tried before negative, so with both found the list starts with the +1
            // type.
            foreach (var par in new[] { new System.Collections.Generic.KeyValuePair<string, int>(tipoPositivo, +1),  // Acima — tubulação sobe
                                        new System.Collections.Generic.KeyValuePair<string, int>(tipoNegativo, -1) })// Abaixo — tubulação desce
            {
                var nome = (par.Key ?? "").Trim();
                if (nome.Length == 0) continue;
                var ref_ = AcharTipoDaFamiliaTubo(lista, nome);
                if (ref_ == null) { naoAchados++; continue; }
                s.Add(new SimboloDoModeloTubo { Ref = ref_.Ref, Sentido = par.Value, Pos = ref_.Pos, Irmao = false });
                achados.Add(new System.Collections.Generic.KeyValuePair<TipoDaFamiliaTubo, int>(ref_, par.Value));
            }
            // Without a family list there are no siblings to search, so only the directly found
            // types (none, in practice) are returned.
            if (lista == null) return s;
            // posPai is the position requested by the model; 0 means no restriction, otherwise
            // only found types at that same position get siblings.
            int posPai = SinalDaAltura(NormalizarPosTubo(posicao)).Item2;
            foreach (var par in achados)
            {
                int sentido = par.Value;
                var pai = par.Key;
                // A found type at position 0 has no opposite position (-0 is 0), so it gets no
                // siblings.
                if (pai.Pos == 0 || !(posPai == 0 || pai.Pos == posPai)) continue;
                string esp = NomeEspelhadoTubo(pai.Tipo);
                var irmaos = new System.Collections.Generic.List<TipoDaFamiliaTubo>();
                foreach (var o in lista)
                {
                    // A sibling keeps the parent's direction and sits at the opposite position.
                    // The check against s also covers siblings added for an earlier parent, so a
                    // symbol appears at most once across both passes.
                    if (o == null || o == pai || object.Equals(o.Ref, pai.Ref)) continue;
                    if (o.Sentido != sentido || o.Pos != -pai.Pos) continue;
                    if (s.Any(x => x.Ref == o.Ref)) continue;
                    irmaos.Add(o);
                }
                // espelhados do tipo pai primeiro, depois os demais irmãos
                foreach (var o in irmaos.Where(t => PareiaComTipoDaFamiliaTubo(t.Tipo, esp))
                                        .Concat(irmaos.Where(t => !PareiaComTipoDaFamiliaTubo(t.Tipo, esp))))
                    s.Add(new SimboloDoModeloTubo { Ref = o.Ref, Sentido = sentido, Pos = o.Pos, Irmao = true });
            }
            return s;
        }
        /// <summary>
        /// Notes, for group gi, the first family whose model types could not be found, plus each of
        /// that family's missing type names once. Calls for a different family are ignored once a
        /// family is stored (compared case-insensitively), and every exception is swallowed.
        /// </summary>
        private void AnotarTipoAusenteTubo(int gi, string familia, string tipoPositivo, string tipoNegativo, IDictionary<string, System.Collections.Generic.List<TipoDaFamiliaTubo>> porFamilia, string onde)
        {
            try
            {
                if (_modTubo == null) return;
                string fam = (familia ?? "").Trim();
                if (fam.Length == 0) return;
                // The family and where it was seen (onde) are stored together only on the first
                // call for gi, so OndeSemTipo always describes that first family.
                if (_modTubo.FamiliaSemTipo[gi] == null) { _modTubo.FamiliaSemTipo[gi] = fam; _modTubo.OndeSemTipo[gi] = onde; }
                else if (!string.Equals(_modTubo.FamiliaSemTipo[gi], fam, System.StringComparison.OrdinalIgnoreCase)) return;
                List<TipoDaFamiliaTubo> lista = null;
                if (porFamilia != null) porFamilia.TryGetValue(fam, out lista);
                foreach (var nome in new[] { tipoPositivo, tipoNegativo })
                {
                    var n = (nome ?? "").Trim();
                    if (n.Length == 0) continue;
                    if (AcharTipoDaFamiliaTubo(lista, n) == null && !_modTubo.TiposSemTipo[gi].Contains(n))
                        _modTubo.TiposSemTipo[gi].Add(n);
                }
            }
            catch { }
        }
        // um tubo conta uma vez só
        private void ContarTuboSemTagPorTipo(Autodesk.Revit.DB.Element pipe, int gi)
        {
            try
            {
                if (_modTubo == null || _modTubo.FamiliaSemTipo[gi] == null || _modTubo.TiposSemTipo[gi].Count == 0) return;
                // A null pipe gets id -1, which skips the de-duplication set, so each such call is
                // counted again.
                long id = pipe != null ? Autodesk.Revit.DB.ElementIdCompat.ValorId(pipe.Id) : -1L;
                if (id >= 0L && !_modTubo.TubosSemTagPorTipo.Add(id)) return;
                Artemis.BackEnd.Detalhamento.BatchMetrics.SomarTubosSemTagPorTipo(
                    _modTubo.FamiliaSemTipo[gi],
                    string.Join("\u0001", _modTubo.TiposSemTipo[gi]),
                    _modTubo.OndeSemTipo[gi],
                    1);
            }
            catch { }
        }

        private static TipoDaFamiliaTubo AcharTipoDaFamiliaTubo(System.Collections.Generic.List<TipoDaFamiliaTubo> tipos, string nome)
        {
            // Callers trim nome, while each stored Tipo is trimmed here before comparing. Among
            // several exact matches the first in list order wins.
            if (tipos == null || string.IsNullOrEmpty(nome)) return null;
            // Estrito depois frouxo.
            return tipos.FirstOrDefault(x => x != null
                && string.Equals((x.Tipo ?? "").Trim(), nome, System.StringComparison.Ordinal))
                ?? tipos.FirstOrDefault(x => x != null
                    && string.Equals((x.Tipo ?? "").Trim(), nome, System.StringComparison.OrdinalIgnoreCase));
        }
        // troca Acima <-> Abaixo no nome do tipo
        private static string NomeEspelhadoTubo(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return "";
            return nome.Replace("Abaixo", "\u0001").Replace("Acima", "Abaixo").Replace("\u0001", "Acima")
                       .Replace("abaixo", "\u0001").Replace("acima", "abaixo").Replace("\u0001", "acima");
        }

        /// <summary>
        /// Groups cached family symbols by family name, case-insensitively, with each type's name,
        /// direction and position from ClassificarSym. A symbol reached through several cache keys
        /// is added only once, and a symbol that throws is skipped.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<TipoDaFamiliaTubo>> TiposDeTagPorFamiliaTubo(
            System.Collections.Generic.Dictionary<string, Autodesk.Revit.DB.FamilySymbol> cache)
        {
            var porFamilia = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<TipoDaFamiliaTubo>>(System.StringComparer.OrdinalIgnoreCase);
            if (cache == null) return porFamilia;
            var jaVistos = new System.Collections.Generic.HashSet<long>();
            foreach (var sym in cache.Values)
            {
                try
                {
                    if (sym == null) continue;
                    if (!jaVistos.Add(Autodesk.Revit.DB.ElementIdCompat.ValorId(sym.Id))) continue;
                    var fam = sym.Family?.Name;
                    if (string.IsNullOrEmpty(fam)) continue;
                    // The type name comes from the symbol name parameter, falling back to
                    // Element.Name when it is empty.
                    string nome = sym.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString();
                    if (string.IsNullOrEmpty(nome)) nome = sym.Name;
                    var decisor = ClassificarSym(sym);
                    int sn = decisor.Item1;
                    int pos = decisor.Item2;
                    if (!porFamilia.TryGetValue(fam, out var lista))
                    {
                        lista = new System.Collections.Generic.List<TipoDaFamiliaTubo>();
                        porFamilia[fam] = lista;
                    }
                    lista.Add(new TipoDaFamiliaTubo { Tipo = nome ?? "", Sentido = sn, Pos = pos, Ref = sym });
                }
                catch {}
            }
            return porFamilia;
        }
        /// <summary>
        /// Lazily yields every symbol of both model groups in order, with-inc models first. When
        /// both fields hold the same list instance it is walked once, so its symbols are not
        /// yielded twice.
        /// </summary>
        private System.Collections.Generic.IEnumerable<SymClass> TodosOsSimbolosDosModelosTubo()
        {
            var grupos = object.ReferenceEquals(_modelosComIncTubo, _modelosSemIncTubo)
                ? new[] { _modelosComIncTubo }
                : new[] { _modelosComIncTubo, _modelosSemIncTubo };
            foreach (var grupo in grupos)
            {
                if (grupo == null) continue;
                foreach (var modelo in grupo)
                {
                    if (modelo?.Syms == null) continue;
                    foreach (var sym in modelo.Syms)
                        yield return sym;
                }
            }
        }
        /// <summary>
        /// Finds the candidate models for one pipe and returns true when at least one survives.
        /// Every call increments Tubos, and a false result sets semVariante to the reason and bumps
        /// exactly one of the three failure counters.
        /// </summary>
        private bool VariantesDoTuboPelosModelos(Autodesk.Revit.DB.Element pipe, bool comInc, int sentidoAlvo, out System.Collections.Generic.List<SymClass>[] variantes, out string[] posicoes, out string semVariante)
        {
            semVariante = null;
            var modelos = comInc ? _modelosComIncTubo : _modelosSemIncTubo;
            if (_modTubo == null) _modTubo = new EstadoModelosTubo();
            _modTubo.Tubos++;
            // Missing-type counts go to slot 1 only for the without-inc group when there is no
            // _sessaoTubo; otherwise they go to slot 0.
            int gi = _sessaoTubo == null && !comInc ? 1 : 0;
            if (modelos == null || modelos.Count == 0)
            {
                variantes = new System.Collections.Generic.List<SymClass>[0];
                posicoes = new string[0];
                _modTubo.TubosGrupoVazio++;
                semVariante = SEM_VARIANTE_GRUPO_VAZIO;
                ContarTuboSemTagPorTipo(pipe, gi);
                return false;
            }
            bool[] casa = CasamentoDoTubo(pipe, modelos);
            int filtrados, semTipo;
            // Counters are accumulated before n is tested, so pairs filtered or lacking a type are
            // counted even when the pipe still gets variants.
            int n = VariantesDoTubo(modelos, casa, sentidoAlvo, out variantes, out posicoes, out filtrados, out semTipo);
            RegistrarPosicoesDasVariantesTubo(variantes, posicoes);
            _modTubo.ParesFiltradosCondicao += filtrados;
            _modTubo.ParesSemTipoDoSentido += semTipo;
            if (n > 0) return true;
            // Models skipped for having no symbols are not counted as filtered. For example, with
            // 3 models all failing their conditions, filtrados is 3 and the reason is "none
            // match"; with 2 failing and 1 explicit model lacking the direction, the reason is the
            // missing type.
            if (filtrados == modelos.Count)
            {
                _modTubo.TubosNenhumCasa++;
                semVariante = SEM_VARIANTE_NENHUM_CASA;
            }
            else
            {
                _modTubo.TubosSemTipoDoSentido++;
                semVariante = SEM_VARIANTE_SEM_TIPO;
                ContarTuboSemTagPorTipo(pipe, gi);
            }
            return false;
        }
        /// <summary>
        /// Builds parallel arrays in which variantes[k] and posicoes[k] come from the same model,
        /// in model order, and returns their length.
        /// </summary>
        private static int VariantesDoTubo(System.Collections.Generic.IList<ModeloResolvidoTubo> modelos, bool[] casa, int sentidoAlvo, out System.Collections.Generic.List<SymClass>[] variantes, out string[] posicoes, out int filtradosCondicao, out int semTipoDoSentido)
        {
            filtradosCondicao = 0;
            semTipoDoSentido = 0;
            var lista = new System.Collections.Generic.List<System.Collections.Generic.List<SymClass>>();
            var pos = new System.Collections.Generic.List<string>();
            if (modelos != null)
            {
                for (int i = 0; i < modelos.Count; i++)
                {
                    var m = modelos[i];
                    if (m == null || m.Syms == null || m.Syms.Count == 0) continue;
                    // A casa array shorter than modelos leaves the extra models unfiltered, as
                    // does a null casa.
                    if (casa != null && i < casa.Length && !casa[i]) { filtradosCondicao++; continue; }
                    // Only explicit models must offer a symbol in the target direction;
                    // non-explicit models pass with whatever symbols they hold.
                    if (m.Explicito && !m.Syms.Any(s => s != null && s.Sentido == sentidoAlvo)) { semTipoDoSentido++; continue; }
                    lista.Add(m.Syms);
                    pos.Add(m.Posicao);
                }
            }
            variantes = lista.ToArray();
            posicoes = pos.ToArray();
            return variantes.Length;
        }
        private bool[] CasamentoDoTubo(Autodesk.Revit.DB.Element pipe, System.Collections.Generic.List<ModeloResolvidoTubo> modelos)
        {
            // A null pipe is passed as id long.MinValue plus a false flag. The context goes in as
            // a delegate, so building it is left to CasamentoDoTuboPorId.
            long id = pipe != null ? Autodesk.Revit.DB.ElementIdCompat.ValorId(pipe.Id) : long.MinValue;
            return CasamentoDoTuboPorId(id, pipe != null, modelos, () => MontarContextoDoTubo(pipe));
        }
        /// <summary>
        /// A model without conditions matches even when ctx is null; otherwise a null context or an
        /// evaluation exception counts as no match.
        /// </summary>
        private static bool CasaModeloTubo(ListaMateriaisCore.CondicoesAvancadas.No condicoes, ContextoConexao ctx)
        {
            // sem condição é universal
            if (Artemis.FrontEnd.Shared.ModelosTagTubo.SemCondicao(condicoes)) return true;
            if (ctx == null) return false;
            try { return Artemis.FrontEnd.Shared.RegrasEnumeracao.Avaliar(condicoes, ctx, 0); }
            catch { return false; }
        }
        /// <summary>
        /// Lengths from Revit arrive in internal feet and are converted to millimetres (1 ft =
        /// 304.8 mm), rounded to one decimal: 0.082 ft gives 24.9936, stored as 25.0. Family and
        /// Tipo both receive the pipe type name, and the category is fixed as pipes.
        /// </summary>
        private static Artemis.FrontEnd.Shared.ContextoConexao ContextoTuboDeValores(
            string sistema, string tipoTubo, string segmento, double? diametroPes, double? comprimentoPes, System.Func<string, string> lerParametro)
        {
            System.Func<string, string> ler = lerParametro ?? (_ => "");
            double? diam = null;
                if (diametroPes.HasValue) diam = System.Math.Round(diametroPes.Value * 304.8, 1);
            double? comp = null;
                if (comprimentoPes.HasValue) comp = System.Math.Round(comprimentoPes.Value * 304.8, 1);
            var ctx = new Artemis.FrontEnd.Shared.ContextoConexao
            {
                Sistema = sistema ?? "", Familia = tipoTubo ?? "", Tipo = tipoTubo ?? "", Segmento = segmento ?? "",
                Diametro = diam, Comprimento = comp, Categoria = "Tubos", LookupParametro = ler
            };
            try
            {
                // The description falls back to the "UnMEP" parameter when "Descrição" reads
                // empty.
                ctx.Descricao = ler("Descrição") ?? "";
                if (string.IsNullOrEmpty(ctx.Descricao)) ctx.Descricao = ler("UnMEP") ?? "";
            }
            catch { ctx.Descricao = ""; }
            return ctx;
        }
        /// <summary>
        /// Each value is read in its own try, so one failed read leaves only that value empty or
        /// null. A failure outside those blocks returns null, which makes conditional models fail
        /// in CasaModeloTubo.
        /// </summary>
        private Artemis.FrontEnd.Shared.ContextoConexao MontarContextoDoTubo(Autodesk.Revit.DB.Element pipe)
        {
            if (pipe == null) return null;
            try
            {
                // The command's own document is preferred over the element's document for type and
                // system lookups.
                var doc = _doc ?? pipe.Document;
                string sistema = SistemaDoTubo(pipe, doc);
                string tipoTubo = "";
                try
                {
                    var tipo = doc.GetElement(pipe.GetTypeId());
                    if (tipo != null) tipoTubo = tipo.Name ?? "";
                }
                catch { }
                string segmento = SegmentoDoTubo052(pipe, doc);
                double? diametro = null, comprimento = null;
                try
                {
                    var p = pipe.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                    if (p != null && p.HasValue && p.StorageType == Autodesk.Revit.DB.StorageType.Double) diametro = p.AsDouble();
                }
                catch { }
                try
                {
                    var p = pipe.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.CURVE_ELEM_LENGTH);
                    if (p != null && p.HasValue && p.StorageType == Autodesk.Revit.DB.StorageType.Double) comprimento = p.AsDouble();
                    // When the length parameter is absent or not a double, the location curve
                    // length is used, also in feet.
                    if (!comprimento.HasValue)
                    {
                        var lc = pipe.Location as Autodesk.Revit.DB.LocationCurve;
                        if (lc?.Curve != null) comprimento = lc.Curve.Length;
                    }
                }
                catch { }
                // Parameters are looked up on the instance first, then on its type. Text
                // parameters return their raw string, while others return Revit's formatted value
                // with units, and any failure reads as "".
                System.Func<string, string> lerParametro = nome =>
                {
                    try
                    {
                        var p = pipe.LookupParameter(nome);
                        if (p == null)
                        {
                            var tipo = doc != null ? doc.GetElement(pipe.GetTypeId()) : null;
                            if (tipo != null) p = tipo.LookupParameter(nome);
                        }
                        if (p == null) return "";
                        if (p.StorageType == Autodesk.Revit.DB.StorageType.String) return p.AsString() ?? "";
                        return p.AsValueString() ?? "";
                    }
                    catch { return ""; }
                };
                var ctx = ContextoTuboDeValores(sistema, tipoTubo, segmento, diametro, comprimento, lerParametro);
                // Existence checks use the same instance-then-type order as the reader, so a
                // condition can tell a missing parameter from an empty one.
                ctx.ExisteParametro = nome =>
                {
                    try
                    {
                        if (pipe.LookupParameter(nome) != null) return true;
                        var tipo = doc != null ? doc.GetElement(pipe.GetTypeId()) : null;
                        return tipo != null && tipo.LookupParameter(nome) != null;
                    }
                    catch { return false; }
                };
                Artemis.BackEnd.Detalhamento.TagsDeVinculo.CompletarContextoIfc(pipe, ctx);
                return ctx;
            }
            catch { return null; }
        }
        /// <summary>
        /// The system name is tried in three steps: the connected piping system's type name, then
        /// the system type parameter's element name, then the formatted system classification. It
        /// returns "" if all three fail.
        /// </summary>
        private static string SistemaDoTubo(Autodesk.Revit.DB.Element pipe, Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var curva = pipe as Autodesk.Revit.DB.MEPCurve;
                var sistema = curva != null ? curva.MEPSystem as Autodesk.Revit.DB.Plumbing.PipingSystem : null;
                var tipo = sistema != null && doc != null ? doc.GetElement(sistema.GetTypeId()) as Autodesk.Revit.DB.Plumbing.PipingSystemType : null;
                if (tipo != null && !string.IsNullOrEmpty(tipo.Name)) return tipo.Name;
            }
            catch { }
            try
            {
                var p = pipe.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                var tipo = p != null && p.HasValue && doc != null ? doc.GetElement(p.AsElementId()) as Autodesk.Revit.DB.Plumbing.PipingSystemType : null;
                if (tipo != null && !string.IsNullOrEmpty(tipo.Name)) return tipo.Name;
            }
            catch { }
            try
            {
                var p = pipe.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
                if (p != null) return p.AsValueString() ?? p.AsString() ?? "";
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Returns the segment parameter's text if it is non-blank. Otherwise it returns the name
        /// of the first segment rule in the pipe type's routing preferences whose part has a
        /// non-blank name, or "".
        /// </summary>
        private static string SegmentoDoTubo052(Autodesk.Revit.DB.Element el, Autodesk.Revit.DB.Document doc)
        {
            if (el == null) return "";
            try
            {
                var p = el.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_PIPE_SEGMENT_PARAM);
                if (p != null)
                {
                    string valor = p.StorageType == Autodesk.Revit.DB.StorageType.String ? p.AsString() : p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(valor)) return valor.Trim();
                }
            }
            catch { }
            try
            {
                var tipo = doc != null ? doc.GetElement(el.GetTypeId()) as Autodesk.Revit.DB.Plumbing.PipeType : null;
                var rpm = tipo != null ? tipo.RoutingPreferenceManager : null;
                if (rpm == null) return "";
                int n = rpm.GetNumberOfRules(Autodesk.Revit.DB.RoutingPreferenceRuleGroupType.Segments);
                for (int i = 0; i < n; i++)
                {
                    var regra = rpm.GetRule(Autodesk.Revit.DB.RoutingPreferenceRuleGroupType.Segments, i);
                    if (regra == null) continue;
                    var parte = doc.GetElement(regra.MEPPartId);
                    if (parte == null) continue;
                    string nome = parte.Name;
                    if (!string.IsNullOrWhiteSpace(nome)) return nome.Trim();
                }
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Computes an additive penalty from phase, preference and step. With nModelos = 4: pdist
        /// is 4, the non-preferred term is 40, the phase-2 term is 10*max(10,8) = 100, and phase 2,
        /// non-preferred, step 1 gives 100+40+10 = 150. The phase-2 term is always at least twice
        /// the non-preferred term.
        /// </summary>
        private static int PenalPrefTubo(int fase, bool preferida, int degrau, int nModelos)
        {
            int pdist = System.Math.Max(3, nModelos);
            int dllPrefe = 10 * pdist, porPerfil = 10 * System.Math.Max(10, 2 * pdist);
            return (fase == 2 ? porPerfil : 0) + (preferida ? 0 : dllPrefe) + 10 * degrau;
        }
        /// <summary>
        /// The symbol's own model name wins; otherwise a name is derived from the variant index.
        /// </summary>
        private static string NomeDoModeloTubo(SymClass s, int variante)
        {
            if (s != null && !string.IsNullOrEmpty(s.Modelo)) return s.Modelo;
            return NomeVarianteTubo(variante);
        }
        private void LogModeloTubo(string grupo, int indice, string nome, string texto)
        {
            if (_modTubo == null) return;
            _modTubo.LinhasDeModelo++;
            // The counter keeps growing past 60 so the total stays known, but only the first 60
            // lines are written; indices are shown 1-based.
            if (_modTubo.LinhasDeModelo > 60) return;
            LogTubo(string.Format(CultureInfo.InvariantCulture, "  [TUBO-MODELOS] {0} #{1} '{2}': {3}", grupo, indice + 1, nome, texto));
        }
    }
}
