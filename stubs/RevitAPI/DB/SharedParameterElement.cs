// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>O parâmetro compartilhado guardado no documento (nasce ao ligar a definição externa).</summary>
    public partial class SharedParameterElement : ParameterElement
    {
        private readonly InternalDefinition _def;
        public Guid GuidValue { get; }
        public SharedParameterElement(Guid guid, string nome)
        {
            GuidValue = guid; Name = nome;
            _def = new InternalDefinition { Name = nome, GuidCompartilhado = guid };
        }
        public InternalDefinition GetDefinition() { _def.IdElemento = Id; return _def; }
        public static SharedParameterElement Lookup(Document doc, Guid guid) =>
            doc.Elementos.OfType<SharedParameterElement>().FirstOrDefault(s => s.GuidValue == guid);
    }
}
