namespace CriarVistas_FrontEnd
{
    public partial class CriarVistas_FrontEnd
    {
    }
}
