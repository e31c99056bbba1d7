/*
 * Runs a caller-supplied action inside Revit's external event callback, where the model may be
 * changed, and shows any exception's message in a task dialog rather than letting it escape;
 * nothing runs when no action is assigned.
 */
using System;

namespace DimensionamentoHidraulico
{
    public class ArtemisRequestHandler : Autodesk.Revit.UI.IExternalEventHandler
    {
        public Action<Autodesk.Revit.UI.UIApplication> ActionToExecute { get; set; }

        public void Execute(Autodesk.Revit.UI.UIApplication app)
        {
            try
            {
                ActionToExecute?.Invoke(app);
            }
            catch (Exception ex)
            {
                Autodesk.Revit.UI.TaskDialog.Show("RaltaTix", ex.Message);
            }
        }

        public string GetName()
        {
            return "RaltaTix Dimensionamento Handler";
        }
    }
}
