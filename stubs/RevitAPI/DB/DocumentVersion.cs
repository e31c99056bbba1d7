// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A versao gravada do documento: muda a cada gravacao.</summary>
    public partial class DocumentVersion
    {
        public DocumentVersion(Guid versionGuid, int numberOfSaves) { VersionGUID = versionGuid; NumberOfSaves = numberOfSaves; }
        public Guid VersionGUID { get; }
        public int NumberOfSaves { get; }
    }
}
