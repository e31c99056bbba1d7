// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private BindingMap _bindings;
        private Settings _settings;
        public BindingMap ParameterBindings => _bindings ?? (_bindings = new BindingMap(this));
        public Settings Settings => _settings ?? (_settings = new Settings(this));
        private FamilyManager _familyManager;
        public bool IsWorkshared { get; set; }
        public BrowserOrganization OrganizacaoVistas { get; set; }
        public FamilyManager FamilyManager => IsFamilyDocument ? (_familyManager ?? (_familyManager = new FamilyManager())) : null;
        public bool Fechado { get; private set; }

        public Document EditFamily(Family fam)
        {
            if (IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("EditFamily com transação aberta.");
            return fam.DocumentoDaFamilia ?? (fam.DocumentoDaFamilia = new Document { IsFamilyDocument = true, Title = fam.Name, FamiliaEditada = fam, Application = Application });
        }

        /// <summary>
        /// saveModified is ignored and nothing is saved, unlike Revit, which saves a modified
        /// document when it is true.
        /// </summary>
        public bool Close(bool saveModified) { Fechado = true; return true; }
    }
}
