// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Automatic, Manual, ReadOnly }
    public enum RegenerationOption { Automatic, Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class TransactionAttribute : Attribute
    {
        public TransactionMode Mode { get; }
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class RegenerationAttribute : Attribute
    {
        public RegenerationOption Option { get; }
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
    }
}
