// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Os conectores de um elemento de instalação.</summary>
    public partial class ConnectorManager
    {
        public List<Connector> Connectors { get; } = new List<Connector>();
    }
}
