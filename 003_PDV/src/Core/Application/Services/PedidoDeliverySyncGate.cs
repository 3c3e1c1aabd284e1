using System.Threading;

namespace PDV.Core.Application.Services
{
    /// <summary>
    /// Bloqueia refresh de delivery enquanto pedido estiver em modo de edição ativa.
    /// Previne perda de dados durante alterações.
    /// </summary>
    public static class PedidoDeliverySyncGate
    {
        /// <summary>
        /// Count of edits in progress; refresh stays blocked while it is above zero, so overlapping
        /// edits each need their own release.
        /// </summary>
        private static int _edicoesAbertas = 0;
        private static CancellationTokenSource _redeCts = new CancellationTokenSource();

        /// <summary>
        /// Indica se há alguma edição de pedido em progresso
        /// </summary>
        public static bool EmEdicao
        {
            // A volatile read lets other threads see the latest count without taking a lock.
            get { return Volatile.Read(ref _edicoesAbertas) > 0; }
        }

        /// <summary>
        /// Indica se refresh deve ser abortado (há edição ativa)
        /// </summary>
        public static bool AbortarRede
        {
            get { return EmEdicao; }
        }

        /// <summary>
        /// Token para cancelamento de requisições de rede
        /// </summary>
        public static CancellationToken RedeToken
        {
            get { return _redeCts.Token; }
        }

        /// <summary>
        /// Registra início de edição (incrementa contador)
        /// </summary>
        public static void RegistrarEdicao()
        {
            Interlocked.Increment(ref _edicoesAbertas);
            // Calls already running on the old token are cancelled; callers must read RedeToken
            // again to get the new one.
            CancelarRequisicoesRede();
        }

        /// <summary>
        /// Libera edição (decrementa contador)
        /// </summary>
        public static void LiberarEdicao()
        {
            // Stops the count from going below zero when release is called more often than
            // register.
            if (_edicoesAbertas > 0)
            {
                Interlocked.Decrement(ref _edicoesAbertas);
            }
        }

        /// <summary>
        /// Cancela requisições de rede pendentes e cria novo token
        /// </summary>
        private static void CancelarRequisicoesRede()
        {
            try
            {
                _redeCts.Cancel();
            }
            catch
            {
                // Ignora erros de cancelamento
            }

            // A cancelled source cannot be reset, so a new one gives later requests a token that
            // is not yet cancelled.
            _redeCts = new CancellationTokenSource();
        }
    }
}
