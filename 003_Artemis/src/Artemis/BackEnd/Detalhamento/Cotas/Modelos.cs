/*
 * Data models for dimension layout. A Cota takes its sequential id from a counter on the Cena,
 * gathers its anchor categories, and builds a cached text key for dedup. The remaining classes are
 * plain records for tags, levels, dimension style and obstacles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Artemis.BackEnd.Detalhamento.Cotas;

/// <summary>Uma cota: eixo + referencia + pontos casados.</summary>
public class Cota
{
    public string Id, Eixo, Forma, Origem;
    public Ref Ref;
    public List<Ponto> Pontos;
    public double? FixaP;
    public bool Livre;
    public List<string> Cats;
    public int Num;
    internal GeoCota[]? GeoArr;
    private string? _chave;

    public Cota(Cena c, string eixo, Ref r, IEnumerable<Ponto> pontos, string forma,
                string origem = "", double? fixaP = null)
    {
        // The counter is incremented before it is read, so a counter at 6 becomes 7 and gives Id
        // "C007" and Num 7; past 999 the id simply grows to four digits.
        c.Contador++;
        this.Id = "C" + c.Contador.ToString("000");
        this.Num = c.Contador;
        this.Eixo = eixo;
        this.Ref = r;
        this.Pontos = new List<Ponto>(pontos);
        this.Forma = forma;
        this.Origem = origem ?? "";
        this.FixaP = fixaP;
        // The ordinal SortedSet drops repeated categories and fixes their order, so Cats does not
        // depend on the order of points or anchors.
        var catsAcc = new SortedSet<string>(StringComparer.Ordinal);
        foreach (Ponto p in this.Pontos)
            foreach (Ancora an in p.Ancoras)
                catsAcc.Add(an.Cat);
        this.Cats = catsAcc.ToList();
    }

    /// <summary>Assinatura de dedup: eixo+ref+forma+conjunto(elem,a arredondado a 4 casas)+fixaP+livre.</summary>
    public string Chave()
    {
        // The key is computed once and cached, so later edits to Eixo, Pontos, FixaP or Livre do
        // not change the returned value.
        if (_chave != null) return _chave;
        var sb = new StringBuilder();
        sb.Append(Eixo).Append('|').Append(Ref.Idx).Append('|').Append(Forma).Append('|');
        foreach (Ponto pt in Pontos)
        {
            var ls = pt.Ancoras.Select(an => (an.Elem, Py.Round(an.A, 4))).ToList();
            // Sorting anchors by element, then by rounded A, makes the key ignore anchor order
            // within a point; the order of points still matters.
            ls.Sort((x,y) => { int c = string.CompareOrdinal(x.Elem, y.Elem); return c != 0 ? c : x.Item2.CompareTo(y.Item2); });
            sb.Append('(');
            foreach (var k in ls) sb.Append(k.Elem).Append('@').Append(Py.Repr(k.Item2)).Append(';');
            sb.Append(')');
        }
        // A missing FixaP is written as "None", so it never collides with a numeric value.
        sb.Append('|').Append(FixaP == null ? "None" : Py.Repr(FixaP.Value));
        if (Livre) sb.Append("|livre");
        return _chave = sb.ToString();
    }

    public HashSet<string> Elems()
    {
        var s = new HashSet<string>(StringComparer.Ordinal);
        foreach (Ponto pt in Pontos) foreach (Ancora a in pt.Ancoras) s.Add(a.Elem);
        return s;
    }

    public string Rotulo()
        => string.Join("+", Pontos.Select(pt => string.Join("/", pt.Ids().ToArray())));
}

/// <summary>Registro de uma tag.</summary>
public class TagReg
{
    public Caixa Caixa;
    public Pt Ancora;
    public Seg? Leader;
    public bool Real, Anotacao;
    public double Custo;
    public string Texto = "", Elem = "";
    public bool Existente = true;
    /// <summary>
    /// MemberwiseClone copies each field as it stands, so any reference-typed field still points to
    /// the original's object.
    /// </summary>
    public TagReg Copia() => (TagReg)MemberwiseClone();
}

/// <summary>Um nivel.</summary>
public class NivelReg
{
    public string Nome = null!;
    public double Y;
    public Seg Seg;
    public Caixa? Cabeca;
}

/// <summary>Estilo da cota.</summary>
public class TipoCota
{
    public string Nome = "Cota 2.5 - cm";
    public double H = 2.5;
    public double Wf = 1.0;
    public string Prefixo = "";
    public string Chamada = "gap", Fonte = "Arial", Marca = "diagonal";
    public double GapMm, FixaMm = 4.0, OffsetTextoMm;
    public double ExtLinhaMm = 0.0;
    public double ExtChamadaMm;
    public object Cor;
}

/// <summary>Obstaculo generico.</summary>
public class PecaObst { public Caixa B; public string Elem, Cat; }

/// <summary>Tubo como segmento de raio conhecido.</summary>
public class TuboObst { public Seg S; public string Elem, Sistema; public double R; }
