using Autodesk.Revit.DB;

namespace SeltaDex
{
    /// <summary>
    /// Ligacao entre uma TAG e o hospedeiro cujo valor ela mostra.
    /// </summary>
    public sealed class ParTagHospedeiro
    {
        /// <summary>
        /// Both references point to live document elements and are valid only while that document
        /// is open.
        /// </summary>
        public IndependentTag Tag;
        public Element Hospedeiro;
        /// <summary>Valor que o plugin prometeu para a tag (texto livre, formato da familia).</summary>
        public string ValorEsperado;
    }
}
