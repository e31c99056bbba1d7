// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>As colunas de uma seção da tabela, com a largura de cada uma (pés).</summary>
    public partial class TableSectionData
    {
        public List<double> Larguras { get; } = new List<double>();
        public int NumberOfColumns => Larguras.Count;
        public double GetColumnWidth(int column) => Larguras[column];
        public void SetColumnWidth(int column, double width) { Larguras[column] = width; }
    }
}
