// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>Pedido para rodar o handler no contexto da API; aqui não há laço ocioso, então Raise roda na hora.</summary>
    public partial class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }
        /// <summary>A aplicação entregue aos handlers (o host a define).</summary>
        public static UIApplication Aplicacao { get; set; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            _handler.Execute(Aplicacao);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() { }
    }
}
