using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
	public partial class MainWindowCP
	{
		// um alvo de elo: um dos 9 pontos de uma caixa (ou uma linha do meio, ou uma linha do carimbo)
		private class PontoElo
		{
			public string Tipo, Id, Nome, Meio;
			public int Ponto;
			public double X, Y, X0, Y0, X1, Y1;
			public bool Interno, Recusado;
		}

		// um pedido da fila de previas; os ids que nao vem no pedido ficam -1
		private class PedidoPrevia
		{
			public string Chave, Marca, ElementosDaChave;
			public PlaceableItem Item, PapelItem;
			public bool Tabela, Renovacao, Repeticao, Prioritario, Forcado, EscalaTextos, EscalaMinimo;
			public long CarimboId = -1, CarimboFolhaId = -1, FolhaImagemId = -1, TipoTituloId = -1, ViewportDoTipoId = -1,
				EncaixesDaFolhaId = -1, LerFolhaId = -1, EscalaVistaId = -1, TabelaColunasId = -1, ElementosDaFolhaId = -1;
			public double EscalaFator;
			public double[] Larguras;
		}

		// a tela de previa aberta de uma vista
		private class PreviaAberta
		{
			public PlaceableItem Item;
			public long Id, FilhaId = -1;
			public FrameworkElement Card, Capa, Baixo, Marca;
			public PreviaAberta Origem;
			public Panel HostImagem, Arvore;
			public Canvas Camada;
			public TextBox CaixaEscala;
			public ComboBox ComboEscala;
			public bool GeralAberto, SincEscala;
			public MarcaNaImagem MarcaCalc;
			public HashSet<long> Recolhidos = new HashSet<long>();
		}

		// a entrada da janela do Revit presa enquanto a janela solta para o Revit
		private class EntradaPresa
		{
			public nint Ativa;
			public List<nint> Janelas = new List<nint>();
		}

		// um pedido de parada da janela solta: Parou (a tela parou), Chegou (o Revit chegou), Fim (o Revit terminou)
		private class Parada
		{
			public int Estado;
			public ManualResetEventSlim Parou = new ManualResetEventSlim(), Chegou = new ManualResetEventSlim(), Fim = new ManualResetEventSlim();
		}

		// um grupo desfeito, guardado para o Ctrl+Z trazer de volta
		private class Desagrupado
		{
			public GrupoDeDetalhes Grupo;
			public int Posicao;
			public string Antes, Depois;
		}

		private class LinhaRelatorio
		{
			public string Situacao, Numero, Nome, Motivo;
			public long SheetId = -1;
		}

		// um lancamento de vistas cujo tamanho em papel ainda e provisorio
		private class LoteEmMedida
		{
			public string Chave;
			public double XMm, YMm;
			public Dictionary<long, double[]> Posicoes;
		}

		private class LinhaPrefTipo
		{
			public string TipoDeVista;
			public ComboBox Combo;
			public TextBox Modelo;
			public TextBlock Previa;
		}

		private class MarcaFluidez
		{
			public string Rotulo;
			public long T0, T1;
		}
	}
}
