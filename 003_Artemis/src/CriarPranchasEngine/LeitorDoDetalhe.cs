using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>O que tem dentro de uma vista, para recalcular os títulos.</summary>
    public sealed class ConteudoDoDetalhe
    {
        public int Imagens, Textos, Linhas, Componentes, Outros;
        /// <summary>Menor tamanho real de texto na vista, em mm (0 se não há).</summary>
        public double MenorTextoMm;
        public List<long> TiposDeTexto = new List<long>();

        public bool ImagemETexto => Imagens > 0 && Textos > 0;
    }

    /// <summary>Um elemento lá dentro da vista, em milímetros reais.</summary>
    public sealed class ElementoInterno
    {
        public long Id;
        /// <summary>Imagem, Texto, Linha, Componente ou Elemento.</summary>
        public string Tipo = "", Nome = "";
        /// <summary>Altura real do texto em milímetros; 0 se não é texto.</summary>
        public double AlturaMm;
        /// <summary>O que diz um texto; vazio se não é texto.</summary>
        public string Texto = "";
        public double X0, Y0, X1, Y1;
        public bool Travado;
        public string Motivo = "";
    }

    /// <summary>O que tem dentro de uma vista, com onde cada coisa está.</summary>
    public sealed class ConteudoInterno
    {
        public double WMm, HMm;
        public List<ElementoInterno> Elementos = new List<ElementoInterno>();
    }

    /// <summary>
    /// Lê o conteúdo de um detalhe em milímetros reais: o pé do modelo vezes
    /// 304,8 dá milímetros, divididos pelo fator de escala da vista.
    /// </summary>
    public static class LeitorDoDetalhe
    {
        public static ConteudoInterno Interno(Document doc, long viewId)
        {
            View v = doc.GetElement(ElementIdCompat.DeId(viewId)) as View;
            if (v == null)
                return null;
            // Escala 0 dividiria por zero: o fator mínimo é 1.
            double fator = Math.Max(1, v.Scale);
            ConteudoInterno c = new ConteudoInterno();
            // These start at the extremes so the first box sets the bounds; when no box is found
            // they are never used, because the empty case returns early.
            double x0 = double.MaxValue, y0 = double.MaxValue,
                x1 = double.MinValue, y1 = double.MinValue;
            List<KeyValuePair<ElementoInterno, double[]>> bruto = new List<KeyValuePair<ElementoInterno, double[]>>();
            foreach (Element e in Elementos(doc, v))
            {
                BoundingBoxXYZ bb = e.get_BoundingBox(v);
                if (bb == null)
                    continue;
                // O retângulo visto na direção da vista, como no contador e nos elos.
                double a = bb.Min.DotProduct(v.RightDirection), b2 = bb.Max.DotProduct(v.RightDirection),
                    d = bb.Min.DotProduct(v.UpDirection), e2 = bb.Max.DotProduct(v.UpDirection);
                // Projecting onto a direction that points the other way flips min and max, so each
                // pair is reordered.
                if (b2 < a)
                {
                    double t = a;
                    a = b2;
                    b2 = t;
                }
                if (e2 < d)
                {
                    double t = d;
                    d = e2;
                    e2 = t;
                }
                x0 = Math.Min(x0, a);
                y0 = Math.Min(y0, d);
                x1 = Math.Max(x1, b2);
                y1 = Math.Max(y1, e2);
                ElementoInterno el = new ElementoInterno { Id = ElementIdCompat.ValorId(e.Id), Nome = e.Name ?? "" };
                el.Tipo = e is ImageInstance ? "Imagem" : e is TextNote ? "Texto" : e is CurveElement ? "Linha"
                    : (ElementIdCompat.ValorId(e.Category.Id) == (long)Autodesk.Revit.DB.BuiltInCategory.OST_DetailComponents) ? "Componente" : "Elemento";
                if (e is TextNote nota)
                {
                    el.Texto = (nota.Text ?? "").Replace("\r", " ").Trim();
                    if (doc.GetElement(nota.GetTypeId()) is TextNoteType tt)
                        el.AlturaMm = GravadorDeDetalhes.TamanhoMm(tt);
                }
                if (e.Pinned)
                {
                    el.Travado = true;
                    el.Motivo = "está fixado no Revit";
                }
                else if (e.GroupId != ElementId.InvalidElementId)
                {
                    el.Travado = true;
                    el.Motivo = "está num grupo do Revit";
                }
                bruto.Add(new KeyValuePair<ElementoInterno, double[]>(el, new[] { a, d, b2, e2 }));
            }
            // A view with nothing measurable returns zero size and an empty list.
            if (bruto.Count == 0)
                return c;
            foreach (KeyValuePair<ElementoInterno, double[]> par in bruto)
            {
                double[] m = par.Value;
                // Coordinates are measured from the lower-left of the combined bounds, so every
                // element lies between 0 and WMm or HMm.
                par.Key.X0 = (m[0] - x0) * 304.8 / fator;
                par.Key.Y0 = (m[1] - y0) * 304.8 / fator;
                par.Key.X1 = (m[2] - x0) * 304.8 / fator;
                par.Key.Y1 = (m[3] - y0) * 304.8 / fator;
                c.Elementos.Add(par.Key);
            }
            c.WMm = (x1 - x0) * 304.8 / fator;
            c.HMm = (y1 - y0) * 304.8 / fator;
            return c;
        }

        /// <summary>Os elementos de uma vista (sem os embutidos que não são dela).</summary>
        public static List<Element> Elementos(Document doc, View v)
        {
            return new FilteredElementCollector(doc, v.Id)
                .WhereElementIsNotElementType()
                .Where(e => e.OwnerViewId == v.Id && e.Category != null)
                .ToList();
        }

        /// <summary>A foto da vista: quanta imagem, quanto texto e qual é o menor texto.</summary>
        public static ConteudoDoDetalhe Ler(Document doc, long viewId)
        {
            ConteudoDoDetalhe c = new ConteudoDoDetalhe();
            View v = doc.GetElement(ElementIdCompat.DeId(viewId)) as View;
            if (v == null)
                return c;
            HashSet<long> tipos = new HashSet<long>();
            foreach (Element e in Elementos(doc, v))
            {
                if (e is ImageInstance)
                    c.Imagens++;
                else if (e is TextNote)
                {
                    c.Textos++;
                    tipos.Add(ElementIdCompat.ValorId(e.GetTypeId()));
                }
                else if (e is CurveElement)
                    c.Linhas++;
                else if (ElementIdCompat.ValorId(e.Category.Id) == (long)Autodesk.Revit.DB.BuiltInCategory.OST_DetailComponents)
                    c.Componentes++;
                else
                    c.Outros++;
            }
            c.TiposDeTexto = tipos.ToList();
            foreach (long id in tipos)
            {
                TextNoteType tt = doc.GetElement(ElementIdCompat.DeId(id)) as TextNoteType;
                double mm = tt == null ? 0 : GravadorDeDetalhes.TamanhoMm(tt);
                // A size of 0 means there is no text or the type could not be read; such sizes
                // never count as the smallest.
                if (mm > 0 && (c.MenorTextoMm <= 0 || mm < c.MenorTextoMm))
                    c.MenorTextoMm = mm;
            }
            return c;
        }

        /// <summary>Quantos exemplares de texto novos o recálculo vai criar (4.5).</summary>
        public static int TiposNovos(Document doc, EdicaoPranchas ed)
        {
            int novos = 0;
            // Names are counted once across all detail views, because the same new type would be
            // created only once.
            HashSet<string> nomes = new HashSet<string>();
            foreach (EscalaDeDetalhe k in ed.Escalas.Where(x => x.TextosJuntos))
            {
                foreach (long id in Ler(doc, k.VistaId).TiposDeTexto)
                {
                    TextNoteType tt = doc.GetElement(ElementIdCompat.DeId(id)) as TextNoteType;
                    if (tt == null)
                        continue;
                    double atual = GravadorDeDetalhes.TamanhoMm(tt);
                    // O mínimo 1 do texto do título derruba a conta (como no recálculo).
                    double alvo = GravadorDeDetalhes.TamanhoFinal(atual, k.Fator, k.TextoMinimo ? 1 : 0);
                    // Types whose size barely changes keep their current type and need no new one.
                    if (Math.Abs(alvo - atual) < 0.001)
                        continue;
                    string nome = GravadorDeDetalhes.NomeDoTipo(tt.Name, alvo);
                    if (!nomes.Add(nome))
                        continue; // repete entre pranchas
                    // Only a name with no existing matching type adds to the count.
                    if (GravadorDeDetalhes.TipoIgual(doc, nome, alvo) == null)
                        novos++;
                }
            }
            return novos;
        }
    }
}
