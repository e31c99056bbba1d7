// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        private readonly Dictionary<Guid, Entity> _entidades = new Dictionary<Guid, Entity>();
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        public CheckoutStatus Emprestimo { get; set; } = CheckoutStatus.NotOwned;

        public void SetEntity(Entity e)
        {
            Document?._ExigirTransacao();
            _entidades[e.SchemaGUID] = e;
        }
        public Entity GetEntity(Schema s) => s != null && _entidades.TryGetValue(s.GUID, out var e) ? e : new Entity();
        public bool DeleteEntity(Schema s) => s != null && _entidades.Remove(s.GUID);
        public IList<Guid> GetEntitySchemaGuids() => _entidades.Keys.ToList();
    }
}
