/*
 * Edition values Free and Plus, numbered 0 and 1 in declaration order.
 */
namespace Evvinor.Unidanfe.Enumerations
{
    public enum Edicao
    {
        Free,
        Plus
    }
}
