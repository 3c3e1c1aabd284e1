using System.Globalization;
using Microsoft.Data.Sqlite;

namespace PDV.Garcom;

/// <summary>
/// Cardápio de pizza lido das tabelas pizza_* que o PDV sincroniza (pizza_tamanhos,
/// pizza_sabores, pizza_valores, pizza_config), com as mesmas regras de preço e de impressão do PDV.
/// </summary>
internal static class GarcomPizza
{
    public sealed class Cardapio
    {
        /// <summary>true = vale o sabor mais caro; false = média dos sabores.</summary>
        public bool ValorMaior { get; set; }
        public List<Tamanho> Tamanhos { get; set; } = new();
        public List<Sabor> Sabores { get; set; } = new();
    }

    public sealed class Tamanho
    {
        public int Id { get; set; }
        public string Nome { get; set; } = "";
        public int MaximoSabores { get; set; } = 1;
        public int QuantidadePedacos { get; set; }
    }

    /// <summary>Sabor = produto marcado em pizza_sabores; Valores[tamanhoId] é o preço nesse tamanho.</summary>
    public sealed class Sabor
    {
        public int Id { get; set; }
        public string Nome { get; set; } = "";
        public decimal ValorUnitario { get; set; }
        public Dictionary<int, decimal> Valores { get; set; } = new();
    }

    /// <summary>Sem as tabelas pizza_* (PDV que nunca sincronizou pizza) o cardápio vem vazio.</summary>
    public static Cardapio Carregar(SqliteConnection cn)
    {
        var card = new Cardapio();
        if (!TabelasExistem(cn)) return card;

        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = "SELECT valor FROM pizza_config WHERE chave = 'valor_pizza';";
            card.ValorMaior = (cmd.ExecuteScalar() as string) == "valor_maior";
        }

        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = "SELECT id, nome, maximo_sabores, quantidade_pedacos FROM pizza_tamanhos ORDER BY ordem, id;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                card.Tamanhos.Add(new Tamanho
                {
                    Id = r.GetInt32(0),
                    Nome = r.IsDBNull(1) ? "" : r.GetString(1),
                    MaximoSabores = r.IsDBNull(2) ? 1 : r.GetInt32(2),
                    QuantidadePedacos = r.IsDBNull(3) ? 0 : r.GetInt32(3)
                });
        }

        var porId = new Dictionary<int, Sabor>();
        using (var cmd = cn.CreateCommand())
        {
            // Sabor de produto inativo ou ausente fica fora, e os preços dele também.
            cmd.CommandText = """
                SELECT p.id, p.nome, p.valor_unitario
                FROM pizza_sabores s
                JOIN produtos p ON p.id = s.produto_id
                WHERE (p.status = 1 OR p.status IS NULL)
                ORDER BY p.nome;
                """;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // valor_unitario pode vir como texto ou número; ilegível vale 0.
                decimal.TryParse(r.IsDBNull(2) ? "0" : Convert.ToString(r.GetValue(2), CultureInfo.InvariantCulture),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out var unit);
                var s = new Sabor { Id = r.GetInt32(0), Nome = r.IsDBNull(1) ? "" : r.GetString(1), ValorUnitario = unit };
                porId[s.Id] = s;
                card.Sabores.Add(s);
            }
        }

        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = "SELECT produto_id, tamanho_id, valor FROM pizza_valores;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (porId.TryGetValue(r.GetInt32(0), out var s))
                    s.Valores[r.GetInt32(1)] = r.GetDecimal(2);
        }

        return card;
    }

    /// <summary>True se o produto está em pizza_sabores; sem a tabela nenhum produto é pizza.</summary>
    public static bool ProdutoEhPizza(SqliteConnection cn, int produtoId)
    {
        if (produtoId <= 0 || !TabelasExistem(cn)) return false;
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM pizza_sabores WHERE produto_id = $id LIMIT 1;";
        cmd.Parameters.AddWithValue("$id", produtoId);
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>Preço do sabor no tamanho; null = sem preço nesse tamanho. Sem tamanhos vale o preço do produto.</summary>
    public static decimal? ValorSabor(Sabor sabor, Tamanho? tam, bool multiTamanho)
    {
        if (!multiTamanho) return sabor.ValorUnitario;
        if (tam == null) return null;
        return sabor.Valores.TryGetValue(tam.Id, out var v) ? v : null;
    }

    /// <summary>Sabor mais caro ou média simples (40 e 50 dão 50 ou 45,00), arredondado em centavos.</summary>
    public static decimal CalcularValor(Cardapio card, List<decimal> valores)
    {
        if (valores.Count == 0) return 0m;
        var total = card.ValorMaior ? valores.Max() : valores.Sum() / valores.Count;
        return Math.Round(total, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>"PIZZA DE CALABRESA" → "CALABRESA"; um nome que é só o prefixo fica como está.</summary>
    public static string NomeCurto(string nome)
    {
        var t = (nome ?? "").Trim();
        foreach (var prefixo in new[] { "PIZZA DE ", "PIZZA " })
            if (t.Length > prefixo.Length && t.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                return t.Substring(prefixo.Length).Trim();
        return t;
    }

    /// <summary>
    /// Linhas dos sabores no cupom de produção: "1/2 X" por sabor; com um sabor só, conforme
    /// config_mesas.producao_pizza_um_sabor: 0 = "INTEIRA X", 1 = "1/1 X", 2 = nenhuma linha
    /// (fica o nome do item).
    /// </summary>
    public static List<string> LinhasSabores(List<string> nomesCurtos, int pizzaUmSabor)
    {
        var linhas = new List<string>();
        var n = nomesCurtos.Count;
        if (n == 0 || (n == 1 && pizzaUmSabor == 2)) return linhas;
        foreach (var nome in nomesCurtos)
            linhas.Add((n == 1 && pizzaUmSabor == 0 ? "INTEIRA" : $"1/{n}") + " " + nome.ToUpperInvariant());
        return linhas;
    }

    private static bool TabelasExistem(SqliteConnection cn)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
            SELECT COUNT(*) FROM sqlite_master WHERE type='table'
            AND name IN ('pizza_tamanhos','pizza_sabores','pizza_valores','pizza_config');
            """;
        return Convert.ToInt32(cmd.ExecuteScalar()) == 4;
    }
}
