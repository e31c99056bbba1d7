// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Arquivos .rfa do stand-in: texto UTF-16 do próprio stand-in (não o formato do Revit), com
    /// "Format: &lt;ano&gt;" (lido por VersaoArquivoRevit) e uma linha "Tipo: " por tipo.
    /// </summary>
    public partial class Document
    {
        /// <summary>A família que EditFamily abriu neste documento.</summary>
        public Family FamiliaEditada { get; set; }


        /// <summary>Carrega o .rfa: a família toma o nome do arquivo; já carregada, só com a sobrescrita das opções.</summary>
        public bool LoadFamily(string caminho, IFamilyLoadOptions opcoes, out Family familia)
        {
            familia = null;
            _ExigirTransacao();
            if (!File.Exists(caminho)) return false;
            string[] linhas = File.ReadAllText(caminho, Encoding.Unicode).Split('\n');
            if (!linhas[0].StartsWith("Format: ")) return false;
            string nome = Path.GetFileNameWithoutExtension(caminho);
            var tipos = linhas.Where(l => l.StartsWith("Tipo: ")).Select(l => l.Substring(6)).ToList();
            if (tipos.Count == 0) tipos.Add(nome);
            Family existente = Elementos.OfType<Family>().FirstOrDefault(f => f.Name == nome);
            if (existente != null)
            {
                bool sobrescrever;
                if (opcoes == null || !opcoes.OnFamilyFound(true, out sobrescrever)) return false;
                familia = existente;
            }
            else familia = Adicionar(new Family { Name = nome });
            var jaTem = familia.GetFamilySymbolIds().Select(id => GetElement(id).Name).ToList();
            foreach (string t in tipos.Where(t => !jaTem.Contains(t)))
                Adicionar(new FamilySymbol { Name = t, Family = familia, FamilyName = nome, Category = familia.FamilyCategory });
            return true;
        }
    }
}
