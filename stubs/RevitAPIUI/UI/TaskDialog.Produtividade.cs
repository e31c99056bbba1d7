// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    public partial class TaskDialog
    {
        private readonly List<TaskDialogCommandLinkId> _links = new List<TaskDialogCommandLinkId>();
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialog(string title) { Title = title; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) { _links.Add(id); }
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) { _links.Add(id); }

        /// <summary>Escreve o texto no console e responde o primeiro link (ou o botão padrão, sem links).</summary>
        public TaskDialogResult Show()
        {
            if (_links.Count == 0) return Show(Title, MainInstruction + "\n" + MainContent, CommonButtons);
            Show(Title, MainInstruction + "\n" + MainContent);
            return (TaskDialogResult)(int)_links[0];
        }
    }
}
