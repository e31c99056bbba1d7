using System.Collections.Generic;
using System.Windows;

namespace Artemis.FrontEnd.Shared
{
	/// <summary>Opções de uma janela de aviso: itens, detalhes, nota, rótulos dos botões e o "não mostrar de novo".</summary>
	public sealed class OpcoesAviso
	{
		public IList<string> Itens { get; set; }

		public string Detalhes { get; set; }

		public string Nota { get; set; }

		public string TextoNaoMostrar { get; set; }

		public bool NaoMostrarMarcado { get; set; }

		public string RotuloOk { get; set; }

		public string RotuloCancelar { get; set; }

		public string RotuloSim { get; set; }

		public string RotuloNao { get; set; }

		public bool Perigo { get; set; }

		/// <summary>
		/// A null value means no default button was chosen.
		/// </summary>
		public MessageBoxResult? BotaoPadrao { get; set; }

		/// <summary>
		/// Default is 12, applied to the list of Itens.
		/// </summary>
		public int MaxItens { get; set; } = 12;

		public string RotuloDetalhes { get; set; } = "Mostrar detalhes";
	}
}
