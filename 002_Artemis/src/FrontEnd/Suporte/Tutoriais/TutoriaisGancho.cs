using System.Windows;
using Artemis.FrontEnd.Suporte.Tutoriais;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>Ponte das janelas das ferramentas para a central de tutoriais: oferta ao abrir e o "?".</summary>
    public static class TutoriaisGancho
    {
        /// <summary>Oferece o tutorial da ferramenta quando ela abre (as regras ficam em OfertaTutorial.DeveOfertar).</summary>
        public static void OfertarAoAbrir(string tutId, Window dono = null)
        {
            try { OfertaTutorial.Ofertar(dono, tutId); } catch { }
        }

        /// <summary>O "?" da janela: abre o tutorial da ferramenta.</summary>
        public static void Ajuda(Window dono, string tutId)
        {
            try { OfertaTutorial.AbrirAjuda(dono, tutId); } catch { }
        }
    }

    public static partial class TitleBarButtons
    {
        /// <summary>O "?" da barra de título, que abre o tutorial 'tutId'.</summary>
        public static System.Windows.Controls.Button CriarAjuda(Window dono, string tutId)
        {
            var b = CriarMinimizar(() => TutoriaisGancho.Ajuda(dono, tutId));
            b.ToolTip = "Tutoriais";
            if (b.Content is System.Windows.Shapes.Path p) p.Data = GeometriaAjuda();
            return b;
        }
    }
}
