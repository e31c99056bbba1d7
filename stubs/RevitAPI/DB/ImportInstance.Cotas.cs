// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ImportInstance
    {
        /// <summary>O desenho importado (linhas, polilinhas, arcos), nas coordenadas do arquivo.</summary>
        public List<GeometryObject> Desenho { get; } = new List<GeometryObject>();
        /// <summary>Onde o arquivo foi posto no modelo.</summary>
        public Transform Posicao { get; set; } = Transform.Identity;
    }
}
