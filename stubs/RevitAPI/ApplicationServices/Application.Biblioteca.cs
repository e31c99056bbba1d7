// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Um .rfa do stand-in (Document.Familias.cs) abre como o documento de EditFamily da família que LoadFamily
        /// lê dele; outro arquivo, a listagem que o stand-in grava (não o formato .rvt): recria cada elemento pela classe e pelo nome.</summary>
        public Document OpenDocumentFile(string fileName)
        {
            if (!File.Exists(fileName)) throw new Autodesk.Revit.Exceptions.ArgumentException("Arquivo não existe: " + fileName);
            var projeto = new Document { Application = this };
            Family familia;
            using (var t = new Transaction(projeto)) { t.Start(); if (projeto.LoadFamily(fileName, out familia)) t.Commit(); }
            if (familia != null) { var fd = projeto.EditFamily(familia); fd.PathName = fileName; return fd; }
            var doc = new Document { Application = this, PathName = fileName, Title = Path.GetFileNameWithoutExtension(fileName),
                IsFamilyDocument = Path.GetExtension(fileName).Equals(".rfa", StringComparison.OrdinalIgnoreCase) };
            var tipos = typeof(Element).Assembly.GetTypes().Where(t => typeof(Element).IsAssignableFrom(t) && !t.IsAbstract).ToList();
            foreach (var c in Document.LerListagem(fileName))
            {
                var t = tipos.FirstOrDefault(x => x.Name == c[1]);
                if (t == null) continue;
                var e = (Element)Activator.CreateInstance(t, true);
                e.Name = c[2];
                doc.Adicionar(e);
            }
            doc.IsModified = false;
            return doc;
        }

        public Document NewProjectDocument(UnitSystem unitSystem) => new Document { Application = this };
    }
}
