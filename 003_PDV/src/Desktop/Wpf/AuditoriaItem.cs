using System.Globalization;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Um evento de auditoria na lista: o grupo do card a que pertence, o operador e o texto já
/// pronto para a busca (minúsculo, como a busca da tela compara).
/// </summary>
public class AuditoriaItem
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    public AuditoriaItem(EventoAuditoria e)
    {
        E = e;
        Grupo = GrupoDe(e.Tipo);
        Operador = string.IsNullOrWhiteSpace(e.UsuarioNome) ? "-" : e.UsuarioNome.Trim();
        TextoBusca = string.Join(" ", TipoTexto, e.Descricao, e.Motivo, Operador, e.ProdutoNome,
                e.Referencia, ValorTexto, Data)
            .ToLowerInvariant();
    }

    public EventoAuditoria E { get; }
    /// <summary>"cancelamento", "caixa", "valores", "mesas" ou "outros".</summary>
    public string Grupo { get; }
    public string Operador { get; }
    public string TextoBusca { get; }

    public string Data => E.OcorridoEm.ToString("dd/MM/yyyy HH:mm:ss");
    public string Descricao => E.Descricao;
    public string Motivo => E.Motivo ?? string.Empty;
    public string ValorTexto => E.Valor.HasValue ? E.Valor.Value.ToString("C", Br) : string.Empty;
    public string SituacaoEnvio => E.Enviado ? "Enviado" : "Pendente";

    public string TipoTexto => E.Tipo switch
    {
        "cancelar_item" => "Item cancelado",
        "cancelar_venda" => "Venda cancelada",
        "cancelar_item_mesa" => "Item de mesa cancelado",
        "cancelar_comanda" => "Comanda cancelada",
        "abertura_caixa" => "Abertura de caixa",
        "fechamento_caixa" => "Fechamento de caixa",
        "sangria" => "Sangria",
        "suprimento" => "Suprimento",
        "desconto" => "Desconto",
        "acrescimo" => "Acréscimo",
        "alterar_preco" => "Preço alterado",
        "transferir_mesa" => "Mesa transferida",
        "transferir_itens" => "Itens transferidos",
        "juntar_mesas" => "Mesas juntadas",
        "login_master" => "Login com senha master",
        _ => E.Tipo
    };

    private static string GrupoDe(string tipo) => tipo switch
    {
        "cancelar_item" or "cancelar_venda" or "cancelar_item_mesa" or "cancelar_comanda" => "cancelamento",
        "abertura_caixa" or "fechamento_caixa" or "sangria" or "suprimento" => "caixa",
        "desconto" or "acrescimo" or "alterar_preco" => "valores",
        "transferir_mesa" or "transferir_itens" or "juntar_mesas" => "mesas",
        _ => "outros"
    };
}
