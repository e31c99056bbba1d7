using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.Shared;

/// <summary>
/// Escolhas do lote: quais VINCULOS e quais TIPOS de grupo cada ferramenta pode
/// tocar.
///
/// <para>
/// O estado original e o <b>desligado</b> (<see cref="Ativas"/> falso): sem
/// escolhas, nada e filtrado.
/// </para>
/// </summary>
public static class EscolhasDoLote
{
    /// <summary>Ha escolhas vigentes para o lote.</summary>
    public static bool Ativas;

    /// <summary>VÍNCULOS que as ferramentas de ROTULAGEM vao TOCAR.</summary>
    public static readonly HashSet<long> VinculosTaggear = new();

    /// <summary>VÍNCULOS que a ferramenta ENUMERAR vai TOCAR.</summary>
    public static readonly HashSet<long> VinculosEnumerar = new();

    /// <summary>GRUPOS cujas copias a ferramenta DESAGRUPAR vai TOCAR, por TIPO.</summary>
    public static readonly HashSet<long> GruposDesagrupar = new();

    /// <summary>GRUPOS cujas copias a ferramenta ENUMERAR vai TOCAR, por TIPO.
    /// Copia de grupo cujo tipo nao esta aqui nao recebe gravacao.</summary>
    public static readonly HashSet<long> GruposEnumerar = new();

    /// <summary>
    /// O lote tem modelo vindo de IFC: os nomes de familia passam por <see cref="NomeIfc"/>.
    /// </summary>
    public static bool IfcNoLote;

    /// <summary>Categorias de que as ferramentas se ocupam.</summary>
    private static readonly BuiltInCategory[] _CATS =
    {
        BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory,
        BuiltInCategory.OST_PlumbingFixtures
    };

    /// <summary>
    ///     Com IFC no lote, o nome ate o primeiro <c>:</c>; senao o nome como esta.
    /// </summary>
    public static string NomeIfc(string nome)
    {
        // Example: with IFC in the lot, "Wall:Basic" becomes "Wall"; a colon in first position
        // leaves the name unchanged.
        if (!IfcNoLote || string.IsNullOrEmpty(nome)) return nome;
        var c = nome.IndexOf(':');
        return c > 0 ? nome.Substring(0, c) : nome;
    }

    /// <summary>
    /// Nome da familia do tipo. Com IFC no lote, o <see cref="ElementType.FamilyName"/>
    /// limpo por <see cref="NomeIfc"/>, e a <see cref="FamilySymbol.Family"/> so se faltar.
    /// </summary>
    public static string FamiliaDe(FamilySymbol s)
    {
        if (s == null) return null;
        if (!IfcNoLote) return s.Family?.Name;

        // FamilyName antes, Family so se faltar.
        return NomeIfc(s.FamilyName) ?? s.Family?.Name;
    }

    /// <summary>Limpa as escolhas (o estado ORIGINAL e desligado — ver o resumo da classe).</summary>
    public static void Limpar()
    {
        Ativas = false;
        IfcNoLote = false;
        VinculosTaggear.Clear();
        VinculosEnumerar.Clear();
        GruposDesagrupar.Clear();
        GruposEnumerar.Clear();
    }

    /// <summary>
    ///     Vinculos carregados, um item por tipo, com quantas pecas das categorias
    ///     das ferramentas cada um tem. Vinculo sem nenhuma fica fora.
    /// </summary>
    public static List<ItemVinculo> ListarVinculos(Document doc)
    {
        var por = new Dictionary<long, ItemVinculo>();

        try
        {
            foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance))
                         .Cast<RevitLinkInstance>())
            {
                var ldoc = link.GetLinkDocument();
                if (ldoc == null) continue;

                var chave = ElementIdCompat.ValorId(link.GetTypeId());
                // The key is the type id, so several instances of the same link appear as a single
                // item, and only the first instance with a loaded document is counted.
                if (por.ContainsKey(chave)) continue; // mesmo vinculo carregado duas vezes: um item soh

                // Contagem por categoria das ferramentas, nao pelo total do vinculo.
                var itens = 0;
                foreach (var c in _CATS)
                    itens += new FilteredElementCollector(ldoc).OfCategory(c).WhereElementIsNotElementType()
                        .GetElementCount();
                // A link with no elements in the tools' categories is left out of the list.
                if (itens == 0) continue;

                var nome = ldoc.Title ?? "";
                var ifc = nome.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase)
                          || (ldoc.PathName ?? "").EndsWith(".ifc.RVT", StringComparison.OrdinalIgnoreCase);
                por[chave] = new ItemVinculo
                {
                    Id = chave, Nome = nome, Formato = ifc ? "IFC" : "RVT", Pecas = itens
                };
            }
        }
        catch
        {
            /* falha ao ler vinculos: lista o que deu */
        }

        return por.Values.OrderBy(v => v.Nome).ToList();
    }

    /// <summary>
    ///     Tipos de grupo com copia nas <paramref name="vistas"/> e com membro de
    ///     alguma categoria das ferramentas. A escolha e por tipo.
    /// </summary>
    public static List<ItemGrupo> ListarGrupos(Document doc, IEnumerable<View> vistas)
    {
        var por = new Dictionary<long, ItemGrupo>();

        try
        {
            // Conjunto das copias que aparecem nas vistas.
            var noEscopo = new HashSet<long>();
            foreach (var vista in vistas)
                foreach (var id in new FilteredElementCollector(doc, vista.Id).OfClass(typeof(Group)).ToElementIds())
                    noEscopo.Add(ElementIdCompat.ValorId(id));

            // With no group copy in any of the given views, an empty list is returned.
            if (noEscopo.Count == 0) return new List<ItemGrupo>(); // nada no escopo

            // SO categorias que as ferramentas olham.
            var cats = new HashSet<long>(_CATS.Select(c => (long)c));
            bool SoAQuePlugin(ElementId i)
            {
                var el = doc.GetElement(i);
                return el != null && el.Category != null && cats.Contains(ElementIdCompat.ValorId(el.Category.Id));
            }

            var grupos = new FilteredElementCollector(doc).OfClass(typeof(Group)).Cast<Group>().ToList();

            foreach (var g in grupos)
            {
                var tid = ElementIdCompat.ValorId(g.GroupType.Id);
                // Only the first copy of each type that is found in the views sets Pecas; a type
                // whose first copy has zero members can still be taken from a later copy.
                if (por.ContainsKey(tid) || !noEscopo.Contains(ElementIdCompat.ValorId(g.Id))) continue;

                // Membros da copia com categoria das ferramentas.
                var n = g.GetMemberIds().Count(SoAQuePlugin);
                if (n > 0)
                    por[tid] = new ItemGrupo { Id = tid, Nome = g.GroupType.Name, Pecas = n };
            }

            // Quantas copias de cada tipo, no documento inteiro.
            foreach (var g in grupos)
                if (por.TryGetValue(ElementIdCompat.ValorId(g.GroupType.Id), out var item))
                    item.Copias++;
        }
        catch
        {
            /* documento sem grupo */
        }

        return por.Values.OrderBy(g => g.Nome).ToList();
    }

    public class ItemVinculo
    {
        public long Id;
        public string Nome;
        public string Formato;
        public int Pecas;
    }

    public class ItemGrupo
    {
        public long Id;
        public string Nome;
        public int Copias;

        /// <summary>
        /// Membros com CATEGORIA de ferramenta, na primeira copia do tipo achada no escopo.
        /// </summary>
        public int Pecas;
    }
}
