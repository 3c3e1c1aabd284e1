using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using PDV.Core.Domain.Entities;
using PDV.Core.Application.Services;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf
{
    public class PdvViewModel : ObservableObject
    {
        // ── Itens ────────────────────────────────────────────────────────
        public ObservableCollection<ItemVendaLinha> Itens { get; } = new();

        // ── Painel de barramentos ─────────────────────────────────────────
        private string _ultimaSincronizacao = SincronizacaoAutomaticaServico.TextoRodape;

        // ── Estado interno ───────────────────────────────────────────────
        private readonly DatabaseHelper _db;
        private readonly ICaixaService _caixaService;
        private decimal _totalVendaAtual;

        // ── Propriedades públicas ────────────────────────────────────────
        public PdvViewModel(DatabaseHelper dbHelper, ICaixaService caixaService)
        {
            _db = dbHelper;
            _caixaService = caixaService;
            // Falls back to "Operador" when the session has no user name.
            Operador = Sessao.UsuarioNome ?? "Operador";
        }

        public event Action<string, bool>? Aviso;
        public event Action? CaixaFechadoSolicitado;

        private bool _caixaAberto;
        private bool _temItens;
        private string _titulo = "CAIXA INDEFINIDO";
        private string _mensagem = "Sistema pronto para venda";
        private string _operador = string.Empty;
        private string _caixaId = "-";

        // Formatados (string) — usados na grid
        private string _subtotal = "R$ 0,00";
        private string _ultimoItemDetalhe = "1,0000";
        private string _ultimoItemVlUnit = "R$ 0,00";
        private string _ultimoItemTotal = "R$ 0,00";
        private string _ultimoItemNome = string.Empty;
        private string _ultimoItemQtdXValor = string.Empty;

        /// <summary>
        /// The culture is fetched once and reused for every currency and date format in this class.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Br =
            System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

        private string _dataHoraAtual = string.Empty;
        private string _subtotalValor = "0,00";

        public string Titulo
        {
            get => _titulo;
            private set => SetProperty(ref _titulo, value);
        }

        public string Mensagem
        {
            get => _mensagem;
            private set => SetProperty(ref _mensagem, value);
        }

        public string Operador
        {
            get => _operador;
            private set => SetProperty(ref _operador, value);
        }

        public string CaixaId
        {
            get => _caixaId;
            private set => SetProperty(ref _caixaId, value);
        }

        public string Subtotal
        {
            get => _subtotal;
            private set => SetProperty(ref _subtotal, value);
        }

        public string UltimoItemDetalhe
        {
            get => _ultimoItemDetalhe;
            private set => SetProperty(ref _ultimoItemDetalhe, value);
        }

        public string UltimoItemVlUnit
        {
            get => _ultimoItemVlUnit;
            private set => SetProperty(ref _ultimoItemVlUnit, value);
        }

        public string UltimoItemTotal
        {
            get => _ultimoItemTotal;
            private set => SetProperty(ref _ultimoItemTotal, value);
        }

        /// <summary>Nome do produto do último item adicionado (painel do Último Item).</summary>
        public string UltimoItemNome
        {
            get => _ultimoItemNome;
            private set => SetProperty(ref _ultimoItemNome, value);
        }

        /// <summary>"qtd x R$ preço = total" formatado para exibição isolada.</summary>
        public string UltimoItemQtdXValor
        {
            get => _ultimoItemQtdXValor;
            private set => SetProperty(ref _ultimoItemQtdXValor, value);
        }

        public bool CaixaAberto
        {
            get => _caixaAberto;
            private set => SetProperty(ref _caixaAberto, value);
        }

        public bool TemItens
        {
            get => _temItens;
            private set => SetProperty(ref _temItens, value);
        }

        /// <summary>Inverso de TemItens (para visibility sem converter).</summary>
        public bool SemItens => !TemItens;

        /// <summary>Data e hora atuais formatadas para o label do cabeçalho.</summary>
        public string DataHoraAtual
        {
            get => _dataHoraAtual;
            private set => SetProperty(ref _dataHoraAtual, value);
        }

        /// <summary>Subtotal em número (para exibição e input de desconto).</summary>
        public string SubtotalValor
        {
            get => _subtotalValor;
            private set => SetProperty(ref _subtotalValor, value);
        }

        /// <summary>PLENO-48: CPF do consumidor pré-cadastrado para inclusão no DAV (null se não informado).</summary>
        private string? _cpfConsumidor;
        public string? CpfConsumidor
        {
            get => _cpfConsumidor;
            set => SetProperty(ref _cpfConsumidor, value);
        }

        /// <summary>PLENO-31: ID do cliente vinculado à venda (DAV entrega).</summary>
        private int? _clienteId;
        public int? ClienteId
        {
            get => _clienteId;
            set => SetProperty(ref _clienteId, value);
        }

        /// <summary>PLENO-31: Nome do cliente — capturado do painel de cliente do F6.</summary>
        private string? _clienteNome;
        public string? ClienteNome
        {
            get => _clienteNome;
            set => SetProperty(ref _clienteNome, value);
        }

        /// <summary>PLENO-31: Endereço completo do cliente — obrigatório quando venda = entrega.</summary>
        private string? _clienteEndereco;
        public string? ClienteEndereco
        {
            get => _clienteEndereco;
            set => SetProperty(ref _clienteEndereco, value);
        }

        /// <summary>PLENO-31: Cupom de entrega da cozinha (não do cliente) — reservado.</summary>
        private bool _imprimirCupomEntrega;
        public bool ImprimirCupomEntrega
        {
            get => _imprimirCupomEntrega;
            set => SetProperty(ref _imprimirCupomEntrega, value);
        }

        /// <summary>PLENO-58: parcelas do crediário da venda atual (data e valor).</summary>
        private List<(DateTime Data, decimal Valor)> _parcelasCrediario = new();
        public List<(DateTime Data, decimal Valor)> ParcelasCrediario
        {
            get => _parcelasCrediario;
            // Assigning null stores an empty list, so readers never see null.
            set => SetProperty(ref _parcelasCrediario, value ?? new List<(DateTime, decimal)>());
        }

        // OEM-03: nome e subtítulo da marca na tela de caixa (barra FunctionBar).
        public string MarcaNome => PDV.Core.Infrastructure.Oem.OemBranding.Get("MarcaNome", "Pleno");
        public string MarcaSubtitulo => PDV.Core.Infrastructure.Oem.OemBranding.Get("MarcaSubtitulo", "PDV");

        /// <summary>Atualiza a data/hora exibida. Chamar a cada minuto.</summary>
        public void AtualizarDataHora()
        {
            var agora = DateTime.Now;
            var texto = agora.ToString("ddd, dd 'de' MMM HH:mm", Br);
            // The pt-BR day abbreviation starts lowercase, so only the first character is
            // upper-cased, e.g. "seg, 05 de jan 14:30" becomes "Seg, 05 de jan 14:30". The length
            // check keeps [1..] from running on an empty string.
            if (texto.Length > 0)
                texto = char.ToUpper(texto[0], Br) + texto[1..];
            DataHoraAtual = texto;
        }

        /// <summary>Recalcula TemItens/SemItens sem forçar atualização do Subtotal.</summary>
        private void NotificarContagemItens()
        {
            // SemItens has no backing field, so its change is raised by hand, and only when
            // TemItens actually flips between empty and non-empty.
            bool mudou = TemItens;
            TemItens = Itens.Count > 0;
            if (mudou != TemItens) OnPropertyChanged(nameof(SemItens));
        }

        public string UltimaSincronizacao
        {
            get => _ultimaSincronizacao;
            set => SetProperty(ref _ultimaSincronizacao, value);
        }

        /// <summary>Atualiza o rodapé com a última sincronização automática efetuada.</summary>
        public void AtualizarUltimaSincronizacao()
        {
            UltimaSincronizacao = SincronizacaoAutomaticaServico.TextoRodape;
        }

        // ── Métodos públicos ─────────────────────────────────────────────
        public decimal TotalVendaAtual => _totalVendaAtual;

        public void VerificarCaixaAberto()
        {
            try
            {
                // The open-register check and the lookup of its Id are two separate service calls.
                CaixaAberto = _caixaService.VerificarCaixaAberto(Sessao.UsuarioID);
                if (CaixaAberto)
                {
                    var caixa = _caixaService.BuscarCaixaAberto(Sessao.UsuarioID);
                    // If the service reports an open register but returns none, the Id shows "-".
                    CaixaId = caixa?.Id.ToString() ?? "-";
                }
            }
            catch (Exception ex)
            {
                // Any failure while checking is treated as a closed register, so sales stay
                // blocked until a check succeeds.
                CaixaAberto = false;
                Aviso?.Invoke($"Erro ao verificar caixa: {ex.Message}", true);
            }

            AtualizarTitulo();
        }

        public bool AbrirCaixa(decimal valor, string observacao)
        {
            // A missing login is rejected before the service is called.
            if (Sessao.UsuarioID <= 0)
            {
                Aviso?.Invoke("⚠ Usuário não identificado — faça login novamente para abrir o caixa.", true);
                return false;
            }

            try
            {
                var success = _caixaService.AbrirCaixa(Sessao.UsuarioID, valor, observacao);
                if (success)
                {
                    CaixaAberto = true;
                    // The new register's Id is fetched after opening. If the fetch returns
                    // nothing, CaixaId stays "-".
                    var caixa = _caixaService.BuscarCaixaAberto(Sessao.UsuarioID);
                    CaixaId = caixa?.Id.ToString() ?? "-";
                    Aviso?.Invoke($"✓ Caixa aberto com {valor.ToString("C", Br)}", false);
                }
                else
                {
                    Aviso?.Invoke("✗ Erro ao abrir o caixa. Verifique o log do sistema.", true);
                }

                AtualizarTitulo();
                return success;
            }
            catch (Exception ex)
            {
                Aviso?.Invoke($"Erro ao abrir caixa: {ex.Message}", true);
                return false;
            }
        }

        public void AdicionarProduto(Produto produto, decimal quantidade)
        {
            // A null product or one without a positive Id is ignored silently, with no warning.
            if (produto == null || produto.Id <= 0)
                return;

            // With the register closed, the item is discarded and the screen is asked to handle
            // the closed register instead.
            if (!CaixaAberto)
            {
                CaixaFechadoSolicitado?.Invoke();
                return;
            }

            var itemVenda = new ItemVenda(produto, quantidade);
            // Ordem is 1-based. Count + 1 is read before Add, so the new line gets the next
            // number.
            Itens.Add(new ItemVendaLinha(Itens.Count + 1, itemVenda));
            // The total is kept incrementally rather than re-summed from Itens, so every add and
            // remove must adjust it by the same item Subtotal.
            _totalVendaAtual += itemVenda.Subtotal;

            AtualizarUltimoItem(itemVenda);
            AtualizarTotais();
            AtualizarTitulo();
            NotificarContagemItens();
            Aviso?.Invoke($"✓ Item adicionado: {produto.Nome}", false);
        }

        public void RemoverItem(ItemVendaLinha? linha)
        {
            if (linha == null)
                return;

            Itens.Remove(linha);
            _totalVendaAtual -= linha.Item.Subtotal;
            // The clamp keeps the displayed total from going below zero.
            if (_totalVendaAtual < 0) _totalVendaAtual = 0;

            // Renumbering after removal keeps Ordem contiguous from 1.
            RenumerarItens();
            AtualizarTotais();
            AtualizarTitulo();
            NotificarContagemItens();
        }

        // ── OS-20 Fase 2: múltiplas comandas na mesma venda ─────────────
        // Cada comanda vira um bloco no grid, com os itens já indentados
        // e marcados com o ComandaId de origem.
        private readonly List<ComandaNaVenda> _comandas = new();
        private string _comandasResumo = string.Empty;

        /// <summary>Comandas já carregadas nesta venda (para o rodapé e attach de itens).</summary>
        public IReadOnlyList<ComandaNaVenda> Comandas => _comandas;

        /// <summary>True quando esta venda foi aberta a partir de comanda(s) do garçom.</summary>
        public bool TemComandas => _comandas.Count > 0;

        /// <summary>Texto do rodapé: comandas carregadas + taxa total em reais.</summary>
        public string ComandasResumo
        {
            get => _comandasResumo;
            private set => SetProperty(ref _comandasResumo, value);
        }

        /// <summary>
        /// Carrega os itens de uma comanda como blocos indentados no grid,
        /// com os itens e os valores normais. ComandaId de origem marcado em cada linha.
        /// </summary>
        public void CarregarComanda(Comanda comanda, List<ItemVenda> itens)
        {
            _comandas.Add(new ComandaNaVenda(comanda));

            // This label fills Origem, which makes TemOrigem true for these lines.
            string origem = "Comanda " + comanda.Comanda_Numero;
            foreach (var item in itens)
            {
                // Each line is tagged with the comanda Id and label. RemoverComanda and the fee
                // calculation select lines by this tag.
                Itens.Add(new ItemVendaLinha(Itens.Count + 1, item)
                {
                    ComandaId = comanda.Id,
                    Origem = origem,
                });
                _totalVendaAtual += item.Subtotal;
            }

            // The last loaded item feeds the last-item panel. An empty comanda leaves the panel
            // unchanged.
            if (itens.Count > 0) AtualizarUltimoItem(itens[^1]);
            AtualizarTotais();
            AtualizarTitulo();
            NotificarContagemItens();
            AtualizarResumoComandas();
        }

        /// <summary>Desfaz o carregamento de uma comanda (remove os blocos indentados).</summary>
        public void RemoverComanda(int comandaId)
        {
            // ToList takes a snapshot first, because removing from Itens while enumerating it
            // directly would throw.
            foreach (var linha in Itens.Where(l => l.ComandaId == comandaId).ToList())
            {
                Itens.Remove(linha);
                _totalVendaAtual -= linha.Item.Subtotal;
            }
            // The running total is clamped at zero so accumulated subtraction never shows a
            // negative subtotal.
            if (_totalVendaAtual < 0) _totalVendaAtual = 0;

            // Every loaded entry with this Id is dropped, including duplicates from loading the
            // same comanda twice.
            _comandas.RemoveAll(c => c.Id == comandaId);
            RenumerarItens();
            AtualizarTotais();
            AtualizarTitulo();
            NotificarContagemItens();
            AtualizarResumoComandas();
        }

        /// <summary>Taxa de serviço TOTAL (soma das comandas) em reais — usada no texto do rodapé.</summary>
        public decimal TaxaServicoComandas()
        {
            decimal total = 0;
            // Only comandas with a positive percentage and the fee switched on contribute. The
            // base is the lines still present in Itens for that comanda, not the TotalItens
            // captured at load.
            foreach (var c in _comandas.Where(c => c.PercentualTaxa > 0 && c.TaxaAtiva))
            {
                decimal sub = Itens.Where(l => l.ComandaId == c.Id).Sum(l => l.Item.Subtotal);
                // Each comanda's fee is rounded to 2 decimals before summing, using Math.Round's
                // default to-even rule. For example, 47,35 at 10% is 4,735, which becomes 4,74.
                // Two comandas therefore add two separately rounded values.
                total += Math.Round(sub * c.PercentualTaxa / 100m, 2);
            }
            return total;
        }

        /// <summary>
        /// Indica se a taxa de serviço das comandas começa marcada na tela de
        /// pagamento — pelo estado (ativo/desativado) salvo na própria comanda.
        /// </summary>
        public bool TaxaServicoAtivaInicial =>
            _comandas.Any(c => c.PercentualTaxa > 0 && c.TaxaAtiva);

        /// <summary>
        /// O percentual da taxa quando TODAS as comandas com taxa ativa nesta venda
        /// usam o mesmo percentual. Retorna 0 se não há taxa ou se as comandas têm
        /// taxas diferentes entre si.
        /// </summary>
        public decimal PercentualTaxaComandas
        {
            get
            {
                var taxasUnicas = _comandas
                    .Where(c => c.PercentualTaxa > 0 && c.TaxaAtiva)
                    .Select(c => c.PercentualTaxa)   // só as com taxa ATIVA entram no cálculo
                    .Distinct()
                    .ToList();

                // Se não há taxa, ou se há mais de um percentual distinto → não
                // pré-preenche (o operador decide). Com um único percentual → usa.
                return taxasUnicas.Count == 1 ? taxasUnicas[0] : 0m;
            }
        }

        /// <summary>Índices dos itens vindos de comanda (para a taxa/congelamento na finalização).</summary>
        public HashSet<int> IndicesItensDeComanda()
        {
            var set = new HashSet<int>();
            // These are positions in Itens at the time of the call. They shift whenever a line is
            // removed, so they must be taken right before finalizing.
            for (int i = 0; i < Itens.Count; i++)
                if (Itens[i].ComandaId.HasValue) set.Add(i);
            return set;
        }

        private void AtualizarResumoComandas()
        {
            OnPropertyChanged(nameof(TemComandas));
            if (_comandas.Count == 0)
            {
                ComandasResumo = string.Empty;
                return;
            }

            // The comandas are joined with a middle dot. The fee part is appended only when the
            // active fee total is above zero.
            string resumo = string.Join("  ·  ", _comandas.Select(c => c.Descricao));
            decimal taxa = TaxaServicoComandas();
            ComandasResumo = taxa > 0
                ? resumo + "  ·  Taxa de serviço " + taxa.ToString("C", Br) + " (na finalização)"
                : resumo;
        }

        public void LimparVenda()
        {
            Itens.Clear();
            _comandas.Clear();
            // The summary is refreshed right after the comandas are cleared, so the footer empties
            // and TemComandas is re-raised.
            AtualizarResumoComandas();
            _totalVendaAtual = 0;
            CpfConsumidor = null;
            ClienteId = null;
            ClienteNome = null;
            ClienteEndereco = null;
            ImprimirCupomEntrega = false;
            // A new list is assigned instead of clearing the old one, so that SetProperty raises a
            // change notification.
            ParcelasCrediario = new List<(DateTime, decimal)>();
            LimparUltimoItem();
            AtualizarTotais();
            AtualizarTitulo();
            NotificarContagemItens();
        }

        private void RenumerarItens()
        {
            for (int i = 0; i < Itens.Count; i++)
                Itens[i].Ordem = i + 1;
        }

        private void AtualizarTotais()
        {
            // "C" includes the currency symbol, e.g. 1234,5 → "R$ 1.234,50". "N2" gives the bare
            // number "1.234,50" for entry fields.
            Subtotal = _totalVendaAtual.ToString("C", Br);
            SubtotalValor = _totalVendaAtual.ToString("N2", Br);
        }

        private void AtualizarUltimoItem(ItemVenda item)
        {
            decimal preco = 0m;
            // The unit price text is parsed with the invariant culture. If parsing fails, TryParse
            // leaves preco at 0, so the panel shows R$ 0,00 instead of throwing.
            decimal.TryParse(item.Produto.ValorUnitario,
                System.Globalization.NumberStyles.Currency,
                System.Globalization.CultureInfo.InvariantCulture, out preco);

            // Whole quantities show without decimals and fractional ones with three (2 → "2", 1.5
            // → "1.500"). The format uses the current culture's separator, not pt-BR.
            string qtdStr = item.Quantidade % 1 == 0 ? item.Quantidade.ToString("0") : item.Quantidade.ToString("0.000");
            UltimoItemDetalhe     = qtdStr;
            UltimoItemVlUnit      = preco.ToString("C", Br);
            UltimoItemTotal       = item.Subtotal.ToString("C", Br);
            UltimoItemNome        = item.Produto.Nome ?? string.Empty;
            UltimoItemQtdXValor   = $"{qtdStr} x {preco.ToString("C", Br)} = {item.Subtotal.ToString("C", Br)}";
        }

        private void LimparUltimoItem()
        {
            // These are the same starting values as the field initializers, so a cleared sale
            // looks like a fresh screen.
            UltimoItemDetalhe   = "1,0000";
            UltimoItemVlUnit    = "R$ 0,00";
            UltimoItemTotal     = "R$ 0,00";
            UltimoItemNome      = string.Empty;
            UltimoItemQtdXValor = string.Empty;
        }

        private void AtualizarTitulo()
        {
            // Items take priority in the title. Only an empty sale shows whether the register is
            // open or closed.
            if (Itens.Count > 0)
            {
                Titulo = "VENDA EM ANDAMENTO";
                return;
            }

            Titulo = CaixaAberto ? "CAIXA LIVRE" : "CAIXA FECHADO";
        }

        public void DefinirMensagem(string texto)
        {
            // Blank text is ignored, so the previous message stays on screen.
            if (string.IsNullOrWhiteSpace(texto))
                return;

            Mensagem = texto;
        }

        public List<ItemVenda> ObterItensVenda()
        {
            return Itens.Select(i => i.Item).ToList();
        }
    }

    /// <summary>
    /// Comanda (OS-20 Fase 2) que compõe a venda atual como bloco indentado no grid.
    /// </summary>
    public class ComandaNaVenda
    {
        public ComandaNaVenda(Comanda comanda)
        {
            Id             = comanda.Id;
            // Falls back to the Id when the comanda has no number.
            Numero         = comanda.Comanda_Numero ?? comanda.Id.ToString();
            MesaNome       = comanda.MesaNome;
            PercentualTaxa = comanda.PercentualTaxa;
            TaxaAtiva      = comanda.TaxaAtiva;
            QuantidadeItens = comanda.Itens.Count;
            // Item count and total are captured once at construction and are not updated if lines
            // are later removed from the grid.
            TotalItens     = comanda.Itens.Sum(i => i.SubTotal);
        }

        public int     Id             { get; }
        public string  Numero         { get; }
        public string? MesaNome       { get; }
        public decimal PercentualTaxa { get; }
        public bool    TaxaAtiva      { get; }
        public int     QuantidadeItens { get; }
        public decimal TotalItens     { get; }

        /// <summary>Descrição curta para rodapé/resumo. Ex: "Comanda A-7 (Mesa 3)".</summary>
        public string Descricao => string.IsNullOrWhiteSpace(MesaNome)
            ? "Comanda " + Numero
            : $"Comanda {Numero} ({MesaNome})";
    }

    /// <summary>
    /// Linha do grid PDV. Campos formatados como string para evitar
    /// dependência de culture/geração de código em binding WPF.
    /// </summary>
    public class ItemVendaLinha
    {
        private static readonly System.Globalization.CultureInfo Br =
            System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

        public ItemVendaLinha(int ordem, ItemVenda item)
        {
            Ordem      = ordem;
            Item       = item;

            decimal preco = 0m;
            // This is the same invariant-culture parse as the last-item panel. A price that fails
            // to parse shows as R$ 0,00 on the grid line.
            decimal.TryParse(item.Produto.ValorUnitario,
                System.Globalization.NumberStyles.Currency,
                System.Globalization.CultureInfo.InvariantCulture, out preco);

            VlUnit       = preco.ToString("C", Br);
            Subtotal     = item.Subtotal.ToString("C", Br);
            VlUnitValor  = preco.ToString("N2", Br);
            TotalValor   = item.Subtotal.ToString("N2", Br);
            // Quantity formatting must match AtualizarUltimoItem so the grid line and the
            // last-item panel show the same text.
            Qtd          = item.Quantidade % 1 == 0 ? item.Quantidade.ToString("0") : item.Quantidade.ToString("0.000");
            // Products without a unit show "UN".
            Un           = item.Produto.Unidade ?? "UN";
            // Consulta Preço: nome + grade na descrição (igual NFC-e na finalização)
            Descricao    = FormatarDescricaoItem(item.Produto);
            DescExibicao = "0,00";
            // The code shown follows a fixed order: the sequential number first, then the barcode,
            // then the product Id.
            string codRef = !string.IsNullOrWhiteSpace(item.Produto.NumeroSequencial)
                ? item.Produto.NumeroSequencial
                : !string.IsNullOrWhiteSpace(item.Produto.CodigoBarras)
                    ? item.Produto.CodigoBarras
                    : item.Produto.Id.ToString();
            Detalhe      = "Cód. " + codRef;
        }

        private static string FormatarDescricaoItem(PDV.Core.Domain.Entities.Produto produto)
        {
            var descricao = produto.Nome ?? string.Empty;
            // The grade is appended in parentheses only when the name does not already contain it,
            // case-insensitively, e.g. "Tênis" with grade "42" becomes "Tênis (42)".
            if (!string.IsNullOrWhiteSpace(produto.StrGrade) &&
                descricao.IndexOf(produto.StrGrade, StringComparison.OrdinalIgnoreCase) < 0)
                descricao = $"{descricao} ({produto.StrGrade})";
            return descricao;
        }

        public int     Ordem        { get; set; }
        public ItemVenda Item       { get; }

        /// <summary>
        /// ID da comanda de origem — preenchido apenas para itens que entraram
        /// na venda via comanda (OS-20 Fase 2). Usado na finalização para
        /// congelar o percentual da taxa de serviço nesses itens.
        /// </summary>
        public int?   ComandaId     { get; init; }

        /// <summary>
        /// Bloco-título das linhas carregadas de comanda (ex: "Comanda A-7").
        /// Vazio para os itens do caixa normal.
        /// </summary>
        public string? Origem        { get; init; }

        /// <summary>Verdadeiro nas linhas carregadas de comanda.</summary>
        public bool TemOrigem => !string.IsNullOrEmpty(Origem);

        // Strings pré-formatadas para binding direto na grid
        public string  OrdemStr     => Ordem.ToString();
        public string  Qtd          { get; }
        public string  Un           { get; }
        public string  Descricao    { get; }
        public string  Detalhe      { get; }   // linha cinza: "Cód. 7891234"
        public string  VlUnit       { get; }
        public string  Subtotal     { get; }
        public string  VlUnitValor  { get; }
        public string  TotalValor   { get; }
        public string  DescExibicao { get; }
    }
}
