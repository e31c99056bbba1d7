using System.Xml.Serialization;
using Autodesk.Revit.DB;

namespace ProdutividadeArtemis.Biblioteca
{
    /// <summary>Carimbo RaltaTix por TIPO de família: id e hash do item e a família canônica.</summary>
    public class CarimboAx
    {
        /// <summary>
        /// Stored per family type. XmlSerializer needs public read/write properties and a
        /// parameterless constructor.
        /// </summary>
        public string Id { get; set; }
        public string Hash { get; set; }
        public string Familia { get; set; }
    }
}
