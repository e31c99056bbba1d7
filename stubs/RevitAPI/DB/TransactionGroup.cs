// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Grupo de transações com estado real; o desfazer do RollBack não é modelado.</summary>
    public partial class TransactionGroup : IDisposable
    {
    }
}
