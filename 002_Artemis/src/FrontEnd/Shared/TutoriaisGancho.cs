using System.Windows;
using Artemis.FrontEnd.Suporte.Tutoriais;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Ponte dos comandos e janelas das outras partes para os tutoriais do Suporte: a oferta no
    /// primeiro uso de um botão e o botão '?' das janelas.
    /// </summary>
    public static class TutoriaisGancho
    {
        /// <summary>Oferece o tutorial <paramref name="tutId"/> ao abrir a função (só quando cabe).</summary>
        public static void OfertarAoAbrir(string tutId, Window dono = null)
        {
            OfertaTutorial.Ofertar(dono, tutId);
        }

        /// <summary>Botão '?': abre a Central já no tutorial da janela.</summary>
        public static void Ajuda(Window janela, string tutId)
        {
            OfertaTutorial.AbrirAjuda(janela, tutId);
        }
    }
}
