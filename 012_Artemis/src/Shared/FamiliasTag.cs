using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.Shared
{
    /// <summary>Item da carga — família a carregar, de que arquivo e se é obrigatória.</summary>
    public sealed class ItemCargaFamilia
    {
        public string Nome;
        public string Arquivo;
        public bool Obrigatoria;
        /// <summary>
        /// Set only through the four-argument constructor; the three-argument one leaves it false.
        /// </summary>
        public bool DoUsuario;     // do modelo do usuário

        public ItemCargaFamilia(string nome, string arquivo, bool obrigatoria)
        { Nome = nome; Arquivo = arquivo; Obrigatoria = obrigatoria; }

        public ItemCargaFamilia(string nome, string arquivo, bool obrigatoria, bool doUsuario)
            : this(nome, arquivo, obrigatoria) { DoUsuario = doUsuario; }
    }

    /// <summary>Resultado de uma preparação de famílias.</summary>
    public sealed class ResultadoPreparo
    {
        /// <summary>
        /// Elapsed milliseconds for the whole preparation.
        /// </summary>
        public long Ms;
        public int VersaoHost;
        public int Carregadas, JaNoProjeto, Convertidas;
        /// <summary>
        /// When true, MotivoErro holds the text of the reason.
        /// </summary>
        public bool Erro;
        public string MotivoErro;
        public string Identidade;
        /// <summary>
        /// Counts only the user's items, which the Carregadas total also covers.
        /// </summary>
        public int DoUsuarioNaLista;                    // nas listas do usuário no momento
        /// <summary>
        /// A subset of DoUsuarioNaLista, so it never exceeds it.
        /// </summary>
        public int DoUsuarioCarregadas;                 // delas, carregadas nesta preparação
        public List<string> Detalhes = new List<string>();
        public List<string> PuladasComAviso = new List<string>();
        public List<string> PuladasSemAviso = new List<string>();
        public List<string> Ausentes = new List<string>();
        public List<string> Presentes = new List<string>();
        public List<string> Falhas = new List<string>();
        public List<string> DoUsuarioSemArquivo = new List<string>();
        public List<string> FalhasDoUsuario = new List<string>();
    }
}
