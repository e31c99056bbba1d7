// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element : IDisposable
    {
        private readonly List<Parameter> _parametros = new List<Parameter>();
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public virtual string Name { get; set; } = "";
        public Category Category { get; set; }
        public string UniqueId { get; set; } = Guid.NewGuid().ToString();
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public bool IsValidObject => Document == null || Document.GetElement(Id) == this;
        public Location Location { get; set; }
        public ElementId TipoId { get; set; } = ElementId.InvalidElementId;
        public BoundingBoxXYZ Caixa { get; set; }
        public bool Pinned { get; set; }

        public ElementId GetTypeId() => TipoId;
        /// <summary>
        /// The view argument is ignored and the stored box is returned, unlike Revit, where the box
        /// can differ per view or be null.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => Caixa;

        public IList<Parameter> ParametrosLista => _parametros;
        public ParameterSet Parameters { get { var s = new ParameterSet(); foreach (var p in _parametros) s.Insert(p); return s; } }
        public IList<Parameter> GetOrderedParameters() => _parametros.ToList();

        /// <summary>Cria (ou devolve) o parâmetro com o nome dado.</summary>
        public Parameter DefinirParametro(string nome, StorageType tipo, BuiltInParameter bip = BuiltInParameter.INVALID)
        {
            var p = _parametros.FirstOrDefault(x => x.Definition.Name == nome && x.BuiltIn == bip);
            if (p == null) { p = new Parameter(this, nome, tipo, bip); _parametros.Add(p); }
            return p;
        }

        public Parameter LookupParameter(string name) => _parametros.FirstOrDefault(p => p.Definition.Name == name);
        public IList<Parameter> GetParameters(string name) => _parametros.Where(p => p.Definition.Name == name).ToList();
        public Parameter get_Parameter(BuiltInParameter bip) => _parametros.FirstOrDefault(p => p.BuiltIn == bip && bip != BuiltInParameter.INVALID) ?? _ParametroDoRevit(bip);
        /// <summary>Os parâmetros que o Revit dá por si a cada elemento da sua classe (nome do tipo, escala da vista...); nenhum por omissão.</summary>
        protected virtual Parameter _ParametroDoRevit(BuiltInParameter bip) => null;
        public Parameter get_Parameter(Guid guid) => _parametros.FirstOrDefault(p => p.GUID == guid);
        public Parameter get_Parameter(Definition d) => _parametros.FirstOrDefault(p => p.Definition.Name == d?.Name);

        /// <summary>
        /// Dispose does nothing in this stub, whereas in Revit it releases the element's unmanaged
        /// object.
        /// </summary>
        public void Dispose() { }
    }
}
