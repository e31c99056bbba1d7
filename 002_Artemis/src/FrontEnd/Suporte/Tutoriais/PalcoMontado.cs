using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Artemis.FrontEnd.Suporte.Tutoriais
{
    /// <summary>O palco de um passo, como o ViewerPalco o montou, e por que não montou.</summary>
    public class PalcoMontado
    {
        public double W, H;
        public string Aviso;
        public FrameworkElement Raiz;       // a superfície inteira, pronta para o visor
        public Border Destaque;
        public Rect Alvo = Rect.Empty;
        public Image Foto;
        public FrameworkElement Tela;
        public int Sobreposicoes;
        public FrameworkElement BotaoFaixa;

        public bool TemConteudo { get { return Raiz != null; } }
    }
}
