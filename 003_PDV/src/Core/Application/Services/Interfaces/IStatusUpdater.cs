namespace PDV.Core.Application.Services.Interfaces
{
    /// <summary>
    /// Texto de andamento mostrado ao operador durante a finalização da venda.
    /// </summary>
    public interface IStatusUpdater
    {
        void AtualizarTexto(string texto);

        /// <summary>
        /// cor: "Red", "Blue", "Green", "Orange" ou "Black".
        /// </summary>
        void AtualizarTexto(string texto, string cor);

        void ProcessarEventosUI();
    }
}
