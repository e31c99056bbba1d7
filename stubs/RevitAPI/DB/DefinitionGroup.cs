// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public partial class DefinitionGroup
    {
        public string Name { get; }
        public Definitions Definitions { get; }
        public DefinitionGroup(DefinitionFile arquivo, string nome) { Name = nome; Definitions = new Definitions(arquivo, this); }
    }
}
