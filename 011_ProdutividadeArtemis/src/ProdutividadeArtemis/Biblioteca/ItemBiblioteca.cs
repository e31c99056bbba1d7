using System;
using System.Collections.Generic;

namespace ProdutividadeArtemis.Biblioteca
{
    public class ItemBiblioteca
    {
        public string Nome;
        public string CaminhoArquivo;
        public string CaminhoPreview;
        public string Categoria;
        public TipoItem Tipo;
        public int? VersaoRevit;
        public long TamanhoBytes;
        public DateTime DataAdicionada;
        public bool EhRemoto;          // veio da nuvem (galeria)
        public bool PessoalAx;         // .ax pessoal do cofre local
        public string SubstituiIdRemoto; // pessoal: qual item da galeria ele substitui
        public string SubstituiHash;
        // Metadados do .info
        public string IdRemoto, UrlArquivo, UrlPreview, UrlThumb, HashRemoto;
        public string Descricao; public string Comentarios;

        public string TamanhoFormatado()
        {
            // Example: 1536 bytes gives "1.5 KB" and 3145728 bytes gives "3.0 MB". The decimal
            // separator follows the current culture.
            if (TamanhoBytes < 1024) return TamanhoBytes + " B";
            if (TamanhoBytes < 1024 * 1024) return string.Format("{0:0.0} KB", TamanhoBytes / 1024.0);
            return string.Format("{0:0.0} MB", TamanhoBytes / 1024.0 / 1024.0);
        }
        // Conteúdo vinculado — o .info guarda só o id
        public string Conteudo = "";           // id do item vinculado
        public List<string> Etiquetas = new List<string>();   // relações / tags (do .info)
        public List<string> Tipos = new List<string>();       // lista explícita de tipos
    }
}
