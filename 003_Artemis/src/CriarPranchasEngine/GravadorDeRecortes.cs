using System;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>
    /// A conta que vale para a vista inteira: a caixa, o que sobra na anotação, e o
    /// centro. A unidade é o pé interno, que é o que a caixa e os pontos da anotação usam.
    /// Dois mundos: a caixa vive na escala do modelo, o que sobra do lado de fora
    /// do recorte é medido na anotação, em folha.
    /// </summary>
    public static class ContaDoRecorte
    {
        /// 0,05 mm em pés internos.
        public const double TOL_PES = 0.00016404199475065617;

        /// <summary>
        /// Returns the new crop box [minX, minY, maxX, maxY] in model feet. Margins l, r, t, b are
        /// paper feet, positive meaning cut inward; ladosPedidos counts sides asked to move,
        /// ladosNaAnotacao those where the box already lay inside the cut, so only annotation was
        /// trimmed.
        /// </summary>
        public static double[] Novo(double[] crop, double[] outline, double escala, bool ativo,
                                    double l, double r, double t, double b,
                                    out int ladosPedidos, out int ladosNaAnotacao)
        {
            ladosPedidos = 0;
            ladosNaAnotacao = 0;
            double[] q = (double[])crop.Clone();
            int ped = 0, ano = 0;
            Func<double, double, double, bool, double> one = (atual, margem, corte, minimo) =>
            {
                if (!ativo) return corte;            // vista sem caixa: o esticado é a própria caixa
                if (Math.Abs(margem) <= TOL_PES) return atual;
                ped++;
                if (margem > 0)
                {
                    // Cutting inward: the box side moves only if it lies outside the requested
                    // cut; otherwise it stays and the side counts as annotation only.
                    double nu = minimo ? Math.Max(atual, corte) : Math.Min(atual, corte);
                    if (Math.Abs(nu - atual) < 1e-9) ano++;
                    return nu;                       // caixa já cobre: sobra na anotação
                }
                // A negative margin widens the box outward to the requested edge, and never
                // shrinks it.
                return minimo ? Math.Min(atual, corte) : Math.Max(atual, corte);
            };
            // Cada lado tem a sua margem, e quem chama sabe pela contagem que parte
            // foi para a anotação.
            q[0] = one(crop[0], l, (outline[0] + l) * escala, true);
            q[1] = one(crop[1], b, (outline[1] + b) * escala, true);
            q[2] = one(crop[2], r, (outline[2] - r) * escala, false);
            q[3] = one(crop[3], t, (outline[3] - t) * escala, false);
            ladosPedidos = ped;
            ladosNaAnotacao = ano;
            return q;
        }
    }

    /// <summary>
    /// Recorte: a caixa de recorte da vista no modelo. A Viewport na folha acompanha
    /// o centro do que sobrou, para a vista não pular no papel.
    /// </summary>
    public static class GravadorDeRecortes
    {
        private const double MM = 304.8;

        public static void Gravar(Document doc, EdicaoPranchas ed, ResultadoAplicar r)
        {
            foreach (RecorteDeVista c in ed.Recortes)
            {
                try
                {
                    View v = doc.GetElement(ElementIdCompat.DeId(c.VistaId)) as View;
                    if (v == null) { r.Erros.Add("Recorte de " + c.Nome + ": a vista não existe mais"); continue; }
                    if (v is View3D) { r.Erros.Add("Recorte de " + c.Nome + ": 3D fica para depois"); continue; }
                    var o = v.Outline;
                    double escala = (double)v.Scale;
                    bool ativo = v.CropBoxActive;
                    var cb = v.CropBox;
                    int ped, ano;
                    // A caixa é medida no modelo, a anotação em folha: os mesmos
                    // milímetros de papel valem tamanho de escala a mais em caixa.
                    double[] q = ContaDoRecorte.Novo(new[] { cb.Min.X, cb.Min.Y, cb.Max.X, cb.Max.Y },
                        new[] { o.Min.U, o.Min.V, o.Max.U, o.Max.V },
                        escala, ativo, c.L / MM, c.R / MM, c.T / MM, c.B / MM, out ped, out ano);
                    double left = q[0], bottom = q[1], right = q[2], top = q[3];
                    // A width or height under 0.001 ft means the cut crossed or closed the box.
                    if (right - left < 0.001 || top - bottom < 0.001)
                    {
                        r.Erros.Add("Recorte de " + c.Nome + ": ficaria vazio");
                        continue;
                    }
                    // Nada andaria: errado é fingir que funcionou.
                    if (ativo && ano > 0 && ano == ped)
                    {
                        r.Erros.Add("Recorte de " + c.Nome + ": o corte ficou só na anotação fora do recorte, e o recorte não muda. Corte mais para dentro");
                        continue;
                    }
                    if (ativo && ano > 0)
                        r.Avisos.Add("Recorte de " + c.Nome + ": " + ano + (ano == 1 ? " lado ficou" : " lados ficaram") + " só na anotação fora do recorte");
                    // The old box and outline centre are kept to restore the box if Revit changes
                    // it, and to shift the viewport after.
                    double oldMinX = cb.Min.X, oldMinY = cb.Min.Y, oldMinZ = cb.Min.Z;
                    double oldMaxX = cb.Max.X, oldMaxY = cb.Max.Y, oldMaxZ = cb.Max.Z;
                    double cx = (o.Min.U + o.Max.U) / 2, cy = (o.Min.V + o.Max.V) / 2;
                    Viewport vp = _Viewport(doc, v);
                    XYZ wasCenter = vp != null ? vp.GetBoxCenter() : null;
                    // An inactive crop is switched on, since the new box has no effect otherwise.
                    if (!ativo) v.CropBoxActive = true;
                    cb.Min = new XYZ(left, bottom, cb.Min.Z);
                    cb.Max = new XYZ(right, top, cb.Max.Z);
                    v.CropBox = cb;
                    doc.Regenerate();              // sem isto, o CropBox da leitura saia o de antes
                    var check = v.CropBox;
                    // Se o Revit não aceitou a caixa como pedida, o gravado é outro:
                    // volta ao que estava e avisa.
                    if (!v.CropBoxActive
                        || Math.Abs(check.Min.X - left) > 1e-3 || Math.Abs(check.Max.X - right) > 1e-3
                        || Math.Abs(check.Min.Y - bottom) > 1e-3 || Math.Abs(check.Max.Y - top) > 1e-3)
                    {
                        string pedido = string.Format(CultureInfo.InvariantCulture,
                            "pedido {0:0.0} x {1:0.0}, ficou {2:0.0} x {3:0.0} mm de papel",
                            (right - left) * MM / escala, (top - bottom) * MM / escala,
                            (check.Max.X - check.Min.X) * MM / escala, (check.Max.Y - check.Min.Y) * MM / escala);
                        try                          // desfaz o que sobrou, para a caixa e a volta baterem
                        {
                            check.Min = new XYZ(oldMinX, oldMinY, oldMinZ);
                            check.Max = new XYZ(oldMaxX, oldMaxY, oldMaxZ);
                            v.CropBox = check;
                            if (!ativo) v.CropBoxActive = false;
                            doc.Regenerate();
                        }
                        catch { /* sem desfazer: o alerta já manda reconferir */ }
                        r.Erros.Add("Recorte de " + c.Nome + ": o Revit não aceitou (" + pedido + ")"
                            + (v.ViewTemplateId != ElementId.InvalidElementId ? "; a vista usa modelo de vista" : ""));
                        continue;
                    }
                    if (vp != null && wasCenter != null)
                    {
                        // a vista na folha acompanha o centro da área que sobrou
                        bool w = vp.Pinned; if (w) vp.Pinned = false;
                        var o2 = v.Outline;
                        vp.SetBoxCenter(new XYZ(wasCenter.X + (o2.Min.U + o2.Max.U) / 2 - cx,
                                                wasCenter.Y + (o2.Min.V + o2.Max.V) / 2 - cy, wasCenter.Z));
                        if (w) vp.Pinned = true;
                    }
                    r.RecortesGravados++;
                    r.ParametrosOk.Add(c.VistaId.ToString(CultureInfo.InvariantCulture) + "|recorte");
                }
                catch (Exception e)
                {
                    // The view is fetched again here to add the view-template hint to the error.
                    View v = doc.GetElement(ElementIdCompat.DeId(c.VistaId)) as View;
                    r.Erros.Add("Recorte de " + c.Nome + ": " + e.Message
                        + (v != null && v.ViewTemplateId != ElementId.InvalidElementId ? " (a vista usa modelo de vista)" : ""));
                }
            }
        }

        /// <summary>Largura das colunas da tabela, na mão do Revit.</summary>
        public static void Colunas(Document doc, EdicaoPranchas ed, ResultadoAplicar r)
        {
            foreach (ColunasDeTabela c in ed.LargurasDeColuna)
            {
                try
                {
                    ViewSchedule vs = doc.GetElement(ElementIdCompat.DeId(c.VistaId)) as ViewSchedule;
                    if (vs == null)
                    {
                        r.Erros.Add("Colunas de " + c.Nome + ": a tabela não existe mais");
                        continue;
                    }
                    string erro = AplicarLarguras(vs, c.Novas);
                    if (erro != null) { r.Erros.Add("Colunas de " + c.Nome + ": " + erro); continue; }
                    r.ColunasGravadas++;
                    r.ParametrosOk.Add(c.VistaId.ToString(CultureInfo.InvariantCulture) + "|colunas");
                }
                catch (Exception e) { r.Erros.Add("Colunas de " + c.Nome + ": " + e.Message); }
            }
        }

        /// <summary>Grava as larguras no corpo da tabela e, se tiver as mesmas colunas, no cabeçalho.</summary>
        public static string AplicarLarguras(ViewSchedule vs, double[] novas)
        {
            TableData td = vs.GetTableData();
            TableSectionData corpo = td.GetSectionData(SectionType.Body);
            TableSectionData cab = td.GetSectionData(SectionType.Header);
            // The widths apply only when the body still has as many columns as were read;
            // otherwise nothing is written.
            if (corpo == null || corpo.NumberOfColumns != novas.Length)
                return "a tabela mudou de " + novas.Length + " para " + (corpo?.NumberOfColumns ?? 0) + " colunas";
            for (int k = 0; k < novas.Length; k++)
            {
                corpo.SetColumnWidth(k, novas[k] / MM);
                // The header gets the same widths only when its column count matches, so its
                // layout is never left half set.
                if (cab != null && cab.NumberOfColumns == corpo.NumberOfColumns)
                    cab.SetColumnWidth(k, novas[k] / MM);
            }
            return null;
        }

        /// <summary>A largura de cada coluna, em mm de papel.</summary>
        public static double[] LerColunas(ViewSchedule vs)
        {
            try
            {
                TableSectionData corpo = vs?.GetTableData()?.GetSectionData(SectionType.Body);
                if (corpo == null || corpo.NumberOfColumns <= 0) return null;
                double[] a = new double[corpo.NumberOfColumns];
                // Widths are stored in feet and returned in paper mm; 0.1 ft gives 30.48 mm.
                for (int k = 0; k < a.Length; k++) a[k] = corpo.GetColumnWidth(k) * MM;
                return a;
            }
            catch { return null; }
        }

        /// <summary>
        /// The first viewport anywhere in the document showing the view, or null when the view is
        /// not on any sheet.
        /// </summary>
        private static Viewport _Viewport(Document doc, View view)
        {
            foreach (Viewport vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>())
                if (vp.ViewId == view.Id) return vp;
            return null;
        }
    }
}
