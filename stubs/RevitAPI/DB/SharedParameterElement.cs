// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class SharedParameterElement : Element
    {
        private readonly Definition _definicao;
        public Guid GuidValue { get; }
        public SharedParameterElement(Guid guid, Definition definicao) { GuidValue = guid; _definicao = definicao; Name = definicao.Name; }
        public Definition GetDefinition() => _definicao;
        public static SharedParameterElement Lookup(Document doc, Guid guid) =>
            doc.Elementos.OfType<SharedParameterElement>().FirstOrDefault(x => x.GuidValue == guid);
    }
}
