// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

    /// <summary>
    /// Evento externo: o stand-in não tem laço ocioso, então Raise roda o handler na hora, com a
    /// aplicação que o host informou em <see cref="Aplicacao"/>.
    /// </summary>
    public partial class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }
        /// <summary>A aplicação do host, entregue aos handlers.</summary>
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
