using System.Collections.ObjectModel;
using System.Globalization;
using PDV.Core.Domain.Entities;
using PDV.Desktop.Wpf;

namespace PDV.Desktop.Wpf
{
    /// <summary>Última venda do ponto de venda para a lista do painel.</summary>
    public sealed record VendaRecente(string Cliente, string Iniciais, string Momento, string Valor, string Nota, bool ComNfce);

    /// <summary>Valores detalhados que alimentam os cards do painel.</summary>
    public class DashboardViewModel : ObservableObject
    {
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
        private readonly PDV.Core.Infrastructure.Data.DatabaseHelper _db;

        public string NomeUsuario { get; }
        public string IniciaisUsuario { get; }

        /// <summary>
        /// The footer starts with the service's current text and is refreshed by
        /// AtualizarUltimaSincronizacao.
        /// </summary>
        private string _status = "Sistema pronto";
        private string _saudacao = string.Empty;
        private string _dataHoje = string.Empty;
        private string _ultimaSincronizacao = SincronizacaoAutomaticaServico.TextoRodape;

        /// <summary>Saudação + data no topo do painel (conteúdo real por usuário).</summary>
        public string Saudacao { get => _saudacao; private set => SetProperty(ref _saudacao, value); }
        public string DataHoje { get => _dataHoje; private set => SetProperty(ref _dataHoje, value); }

        public string Status { get => _status; set => SetProperty(ref _status, value); }
        public string UltimaSincronizacao { get => _ultimaSincronizacao; set => SetProperty(ref _ultimaSincronizacao, value); }

        /// <summary>Atualiza o "última sincronização" do rodapé conforme o serviço em segundo plano.</summary>
        public void AtualizarUltimaSincronizacao()
        {
            UltimaSincronizacao = SincronizacaoAutomaticaServico.TextoRodape;
        }

        private int _novidadesNaoLidas;

        /// <summary>Atualizações do app que o usuário ainda não viu pelo ícone do painel.</summary>
        public int NovidadesNaoLidas
        {
            get => _novidadesNaoLidas;
            // Only an actual change refreshes the badge and tooltip, which are derived from this
            // count.
            set { if (SetProperty(ref _novidadesNaoLidas, value)) { OnPropertyChanged(nameof(TemNovidades)); OnPropertyChanged(nameof(TooltipNovidades)); } }
        }

        /// <summary>Controla o ponto/brilho do ícone: só aparece com novidade não vista.</summary>
        public bool TemNovidades => NovidadesNaoLidas > 0;

        public string TooltipNovidades => NovidadesNaoLidas switch
        {
            0 => "Notas de atualização do PDV",
            1 => "1 atualização não vista",
            _ => NovidadesNaoLidas + " atualizações não vistas",
        };

        private bool _valoresOcultos = PreferenciasUsuario.OcultarValoresPainel;

        /// <summary>
        /// Oculta os valores monetários dos cards com um botão (olho) no topo do painel.
        /// Serve para não deixar faturamento à mostra em tela de cliente ou em quem passa
        /// pelo operador. Preferência do usuário.
        /// </summary>
        public bool ValoresOcultos
        {
            get => _valoresOcultos;
            set
            {
                // SetProperty returns false when the value is unchanged; returning here avoids
                // saving the preference and reloading the whole dashboard for nothing.
                if (!SetProperty(ref _valoresOcultos, value)) return;
                PreferenciasUsuario.OcultarValoresPainel = value;
                OnPropertyChanged(nameof(IconeOlho));
                OnPropertyChanged(nameof(TooltipOlho));
                // A full reload is needed because every money string was already formatted through
                // Moeda with the previous mode; nothing re-reads the flag later.
                Recarregar();
            }
        }

        /// <summary>Olho aberto (mostrando) / fechado (ocultando).</summary>
        public string IconeOlho => ValoresOcultos ? "\uED1A" : "\uE890";

        public string TooltipOlho => ValoresOcultos ? "Mostrar valores" : "Ocultar valores";

        /// <summary>Formata um valor monetário respeitando o modo oculto.</summary>
        private string Moeda(decimal valor) => ValoresOcultos ? "R$ •••••" : valor.ToString("C", Br);

        private bool _caixaAberto;
        private string _caixaTexto = "Caixa fechado";

        /// <summary>Se o caixa do usuário está aberto — alimenta o card de caixa e o status do PDV.</summary>
        public bool CaixaAberto
        {
            get => _caixaAberto;
            private set => SetProperty(ref _caixaAberto, value);
        }

        public string CaixaTexto { get => _caixaTexto; private set => SetProperty(ref _caixaTexto, value); }

        /// <summary>Instante em que o caixa foi aberto, ou null quando fechado.</summary>
        public DateTime? AberturaCaixa { get; private set; }

        public string CaixaDica => CaixaAberto ? "Clique para fechar o caixa" : "Clique para abrir o caixa";

        private string _vendasHoje = string.Empty;
        private string _vendasHojeDetalhe = string.Empty;
        private string _variacaoTexto = string.Empty;
        private bool _temVariacao;
        private bool _variacaoPositiva;
        private string _ticketMedio = string.Empty;
        private string _ticketDetalhe = string.Empty;
        private int _comandasAbertas;
        private string _comandasDetalhe = string.Empty;
        private string _itensVendidosHoje = "0";
        private string _rotuloItensVendidos = "Itens vendidos hoje";
        private string _itensDetalhe = string.Empty;
        private string _acaoProdutosStatus = string.Empty;
        private int _pedidosDelivery;
        private string _deliveryDetalhe = string.Empty;
        private int _deliveryNovos;
        private string _acaoPdvStatus = string.Empty;
        private string _acaoMesasStatus = string.Empty;
        private string _acaoDeliveryStatus = string.Empty;

        /// <summary>Total das vendas de hoje, no modo de operação do PDV.</summary>
        public string VendasHoje { get => _vendasHoje; private set => SetProperty(ref _vendasHoje, value); }

        /// <summary>Quantidade de vendas finalizadas hoje (rodapé do card).</summary>
        public string VendasHojeDetalhe { get => _vendasHojeDetalhe; private set => SetProperty(ref _vendasHojeDetalhe, value); }

        /// <summary>Variação de hoje ante ontem no mesmo horário. Vazio quando não há base.</summary>
        public string VariacaoTexto { get => _variacaoTexto; private set => SetProperty(ref _variacaoTexto, value); }

        public bool TemVariacao { get => _temVariacao; private set => SetProperty(ref _temVariacao, value); }
        public bool VariacaoPositiva { get => _variacaoPositiva; private set => SetProperty(ref _variacaoPositiva, value); }

        /// <summary>Valor médio por venda finalizada hoje.</summary>
        public string TicketMedio { get => _ticketMedio; private set => SetProperty(ref _ticketMedio, value); }
        public string TicketDetalhe { get => _ticketDetalhe; private set => SetProperty(ref _ticketDetalhe, value); }

        public int ComandasAbertas { get => _comandasAbertas; private set => SetProperty(ref _comandasAbertas, value); }
        public string ComandasDetalhe { get => _comandasDetalhe; private set => SetProperty(ref _comandasDetalhe, value); }

        /// <summary>Unidades saídas hoje, somando todas as vendas.</summary>
        public string ItensVendidosHoje { get => _itensVendidosHoje; private set => SetProperty(ref _itensVendidosHoje, value); }

        /// <summary>Rótulo do card de itens: referente ao caixa da operadora com o caixa
        /// aberto e ao dia, com o caixa fechado.</summary>
        public string RotuloItensVendidos { get => _rotuloItensVendidos; private set => SetProperty(ref _rotuloItensVendidos, value); }
        public string ItensDetalhe { get => _itensDetalhe; private set => SetProperty(ref _itensDetalhe, value); }
        public string AcaoProdutosStatus { get => _acaoProdutosStatus; private set => SetProperty(ref _acaoProdutosStatus, value); }

        public int PedidosDelivery { get => _pedidosDelivery; private set => SetProperty(ref _pedidosDelivery, value); }
        public string DeliveryDetalhe { get => _deliveryDetalhe; private set => SetProperty(ref _deliveryDetalhe, value); }

        /// <summary>Pedidos de delivery ainda sem aceite (estado "novo").</summary>
        public int DeliveryNovos
        {
            get => _deliveryNovos;
            // TemDeliveryNovos is derived, so it is raised only when the count changes.
            private set { if (SetProperty(ref _deliveryNovos, value)) OnPropertyChanged(nameof(TemDeliveryNovos)); }
        }

        /// <summary>Alimenta o selo "novo" do atalho Delivery.</summary>
        public bool TemDeliveryNovos => DeliveryNovos > 0;

        public string AcaoPdvStatus { get => _acaoPdvStatus; private set => SetProperty(ref _acaoPdvStatus, value); }
        public string AcaoMesasStatus { get => _acaoMesasStatus; private set => SetProperty(ref _acaoMesasStatus, value); }
        public string AcaoDeliveryStatus { get => _acaoDeliveryStatus; private set => SetProperty(ref _acaoDeliveryStatus, value); }

        public ObservableCollection<VendaRecente> UltimasVendas { get; } = new();
        public ObservableCollection<PagamentoHoje> Pagamentos { get; } = new();
        public ObservableCollection<ClienteTop> TopClientes { get; } = new();

        public bool SemVendas => UltimasVendas.Count == 0;
        public bool SemPagamentos => Pagamentos.Count == 0;
        public bool SemTopClientes => TopClientes.Count == 0;

        private string _totalRecebido = string.Empty;
        private string _periodoRanking = string.Empty;

        /// <summary>Total recebido hoje, com o tempo de caixa aberto.</summary>
        public string TotalRecebido { get => _totalRecebido; private set => SetProperty(ref _totalRecebido, value); }

        /// <summary>Faixa do ranking: mês atual, que é o dado que faz sentido acompanhar.</summary>
        public string PeriodoRanking { get => _periodoRanking; private set => SetProperty(ref _periodoRanking, value); }

        public DashboardViewModel(PDV.Core.Infrastructure.Data.DatabaseHelper db)
        {
            _db = db;
            // A missing session name falls back to "Operador", so the greeting and initials always
            // have text.
            NomeUsuario = string.IsNullOrWhiteSpace(Sessao.UsuarioNome) ? "Operador" : Sessao.UsuarioNome.Trim();
            IniciaisUsuario = ObterIniciais(NomeUsuario);
            Recarregar();
        }

        /// <summary>Recarrega todos os indicadores a partir do banco local.</summary>
        public void Recarregar()
        {
            // The order matters: the header and till come first because the indicators read
            // CaixaAberto and CaixaTexto. Each loader catches its own errors, so one failing card
            // does not block the others.
            AtualizarCabecalho();
            CarregarCaixa();
            CarregarIndicadores();
            CarregarUltimasVendas();
            CarregarPagamentos();
            CarregarTopClientes();
        }

        /// <summary>Monta a saudação pelo horário e a data por extenso do dia.</summary>
        private void AtualizarCabecalho()
        {
            var agora = DateTime.Now;
            // Before noon is "Bom dia", before 18h "Boa tarde", otherwise "Boa noite", using local
            // time.
            var periodo = agora.Hour < 12 ? "Bom dia" : agora.Hour < 18 ? "Boa tarde" : "Boa noite";
            Saudacao = $"{periodo}, {PrimeiroNome(NomeUsuario)}";
            var data = agora.ToString("dddd, dd 'de' MMMM", Br);
            // The pt-BR weekday comes in lower case ("segunda-feira"), so the first letter is
            // upper-cased; the string is never empty.
            DataHoje = char.ToUpper(data[0]) + data[1..];
        }

        /// <summary>Verifica o caixa do usuário logado e o instante da abertura.</summary>
        private void CarregarCaixa()
        {
            try
            {
                var caixa = Sessao.UsuarioID > 0 ? _db.BuscarCaixaAberto(Sessao.UsuarioID) : null;
                CaixaAberto = caixa?.EstaAberto == true;
                // The open time is kept only when the till is open and CreatedAt parses. A text
                // that does not parse leaves null and falls back to the plain "Caixa aberto".
                AberturaCaixa = CaixaAberto && DateTime.TryParse(caixa!.CreatedAt, out var aberto) ? aberto : null;
                if (AberturaCaixa is { } abertura)
                {
                    // An open till carried over from an earlier day also shows its date, e.g.
                    // "desde 14/03 22:10", so an unclosed till stands out.
                    CaixaTexto = abertura.Date == DateTime.Today
                        ? $"Caixa aberto desde {abertura:HH:mm}"
                        : $"Caixa aberto desde {abertura:dd/MM HH:mm}";
                }
                else
                {
                    CaixaTexto = CaixaAberto ? "Caixa aberto" : "Caixa fechado";
                }
            }
            catch
            {
                CaixaAberto = false;
                AberturaCaixa = null;
                CaixaTexto = "Caixa fechado";
            }

            // CaixaDica is derived from CaixaAberto and has no setter, so its change is raised by
            // hand after every load, including the failure path.
            OnPropertyChanged(nameof(CaixaDica));
        }

        private void CarregarIndicadores()
        {
            PDV.Core.Infrastructure.Data.ResumoPainel r;
            // If the summary cannot be read, a default ResumoPainel is used, so the cards show
            // zeros instead of failing the whole reload.
            try { r = _db.ObterResumoPainel(); }
            catch { r = new PDV.Core.Infrastructure.Data.ResumoPainel(); }

            VendasHoje = Moeda(r.VendasHoje);
            VendasHojeDetalhe = r.QtdVendasHoje switch
            {
                0 => "Nenhuma venda ainda",
                1 => "1 venda finalizada",
                _ => $"{r.QtdVendasHoje} vendas finalizadas",
            };

            // Só faz sentido comparar quando ontem também teve movimento.
            TemVariacao = r.VendasOntemAteAgora > 0 && r.QtdVendasHoje > 0;
            // When TemVariacao is false, VariacaoTexto and VariacaoPositiva keep the values from
            // the previous reload; the view must hide them through TemVariacao.
            if (TemVariacao)
            {
                // Only computed when ontem has sales and hoje has sales, so the divisor is never
                // zero. Example: hoje 1500, ontem até agora 1200 gives (1500 - 1200) / 1200 * 100
                // = 25, shown as "▲ 25% vs ontem".
                var variacao = (r.VendasHoje - r.VendasOntemAteAgora) / r.VendasOntemAteAgora * 100m;
                // Zero counts as positive, so an unchanged day shows "▲ 0%".
                VariacaoPositiva = variacao >= 0;
                VariacaoTexto = $"{(VariacaoPositiva ? "▲" : "▼")} {Math.Abs(variacao):N0}% vs ontem";
            }

            // With no sales the average is 0, which avoids division by zero. Example: 450 over 6
            // sales gives 75.
            TicketMedio = Moeda(r.QtdVendasHoje > 0 ? r.VendasHoje / r.QtdVendasHoje : 0m);
            TicketDetalhe = r.QtdVendasHoje > 0
                ? "Valor médio por venda hoje"
                : "Aparece após a primeira venda";

            ComandasAbertas = r.ComandasAbertas;
            ComandasDetalhe = r.ComandasAbertas > 0
                ? $"{Moeda(r.ValorComandasAbertas)} em aberto"
                : "Nenhuma comanda aberta";

            // This must run after CarregarCaixa, because on failure it falls back to the
            // CaixaAberto already loaded.
            CarregarItensVendidos();

            AcaoProdutosStatus = r.ProdutosCadastrados switch
            {
                0 => "Nenhum produto cadastrado",
                1 => "1 produto cadastrado",
                _ => r.ProdutosCadastrados.ToString("N0", Br) + " produtos cadastrados",
            };

            var pedidos = 0;
            var novos = 0;
            var emAndamento = 0;
            try
            {
                // Cancelled orders are excluded from every count below.
                var pedidosHoje = _db.ListarPedidosDeliveryLocal(null, true)
                    .Where(p => !string.Equals(p.Estado, "cancelado", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                pedidos = pedidosHoje.Count;
                novos = pedidosHoje.Count(p => string.Equals(p.Estado, "novo", StringComparison.OrdinalIgnoreCase));
                // "Em andamento" counts approved plus new orders, so a new order counts both here
                // and in novos.
                emAndamento = pedidosHoje.Count(p => string.Equals(p.Estado, "aprovado", StringComparison.OrdinalIgnoreCase)) + novos;
            }
            catch { }

            PedidosDelivery = pedidos;
            DeliveryNovos = novos;
            DeliveryDetalhe = pedidos == 0 ? "Nenhum pedido hoje" : emAndamento == 0 ? "Todos finalizados" : $"{emAndamento} em andamento";

            // This uses CaixaTexto from the current reload, so it depends on CarregarCaixa running
            // first in Recarregar.
            AcaoPdvStatus = CaixaAberto ? CaixaTexto : "Caixa fechado: abre ao entrar";
            AcaoMesasStatus = r.ComandasAbertas switch { 0 => "Nenhuma comanda aberta", 1 => "1 comanda aberta", _ => $"{r.ComandasAbertas} comandas abertas" };
            AcaoDeliveryStatus = novos > 0 ? novos == 1 ? "1 pedido novo aguardando" : $"{novos} pedidos novos aguardando" : emAndamento > 0 ? DeliveryDetalhe : "Nenhum pedido em andamento";
        }

        /// <summary>
        /// Unidades vendidas e o item mais vendido do contexto operacional corrente — o caixa
        /// da operadora quando ele está aberto, ou o dia todo quando está fechado.
        /// </summary>
        private void CarregarItensVendidos()
        {
            List<PDV.Core.Application.DTOs.Caixa.ProdutoVendidoTurno> itens;
            bool noCaixa;
            try
            {
                var (lista, caixa, _) = _db.BuscarProdutosVendidosCaixaAtual(Sessao.UsuarioID);
                itens = lista;
                // The card is labelled by what the query returned (a till was found), not by
                // CaixaAberto. CaixaAberto is used only when the query fails.
                noCaixa = caixa != null;
            }
            catch
            {
                itens = new List<PDV.Core.Application.DTOs.Caixa.ProdutoVendidoTurno>();
                noCaixa = CaixaAberto;
            }

            RotuloItensVendidos = noCaixa ? "Itens vendidos no caixa" : "Itens vendidos hoje";
            ItensVendidosHoje = Quantidade(itens.Sum(p => p.Quantidade));
            // Ties on quantity go to the higher total, then to the first in list order.
            var maisVendido = itens.OrderByDescending(p => p.Quantidade).ThenByDescending(p => p.Total).FirstOrDefault();
            ItensDetalhe = maisVendido == null
                ? "Nenhum item vendido ainda"
                : $"Mais vendido: {Br.TextInfo.ToTitleCase(maisVendido.Nome.Trim().ToLower(Br))} ({Quantidade(maisVendido.Quantidade)})";
        }

        private void CarregarUltimasVendas()
        {
            var lista = new List<VendaRecente>();
            try
            {
                // Up to 8 sales are shown, in the order the query returns them.
                foreach (var v in _db.BuscarUltimasVendas(8))
                {
                    var cliente = string.IsNullOrWhiteSpace(v.ClienteNome) ? "Consumidor Final" : v.ClienteNome.Trim();
                    // Only the exact text "FISCAL" counts as having an NFC-e; the comparison is
                    // case-sensitive.
                    var comNfce = v.TipoVenda == "FISCAL";
                    var quando = v.DataVenda.Date == DateTime.Today
                        ? $"Hoje, {v.DataVenda:HH:mm}"
                        : v.DataVenda.Date == DateTime.Today.AddDays(-1)
                            ? $"Ontem, {v.DataVenda:HH:mm}"
                            : v.DataVenda.ToString("dd/MM, HH:mm", Br);
                    // Sem cupom numerado o momento já é a referência — evita repetir "--".
                    var momento = string.IsNullOrWhiteSpace(v.NumeroCupom) ? quando : $"Cupom {v.NumeroCupom} · {quando}";
                    lista.Add(new VendaRecente(cliente, ObterIniciais(cliente), momento,
                        Moeda(v.Total), comNfce ? "NFC-e" : "Sem NFC-e", comNfce));
                }
            }
            catch { /* banco indisponível: lista sai vazia e o painel mostra o estado de vazio */ }

            // SemVendas is computed from Count and has no notification of its own, so it is raised
            // here only when the list actually changed.
            if (Substituir(UltimasVendas, lista)) OnPropertyChanged(nameof(SemVendas));
        }

        /// <summary>Carrega pagamentos de hoje direto do banco (não depende de aba carregada).</summary>
        private void CarregarPagamentos()
        {
            List<PDV.Core.Infrastructure.Data.PagamentoDoDia> linhas;
            try { linhas = _db.BuscarPagamentosDoDia(); }
            catch { linhas = new List<PDV.Core.Infrastructure.Data.PagamentoDoDia>(); }

            var totalDia = linhas.Sum(d => d.Total);
            TotalRecebido = Moeda(totalDia);

            // Each method's share is its total over the day's total. Example: 300 of 1200 gives 25
            // for the bar and "25%". A zero day total gives 0 so there is no division by zero.
            var novos = linhas.Select((d, i) => new PagamentoHoje(
                IconePagamento(d.Codigo, d.Nome),
                d.Nome,
                d.Quantidade == 1 ? "1 venda" : $"{d.Quantidade} vendas",
                Moeda(d.Total),
                totalDia > 0 ? (double)(d.Total / totalDia * 100m) : 0,
                totalDia > 0 ? $"{d.Total / totalDia * 100m:N0}%" : "0%",
                CoresBarra[i % CoresBarra.Length])).ToList();

            if (Substituir(Pagamentos, novos)) OnPropertyChanged(nameof(SemPagamentos));
        }

        /// <summary>Melhores clientes do mês, ranqueados. A barra de cada um é proporcional
        /// ao maior comprador, que recebe 100% — assim o destaque é imediato.</summary>
        private void CarregarTopClientes()
        {
            PeriodoRanking = CapitalizarMes();

            List<PDV.Core.Infrastructure.Data.ClienteRanking> clientes;
            try { clientes = _db.BuscarTopClientesDoMes(5); }
            catch { clientes = new List<PDV.Core.Infrastructure.Data.ClienteRanking>(); }

            // Bars are scaled to clientes[0], so this relies on the query returning the list
            // ordered from the largest total down. Example: 800 against a top of 1000 gives 80.
            var maior = clientes.Count > 0 ? clientes[0].Total : 0m;
            var novos = clientes.Select((c, i) =>
            {
                var nome = Br.TextInfo.ToTitleCase(c.Nome.Trim().ToLower(Br));
                var resumo = c.Compras == 1 ? "1 compra" : $"{c.Compras} compras";
                // DateTime.MinValue marks a client with no last purchase date, and the suffix is
                // then left out.
                var quando = c.UltimaCompra == DateTime.MinValue
                    ? string.Empty
                    : c.UltimaCompra.Date == DateTime.Today ? " · última hoje"
                    : c.UltimaCompra.Date == DateTime.Today.AddDays(-1) ? " · última ontem"
                    : $" · última em {c.UltimaCompra:dd/MM}";
                // The rank is the 1-based position in the returned list.
                return new ClienteTop(i + 1, nome, ObterIniciais(nome), resumo + quando, Moeda(c.Total),
                    maior > 0 ? (double)(c.Total / maior * 100m) : 0);
            }).ToList();

            if (Substituir(TopClientes, novos)) OnPropertyChanged(nameof(SemTopClientes));
        }

        /// <summary>
        /// Atualiza a coleção apenas quando o conteúdo mudou, preservando os itens que continuam.
        /// Reconstruir a coleção inteira a cada atualização destruía e recriava todas as linhas da
        /// lista de pagamentos, o que fazia a faixa de destaque "piscar" a cada recarregamento.
        /// </summary>
        /// <returns>Se a coleção foi alterada.</returns>
        private static bool Substituir<T>(ObservableCollection<T> destino, List<T> novos)
        {
            // SequenceEqual uses the items' equality. The record types compare by value, so an
            // identical reload leaves the collection untouched and no row is rebuilt. Any change
            // clears and refills the whole list.
            if (destino.SequenceEqual(novos)) return false;
            destino.Clear();
            foreach (var item in novos) destino.Add(item);
            return true;
        }

        private static string IconePagamento(string codigo, string nome)
        {
            var n = (nome ?? string.Empty).ToLowerInvariant();
            // Matching on the code or on the name's text means a method is recognised even when
            // its code is missing. Pix is tested before dinheiro, so a name containing both gets
            // the Pix icon.
            if (codigo == "17" || n.Contains("pix")) return "\uE8AB";
            if (codigo == "01" || n.Contains("dinheiro")) return "\uE8A1";
            if (n.Contains("crediário") || n.Contains("crediario") || n.Contains("loja")) return "\uE82D";
            if (n.Contains("vale") || n.Contains("refei") || n.Contains("aliment")) return "\uE7BF";
            return "\uE8C7";
        }

        /// <summary>
        /// Exibe a quantidade como inteiro quando fechada e com até três decimais quando fracionada,
        /// para não mostrar "3,000" em itens vendidos por unidade nem truncar 1,5 kg em "1".
        /// </summary>
        private static string Quantidade(decimal q) => q.ToString(q == Math.Truncate(q) ? "N0" : "0.###", Br);

        /// <summary>Primeiro nome do usuário, capitalizado, para a saudação.</summary>
        private static string PrimeiroNome(string nome)
        {
            // This assumes a non-blank name; the constructor already replaces blank names with
            // "Operador".
            var primeiro = nome.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? nome;
            return Br.TextInfo.ToTitleCase(primeiro.ToLower(Br));
        }

        /// <summary>Mês atual com a inicial maiúscula, para a faixa do ranking.</summary>
        private static string CapitalizarMes()
        {
            var mes = DateTime.Today.ToString("MMMM", Br);
            return char.ToUpper(mes[0]) + mes[1..];
        }

        private static string ObterIniciais(string nome)
        {
            // Blank names get "OP". One word gives one letter, e.g. "Maria" gives "M". Otherwise
            // the first letters of the first two words are used, e.g. "Ana Souza" gives "AS".
            if (string.IsNullOrWhiteSpace(nome)) return "OP";
            var partes = nome.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return partes.Length == 1
                ? partes[0][..1].ToUpper()
                : (partes[0][..1] + partes[1][..1]).ToUpper();
        }

        private static readonly string[] CoresBarra = { "#8B0068", "#1D4ED8", "#15803D", "#B45309", "#C75BB2", "#0E7490" };
    }
}
