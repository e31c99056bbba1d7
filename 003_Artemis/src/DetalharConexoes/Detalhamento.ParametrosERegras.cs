/*
 * Part of a Revit external command that labels pipe fittings and accessories; this part decides
 * where the label text goes, how it is numbered, which tag symbol is used and which elements get a
 * tag at all. The prefix and digit count come either from enumeration rules matched against a
 * ContextoConexao, or from name-keyed mappings selected by _cfgModo. The context is built from the
 * element's category, family and type, its largest connector diameter and widest connector angle,
 * and parameter lookups. Connected system and pipe type names are found by walking connector
 * references through _doc. Density filtering groups candidates by key and sub-area and keeps only
 * as many untagged ones as each group's quota needs, preferring the lowest criticality. Sampling
 * helpers pair each element type with one placed instance so a shared parameter GUID can be
 * checked on both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;
using Artemis.BackEnd.Detalhamento;

#pragma warning disable

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Reports whether an ElementBinding covers the fitting category and/or the accessory
        /// category, comparing category ids through ElementIdCompat.ValorId. Any other binding
        /// kind, or a null category set, leaves both flags false. A null category argument keeps
        /// its own flag false. An exception while enumerating is swallowed, so flags already set
        /// stay set.
        /// </summary>
        private static void _CategoriasDoBinding(Binding bind, Category catFit, Category catAce, out bool temFit, out bool temAce)
        {
            temFit = false;
            temAce = false;
            ElementBinding elemBind = bind as ElementBinding;
            if (elemBind == null || elemBind.Categories == null)
            {
                return;
            }
            try
            {
                foreach (Category cat in elemBind.Categories)
                {
                    if (catFit != null && ElementIdCompat.ValorId(cat.Id) == ElementIdCompat.ValorId(catFit.Id))
                    {
                        temFit = true;
                    }
                    if (catAce != null && ElementIdCompat.ValorId(cat.Id) == ElementIdCompat.ValorId(catAce.Id))
                    {
                        temAce = true;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a log label from the shared-parameter tuple: Item2 quoted as the name, Item1 as
        /// the GUID and Item4 as the tag family; Item3 is not used.
        /// </summary>
        private static string _RotuloShared((Guid, string, ForgeTypeId, string) sp)
        {
            return "'" + sp.Item2 + "' (GUID " + sp.Item1.ToString() + ", familia de tag '" + sp.Item4 + "')";
        }

        /// <summary>
        /// Maps the two target flags to a readable label, e.g. (true, false) gives "Conexoes" and
        /// (false, false) gives "nenhuma categoria-alvo".
        /// </summary>
        private static string _CategoriasAlvoTexto(bool conexoes, bool acessorios)
        {
            if (conexoes & acessorios)
            {
                return "Conexoes e Acessorios";
            }
            if (conexoes)
            {
                return "Conexoes";
            }
            if (acessorios)
            {
                return "Acessorios";
            }
            return "nenhuma categoria-alvo";
        }

        /// <summary>
        /// Fittings are sampled before accessories; each tuple is (is a fitting, element type, one
        /// placed instance of that type or null).
        /// </summary>
        private List<(bool, Element, Element)> _AmostrasDePecas()
        {
            List<(bool, Element, Element)> amostras = new List<(bool, Element, Element)>();
            _AmostrarCategoria(BuiltInCategory.OST_PipeFitting, true, amostras);
            _AmostrarCategoria(BuiltInCategory.OST_PipeAccessory, false, amostras);
            return amostras;
        }

        /// <summary>
        /// Two passes over one category. The first maps each type id to the first instance met;
        /// later instances of the same type are ignored. The second adds one entry per element
        /// type, whether placed or not. If anything throws, entries already added stay in the list
        /// and a log line notes that this category's pieces are missing from the family check.
        /// </summary>
        private void _AmostrarCategoria(BuiltInCategory bic, bool ehConexao, List<(bool, Element, Element)> r)
        {
            try
            {
                Dictionary<long, Element> instanciaPorTipo = new Dictionary<long, Element>();
                foreach (Element inst in new FilteredElementCollector(_doc).OfCategory(bic).WhereElementIsNotElementType())
                {
                    ElementId tipoId = null;
                    try
                    {
                        tipoId = inst.GetTypeId();
                    }
                    catch
                    {
                    }
                    // Negative id values are skipped, which excludes ElementId.InvalidElementId
                    // (-1). ContainsKey keeps the first instance per type.
                    if (!(tipoId == null) && ElementIdCompat.ValorId(tipoId) >= 0L && !instanciaPorTipo.ContainsKey(ElementIdCompat.ValorId(tipoId)))
                    {
                        instanciaPorTipo[ElementIdCompat.ValorId(tipoId)] = inst;
                    }
                }
                foreach (Element tipo in new FilteredElementCollector(_doc).OfCategory(bic).WhereElementIsElementType())
                {
                    Element colocada;
                    // A miss leaves colocada null, so unplaced types still get an entry with no
                    // instance.
                    instanciaPorTipo.TryGetValue(ElementIdCompat.ValorId(tipo.Id), out colocada);
                    r.Add((ehConexao, tipo, colocada));
                }
            }
            catch (Exception ex)
            {
                _LogNumera("  [PARAM-TAG-TERC] nao consegui amostrar as pecas de " + bic.ToString() + " (" + ex.GetType().Name + ": " + ex.Message + ") - a guarda 'ja tem pela familia' ficou sem essas pecas");
            }
        }

        /// <summary>
        /// Counts the samples in the requested categories that expose parameter g, checking the
        /// type first and the placed instance only as a fallback. tiposColocados counts every
        /// placed type, with or without g. tiposComG counts placed types with g, and
        /// naoColocadosComG counts types with g but no instance. exemplo is "Family : Type" of the
        /// first match. Example, fittings only: type A is placed and has g, type B is unplaced and
        /// has g. That gives tiposComG=1, tiposColocados=1, naoColocadosComG=1, exemplo from A.
        /// </summary>
        private static void _PecasComGuidPelaFamilia(List<(bool, Element, Element)> amostras, Guid g, bool olharConexoes, bool olharAcessorios, out int tiposComG, out int tiposColocados, out int naoColocadosComG, out string exemplo)
        {
            tiposComG = 0;
            tiposColocados = 0;
            naoColocadosComG = 0;
            exemplo = null;
            if (amostras == null)
            {
                return;
            }
            foreach ((bool, Element, Element) amostra in amostras)
            {
                // Skips fitting samples when olharConexoes is false and accessory samples when
                // olharAcessorios is false.
                if (amostra.Item1 ? !olharConexoes : !olharAcessorios)
                {
                    continue;
                }
                bool tem = false;
                try
                {
                    tem = amostra.Item2.get_Parameter(g) != null;
                }
                catch
                {
                }
                // The instance is read only when the type lacks g, so a parameter found on either
                // counts once.
                if (!tem && amostra.Item3 != null)
                {
                    try
                    {
                        tem = amostra.Item3.get_Parameter(g) != null;
                    }
                    catch
                    {
                    }
                }
                if (amostra.Item3 != null)
                {
                    tiposColocados++;
                }
                if (tem)
                {
                    if (amostra.Item3 != null)
                    {
                        tiposComG++;
                    }
                    else
                    {
                        naoColocadosComG++;
                    }
                    if (exemplo == null)
                    {
                        ElementType tipo = amostra.Item2 as ElementType;
                        exemplo = tipo != null ? string.Concat(tipo.FamilyName, " : ", tipo.Name) : amostra.Item2.Name;
                    }
                }
            }
        }

        /// <summary>
        /// Convenience overload that discards the tier reported by the full version.
        /// </summary>
        private Parameter ParametroEspelho(Element fitting)
        {
            int nivel;
            return ParametroEspelho(fitting, out nivel);
        }

        /// <summary>
        /// Picks a writable string parameter for the connection text in three tiers, reported
        /// through nivel. Tier 0 is the first entry of _paramsSharedDaTag present on the element.
        /// Tier 1 is a parameter named "Conexao" or "Conexão", ignoring case. Tier 2 is the
        /// instance Comments parameter. Otherwise it returns null with nivel -1. A candidate that
        /// throws is skipped, not fatal.
        /// </summary>
        private Parameter ParametroEspelho(Element fitting, out int nivel)
        {
            nivel = -1;
            foreach ((Guid, string) shared in _paramsSharedDaTag)
            {
                Guid guid = shared.Item1;
                string nome = shared.Item2;
                try
                {
                    // The GUID of ConexaoTagParametro itself is never returned from this method.
                    if (guid == ConexaoTagParametro.GUID)
                    {
                        continue;
                    }
                    // The name is lowercased before the exclusion test; a null name is tested as
                    // empty.
                    if (_NomeContemExcluido((nome ?? "").ToLowerInvariant()))
                    {
                        continue;
                    }
                    Parameter p = fitting.get_Parameter(guid);
                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                    {
                        nivel = 0;
                        return p;
                    }
                }
                catch
                {
                }
            }
            // Tier 1 scans every parameter of the element; the first match in enumeration order
            // wins.
            foreach (Parameter p in fitting.Parameters)
            {
                try
                {
                    if (p.StorageType != StorageType.String)
                    {
                        continue;
                    }
                    if (p.IsReadOnly)
                    {
                        continue;
                    }
                    if (p.Definition == null)
                    {
                        continue;
                    }
                    string nome = p.Definition.Name ?? "";
                    if (string.Equals(nome, "Conexao", StringComparison.OrdinalIgnoreCase) || string.Equals(nome, "Conexão", StringComparison.OrdinalIgnoreCase))
                    {
                        nivel = 1;
                        return p;
                    }
                }
                catch
                {
                }
            }
            try
            {
                Parameter comentarios = fitting.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (comentarios != null && !comentarios.IsReadOnly && comentarios.StorageType == StorageType.String)
                {
                    nivel = 2;
                    return comentarios;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Digit count for a prefix. It is fixed at 2 when rule-based numbering is off. Otherwise
        /// the first active rule whose trimmed prefix equals prefixo (ordinal, case-sensitive)
        /// decides, clamped to 1..3: Digitos 5 gives 3 and 0 gives 1. Failing that, the rest
        /// configuration's digits apply when its effective prefix matches, else 1. Only the rule
        /// prefix is trimmed, not the argument.
        /// </summary>
        private int _DigitosDoPrefixo(string prefixo)
        {
            if (!REGRAS_ENUMERACAO_CONEXAO)
            {
                return 2;
            }
            if (_regrasEnum != null)
            {
                foreach (RegraEnumeracao regra in _regrasEnum)
                {
                    if (regra != null && regra.Ativa)
                    {
                        if (string.Equals((regra.Prefixo ?? "").Trim(), prefixo, StringComparison.Ordinal))
                        {
                            return Math.Max(1, Math.Min(3, regra.Digitos));
                        }
                    }
                }
            }
            if (_restoEnum != null && string.Equals(_restoEnum.PrefixoEfetivo, prefixo, StringComparison.Ordinal))
            {
                return _restoEnum.DigitosEfetivos;
            }
            return 1;
        }

        /// <summary>
        /// Passes the Ativa and Prefixo values of non-null rules to NumeracaoPorPeca.HaRegraAtiva
        /// as two parallel lists. Null rules are dropped from both, so positions match each other
        /// but not _regrasEnum. A null rule list returns false.
        /// </summary>
        private bool HaRegraAtiva()
        {
            List<RegraEnumeracao> regras = _regrasEnum;
            if (regras == null)
            {
                return false;
            }
            List<bool> ativas = new List<bool>(regras.Count);
            List<string> prefixos = new List<string>(regras.Count);
            foreach (RegraEnumeracao regra in regras)
            {
                if (regra != null)
                {
                    ativas.Add(regra.Ativa);
                    prefixos.Add(regra.Prefixo);
                }
            }
            return NumeracaoPorPeca.HaRegraAtiva(ativas, prefixos);
        }

        /// <summary>
        /// Fills the context used to match enumeration rules. Familia and Tipo both start as the
        /// pipe type name. They are replaced by EscolhasDoLote.NomeIfc of the symbol name and
        /// EscolhasDoLote.FamiliaDe of the symbol when those return non-null. A null entry or
        /// element returns a context holding only these defaults.
        /// </summary>
        private ContextoConexao MontarContextoRegra(ElementEntry entry, string sistema, string famTubo)
        {
            ContextoConexao ctx = new ContextoConexao { Sistema = sistema ?? "", Familia = famTubo ?? "", Tipo = famTubo ?? "" };
            Element el = entry != null ? entry.El : null;
            if (el == null)
            {
                return ctx;
            }
            try
            {
                if (el.Category != null)
                {
                    ctx.Categoria = el.Category.Name ?? "";
                }
            }
            catch
            {
            }
            try
            {
                FamilyInstance fi = el as FamilyInstance;
                if (fi != null && fi.Symbol != null)
                {
                    ctx.Tipo = EscolhasDoLote.NomeIfc(fi.Symbol.Name) ?? ctx.Tipo;
                    if (fi.Symbol.Family != null)
                    {
                        ctx.Familia = EscolhasDoLote.FamiliaDe(fi.Symbol) ?? ctx.Familia;
                    }
                }
            }
            catch
            {
            }
            // Both are null when the element is not a FamilyInstance with a connector manager.
            ctx.Diametro = _DiametroMaiorMm(el);
            ctx.Angulo = _AnguloEntreConectores(el);
            // Looks on the instance first, then on its type. String parameters give their raw
            // text, others AsValueString, the display text with units. A missing parameter or any
            // exception gives "".
            Func<string, string> lookup = nome =>
            {
                try
                {
                    Parameter p = el.LookupParameter(nome);
                    if (p == null)
                    {
                        Element tipo = _doc != null ? _doc.GetElement(el.GetTypeId()) : null;
                        if (tipo != null)
                        {
                            p = tipo.LookupParameter(nome);
                        }
                    }
                    if (p == null)
                    {
                        return "";
                    }
                    if (p.StorageType == StorageType.String)
                    {
                        return p.AsString() ?? "";
                    }
                    return p.AsValueString() ?? "";
                }
                catch
                {
                    return "";
                }
            };
            ctx.LookupParametro = lookup;
            // Presence test with the same instance-then-type order; an exception counts as absent.
            ctx.ExisteParametro = nome =>
            {
                try
                {
                    if (el.LookupParameter(nome) != null)
                    {
                        return true;
                    }
                    Element tipo = _doc != null ? _doc.GetElement(el.GetTypeId()) : null;
                    return tipo != null && tipo.LookupParameter(nome) != null;
                }
                catch
                {
                    return false;
                }
            };
            // "Descrição" wins; "UnMEP" is read only when it is empty or missing.
            ctx.Descricao = lookup("Descrição");
            if (string.IsNullOrEmpty(ctx.Descricao))
            {
                ctx.Descricao = lookup("UnMEP");
            }
            // Runs last, so it sees every field already set above.
            TagsDeVinculo.CompletarContextoIfc(el, ctx);
            return ctx;
        }

        /// <summary>
        /// Largest connector diameter in millimetres, rounded to one decimal. Radius is in internal
        /// feet, so it is doubled and converted: radius 0.082021 ft gives 0.164042 ft, or 50.0 mm.
        /// Connectors whose Radius throws are skipped. With no positive value the result is null.
        /// </summary>
        private double? _DiametroMaiorMm(Element el)
        {
            try
            {
                FamilyInstance fi = el as FamilyInstance;
                ConnectorManager cm = fi != null && fi.MEPModel != null ? fi.MEPModel.ConnectorManager : null;
                if (cm == null)
                {
                    return null;
                }
                double maior = -1d;
                foreach (Connector con in cm.Connectors)
                {
                    try
                    {
                        double diametro = UnitUtils.ConvertFromInternalUnits(con.Radius * 2d, UnitTypeId.Millimeters);
                        if (diametro > maior)
                        {
                            maior = diametro;
                        }
                    }
                    catch
                    {
                    }
                }
                // The negated test also catches NaN, returning null rather than a meaningless
                // diameter.
                if (!(maior > 0d))
                {
                    return null;
                }
                return Math.Round(maior, 1);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Widest angle between any two connector directions (BasisZ), folded into 0..90 degrees. A
        /// straight coupling has opposite directions: dot -1, 180 degrees, folded to 0. A 90-degree
        /// elbow gives 90. A 45-degree elbow has outward directions 135 degrees apart, folded to
        /// 45. A tee's pairs give 0 and 90, so the result is 90.
        /// </summary>
        private double? _AnguloEntreConectores(Element el)
        {
            try
            {
                FamilyInstance fi = el as FamilyInstance;
                ConnectorManager cm = fi != null && fi.MEPModel != null ? fi.MEPModel.ConnectorManager : null;
                if (cm == null)
                {
                    return null;
                }
                List<XYZ> direcoes = new List<XYZ>();
                foreach (Connector con in cm.Connectors)
                {
                    try
                    {
                        direcoes.Add(con.CoordinateSystem.BasisZ.Normalize());
                    }
                    catch
                    {
                    }
                }
                // With fewer than two readable directions no angle exists, so the result is null.
                if (direcoes.Count < 2)
                {
                    return null;
                }
                double maior = 0d;
                for (int i = 0; i < direcoes.Count; i++)
                {
                    for (int j = i + 1; j < direcoes.Count; j++)
                    {
                        double dot = direcoes[i].DotProduct(direcoes[j]);
                        // Rounding can push the dot product of unit vectors just past ±1, where
                        // Math.Acos returns NaN; clamping prevents that.
                        if (dot > 1d)
                        {
                            dot = 1d;
                        }
                        if (dot < -1d)
                        {
                            dot = -1d;
                        }
                        double angulo = Math.Acos(dot) * 180d / Math.PI;
                        if (angulo > 90d)
                        {
                            angulo = 180d - angulo;
                        }
                        if (angulo > maior)
                        {
                            maior = angulo;
                        }
                    }
                }
                return Math.Round(maior, 1);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// RegrasEnumeracao.Casar picks the rule. A null rule or blank prefix falls back to
        /// _PrefixoResto with indice -1. Otherwise indice is the rule's position in _regrasEnum and
        /// the prefix is returned trimmed.
        /// </summary>
        private string _PrefixoDaRegraOuResto(ContextoConexao ctx, out int indice)
        {
            indice = -1;
            RegraEnumeracao regra = RegrasEnumeracao.Casar(_regrasEnum, ctx);
            if (regra == null || string.IsNullOrWhiteSpace(regra.Prefixo))
            {
                return _PrefixoResto;
            }
            indice = _regrasEnum.IndexOf(regra);
            return regra.Prefixo.Trim();
        }

        /// <summary>
        /// Same as ResolverPrefixoEIndice but drops the rule index.
        /// </summary>
        private string ResolverPrefixoNomenclatura(ElementEntry entry)
        {
            int indice;
            return ResolverPrefixoEIndice(entry, out indice);
        }

        /// <summary>
        /// With rule-based numbering, the prefix comes from rule matching on a freshly built
        /// context. Otherwise _nomenclaturaPorChave is tried with two keys: in "familia" mode (any
        /// case) the pipe type comes first and the system second, in any other mode the reverse.
        /// Example, mode "familia", pipe type "PVC", system "Esgoto": "PVC" is tried, then
        /// "Esgoto". A hit gives indice 0; a blank mapped value counts as a miss.
        /// </summary>
        private string ResolverPrefixoEIndice(ElementEntry entry, out int indice)
        {
            indice = -1;
            string sistema = entry.SistemaConectado ?? "";
            string tipoTubo = ObterTipoTuboConectado(entry.El) ?? "";
            if (REGRAS_ENUMERACAO_CONEXAO)
            {
                return _PrefixoDaRegraOuResto(MontarContextoRegra(entry, sistema, tipoTubo), out indice);
            }
            string chavePrincipal = string.Equals(_cfgModo, "familia", StringComparison.OrdinalIgnoreCase) ? tipoTubo : sistema;
            string chaveSecundaria = string.Equals(_cfgModo, "familia", StringComparison.OrdinalIgnoreCase) ? sistema : tipoTubo;
            if (_nomenclaturaPorChave != null)
            {
                string prefixo;
                if (!string.IsNullOrEmpty(chavePrincipal) && _nomenclaturaPorChave.TryGetValue(chavePrincipal, out prefixo) && !string.IsNullOrWhiteSpace(prefixo))
                {
                    indice = 0;
                    return prefixo.Trim();
                }
                string prefixo2;
                if (!string.IsNullOrEmpty(chaveSecundaria) && _nomenclaturaPorChave.TryGetValue(chaveSecundaria, out prefixo2) && !string.IsNullOrWhiteSpace(prefixo2))
                {
                    indice = 0;
                    return prefixo2.Trim();
                }
            }
            return _PrefixoResto;
        }

        /// <summary>
        /// A null or empty list returns before NumerarUniverso is called.
        /// </summary>
        private void NumerarConexoes(List<ElementEntry> entries)
        {
            if (entries == null || entries.Count == 0)
            {
                return;
            }
            NumerarUniverso(entries);
        }

        /// <summary>
        /// Tag symbol choice: a condition-based symbol from SimboloPorCondicaoConexao wins. Without
        /// mappings the default symbol is used. Otherwise the key is the connected system or pipe
        /// type according to _cfgModo, compared here with == and so case-sensitive. The mapped
        /// symbol name must also be in _cacheSyms, and any miss returns _tagSymbolPadrao.
        /// </summary>
        private FamilySymbol GetSymParaElemento(ElementEntry entry)
        {
            FamilySymbol porCondicao = SimboloPorCondicaoConexao(entry);
            if (porCondicao != null)
            {
                return porCondicao;
            }
            if (_discMappings == null || _discMappings.Count == 0)
            {
                return _tagSymbolPadrao;
            }
            string chave = "";
            // Any other mode value leaves the key empty, which always leads to the default symbol.
            if (_cfgModo == "sistema")
            {
                chave = entry.SistemaConectado;
            }
            else if (_cfgModo == "familia")
            {
                chave = ObterTipoTuboConectado(entry.El);
            }
            string nomeSym;
            FamilySymbol sym;
            if (!string.IsNullOrEmpty(chave) && _discMappings.TryGetValue(chave, out nomeSym) && _cacheSyms.TryGetValue(nomeSym, out sym))
            {
                return sym;
            }
            return _tagSymbolPadrao;
        }

        /// <summary>
        /// Returns the first non-empty system name found, in three stages. First, for each
        /// connected MEPCurve, its PipingSystem's type name, or that curve's "Nome do sistema"
        /// parameter. Next, the PipingSystem type name read from the fitting's own connectors.
        /// Last, the fitting's piping system type parameter. If all fail it returns "".
        /// </summary>
        private string ObterSistemaConectado(Element fitting)
        {
            FamilyInstance fi = fitting as FamilyInstance;
            if (fi == null)
            {
                return "";
            }
            ConnectorManager cm = fi.MEPModel != null ? fi.MEPModel.ConnectorManager : null;
            if (cm == null)
            {
                return "";
            }
            foreach (Connector con in cm.Connectors)
            {
                ConnectorSet refs = con.AllRefs;
                if (refs == null)
                {
                    continue;
                }
                foreach (Connector refCon in refs)
                {
                    MEPCurve curva = refCon.Owner as MEPCurve;
                    if (curva == null)
                    {
                        continue;
                    }
                    PipingSystem sys = curva.MEPSystem as PipingSystem;
                    if (sys != null)
                    {
                        Element tipoSys = _doc.GetElement(sys.GetTypeId());
                        if (tipoSys != null && !string.IsNullOrEmpty(tipoSys.Name))
                        {
                            return tipoSys.Name;
                        }
                    }
                    // Reached when the curve has no piping system or its type name is empty.
                    try
                    {
                        Parameter pNome = curva.LookupParameter("Nome do sistema");
                        if (pNome != null)
                        {
                            string nome = pNome.AsString();
                            if (!string.IsNullOrEmpty(nome))
                            {
                                return nome;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            try
            {
                foreach (Connector con in cm.Connectors)
                {
                    PipingSystem sys = con.MEPSystem as PipingSystem;
                    if (sys != null)
                    {
                        Element tipoSys = _doc.GetElement(sys.GetTypeId());
                        if (tipoSys != null && !string.IsNullOrEmpty(tipoSys.Name))
                        {
                            return tipoSys.Name;
                        }
                    }
                }
            }
            catch
            {
            }
            try
            {
                Parameter pTipoSys = fi.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                ElementId tipoId = pTipoSys != null ? pTipoSys.AsElementId() : null;
                if (tipoId != null && tipoId != ElementId.InvalidElementId)
                {
                    Element tipoSys = _doc.GetElement(tipoId);
                    if (tipoSys != null && !string.IsNullOrEmpty(tipoSys.Name))
                    {
                        return tipoSys.Name;
                    }
                }
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Type name of the first connected Pipe found through connector references. Other curve
        /// kinds are ignored, and no connected pipe gives "".
        /// </summary>
        private string ObterTipoTuboConectado(Element fitting)
        {
            FamilyInstance fi = fitting as FamilyInstance;
            if (fi == null)
            {
                return "";
            }
            ConnectorManager cm = fi.MEPModel != null ? fi.MEPModel.ConnectorManager : null;
            if (cm == null)
            {
                return "";
            }
            foreach (Connector con in cm.Connectors)
            {
                ConnectorSet refs = con.AllRefs;
                if (refs == null)
                {
                    continue;
                }
                foreach (Connector refCon in refs)
                {
                    Pipe tubo = refCon.Owner as Pipe;
                    if (tubo != null)
                    {
                        Element tipoTubo = _doc.GetElement(tubo.GetTypeId());
                        if (tipoTubo != null && !string.IsNullOrEmpty(tipoTubo.Name))
                        {
                            return tipoTubo.Name;
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Chooses which elements to tag. Selection runs over _elegiveisVista when it is set, so
        /// the result comes from the view's eligible set, not only from paraTagear. Each element's
        /// group key is its _ChaveAgrupamento plus its sub-area suffix. When the view defines
        /// sub-areas, each key gets its sub-area's density. Elements listed in _idsJaTagueadosVista
        /// count as already tagged.
        /// </summary>
        private List<Element> FiltrarPorDensidade(List<Element> paraTagear)
        {
            List<Element> universo = _elegiveisVista ?? paraTagear;
            HashSet<long> jaTagueados = _idsJaTagueadosVista ?? new HashSet<long>();
            DensidadePorRegiao regiao = DensidadePorRegiao.DaVista(_vista, "05.4 conexoes", null);
            Dictionary<string, int> densPorChave = new Dictionary<string, int>(StringComparer.Ordinal);
            List<string> chaves = new List<string>(universo.Count);
            List<bool> jaTem = new List<bool>(universo.Count);
            List<bool> desligados = new List<bool>(universo.Count);
            foreach (Element el in universo)
            {
                int idxRegiao = regiao != null ? regiao.Indice(el) : -1;
                desligados.Add(regiao != null && regiao.Desligado(idxRegiao));
                string chave = _ChaveAgrupamento(el) + DensidadePorRegiao.Sufixo(idxRegiao);
                if (regiao != null)
                {
                    // A repeated key is overwritten by the last element seen with that key.
                    densPorChave[chave] = regiao.Densidade(idxRegiao, _densidadeTag);
                }
                chaves.Add(chave);
                jaTem.Add(jaTagueados.Contains(ElementIdCompat.ValorId(el.Id)));
            }
            List<(long, double, double)> centrosPara = CentrosUvDe(paraTagear);
            // Shared by every criticality call in this run and handed to CalcularCriticidadeRapida
            // each time.
            Dictionary<long, (bool, double, double)> centroDe = new Dictionary<long, (bool, double, double)>();
            // Scores are computed only when SelecionarPorDensidade has to rank a group's free
            // elements.
            Func<int, double> criticidade = i => CalcularCriticidadeRapida(universo[i], centrosPara, centroDe);
            int grupos, elegiveis, jaComTag, cota, semTag;
            List<int> selecionados = SelecionarPorDensidade(chaves, jaTem, criticidade, _densidadeTag, out grupos, out elegiveis, out jaComTag, out cota, out semTag, regiao != null ? densPorChave : null);
            List<Element> resultado = new List<Element>(selecionados.Count);
            foreach (int idx in selecionados)
            {
                // Elements in sub-areas reported as off are dropped only after selection, so they
                // still count in group quotas and in every log counter except the final count.
                if (!desligados[idx])
                {
                    resultado.Add(universo[idx]);
                }
            }
            try
            {
                // Logging failures are swallowed so they cannot stop the tagging.
                BatchLog.Log(RegrasComunsPecaAcessorio.LinhaDensidade("05.4 conexoes", _densidadeTag, grupos, elegiveis, jaComTag, cota, semTag, resultado.Count) + (regiao != null ? " | sub-areas: " + regiao.Resumo() : ""));
            }
            catch
            {
            }
            return resultado;
        }

        /// <summary>
        /// Groups indices by key in first-seen order, with a null key treated as "". Example: keys
        /// [A, B, A] give A={0,2}, B={1}. In each group the already-tagged indices are counted, and
        /// FaltamPorDensidade gives how many more are needed at that group's density. If that
        /// covers every free index, all are taken; otherwise the lowest-criticality ones are taken.
        /// The cota output is reporting only: it sums CotaPorDensidade over groups.
        /// </summary>
        internal static List<int> SelecionarPorDensidade(IList<string> chaves, IList<bool> jaTem, Func<int, double> criticidade, int densidade, out int grupos, out int elegiveis, out int jaComTag, out int cota, out int semTag, IDictionary<string, int> densidadePorChave = null)
        {
            List<string> ordemChaves = new List<string>();
            Dictionary<string, List<int>> porChave = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            int total = chaves != null ? chaves.Count : 0;
            for (int i = 0; i < total; i++)
            {
                string chave = chaves[i] ?? "";
                List<int> indices;
                if (!porChave.TryGetValue(chave, out indices))
                {
                    indices = new List<int>();
                    porChave[chave] = indices;
                    ordemChaves.Add(chave);
                }
                indices.Add(i);
            }
            grupos = ordemChaves.Count;
            elegiveis = total;
            jaComTag = 0;
            cota = 0;
            semTag = 0;
            List<int> selecionados = new List<int>();
            foreach (string chave in ordemChaves)
            {
                List<int> indices = porChave[chave];
                int tamanho = indices.Count;
                int comTag = 0;
                List<int> livres = new List<int>();
                foreach (int idx in indices)
                {
                    // A null or shorter jaTem treats the index as untagged.
                    if (jaTem != null && idx < jaTem.Count && jaTem[idx])
                    {
                        comTag++;
                    }
                    else
                    {
                        livres.Add(idx);
                    }
                }
                jaComTag += comTag;
                semTag += livres.Count;
                int densGrupo;
                if (densidadePorChave == null || !densidadePorChave.TryGetValue(chave, out densGrupo))
                {
                    // Groups without their own entry use the global density.
                    densGrupo = densidade;
                }
                cota += RegrasComunsPecaAcessorio.CotaPorDensidade(tamanho, densGrupo);
                int faltam = RegrasComunsPecaAcessorio.FaltamPorDensidade(tamanho, comTag, densGrupo);
                if (faltam > 0 && livres.Count != 0)
                {
                    if (faltam >= livres.Count)
                    {
                        selecionados.AddRange(livres);
                    }
                    else
                    {
                        // Ascending order picks the lowest scores. OrderBy is stable, so ties keep
                        // index order. With no scorer every score is 0, and the first free indices
                        // are taken.
                        var ordenados = livres
                            .Select(i => new { I = i, S = criticidade != null ? criticidade(i) : 0d })
                            .OrderBy(x => x.S)
                            .ToList();
                        selecionados.AddRange(ordenados.Take(faltam).Select(x => x.I));
                    }
                }
            }
            // At density 100 or above with no per-key densities, the group picks are replaced by
            // every untagged index in order. Example: jaTem [true, false, false] gives [1, 2]. The
            // counters from the loop are still returned unchanged.
            if (densidade >= 100 && densidadePorChave == null)
            {
                selecionados = new List<int>();
                for (int i = 0; i < total; i++)
                {
                    if (jaTem == null || i >= jaTem.Count || !jaTem[i])
                    {
                        selecionados.Add(i);
                    }
                }
            }
            return selecionados;
        }
    }
}
