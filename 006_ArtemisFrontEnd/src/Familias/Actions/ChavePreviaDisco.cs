/*
 * A plain data holder of strings, a flag and two numbers, whose only behaviour is a label joining
 * the family and type fields.
 */
namespace Artemis.FrontEnd.Familias.Actions
{
    internal sealed class ChavePreviaDisco
    {
        internal string Familia;
        internal string Tipo;
        internal bool Planos;
        internal string FpTipo;
        internal string Receita;
        internal string Arquivo;
        internal string FamiliaNormal;
        internal string Sessao;
        internal string Versao;
        internal int Epoca;

        /// <summary>
        /// A null Familia or Tipo shows as "?", so an empty instance reads "? / ?".
        /// </summary>
        internal string Rotulo => (Familia ?? "?") + " / " + (Tipo ?? "?");

        internal string Revit = "";
        internal string SeloRfa = "";
        internal string SeloLegado = "";
        internal string Extra = "";
        internal string Doc = "";
        /// <summary>
        /// This and NParametros start at -1 rather than 0.
        /// </summary>
        internal long MsFp = -1L;
        internal int NParametros = -1;
    }
}
