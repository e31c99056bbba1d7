using System.Collections.Generic;
using System.Linq;

namespace CriarPranchasEngine
{
    /// <summary>
    /// Uma prancha no rascunho: a do projeto (Chave = UniqueId) ou uma nova ("nova:…"),
    /// com as vistas, formas, imagens e elos como a tela os deixou.
    /// </summary>
    public sealed class PranchaTela
    {
        public string Chave = "";
        public bool Nova;
        public bool Apagada;
        public string Numero = "";
        public string Nome = "";
        public string Grupo = "";
        public long CarimboTipoId = -1;
        public string CarimboNome = "";
        public double FolhaWMm = 841, FolhaHMm = 594;
        public bool FolhaEstimada;
        // o layout da prancha e o que falta lançar dele (item do layout -> posição x,y em mm)
        public string LayoutId;
        public string LayoutALancar;
        public Dictionary<string, double[]> LayoutPosicoes = new Dictionary<string, double[]>();
        public List<VistaNaFolha> Vistas = new List<VistaNaFolha>();
        public List<FormaNaFolha> Formas = new List<FormaNaFolha>();
        public List<ImagemNaFolha> Imagens = new List<ImagemNaFolha>();
        public List<EloDeFolha> Elos = new List<EloDeFolha>();
        public List<LancamentoDeGrupo> Lancamentos = new List<LancamentoDeGrupo>();

        public VistaNaFolha Vista(long vistaId) => Vistas.FirstOrDefault(v => v.VistaId == vistaId);
    }

    /// <summary>Um grupo de pranchas; Original nulo = criado no rascunho.</summary>
    public sealed class GrupoTela
    {
        public string Nome = "";
        public string Original;
        public bool Recolhido;
    }

    // As vistas lançadas juntas numa prancha (um grupo de vistas), para a lista de alterações.
    public sealed class LancamentoDeGrupo
    {
        public string Nome = "";
        public List<long> Ids = new List<long>();
    }

    // Um campo da vista (escala, nome, título) mudado no rascunho.
    public sealed class CampoDeVista
    {
        public long VistaId;
        public string Campo = "";
        public string Valor = "";
        public string Original = "";
        public string Rotulo = "";
    }

    // O recorte das bordas da vista (mm) sobre o tamanho de base.
    public sealed class RecorteDeVista
    {
        public long VistaId;
        public string Nome = "";
        public double L, R, T, B;
        public double BaseW, BaseH;
    }

    // As larguras das colunas de uma tabela (mm): as do projeto e as novas.
    public sealed class ColunasDeTabela
    {
        public long VistaId;
        public string Nome = "";
        public double[] Originais = new double[0];
        public double[] Novas = new double[0];
    }

    // A escala do detalhe da vista: fator sobre o tamanho e o jeito dos textos.
    public sealed class EscalaDeDetalhe
    {
        public long VistaId;
        public string Nome = "";
        public double Fator = 1;
        public bool TextosJuntos;
        public bool SoCaixa;
        public bool TextoMinimo;
    }

    // Um elemento de dentro da vista movido (mm no papel).
    public sealed class MovimentoDeElementoInterno
    {
        public long VistaId;
        public long ElementoId;
        public string Nome = "";
        public double DxMm, DyMm;
    }

    // Uma linha da lista de alterações.
    public sealed class Alteracao
    {
        public TipoAlteracao Tipo;
        public string Chave;
        public string Texto = "";
        public long VistaId = -1;
    }

    // O que a restauração do rascunho conseguiu.
    public sealed class ResultadoRestauracao
    {
        public int Voltaram;
        public int JaNoProjeto;
        public List<string> Sumiram = new List<string>();
        public bool AplicarInterrompido;
        public int HachurasRetiradas;
    }
}
