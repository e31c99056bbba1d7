// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Controles temporários de um documento: guarda-os por índice, sem desenhar nada.</summary>
    public partial class TemporaryGraphicsManager
    {
        private static readonly Dictionary<Document, TemporaryGraphicsManager> _porDoc = new Dictionary<Document, TemporaryGraphicsManager>();
        private readonly Dictionary<int, (InCanvasControlData dados, ElementId vista)> _controles = new Dictionary<int, (InCanvasControlData, ElementId)>();
        private int _proximo;

        public static TemporaryGraphicsManager GetTemporaryGraphicsManager(Document doc)
        {
            if (!_porDoc.TryGetValue(doc, out var g)) _porDoc[doc] = g = new TemporaryGraphicsManager();
            return g;
        }

        public int AddControl(InCanvasControlData data, ElementId viewId)
        {
            _controles[_proximo] = (data, viewId);
            return _proximo++;
        }

        public void RemoveControl(int index)
        {
            if (!_controles.Remove(index)) throw new Autodesk.Revit.Exceptions.ArgumentException("index");
        }
    }
}
