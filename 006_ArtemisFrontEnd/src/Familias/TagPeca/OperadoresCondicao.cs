using System;
using System.Linq;

namespace Artemis.FrontEnd.Familias.TagPeca
{

    /// <summary>
    /// Operadores disponíveis.
    /// </summary>
    public static class OperadoresCondicao
    {
        public const string EXISTE = "existe";
        public const string NAO_EXISTE = "nao existe";

        /// <summary>
        /// "e igual a" appears in both lists, so Rotulo and Valor need only one mapping for it.
        /// </summary>
        private static readonly string[] _TEXTO = ["contem", "nao contem", "e igual a", "diferente de"];
        private static readonly string[] _NUMERO = ["e igual a", "maior que", "menor que", "maior ou igual", "menor ou igual"];

        public static string[] Para(bool numero, string parametro)
        {
            // Each call returns a new array, so callers may modify it without touching the shared
            // lists.
            string[] b = numero ? _NUMERO : _TEXTO;

            // Pseudo-parâmetros (nome/tipo/sistema da família) são SEMPRE texto — nunca oferece "existe" pra eles.
            if (EhPseudoParametro(parametro)) return b.ToArray();

            // Parâmetros de INSTÂNCIA também oferecem "existe"/"nao existe" (verifica se o parâmetro tem valor).
            return b.Concat([EXISTE, NAO_EXISTE]).ToArray();
        }

        /// <summary>True se o operador é de "existência" (não compara valor).</summary>
        public static bool SemValor(string operador)
        {
            // Null or padded input is accepted; comparison ignores case, so "EXISTE" also counts
            // as an existence operator.
            string op = (operador ?? "").Trim();
            return string.Equals(op, EXISTE, StringComparison.OrdinalIgnoreCase)
                || string.Equals(op, NAO_EXISTE, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True se o "parâmetro" é um atributo da FAMÍLIA/sistema (não um parâmetro de instância) — só aceita operadores de texto.</summary>
        public static bool EhPseudoParametro(string parametro)
        {
            // Matching is exact apart from case and surrounding spaces; "Nome da família" with an
            // accent is not recognised.
            string p = (parametro ?? "").Trim();
            return string.Equals(p, "Nome da familia", StringComparison.OrdinalIgnoreCase)
                || string.Equals(p, "Tipo da familia", StringComparison.OrdinalIgnoreCase)
                || string.Equals(p, "Sistema", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps a stored operator to its display label; unknown values are returned untouched
        /// (untrimmed), null becomes "".
        /// </summary>
        public static string Rotulo(string valor)
        {
            return (valor ?? "").Trim() switch
            {
                "contem" => "contém",
                "nao contem" => "não contém",
                "e igual a" => "é igual a",
                "diferente de" => "diferente de",
                "maior que" => "maior que",
                "menor que" => "menor que",
                "maior ou igual" => "maior ou igual",
                "menor ou igual" => "menor ou igual",
                EXISTE => EXISTE,
                NAO_EXISTE => "não existe",
                _ => valor ?? ""
            };
        }

        /// <summary>
        /// Reverse of Rotulo for the labels that gained accents; unaccented labels already equal
        /// their stored value and pass through. Unknown text comes back untrimmed, e.g. " maior que
        /// " stays as is.
        /// </summary>
        public static string Valor(object? item)
        {
            string rotulo = item?.ToString() ?? "";
            return rotulo.Trim() switch
            {
                "contém" => "contem",
                "não contém" => "nao contem",
                "é igual a" => "e igual a",
                "não existe" => NAO_EXISTE,
                _ => rotulo
            };
        }
    }
}
