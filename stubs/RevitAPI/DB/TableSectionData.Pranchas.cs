// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class TableSectionData
    {
        /// <summary>O texto das células, linha a linha.</summary>
        public List<string[]> Celulas { get; } = new List<string[]>();
        public int NumberOfRows => Celulas.Count;
        public string GetCellText(int row, int column) => column < Celulas[row].Length ? Celulas[row][column] : "";
    }
}
