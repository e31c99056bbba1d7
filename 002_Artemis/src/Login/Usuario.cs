/*
 * Revit command that opens the login window modally and returns Succeeded when it closes; it sets
 * no owner and catches no exceptions.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Login;
using System.Windows;
using System.Windows.Controls;
using System.Media;
using Artemis.FrontEnd.Shared;

namespace Login
{
    [Transaction(TransactionMode.Manual)]
    public class Usuario : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            LoginWindow loginWindow = new LoginWindow();

            loginWindow.ShowDialog();
            return Result.Succeeded;
        }

    }
}
