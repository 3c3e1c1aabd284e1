namespace PDV.Integrations.Tef
{
    public enum TefDataTypeEnum
    {
        Message,
        Await,
        QrCode,
        Confirmation,
        Menu,
        Numeric,
        Currency
    }

    /// <summary>
    /// Configuração passada a InicializarAsync; os provedores leem a sua própria configuração.
    /// </summary>
    public class TefConfig
    {
    }

    /// <summary>
    /// Um passo interativo do SiTef: a tela preenche RespostaSitef e Interromper/Voltar, que o
    /// SiTef lê quando o callback retorna.
    /// </summary>
    public class TefFuncaoInterativa
    {
        public TefDataTypeEnum DataType { get; set; }

        public int TipoCampo { get; set; }

        public string Mensagem { get; set; } = "";

        public string Titulo { get; set; } = "";

        public string[] ItensMenu { get; set; } = System.Array.Empty<string>();

        public short TamanhoMinimo { get; set; }

        public short TamanhoMaximo { get; set; }

        public string RespostaSitef { get; set; } = "";

        public bool Interromper { get; set; }

        public bool Voltar { get; set; }

        public bool FormAberto { get; set; }

        public bool FormFechar { get; set; }
    }
}
