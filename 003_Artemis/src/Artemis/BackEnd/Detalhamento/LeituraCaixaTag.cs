/*
 * Builds an EntradaCaixa describing one family instance and hands it to CaixaTag to produce tag
 * box texts. Identification comes first: code, rule label, family and type names, nesting and
 * connections. Parameters and bounding-box size are read only when CaixaTag.PrecisaMedir asks for
 * them. Parameter values are kept only for a small set of spec types, which are compared with
 * their version suffix stripped.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Artemis.Shared;

namespace Artemis.BackEnd.Detalhamento
{
    public static class LeituraCaixaTag
    {
        /// <summary>
        /// Connections are filled before PrecisaMedir so that decision can see them. leuMedidas
        /// reports only that measuring ran, not that any value was found.
        /// </summary>
        public static ResultadoCaixaTag Aplicar(Document doc, FamilyInstance fi,
            string sigla, string rotuloRegra, string diametroNormal, string alturaNormal,
            IList<LigacaoMedida> ligacoes, out bool leuMedidas)
        {
            leuMedidas = false;
            EntradaCaixa entrada = Entrada(fi, sigla, rotuloRegra);
            CaixaTag.PreencherLigacoes(entrada, ligacoes);
            if (CaixaTag.PrecisaMedir(entrada, diametroNormal, alturaNormal))
            {
                PreencherMedidas(doc, fi, entrada);
                leuMedidas = true;
            }
            return CaixaTag.Textos(entrada, diametroNormal, alturaNormal);
        }

        /// <summary>
        /// Null code or label become empty strings. With a null instance or a failed symbol read,
        /// Familia and Tipo stay empty. Aninhado keeps its default when the instance is null or
        /// SuperComponent throws.
        /// </summary>
        public static EntradaCaixa Entrada(FamilyInstance fi, string sigla, string rotuloRegra)
        {
            EntradaCaixa entrada = new EntradaCaixa();
            entrada.Sigla = sigla ?? "";
            entrada.RotuloRegra = rotuloRegra ?? "";
            entrada.Familia = "";
            entrada.Tipo = "";
            if (fi == null) return entrada;
            try
            {
                FamilySymbol sym = fi.Symbol;
                if (sym != null)
                {
                    entrada.Tipo = sym.Name ?? "";
                    if (sym.Family != null) entrada.Familia = sym.Family.Name ?? "";
                }
            }
            catch { }
            try { entrada.Aninhado = fi.SuperComponent != null; } catch { }
            return entrada;
        }

        public static void PreencherMedidas(Document doc, FamilyInstance fi, EntradaCaixa e)
        {
            if (fi == null || e == null) return;
            // Instance parameters are appended first and type parameters second, into the same
            // list. DoTipo tells them apart, so one name can appear twice.
            _Ler(fi, false, e.Parametros);
            Element tipo = null;
            // A null doc or a failed lookup leaves tipo null, and _Ler then adds nothing.
            try { tipo = doc != null ? doc.GetElement(fi.GetTypeId()) : null; } catch { }
            _Ler(tipo, true, e.Parametros);
            try
            {
                // Passing null asks for the model bounding box rather than a view's. Extents in
                // feet become centimetres at 30.48 per foot, so 2 ft gives 60.96 cm. Abs makes the
                // size positive whatever the corner order.
                BoundingBoxXYZ bb = fi.get_BoundingBox(null);
                if (bb != null && bb.Min != null && bb.Max != null)
                {
                    e.CaixaDxCm = Math.Abs(bb.Max.X - bb.Min.X) * 30.48;
                    e.CaixaDyCm = Math.Abs(bb.Max.Y - bb.Min.Y) * 30.48;
                    e.CaixaDzCm = Math.Abs(bb.Max.Z - bb.Min.Z) * 30.48;
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses GetOrderedParameters order, falling back to the Parameters set when that is null or
        /// throws. Entries without a value, with a blank name or with a blank string are skipped.
        /// Doubles are kept only for length, volume and number, and integers only for yes/no and
        /// integer. Any parameter that throws is dropped on its own without stopping the loop.
        /// </summary>
        private static void _Ler(Element el, bool doTipo, List<ParametroCaixa> saida)
        {
            if (el == null || saida == null) return;
            IList<Parameter> ordenados = null;
            try { ordenados = el.GetOrderedParameters(); } catch { ordenados = null; }
            if (ordenados == null)
            {
                ordenados = new List<Parameter>();
                try { foreach (Parameter qp in el.Parameters) ordenados.Add(qp); }
                catch { }
            }
            foreach (Parameter p in ordenados)
            {
                try
                {
                    if (p == null || !p.HasValue) continue;
                    Definition def = p.Definition;
                    if (def == null || string.IsNullOrWhiteSpace(def.Name)) continue;
                    ParametroCaixa pc = new ParametroCaixa();
                    pc.Nome = def.Name;
                    pc.DoTipo = doTipo;
                    if (p.StorageType == StorageType.String)
                    {
                        string t = p.AsString();
                        if (string.IsNullOrWhiteSpace(t)) continue;
                        pc.Dado = DadoParametroCaixa.Texto;
                        pc.Texto = t;
                    }
                    else if (p.StorageType == StorageType.Double)
                    {
                        string spec = _SemVersao(def);
                        if (spec == _LENGTH)
                        {
                            pc.Dado = DadoParametroCaixa.Comprimento;
                            pc.Valor = p.AsDouble(); // pés internos
                        }
                        else if (spec == _VOLUME)
                        {
                            pc.Dado = DadoParametroCaixa.Volume;
                            pc.Valor = p.AsDouble() * 28.316846592; // pés³ → litros
                        }
                        else if (spec == _NUMBER)
                        {
                            pc.Dado = DadoParametroCaixa.Numero;
                            pc.Valor = p.AsDouble();
                        }
                        else continue; // Angle/Area/...: fora
                    }
                    else if (p.StorageType == StorageType.Integer)
                    {
                        string spec = _SemVersao(def);
                        if (spec == _YESNO)
                        {
                            pc.Dado = DadoParametroCaixa.Sim;
                            // Yes/no values are normalised, so any nonzero stored value becomes 1.
                            pc.Valor = p.AsInteger() != 0 ? 1 : 0;
                        }
                        else if (spec == _INTEGER)
                        {
                            pc.Dado = DadoParametroCaixa.Numero;
                            pc.Valor = p.AsInteger();
                        }
                        else continue;
                    }
                    else continue; // ElementId/Invalid: fora
                    saida.Add(pc);
                }
                catch { }
            }
        }

        /// <summary>
        /// Spec ids are stripped once, at type initialisation, in the same way as parameter
        /// definitions, so the comparisons ignore version suffixes.
        /// </summary>
        private static readonly string _LENGTH = _SemVersao(SpecTypeId.Length);
        private static readonly string _VOLUME = _SemVersao(SpecTypeId.Volume);
        private static readonly string _NUMBER = _SemVersao(SpecTypeId.Number);
        private static readonly string _INTEGER = _SemVersao(SpecTypeId.Int.Integer);
        private static readonly string _YESNO = _SemVersao(SpecTypeId.Boolean.YesNo);

        private static string _SemVersao(Definition def)
        {
            // A definition whose data type cannot be read yields an empty string.
            try { return _SemVersao(def.GetDataType()); } catch { return ""; }
        }

        private static string _SemVersao(ForgeTypeId id)
        {
            try
            {
                // The string is cut at the last '-', so "autodesk.spec.aec:length-2.0.0" becomes
                // "autodesk.spec.aec:length". With no '-', or one at index 0, the string is
                // returned whole. A null id or a failure gives an empty string.
                string t = id != null ? (id.TypeId ?? "") : "";
                int i = t.LastIndexOf('-');
                return i > 0 ? t.Substring(0, i) : t;
            }
            catch { return ""; }
        }
    }
}
