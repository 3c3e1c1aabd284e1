using System.Net;
using System.Net.Sockets;

namespace PDV.Garcom;

internal static class GarcomHttpHelper
{
    /// <summary>
    /// Cliente que desconectou ou listener encerrado: não há a quem responder nem o que registrar.
    /// Um IOException conta só quando vem da conexão (socket ou listener).
    /// </summary>
    public static bool IsClientOrShutdownError(Exception ex) =>
        ex is HttpListenerException or ObjectDisposedException
        || ex is IOException { InnerException: SocketException or HttpListenerException };
}
