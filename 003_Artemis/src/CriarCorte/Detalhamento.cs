// COMANDO: Criar Corte

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace CriarCorte
{
    /// <summary>
    /// Revit external command that creates one section view inside a single manual transaction and
    /// reports the outcome in a dialog. Execute wraps CriarCorte. On success it commits and shows
    /// the new view's name. On any exception it rolls back, copies the message into Revit's message
    /// argument and returns Failed. Before running, the caller sets the public properties: either
    /// BBReferencia with DirecaoCardinal, or Origem with Direcao, and the matching helper turns
    /// them into the box that places the section. After creation the view gets a unique name, an
    /// optional template looked up by name, a scale, an active but hidden crop box and a title
    /// parameter derived from its name.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Detalhamento : IExternalCommand
    {
        public string NomeVista { get; set; }
        public string NomeTemplate { get; set; }
        public int Escala { get; set; }
        public XYZ Origem { get; set; }      // centro do corte
        public XYZ Direcao { get; set; }     // direcao do corte
        /// <summary>
        /// Largura, Altura and Profundidade are in metres and are read only by _ConstruirPorVetor;
        /// zero or negative values fall back to 3, 3 and 1 m.
        /// </summary>
        public double Largura { get; set; }
        public double Altura { get; set; }
        public double Profundidade { get; set; }

        /// <summary>
        /// Only "N" and "S" are tested exactly; any other non-empty value takes the east/west
        /// branch, and inside it anything other than "L" is treated as "O".
        /// </summary>
        public string DirecaoCardinal { get; set; }   // N | S | L | O
        /// <summary>
        /// Its Min and Max are read as world coordinates; its own Transform is not applied.
        /// </summary>
        public BoundingBoxXYZ BBReferencia { get; set; }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            Document doc = data.Application.ActiveUIDocument.Document;

            using (Transaction t = new Transaction(doc, "RaltaTix - Criar Corte"))
            {
                t.Start();
                try
                {
                    // Any exception thrown while building, naming or configuring the view reaches
                    // the catch below, where the rollback discards the partly configured section.
                    ViewSection vistaNova = CriarCorte(doc);
                    t.Commit();
                    Artemis.FrontEnd.Shared.DialogoAviso.Info((Window)null,
                        "\"" + vistaNova.Name + "\" já está no Navegador de Projeto.",
                        "Corte criado");
                }
                catch (Exception e)
                {
                    // Undoes the section created earlier in this transaction, so the document
                    // returns to its state before the command.
                    t.RollBack();
                    message = e.Message;
                    Artemis.FrontEnd.Shared.DialogoAviso.Erro((Window)null,
                        "Tente de novo. Se o erro continuar, copie os detalhes abaixo e envie ao suporte do RaltaTix.",
                        "Não foi possível criar o corte",
                        new Artemis.FrontEnd.Shared.OpcoesAviso { Detalhes = e.Message });
                    return Result.Failed;
                }
            }
            return Result.Succeeded;
        }

        public ViewSection CriarCorte(Document doc)
        {
            // localiza o viewfamilytype Section
            ViewFamilyType vft = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(x => x.ViewFamily == ViewFamily.Section);
            if (vft == null)
                throw new InvalidOperationException("Nao foi encontrado ViewFamilyType para Section.");

            BoundingBoxXYZ bbox;
            // When both input pairs are set, the cardinal reference box takes precedence.
            if (BBReferencia != null && !string.IsNullOrEmpty(DirecaoCardinal))
            {
                bbox = _ConstruirPorBBCardinal(BBReferencia, DirecaoCardinal);
            }
            else if (Origem != null && Direcao != null)
            {
                bbox = _ConstruirPorVetor(Origem, Direcao);
            }
            else
            {
                throw new InvalidOperationException(
                    "Fornecer (Origem + Direcao) ou (BBReferencia + DirecaoCardinal).");
            }

            // The box's Transform sets the section's position and orientation, and Min/Max set its
            // extents in that local frame.
            ViewSection section = ViewSection.CreateSection(doc, vft.Id, bbox);
            // The name is chosen after creation, so the new view's default name is among the names
            // checked by _GerarNomeUnico.
            section.Name = _GerarNomeUnico(doc, NomeVista);

            // template
            if (!string.IsNullOrEmpty(NomeTemplate))
            {
                try
                {
                    // Picks the first template whose name equals NomeTemplate exactly, with a
                    // case-sensitive match; views whose properties throw are skipped, and a
                    // missing template or any error leaves the section without one.
                    View tpl = new FilteredElementCollector(doc)
                        .OfClass(typeof(View)).Cast<View>()
                        .FirstOrDefault(v => { try { return v.IsTemplate && v.Name == NomeTemplate; } catch { return false; } });
                    if (tpl != null) section.ViewTemplateId = tpl.Id;
                }
                catch { }
            }

            // escala e caixa de corte
            section.Scale = (Escala > 0) ? Escala : Artemis.FrontEnd.Shared.ArtemisConfig.EscalaCorte;
            // Scale falls back to the configured section scale when Escala is zero or negative;
            // the crop is switched on so the view is clipped to the box, but its outline stays
            // hidden.
            section.CropBoxActive = true;
            section.CropBoxVisible = false;

            // parametro de titulo = prefixo + nome base (sem prefixo de numeracao)
            string nomeParam = Artemis.FrontEnd.Shared.ArtemisConfig.PrefixCorte + _TituloSemPrefixo(section.Name);
            _SetarParamTexto(section, Artemis.FrontEnd.Shared.ArtemisConfig.ParamTitulo, nomeParam);

            return section;
        }

        /// <summary>
        /// Monta um BoundingBoxXYZ para ViewSection.CreateSection a partir de um ponto+direcao.
        /// O normal do corte aponta na direcao dada; o cima usa o referencial global Z.
        /// </summary>
        private BoundingBoxXYZ _ConstruirPorVetor(XYZ origem, XYZ direcao)
        {
            // Worked case: direction (0,1,0) gives right = Z × Y = (-1,0,0), up = Z and normal =
            // (0,1,0), the same frame as the "N" branch of _ConstruirPorBBCardinal; right × up
            // equals the normal, so the basis is right-handed.
            XYZ dirNorm = direcao.Normalize();
            Transform t = Transform.Identity;
            t.Origin = origem;
            t.BasisX = XYZ.BasisZ.CrossProduct(dirNorm).Normalize(); // direita do corte
            t.BasisY = XYZ.BasisZ;                                   // cima do corte
            t.BasisZ = dirNorm;                                      // normal do corte

            // Width and height are centred on the origin, while depth runs from 0 to P along the
            // normal; with the defaults the box spans ±1.5 m across, ±1.5 m vertically and 1 m
            // deep, all converted to feet.
            double W = _M2Ft(Largura > 0 ? Largura : 3.0);
            double H = _M2Ft(Altura > 0 ? Altura : 3.0);
            double P = _M2Ft(Profundidade > 0 ? Profundidade : 1.0);

            return new BoundingBoxXYZ
            {
                Transform = t,
                Min = new XYZ(-W / 2.0, -H / 2.0, 0),
                Max = new XYZ(W / 2.0, H / 2.0, P)
            };
        }

        /// <summary>
        /// Cria BB para corte a partir de direcao cardinal e BB do ambiente de referencia.
        /// </summary>
        private BoundingBoxXYZ _ConstruirPorBBCardinal(BoundingBoxXYZ bb, string dir)
        {
            // Centre of the reference box, used for the in-plane and vertical position of the
            // section origin.
            double cx = (bb.Min.X + bb.Max.X) / 2.0;
            double cy = (bb.Min.Y + bb.Max.Y) / 2.0;
            double cz = (bb.Min.Z + bb.Max.Z) / 2.0;

            XYZ right, up, normal, origem;
            double wHalf, hHalf;

            // Each branch pairs right and normal so that right × up equals the normal, keeping the
            // transform a right-handed orthonormal frame.
            if (dir == "N" || dir == "S")
            {
                // corte na face N ou S
                right = dir == "N" ? new XYZ(-1, 0, 0) : new XYZ(1, 0, 0);
                up = new XYZ(0, 0, 1);
                normal = dir == "N" ? new XYZ(0, 1, 0) : new XYZ(0, -1, 0);
                // "N" puts the origin on the max-Y face and "S" on the min-Y face.
                double face = dir == "N" ? bb.Max.Y : bb.Min.Y;
                origem = new XYZ(cx, face, cz);
                wHalf = (bb.Max.X - bb.Min.X) / 2.0;
                // hHalf is half the extent along the normal, so it sets how far the box reaches
                // back into the room, not the view height.
                hHalf = (bb.Max.Y - bb.Min.Y) / 2.0;
            }
            else
            {
                // corte na face L ou O
                right = dir == "L" ? new XYZ(0, 1, 0) : new XYZ(0, -1, 0);
                up = new XYZ(0, 0, 1);
                normal = dir == "L" ? new XYZ(1, 0, 0) : new XYZ(-1, 0, 0);
                double face = dir == "L" ? bb.Max.X : bb.Min.X;
                origem = new XYZ(face, cy, cz);
                wHalf = (bb.Max.Y - bb.Min.Y) / 2.0;
                hHalf = (bb.Max.X - bb.Min.X) / 2.0;
            }
            // Vertical half-extent; it becomes the up (Y) range of the section.
            double cHalf = (bb.Max.Z - bb.Min.Z) / 2.0;

            Transform t = Transform.Identity;
            t.BasisX = right;
            t.BasisY = up;
            t.BasisZ = normal;
            t.Origin = origem;

            // Worked case for "N" with a box X 0..10, Y 0..6, Z 0..3: origin (5,6,1.5), box X ±5,
            // Y ±1.5, Z from -3 to 0.5 m, so the cut reaches back to the room's centre line and
            // 0.5 m past the north face.
            return new BoundingBoxXYZ
            {
                Transform = t,
                Min = new XYZ(-wHalf, -cHalf, -hHalf),
                Max = new XYZ(wHalf, cHalf, _M2Ft(0.5)),
            };
        }

        /// <summary>
        /// Converts metres to Revit's internal length unit, feet.
        /// </summary>
        private double _M2Ft(double metros) =>
            UnitUtils.ConvertToInternalUnits(metros, UnitTypeId.Meters);

        /// <summary>
        /// Collects every view name, ignoring case, and returns nomeBase if it is free; otherwise
        /// it tries "(2)", "(3)" and so on. Example: with "Corte A" and "corte a (2)" present, the
        /// result is "Corte A (3)".
        /// </summary>
        private string _GerarNomeUnico(Document doc, string nomeBase)
        {
            if (string.IsNullOrEmpty(nomeBase)) nomeBase = "Corte RaltaTix";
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
        ///   "2.5 - Norte" (prefixo seguido de " - ") -> "Norte"
        ///   "2. Norte"    (prefixo seguido de ".")   -> "Norte"
        /// </summary>
        private string _TituloSemPrefixo(string nome)
        {
            // A null name becomes empty, and the result is then an empty string.
            string n = (nome ?? "").Trim();
            // prefixo seguido de " - "
            if (n.Contains(" - "))
            {
                // Only the first segment is tested. "2.5 - Norte - A" gives "Norte - A", while
                // "Sala - 2" fails the numeric test and falls through to the regex below, which
                // leaves it unchanged.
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
        /// Sets the first parameter whose name matches exactly, is writable and stores a string,
        /// then stops with true. A parameter that throws is skipped, and false means nothing was
        /// set.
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
