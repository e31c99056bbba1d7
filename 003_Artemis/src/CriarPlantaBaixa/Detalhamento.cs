// COMANDO: Criar Planta Baixa

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace CriarPlantaBaixa
{
    /// <summary>
    /// Revit external command that creates one floor plan view for a level and reports the result
    /// in a dialog. Execute first resolves the level: it uses NivelId if set, otherwise the
    /// generating level of the active plan view; with neither, it warns and returns Cancelled
    /// before any transaction opens. CriarPlanta then runs inside a manual transaction. The
    /// transaction is committed on success or rolled back on any exception, which returns Failed.
    /// The plan uses the first FloorPlan view family type, a unique name, an optional template, a
    /// scale, an optional hidden crop box and a title parameter built from its name.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Detalhamento : IExternalCommand
    {
        public string NomeVista { get; set; }
        public string NomeTemplate { get; set; }
        public int Escala { get; set; }
        public ElementId NivelId { get; set; }
        public BoundingBoxXYZ CropBox { get; set; }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            Document doc = data.Application.ActiveUIDocument.Document;

            // nivel: parametro direto > nivel da vista ativa
            if (NivelId == null || NivelId == ElementId.InvalidElementId)
            {
                // Only a ViewPlan with a generating level qualifies; a 3D view, a section or a
                // plan without a level ends in the warning below.
                View vAtiva = doc.ActiveView;
                if (vAtiva is ViewPlan vp && vp.GenLevel != null)
                    NivelId = vp.GenLevel.Id;
                else
                {
                    Artemis.FrontEnd.Shared.DialogoAviso.Alerta((Window)null,
                        "Abra uma planta baixa do nível desejado e execute o comando de novo.",
                        "Não foi possível definir o nível");
                    // Returning here leaves the document untouched, since no transaction has
                    // started yet.
                    return Result.Cancelled;
                }
            }

            using (Transaction t = new Transaction(doc, "RaltaTix - Criar Planta Baixa"))
            {
                t.Start();
                try
                {
                    ViewPlan vistaNova = CriarPlanta(doc);
                    t.Commit();
                    Artemis.FrontEnd.Shared.DialogoAviso.Info((Window)null,
                        "\"" + vistaNova.Name + "\" já está no Navegador de Projeto.",
                        "Planta baixa criada");
                }
                catch (Exception e)
                {
                    // Removes the plan created earlier in this transaction, so no partial view
                    // remains.
                    t.RollBack();
                    message = e.Message;
                    Artemis.FrontEnd.Shared.DialogoAviso.Erro((Window)null,
                        "Tente de novo. Se o erro continuar, copie os detalhes abaixo e envie ao suporte do RaltaTix.",
                        "Não foi possível criar a planta baixa",
                        new Artemis.FrontEnd.Shared.OpcoesAviso { Detalhes = e.Message });
                    return Result.Failed;
                }
            }
            return Result.Succeeded;
        }

        public ViewPlan CriarPlanta(Document doc)
        {
            ViewFamilyType vft = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(x => x.ViewFamily == ViewFamily.FloorPlan);
            if (vft == null)
                throw new InvalidOperationException("Nao foi encontrado ViewFamilyType para FloorPlan.");

            // When CriarPlanta is called directly instead of through Execute, NivelId must already
            // hold a valid level id.
            ViewPlan vp = ViewPlan.Create(doc, vft.Id, NivelId);
            vp.Name = _GerarNomeUnico(doc, NomeVista);

            if (!string.IsNullOrEmpty(NomeTemplate))
            {
                try
                {
                    // Matches the first template whose name equals NomeTemplate exactly,
                    // case-sensitive; views that throw are skipped, and a missing template or any
                    // failure leaves the plan without one.
                    View tpl = new FilteredElementCollector(doc)
                        .OfClass(typeof(View)).Cast<View>()
                        .FirstOrDefault(v => { try { return v.IsTemplate && v.Name == NomeTemplate; } catch { return false; } });
                    if (tpl != null) vp.ViewTemplateId = tpl.Id;
                }
                catch { }
            }

            // escala
            vp.Scale = (Escala > 0) ? Escala : Artemis.FrontEnd.Shared.ArtemisConfig.EscalaAreas;

            // caixa de corte
            if (CropBox != null)
            {
                // The crop box is applied only when CropBox is given; otherwise the crop settings
                // are left untouched.
                vp.CropBoxActive = true;
                vp.CropBox = CropBox;
                vp.CropBoxVisible = false;
            }

            // parametro de titulo = prefixo configurado +
            // nome (sem prefixo de numeracao)
            string nomeParam = Artemis.FrontEnd.Shared.ArtemisConfig.PrefixDetalhe
                               + _TituloSemPrefixo(vp.Name);
            // Example: "2. Apto 01" yields PrefixDetalhe followed by "Apto 01"; if no matching
            // parameter exists, the title is silently skipped.
            _SetarParamTexto(vp, Artemis.FrontEnd.Shared.ArtemisConfig.ParamTitulo, nomeParam);

            return vp;
        }

        /// <summary>
        /// Uses the default base "Vista RaltaTix" when none is given; an existing "Planta" leads to
        /// "Planta (2)", with names compared ignoring case.
        /// </summary>
        private string _GerarNomeUnico(Document doc, string nomeBase)
        {
            if (string.IsNullOrEmpty(nomeBase)) nomeBase = "Vista RaltaTix";
            string nome = nomeBase;
            int contador = 1;
            HashSet<string> existentes = new FilteredElementCollector(doc)
                .OfClass(typeof(View)).Cast<View>().Select(v => v.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            while (existentes.Contains(nome))
            {
                contador++;
                nome = nomeBase + " (" + contador + ")";
            }
            return nome;
        }

        /// <summary>
        /// Remove o prefixo numerico do nome:
        ///   "2.5 - Apto 01" (prefixo seguido de " - ") -> "Apto 01"
        ///   "2. Apto 01"    (prefixo seguido de ".")   -> "Apto 01"
        /// </summary>
        private string _TituloSemPrefixo(string nome)
        {
            string n = (nome ?? "").Trim();
            // prefixo seguido de " - "
            if (n.Contains(" - "))
            {
                // Example: "1 - 2 - Sala" splits into "1", "2" and "Sala"; only "1" is tested,
                // giving "2 - Sala".
                string[] partes = n.Split(new[] { " - " }, StringSplitOptions.None);
                if (System.Text.RegularExpressions.Regex.IsMatch(
                        partes[0].Trim(), @"^[\-\d\.,\s]+$"))
                    return string.Join(" - ", partes.Skip(1)).Trim();
            }
            // prefixo seguido de "." -> remove o prefixo numerico
            return System.Text.RegularExpressions.Regex.Replace(
                n, @"^[\-\d]+\.\s*", "").Trim();
        }

        /// <summary>
        /// Returns true after writing the first writable string parameter named nomParam; errors on
        /// individual parameters are swallowed and the loop continues.
        /// </summary>
        private bool _SetarParamTexto(View v, string nomParam, string valor)
        {
            foreach (Parameter p in v.Parameters)
            {
                try
                {
                    if (p.Definition.Name == nomParam && !p.IsReadOnly
                        && p.StorageType == StorageType.String)
                    {
                        p.Set(valor);
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }
    }
}
