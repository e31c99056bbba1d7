using System;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    // O texto do título de cada vista, a partir do modelo com os campos
    //     {nome}  {nivel}  {ambiente}  {sistema}  {escala}
    // Cada campo é trocado pelo valor, os espaços repetidos viram um só e
    // o traço que sobrar no fim sai.
    public static class ModeloDeTitulo
    {
        public static string Expandir(
            string modelo, string nome, string nivel, string ambiente,
            string sistema, string escala)
        {
            string t = modelo ?? "";
            t = _Troca(t, "{nome}", nome);
            t = _Troca(t, "{nivel}", nivel);
            t = _Troca(t, "{ambiente}", ambiente);
            t = _Troca(t, "{sistema}", sistema);
            t = _Troca(t, "{escala}", escala);
            // Empty fields leave double spaces behind, so runs of two or more spaces are collapsed
            // to one before trimming.
            t = Regex.Replace(t, " {2,}", " ").Trim();
            // A separator left dangling at the end is stripped repeatedly. For example, "Planta -
            // " with an empty {nivel} becomes "Planta".
            while (t.EndsWith("-", StringComparison.Ordinal)
                || t.EndsWith("–", StringComparison.Ordinal))
                t = t.Substring(0, t.Length - 1).TrimEnd();
            return t;
        }

        private static string _Troca(string s, string ficha, string valor)
        {
            int i;
            // Matching is case-insensitive and replaces every occurrence. If the value itself
            // contained the placeholder text, this loop would never finish.
            while ((i = s.IndexOf(ficha,
                StringComparison.OrdinalIgnoreCase)) >= 0)
                s = s.Substring(0, i) + valor + s.Substring(i + ficha.Length);
            return s;
        }
    }
}
