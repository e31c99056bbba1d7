using System;
using System.Collections.Generic;
using System.Linq;

namespace CriarPranchasEngine
{
    /// <summary>
    /// O projeto como foi lido: as folhas, o agrupamento do Navegador e os tipos
    /// que as folhas usam. Nada aqui grava no Revit.
    /// </summary>
    public sealed class RetratoDoProjeto
    {
        public List<FolhaDoProjeto> Folhas = new List<FolhaDoProjeto>();
        // o agrupamento das pranchas no Navegador
        public bool Agrupa;
        public long ParamGrupoId = -1;
        public string ParamGrupoNome = "";
        public bool PorReferencia;
        public List<TipoDeRegiao> TiposRegiao = new List<TipoDeRegiao>();
        public List<TipoDeTexto> TiposTexto = new List<TipoDeTexto>();
        public List<TipoDeViewport> TiposViewport = new List<TipoDeViewport>();
        public List<FamiliaDeTitulo> FamiliasTitulo = new List<FamiliaDeTitulo>();
        /// <summary>Só fica ligado quando a leitura do projeto chegou ao fim.</summary>
        public bool Lido;

        public FolhaDoProjeto Folha(string uniqueId) => Folhas.FirstOrDefault(f => f.UniqueId == uniqueId);

        // Os grupos que as folhas usam, sem o vazio, na ordem natural dos nomes.
        public IEnumerable<string> Grupos() => Folhas.Select(f => f.Grupo ?? "").Where(g => g != "")
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(g => g, ComparadorDeNumero.Instancia);
    }

    /// <summary>Uma folha como foi lida (medidas em mm, origem no carimbo).</summary>
    public sealed class FolhaDoProjeto
    {
        public long Id = -1;
        public string UniqueId = "";
        public string Numero = "";
        public string Nome = "";
        public string Grupo = "";
        public string LinhaId;
        public string MarcaVersao;
        public List<EloDeFolha> Elos = new List<EloDeFolha>();
        public HashSet<long> TravasTitulo = new HashSet<long>();
        /// <summary>Ligado enquanto o de dentro (vistas medidas, formas, imagens) está por ler.</summary>
        public bool DentroPendente;
        public long CarimboTipoId = -1;
        public string CarimboNome = "";
        public double FolhaWMm = 841, FolhaHMm = 594;
        public bool FolhaEstimada;
        public List<VistaNaFolha> Vistas = new List<VistaNaFolha>();
        public List<FormaNaFolha> Formas = new List<FormaNaFolha>();
        public List<ImagemNaFolha> Imagens = new List<ImagemNaFolha>();

        // Uma cópia para a leitura de dentro, com as listas próprias; a original não muda até
        // ReceberLeitura.
        public FolhaDoProjeto CopiaParaLer()
        {
            var c = (FolhaDoProjeto)MemberwiseClone();
            c.Vistas = Vistas.Select(v => v.Copia()).ToList();
            c.Formas = Formas.Select(x => x.Copia()).ToList();
            c.Imagens = Imagens.Select(x => x.Copia()).ToList();
            return c;
        }

        // O que a leitura de dentro pôs na cópia passa para esta folha.
        public void ReceberLeitura(FolhaDoProjeto lida)
        {
            if (lida == null || ReferenceEquals(lida, this)) return;
            Vistas = lida.Vistas; Formas = lida.Formas; Imagens = lida.Imagens;
            FolhaWMm = lida.FolhaWMm; FolhaHMm = lida.FolhaHMm; FolhaEstimada = lida.FolhaEstimada;
            CarimboTipoId = lida.CarimboTipoId; CarimboNome = lida.CarimboNome;
            DentroPendente = lida.DentroPendente;
        }
    }

    /// <summary>Uma vista (viewport) ou tabela na folha; caixa e título em mm.</summary>
    public sealed class VistaNaFolha
    {
        public long VistaId = -1;
        public long ElementoId = -1;          // -1 = ainda não está no Revit
        public string Nome = "";
        public bool EhTabela;
        public double XMm, YMm, WMm, HMm;     // centro e tamanho
        public bool VistaTravada, TituloTravado;
        // o título: caixa, a posição da vista quando foi lido e a posição relativa a ela
        public double TituloXMm, TituloYMm, TituloWMm, TituloHMm;
        public double BaseXMm, BaseYMm;
        public double TituloRelXMm, TituloRelYMm;
        public string NumeroDetalhe = "";
        public long TipoViewportId = -1;
        public string TipoViewportNome = "";
        public NovoTipoDeViewport NovoTipo;
        public double[] LargurasColunaMm;

        public VistaNaFolha Copia()
        {
            var n = (VistaNaFolha)MemberwiseClone();
            if (LargurasColunaMm != null) n.LargurasColunaMm = (double[])LargurasColunaMm.Clone();
            return n;
        }
    }

    /// <summary>Uma imagem na folha (centro e tamanho em mm).</summary>
    public sealed class ImagemNaFolha
    {
        public long ElementoId = -1;
        public string Nome = "";
        public double XMm, YMm, WMm, HMm;
        public double BaseXMm, BaseYMm;
        public bool Travada;

        public ImagemNaFolha Copia() { return (ImagemNaFolha)MemberwiseClone(); }
    }
}
