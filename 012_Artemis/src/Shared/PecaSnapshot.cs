/*
 * A plain mutable record of one piece's values, with no behaviour; callers set and read its fields
 * directly.
 */
using Autodesk.Revit.DB;

namespace Artemis.Shared
{
    public sealed class PecaSnapshot
    {
        public long Id;
        public string Chave = "";
        /// <summary>
        /// Starts at -1 rather than 0, so an unassigned index never equals the first position.
        /// </summary>
        public int IndiceRegra = -1;
        public string PrefixoRegra;
        public string ValorAtual;
        public string ValorSemente;
        public bool Gravavel;
        public bool NaVista;
        public double V;
        public double U;
    }
}
