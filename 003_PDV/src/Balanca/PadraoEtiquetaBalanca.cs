namespace PDV.Balanca
{
    /// <summary>
    /// Layout do código de barras da etiqueta da balança. Automatico tenta os leitores um a um.
    /// </summary>
    public enum PadraoEtiquetaBalanca
    {
        Automatico,
        CodigoBarrasPreco,
        Plu5Preco,
        Plu6Peso,
        Plu4Preco,
        Plu4Peso
    }
}
