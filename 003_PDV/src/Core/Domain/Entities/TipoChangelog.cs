/*
 * Four kinds of changelog entry, valued zero to three in declaration order.
 */
namespace PDV.Core.Domain.Entities
{
    public enum TipoChangelog
    {
        Novidade,
        Melhoria,
        Correcao,
        EmBreve
    }
}
