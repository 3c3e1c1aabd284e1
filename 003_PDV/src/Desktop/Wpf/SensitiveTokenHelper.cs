namespace PDV.Desktop.Wpf
{
    /// <summary>
    /// Utilitários do padrão "mascara para exibição" usado em campos de segredo
    /// (tokens e chaves).
    ///
    /// Fluxo esperado pelo chamador:
    ///   1. Exibição: ParaExibicao(armazenado).
    ///   2. Operador clica em Editar: PrepararEdicao(exibido) — limpa o campo se
    ///      ainda estava mascarado (pra não re-salvar a máscara); mantém o que
    ///      já estava sendo digitado.
    ///   3. Salvar: ParaSalvar(informado, armazenado) — se ficar mascarado,
    ///      devolve o valor já armazenado (nada muda no banco).
    ///   4. Cancelar: FinalizarEdicao(informado, armazenado) — restaura a máscara
    ///      se o campo ficou vazio (não confirmou a troca).
    /// </summary>
    public static class SensitiveTokenHelper
    {
        /// <summary>Marcador fixo exibido no lugar do valor real do token.</summary>
        public const string Mascara = "*******";

        /// <summary>
        /// A null or blank stored value shows an empty field rather than the mask, so the mask
        /// signals that a token exists.
        /// </summary>
        public static string ParaExibicao(string? armazenado) =>
            string.IsNullOrWhiteSpace(armazenado) ? string.Empty : Mascara;

        /// <summary>True se o texto é a máscara (ou equivalente, ignorando espaços).</summary>
        public static bool EstaMascarado(string? valor) =>
            string.Equals((valor ?? string.Empty).Trim(), Mascara, System.StringComparison.Ordinal);

        /// <summary>
        /// The input is compared after trimming, so " ******* " still counts as the mask and the
        /// stored value is kept.
        /// </summary>
        public static string ParaSalvar(string? informado, string? armazenado)
        {
            // Any other input, including empty, replaces the stored value once trimmed. An empty
            // input therefore clears it.
            if (!EstaMascarado(informado))
                return (informado ?? string.Empty).Trim();
            // A null stored value becomes an empty string, so the result is never null.
            return (armazenado ?? string.Empty).Trim();
        }

        /// <summary>
        /// Prepara o campo para edição: só limpa se ele ainda mostrava a máscara;
        /// se o usuário já tinha começado a digitar um valor novo, preserva.
        /// </summary>
        public static string PrepararEdicao(string? exibido) =>
            EstaMascarado(exibido) ? string.Empty : exibido ?? string.Empty;

        /// <summary>
        /// Finaliza a edição cancelada: se o usuário não digitou nada (campo
        /// ficou vazio) e já existia um valor, volta a mostrar a máscara; caso
        /// contrário, devolve o que ele digitou.
        /// </summary>
        public static string FinalizarEdicao(string? informado, string? armazenado) =>
            string.IsNullOrWhiteSpace(informado)
                ? (string.IsNullOrWhiteSpace(armazenado) ? string.Empty : Mascara)
                : informado.Trim();
    }
}
