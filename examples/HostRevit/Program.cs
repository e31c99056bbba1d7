// Does the Revit host's part, no more: reads the .addin, loads the add-in, calls OnStartup with the stand-in
// UIControlledApplication, prints the ribbon, and runs a named command only where its button is enabled.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

static class Program
{
    static int Main(string[] args)
    {
        // With no arguments the manifest is looked up under bin/Debug/net8.0-windows relative to
        // the working directory; a second argument, when given, names the command to run after the
        // ribbon is printed.
        string addin = args.Length > 0 ? args[0] : Path.Combine("bin", "Debug", "net8.0-windows", "Artemis.addin");
        string comando = args.Length > 1 ? args[1] : null;
        // Only the first AddIn element of the manifest is used; a manifest without one makes First
        // throw before anything is loaded.
        var no = XDocument.Load(addin).Descendants("AddIn").First();
        // The Assembly entry is resolved against the manifest's own folder, so a relative DLL name
        // works from any working directory.
        string dll = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(addin)), (string)no.Element("Assembly"));
        string classe = (string)no.Element("FullClassName");
        Console.WriteLine($"addin: {addin} -> {dll} ({classe})");

        // Assemblies the add-in references are looked for beside its DLL; returning null when the
        // file is absent lets the load fail as it normally would.
        AssemblyLoadContext.Default.Resolving += (ctx, nome) =>
        {
            string f = Path.Combine(Path.GetDirectoryName(dll), nome.Name + ".dll");
            return File.Exists(f) ? ctx.LoadFromAssemblyPath(f) : null;
        };
        Assembly asm = AssemblyLoadContext.Default.LoadFromAssemblyPath(dll);
        var app = (IExternalApplication)Activator.CreateInstance(asm.GetType(classe, true));
        var ui = new UIControlledApplication();

        int codigo = 0;
        try
        {
            Console.WriteLine("OnStartup: " + app.OnStartup(ui));
        }
        catch (Exception ex)
        {
            var raiz = ex; while (raiz.InnerException != null) raiz = raiz.InnerException;
            // Because && binds tighter than ||, this is true for a missing file whose name starts
            // with Presentation, or for any innermost message that mentions PresentationCore.
            bool semWpf = raiz is FileNotFoundException f && (f.FileName ?? "").StartsWith("Presentation") || (raiz.Message ?? "").Contains("PresentationCore");
            Console.WriteLine(semWpf
                ? "OnStartup stopped: WPF (PresentationCore) cannot load on this machine; the ribbon below is as far as it got."
                : "OnStartup failed: " + raiz.GetType().Name + ": " + raiz.Message);
            // The failure is only recorded here: execution goes on and the ribbon is still printed
            // with whatever OnStartup had created before it threw.
            codigo = semWpf ? 2 : 1;
        }

        PushButton alvo = null;
        foreach (string aba in ui.Abas)
        {
            Console.WriteLine("tab " + aba);
            foreach (var painel in ui.GetRibbonPanels(aba))
            {
                Console.WriteLine("  panel " + painel.Name);
                foreach (var item in painel.GetItems())
                {
                    var b = item as PushButton;
                    Console.WriteLine($"    {(item.Enabled ? "enabled " : "disabled")} {item.Name} -> {b?.ClassName}");
                    // A button matches by its command class or by its own name; when several
                    // buttons match, the last one listed wins.
                    if (comando != null && b != null && (b.ClassName == comando || b.Name == comando)) alvo = b;
                }
            }
        }

        if (comando == null) return codigo;
        if (alvo == null) { Console.WriteLine("no button runs " + comando); return 3; }
        if (!alvo.Enabled) { Console.WriteLine(alvo.Name + " is disabled: not run"); return 3; }
        // The command receives a document with the title shown whose active view is a single plan
        // view added to it.
        var doc = new Document { Title = "Projeto de exemplo" };
        doc.ActiveView = doc.Adicionar(new ViewPlan { Name = "Térreo" });
        var dados = new ExternalCommandData { Application = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) } };
        var cmd = (IExternalCommand)Activator.CreateInstance(asm.GetType(alvo.ClassName, true));
        string msg = "";
        Console.WriteLine(alvo.ClassName + ": " + cmd.Execute(dados, ref msg, new ElementSet()) + " " + msg);
        // Once a command has run, the exit code is 0 whatever Execute returned and whatever
        // OnStartup left in codigo.
        return 0;
    }
}
