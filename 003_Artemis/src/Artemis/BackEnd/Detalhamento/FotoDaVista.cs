using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Foto dos elementos de uma vista durante a etapa: a primeira coleta de cada categoria,
    /// classe ou leitura fica guardada por documento e vista, e as seguintes a reaproveitam.
    /// Limpar esquece tudo (a vista mudou: tags novas, assentamento, fim da vista).
    /// </summary>
    public static partial class FotoDaVista
    {
        private static readonly object _lk = new object();
        private static readonly Dictionary<string, object> _memo = new Dictionary<string, object>(StringComparer.Ordinal);

        private static string _Chave(Document doc, View view, string o)
        {
            return (doc == null ? "" : doc.PathName + "|" + doc.Title) + "|" + (view == null ? -1 : view.Id.ValorId()) + "|" + o;
        }

        /// <summary>O valor guardado com a chave; sem ele, calcula, guarda e devolve.</summary>
        public static T Memo<T>(Document doc, View view, string chave, Func<T> calcular)
        {
            string k = _Chave(doc, view, chave);
            lock (_lk)
            {
                object v;
                if (_memo.TryGetValue(k, out v) && v is T) return (T)v;
            }
            T r = calcular();
            lock (_lk) _memo[k] = r;
            return r;
        }

        /// <summary>Os elementos da categoria visiveis na vista.</summary>
        public static List<Element> DaCategoria(Document doc, View view, BuiltInCategory bic)
        {
            return Memo(doc, view, "cat|" + (int)bic, () => new FilteredElementCollector(doc, view.Id).OfCategory(bic).WhereElementIsNotElementType().ToElements().ToList());
        }

        /// <summary>Os elementos da classe visiveis na vista.</summary>
        public static IList<Element> DaClasse(Document doc, View view, Type classe)
        {
            return Memo(doc, view, "classe|" + classe.FullName, () => new FilteredElementCollector(doc, view.Id).OfClass(classe).ToElements());
        }

        /// <summary>As tags da vista (com as escondidas), lidas uma vez pela funcao dada.</summary>
        public static List<IndependentTag> Tags(Document doc, View view, Func<List<IndependentTag>> ler)
        {
            return Memo(doc, view, "tags", ler);
        }

        public static void Limpar() { lock (_lk) _memo.Clear(); }
    }
}
