// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.UI
{
    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }
    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    /// <summary>O diálogo do host: escreve o texto no console e responde o botão padrão.</summary>
    public partial class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine("[TaskDialog] " + title + ": " + mainInstruction);
            return TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
        {
            Show(title, mainInstruction);
            return buttons.HasFlag(TaskDialogCommonButtons.Ok) ? TaskDialogResult.Ok
                : buttons.HasFlag(TaskDialogCommonButtons.Cancel) ? TaskDialogResult.Cancel
                : buttons.HasFlag(TaskDialogCommonButtons.No) ? TaskDialogResult.No : TaskDialogResult.Close;
        }

        public TaskDialog(string title) { Title = title; }
        public string Title, MainInstruction, MainContent, ExpandedContent;
        public TaskDialogCommonButtons CommonButtons;
        public TaskDialogResult DefaultButton;
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent = null)
        {
            Console.WriteLine("[TaskDialog] " + id + ": " + mainContent);
        }

        /// <summary>Escreve o diálogo no console e responde o botão padrão (Close sem padrão).</summary>
        public TaskDialogResult Show()
        {
            Show(Title, MainInstruction + (MainContent == null ? "" : "\n" + MainContent));
            return DefaultButton == TaskDialogResult.None ? TaskDialogResult.Close : DefaultButton;
        }
    }
}
