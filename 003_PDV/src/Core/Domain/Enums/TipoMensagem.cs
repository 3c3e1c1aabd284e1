namespace PDV.Core.Domain.Enums
{
    /// <summary>
    /// Tipo da mensagem mostrada na barra do PDV; define a cor.
    /// </summary>
    public enum TipoMensagem
    {
        Info,
        Sucesso,
        Aviso,
        Erro
    }
}
