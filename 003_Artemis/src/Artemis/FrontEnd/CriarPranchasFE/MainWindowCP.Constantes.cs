using System.Windows.Media;

namespace Artemis.FrontEnd.CriarPranchasFE
{
	// as constantes que as partes da janela usam: medidas, tetos, chaves de preferencia e icones (Data de Path, 24x24)
	public partial class MainWindowCP
	{
		/// <summary>
		/// Every text the window builds uses this one family, so changing it changes all of their
		/// measured widths.
		/// </summary>
		static readonly FontFamily M_FONTE = new FontFamily("Segoe UI");
		const double M_S6 = 24, M_RAIO_CHIP = 16, ZOOM_PASSO = 1.5;
		const double ESCALA_MIN = 0.1, ESCALA_MAX = 11, ESCALA_IMAGEM_TIPO = 0.5;
		/// <summary>
		/// TITULO_MIN_PX is the base of the middle column minimum. A trimmed text in the sheet
		/// header counts at most CARIMBO_MIN_PX there, and COLUNA_PISO is the lowest minimum a side
		/// column can get.
		/// </summary>
		const double CABE_MEIO_PX = 56, CARIMBO_MIN_PX = 30, TITULO_MIN_PX = 60, TITULO_RESERVADO_MM = 20, COLUNA_PISO = 40;
		const double BALAO_PRANCHA_W = 240, PREVIA_W = 320, PREVIA_IMG_H = 280, PREVIA_ARVORE_H = 160, PAD_ALTURA_REGRA = 34;
		const double PROPRIEDADES_ROLAGEM_MIN = 90, PROPRIEDADES_TETO = 1;
		const int IMG_MINI = 160, IMG_MEDIA = 400, IMG_AMPLIAR = 1000, IMG_GRANDE = 1400, IMG_2000 = 2000;
		const int LOTE_PAPEL_MAX = 8, LOTE_PAPEL_MS = 60, MENU_PRANCHAS_TETO = 30, PILHA_TETO = 100, VIGIA_PASSO_MS = 40, Z_CONTORNO = 10;
		/// <summary>
		/// TETO_LEITURA_NO_GESTO_MS is the time limit passed to the synchronous legend read that
		/// runs while a click is being handled.
		/// </summary>
		const int TETO_ABRIR_MS = 60000, TETO_A_JANELA_PARAR_MS = 2000, TETO_O_REVIT_CHEGAR_MS = 4000, TETO_LEITURA_NO_GESTO_MS = 300;
		/// <summary>
		/// AVISO_LENDO_LEGENDA is compared by value against the footer notice, so that notice must
		/// always be set from this constant for the failure message to replace it.
		/// </summary>
		const string SECAO_PREFERENCIAS = "Preferencias", ABA_PARAMETROS = "Parâmetros", AVISO_LENDO_LEGENDA = "Lendo o conteúdo da legenda no Revit";
		const string VALOR_SEM_TITULO = "sem-titulo";
		const string CHAVE_COL_ESQ = "cp_largura_col_esq", CHAVE_COL_DIR = "cp_largura_col_dir";
		const string CHAVE_REGRAS_SIGLA = "cp_regras_sigla", CHAVE_REGRAS_TITULO = "cp_regras_titulo";
		const string UI_JANELA_SOLTA = "cp_janela_solta", UI_TELA_NOVA = "cp_tela_nova", UI_MONTAR_CLASSICO = "cp_montar_classico", UI_MONTAR_RENDER = "cp_montar_render";
		static readonly string[] ESCALAS_USUAIS = { "1:1", "1:2", "1:5", "1:10", "1:20", "1:25", "1:50", "1:75", "1:100", "1:125", "1:200", "1:250", "1:500", "1:1000" };
		static readonly string[] FICHAS_DE_TITULO = { "{nome}", "{nivel}", "{ambiente}", "{sistema}", "{escala}" };
		static readonly string[] VISTAS_INTERNAS = { "Project View", "System Browser" };
		static readonly byte[][] PALETA = { new byte[] { 0, 0, 0 }, new byte[] { 200, 40, 40 }, new byte[] { 30, 100, 200 }, new byte[] { 40, 150, 70 }, new byte[] { 200, 120, 32 }, new byte[] { 128, 128, 128 } };

		const string ICONE_X = "M6,6 L18,18 M18,6 L6,18";
		const string ICONE_MAIS = "M12,5 L12,19 M5,12 L19,12";
		const string ICONE_CHECK = "M5,12.5 L10,17 L19,7";
		const string ICONE_CHEVRON = "M6,9 L12,15 L18,9";
		/// <summary>
		/// The last segment is only 0.2 units long and appears as a dot only because of the stroke
		/// width.
		/// </summary>
		const string ICONE_ALERTA = "M12,3 L22,21 L2,21 Z M12,10 L12,15 M12,18 L12,18.2";
		const string ICONE_CADEADO = "M6,11 H18 V20 H6 Z M8.5,11 V8 A3.5,3.5 0 0 1 15.5,8 V11";
		const string ICONE_CADEADO_ABERTO = "M6,11 H18 V20 H6 Z M8.5,11 V8 A3.5,3.5 0 0 1 15.2,6.6";
		const string ICONE_COPIAR = "M8,8 H19 V19 H8 Z M5,15 V5 H15";
		const string ICONE_COLAR = "M7,5 H5 V21 H19 V5 H17 M9,3 H15 V7 H9 Z";
		const string ICONE_DESFAZER = "M9,7 L4,12 L9,17 M4,12 H15 A5,5 0 0 1 15,22";
		const string ICONE_REFAZER = "M15,7 L20,12 L15,17 M20,12 H9 A5,5 0 0 0 9,22";
		const string ICONE_ELO = "M10,14 L14,10 M8,12 L6,14 A3,3 0 0 0 10,18 L12,16 M12,8 L14,6 A3,3 0 0 1 18,10 L16,12";
		/// <summary>
		/// Full circles end their arc at 11.99 instead of 12, because a path arc whose end point
		/// equals its start point is not drawn.
		/// </summary>
		const string ICONE_ENGRENAGEM = "M12,9 A3,3 0 1 1 11.99,9 M12,2 V5 M12,19 V22 M2,12 H5 M19,12 H22 M4.9,4.9 L7,7 M17,17 L19.1,19.1 M4.9,19.1 L7,17 M17,7 L19.1,4.9";
		const string ICONE_EST_EXIST = "M12,3 A9,9 0 1 1 11.99,3 M8,12.5 L11,15.5 L16,9";
		const string ICONE_EST_ERRO = "M12,3 A9,9 0 1 1 11.99,3 M9,9 L15,15 M15,9 L9,15";
		const string ICONE_EST_FORA = "M12,3 A9,9 0 1 1 11.99,3 M8,12 H16";
		const string ICONE_ESTRELA = "M12,3 L14.8,9 L21,9.6 L16.3,13.8 L17.7,20 L12,16.8 L6.3,20 L7.7,13.8 L3,9.6 L9.2,9 Z";
		const string ICONE_FOLHA = "M6,3 H14 L19,8 V21 H6 Z M14,3 V8 H19";
		const string ICONE_PRANCHA = "M3,5 H21 V19 H3 Z M15,15 H21 M15,15 V19";
		const string ICONE_GRIP = "M9,6 L9,6.2 M15,6 L15,6.2 M9,12 L9,12.2 M15,12 L15,12.2 M9,18 L9,18.2 M15,18 L15,18.2";
		const string ICONE_LAPIS = "M4,20 L5,15 L16,4 L20,8 L9,19 Z M14,6 L18,10";
		const string ICONE_LIXEIRA = "M4,7 H20 M9,7 V4 H15 V7 M6,7 L7,20 H17 L18,7 M10,11 V16 M14,11 V16";
		const string ICONE_LUPA = "M10,4 A6,6 0 1 1 9.99,4 M14.5,14.5 L20,20";
		const string ICONE_OLHO = "M2,12 C5,6 19,6 22,12 C19,18 5,18 2,12 Z M12,9.5 A2.5,2.5 0 1 1 11.99,9.5";
		const string ICONE_PAVIMENTOS = "M12,4 L21,8.5 L12,13 L3,8.5 Z M3,12.5 L12,17 L21,12.5 M3,16.5 L12,21 L21,16.5";
		const string ICONE_GRUPO_SOBE = "M12,19 V5 M6,11 L12,5 L18,11";
		const string ICONE_GRUPO_DESCE = "M12,5 V19 M6,13 L12,19 L18,13";
		/// <summary>
		/// The group icons share the pencil and bin shapes, so editing those also changes these.
		/// </summary>
		const string ICONE_GRUPO_LAPIS = ICONE_LAPIS;
		const string ICONE_GRUPO_LIXO = ICONE_LIXEIRA;
		const string ICONE_GRUPO_TIRA = "M5,12 H19";
		const string ICONE_GRUPO_SOLTA = "M10,14 L14,10 M8,12 L6,14 A3,3 0 0 0 10,18 L12,16 M16,12 L18,10 A3,3 0 0 0 14,6 L12,8 M4,4 L7,7 M17,17 L20,20";
		const string IC_SEL = "M5,3 L5,19 L9.5,14.5 L12.5,21 L15,20 L12,13.5 L18,13.5 Z";
		const string IC_RET = "M4,6 H20 V18 H4 Z";
		const string IC_CIRC = "M12,4 A8,8 0 1 1 11.99,4";
		const string IC_LINHA = "M5,19 L19,5";
		const string IC_CURVA = "M4,18 C8,4 16,20 20,6";
		const string IC_POLI = "M4,18 L9,7 L15,14 L20,5";
		const string IC_TRI = "M12,4 L21,19 L3,19 Z";
		const string IC_HACH = "M4,4 H20 V20 H4 Z M4,12 L12,4 M4,20 L20,4 M12,20 L20,12";
		const string IC_TXT = "M5,5 H19 M12,5 V20 M9,20 H15";
	}
}
