namespace PDV.Core.Domain.Entities
{
    /// <summary>
    /// Representa uma atualização com múltiplos itens no changelog
    /// </summary>
    public class UpdateNews
    {
        /// <summary>
        /// Versao and Resumo have no default and may be null, unlike the other strings here.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Versao { get; set; }
        public string Titulo { get; set; } = string.Empty;
        public DateTime DataLancamento { get; set; }
        public List<ChangelogItem> Itens { get; set; } = new();
        public string Resumo { get; set; }
    }

    /// <summary>
    /// Representa um item individual do changelog
    /// </summary>
    public class ChangelogItem
    {
        public string Id { get; set; } = string.Empty;
        public string Versao { get; set; }
        public DateTime DataLancamento { get; set; }
        /// <summary>
        /// Defaults to Melhoria when the source does not set a type.
        /// </summary>
        public TipoChangelog Tipo { get; set; } = TipoChangelog.Melhoria;
        public string Descricao { get; set; } = string.Empty;
    }
}
