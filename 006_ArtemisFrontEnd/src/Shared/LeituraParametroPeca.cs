/*
 * Reads Revit element parameters by name, trying the instance element first and then its type
 * element. It wraps these reads in delegates: one returns text and one tests whether a parameter
 * exists. These delegates and the built-in type description are passed to
 * RegrasEnumeracao.DescricaoDaPeca. Any exception from the Revit reads becomes empty text or
 * false.
 */
using System;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Shared
{
    public static class LeituraParametroPeca
    {
        public static string LerPorNome(Element e, string nome)
        {
            if (e == null || string.IsNullOrEmpty(nome)) return "";
            try
            {
                foreach (Parameter p in e.GetParameters(nome))
                    if (p != null && p.HasValue)
                    {
                        // Text parameters are read raw and the others as Revit's formatted display
                        // value. Among parameters that share the name, the first one with
                        // non-empty text wins.
                        string s = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                        if (!string.IsNullOrEmpty(s)) return s;
                    }
            }
            catch { }
            return "";
        }

        public static Func<string, string> Leitor(Element el, Element tipo)
        {
            return nome =>
            {
                string v = LerPorNome(el, nome);
                // The type element is read only when the instance has no non-empty value.
                if (string.IsNullOrEmpty(v) && tipo != null) v = LerPorNome(tipo, nome);
                return v ?? "";
            };
        }

        public static bool Existe(Element el, Element tipo, string nome)
        {
            if (string.IsNullOrEmpty(nome)) return false;
            // A parameter counts as present even when it has no value, which LerPorNome would
            // skip.
            return Tem(el, nome) || Tem(tipo, nome);
        }

        private static bool Tem(Element e, string nome)
        {
            if (e == null) return false;
            try
            {
                System.Collections.Generic.IList<Parameter> ps = e.GetParameters(nome);
                return ps != null && ps.Count > 0;
            }
            catch { return false; }
        }

        public static Func<string, bool> Existencia(Element el, Element tipo)
        {
            return nome => Existe(el, tipo, nome);
        }

        public static string DescricaoBuiltinDoTipo(Autodesk.Revit.DB.Element tipo)
        {
            try
            {
                Autodesk.Revit.DB.Parameter p = tipo != null
                    ? tipo.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_DESCRIPTION)
                    : null;
                return p != null ? p.AsString() : ""; 
            }
            catch { return ""; }
        }

        public static string DescricaoDaPeca(Element el, Element tipo, Func<string, string> ler)
        {
            // When ler is null, the instance-then-type reader is built here. The built-in
            // description is passed as a callback, so it is read only if RegrasEnumeracao asks for
            // it.
            return RegrasEnumeracao.DescricaoDaPeca(
                ler ?? Leitor(el, tipo),
                () => DescricaoBuiltinDoTipo(tipo));
        }
    }
}
