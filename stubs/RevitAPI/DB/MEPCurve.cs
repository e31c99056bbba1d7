// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Trecho de instalação (tubo, duto): curva com conectores.</summary>
    public partial class MEPCurve : Element
    {
        public ConnectorManager ConnectorManager { get; set; } = new ConnectorManager();
        public double Diameter { get; set; }
    }
}
