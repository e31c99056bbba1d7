namespace Artemis.FrontEnd.Familias.Actions
{
    using System.Collections.Generic;

    public static class SugerirTipoAction
    {
        // Funcao que sugere qual tipo de tubo selecionar como default na hora de importar uma tag. Tenta achar um tipo que contenha alguma keyword da disciplina selecionada (ex: pluvial, esgoto, etc.)
        static readonly Dictionary<string, string[]> Keywords = new Dictionary<string, string[]>
        {
            { "Ventilacao", new[] { "ventila", "vent" } },
            { "Pluvial", new[] { "pluvial" } },
            { "Esgoto", new[] { "esgoto", "sanitario" } },
            { "Agua Quente", new[] { "quente", "aq" } },
            { "Agua Fria", new[] { "fria", "af" } },
        };

        // Prefere o primeiro tipo que contem uma keyword da disciplina e "sobe"; senao, o primeiro que contem
        // uma keyword. Se nao achar nenhum, retorna null (sem sugestao).
        public static string Execute(string disciplina, List<string> tipos)
        {
            // An unknown discipline, including a different spelling or case of a key, gives no
            // suggestion.
            if (!Keywords.TryGetValue(disciplina, out string[] palavras))
                return null;

            // Keywords are tried in array order, so "ventila" wins over "vent"; within a keyword,
            // the first matching type in list order wins.
            foreach (string kw in palavras)
            {
                foreach (string tipo in tipos)
                {
                    // Keywords match as substrings, so the short ones "aq", "af" and "vent" can
                    // hit unrelated type names.
                    if (tipo.ToLower().Contains(kw) && tipo.ToLower().Contains("sobe"))
                        return tipo;
                }
            }

            // Second pass, with no "sobe" requirement, used only when no type matched both.
            foreach (string kw in palavras)
            {
                foreach (string tipo in tipos)
                {
                    if (tipo.ToLower().Contains(kw))
                        return tipo;
                }
            }

            return null;
        }
    }
}
