/*
 * Holds one piece's attributes (system, family, type, descriptions, dimensions) and the parameter
 * lookup delegates that rule evaluation reads.
 */
using System;

namespace Artemis.FrontEnd.Shared
{
    public class ContextoConexao
    {
        public string Sistema = "";
        public string Familia = "";
        public string Tipo = "";
        public string Descricao = "";
        public string Categoria = "";
        public string Segmento = "";
        /// <summary>
        /// Defaults to a reader that answers empty for every name, while ExisteParametro stays null
        /// unless assigned.
        /// </summary>
        public Func<string, string> LookupParametro = _ => "";
        public Func<string, bool> ExisteParametro;
        public bool SemDadoNaoCasa;
        public double? Diametro;
        public double? Angulo;
        public double? Comprimento;
    }
}
