/*
 * Plain input record holding a path and a layout name.
 */
namespace Artemis.DwgUnico
{
    public sealed class FolhaEntrada
    {
        public string Caminho;
        public string NomeLayout;
    }
}
