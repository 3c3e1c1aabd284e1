/*
 * Holds the editing state for an NF-e draft and rebuilds the note from that state whenever
 * something changes. The constructor loads the issuer, clients, operation natures and payment
 * types, then copies the stored note's fields into editable text and collections. Changes to the
 * client, nature, items or footer values re-tax the item lines where needed and then call
 * Recalcular, which builds a fresh note through MontarNota and refreshes the formatted totals and
 * payment summary. Payments are checked against Restante, which is the note total minus the
 * payments entered. Salvar and ListarPendencias also start from MontarNota, and every error
 * reaches the window through the Mensagem event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal.Modelo55;

namespace PDV.Desktop.Wpf
{
    /// <summary>
    /// Editor dos rascunhos de NF-e. Monta a nota a partir do cadastro do emitente e do cliente,
    /// escolhendo CFOPs e tributos automaticamente, e oferece rascunho salvo e verificação prévia.
    /// </summary>
    public class NfeEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Carries a title, a text and a flag; every call in this class passes true, for validation
        /// errors and failed saves.
        /// </summary>
        public event Action<string, string, bool>? Mensagem;

        /// <summary>
        /// Culture used to format amounts: 1234.5 becomes "1.234,50" with N2 and "R$ 1.234,50" with
        /// C2.
        /// </summary>
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

        private readonly DatabaseHelper _db;
        private readonly NfeManager _nfe;
        /// <summary>
        /// The note received, or a blank one; its Id, number, series, key, status and creation data
        /// are copied unchanged into every note built by MontarNota, and Salvar writes the new id
        /// back here.
        /// </summary>
        private readonly Nfe _original;
        private readonly Emitente? _emitente;
        /// <summary>
        /// Trimmed, upper-case state of the issuer's city, or empty; an empty value means
        /// DefinirCliente never marks a sale as interstate.
        /// </summary>
        private readonly string _ufEmitente;
        /// <summary>
        /// Simples credit rate read from the issuer and passed to every tax calculation; it stays 0
        /// when no issuer exists.
        /// </summary>
        private readonly decimal _percCreditoSn;
        private readonly List<Cliente> _todosClientes;
        /// <summary>
        /// Cache of fiscal product records by id, including null for lookups that failed, so each
        /// product is loaded at most once per editor.
        /// </summary>
        private readonly Dictionary<int, Produto?> _produtos = new();

        public List<NaturezaOperacao> Naturezas { get; }
        public IReadOnlyList<TipoPagamentoNfe> TiposPagamento { get; }

        public NfeEditorViewModel(DatabaseHelper db, NfeManager nfe, Nfe nota)
        {
            _db = db;
            _nfe = nfe;
            // A null note becomes a blank Nfe with Id 0, which the rest of the class treats as a
            // new draft.
            _original = nota ?? new Nfe();

            _emitente = db.GetEmitente();
            if (_emitente != null)
            {
                db.HidratarCidadeEmitente(_emitente);
                // For example a city state of " sp " becomes "SP", so the later comparison with
                // the client's state is exact.
                _ufEmitente = (_emitente.Cidade?.Uf ?? string.Empty).Trim().ToUpperInvariant();
                _percCreditoSn = NfeTexto.Decimal(_emitente.PercApCred);
            }
            else
            {
                _ufEmitente = string.Empty;
            }

            _todosClientes = db.ObterClientes();
            Naturezas = db.BuscarNaturezasOperacao();
            TiposPagamento = TipoPagamentoNfe.Todos;
            // The first payment type is the default selection.
            _tipoPagamento = TiposPagamento[0];

            // campos da nota
            _naturezaDescricao = _original.NaturezaDescricao;
            // Footer amounts are kept as pt-BR text for the input boxes and are read back with Ler
            // each time the note is rebuilt.
            _desconto = Formatar(_original.Desconto);
            _acrescimo = Formatar(_original.Acrescimo);
            _frete = Formatar(_original.ValorFrete);
            _observacao = _original.Observacao ?? string.Empty;
            _dataSaida = _original.DataSaida;

            // natureza
            _natureza = _original.NaturezaId is > 0
                        ? Naturezas.FirstOrDefault(n => n.Id == _original.NaturezaId)
                        : (_original.Id == 0 ? Naturezas.FirstOrDefault(n => n.Padrao == 1) ?? Naturezas.FirstOrDefault() : null);
            // The nature comes from the stored NaturezaId when there is one and is null if that id
            // is not in the list; a new note falls back to the one flagged Padrao == 1 or the
            // first; an existing note without a nature keeps none. Only a new note takes that
            // nature's description. Writing the fields directly skips the re-taxing done by the
            // property setter.
            if (_natureza != null && _original.Id == 0)
            {
                _naturezaDescricao = _natureza.Descricao;
            }

            // cliente
            if (_original.ClienteId is > 0)
            {
                // The client is looked up in the loaded list first and then by id. Passing false
                // keeps the taxes stored on the items, which are not loaded yet at this point
                // anyway.
                var cli = _todosClientes.FirstOrDefault(c => c.Id == _original.ClienteId) ?? db.ObterClientePorId(_original.ClienteId.Value);
                DefinirCliente(cli, false);
            }

            // itens e pagamentos existentes
            foreach (var item in _original.Itens)
                Itens.Add(CriarLinha(item));
            // Each stored payment is wrapped as it is; payments are not checked against the total
            // here.
            foreach (var pagamento in _original.Pagamentos)
                Pagamentos.Add(new NfePagamentoLinha(pagamento));

            // With an empty filter this fills the list with the first 60 clients; Recalcular then
            // computes the totals from the loaded items and payments.
            FiltrarClientes();
            Recalcular();
        }

        // ------------------------------------------------------------------
        //  Estado da nota
        // ------------------------------------------------------------------

        public ObservableCollection<NfeItemLinha> Itens { get; } = new();
        /// <summary>
        /// Each item line is created through CriarLinha so that edits inside a line raise
        /// Recalcular; payment lines have no such hook, so code that changes payments calls
        /// AtualizarPagos itself.
        /// </summary>
        public ObservableCollection<NfePagamentoLinha> Pagamentos { get; } = new();
        public ObservableCollection<Cliente> ClientesFiltrados { get; } = new();

        public bool SemNaturezas => Naturezas.Count == 0;
        public int NfeId => _original.Id;
        /// <summary>
        /// A note that is saved but has no number yet is shown as a draft being edited.
        /// </summary>
        public string Titulo => _original.Id == 0
            ? "Nova NF-e"
            : (_original.Numero > 0 ? $"Editar NF-e nº {_original.Numero}" : "Editar NF-e (rascunho)");

        /// <summary>
        /// Linha de status da nota. O número é reservado na resposta da SEFAZ (rejeição
        /// inclusa), então o rascunho novo não mostra número nem última rejeição.
        /// </summary>
        public string Situacao
        {
            get
            {
                if (_original.Id == 0) return "Rascunho novo. O número é reservado só na transmissão.";

                // For example status "REJEITADA", number 15 and series 1 gives "REJEITADA • nº 15
                // série 1 reservado para esta nota", and the code and reason of the last rejection
                // are added after it.
                string txt = _original.Numero > 0
                    ? $"{_original.Status} • nº {_original.Numero} série {_original.Serie} reservado para esta nota"
                    : _original.Status;

                if (_original.Status == "REJEITADA" && !string.IsNullOrWhiteSpace(_original.MotivoStatus))
                    txt += $" • Última rejeição: {_original.CodigoStatus} - {_original.MotivoStatus}";
                return txt;
            }
        }

        /// <summary>
        /// Only Ambiente 1 counts as production; any other value, or a missing issuer, shows
        /// homologation.
        /// </summary>
        public string AmbienteTexto => _emitente?.Ambiente == 1 ? "PRODUÇÃO" : "HOMOLOGAÇÃO";
        public bool EmHomologacao => _emitente?.Ambiente != 1;

        // ---- Cliente ------------------------------------------------------

        private string _filtroCliente = string.Empty;
        public string FiltroCliente
        {
            get => _filtroCliente;
            set
            {
                if (SetProperty(ref _filtroCliente, value))
                {
                    FiltrarClientes();
                    // The suggestion list opens only while the typed text is not blank and matches
                    // at least one client.
                    ClientesAbertos = ClientesFiltrados.Count > 0 && !string.IsNullOrWhiteSpace(value);
                }
            }
        }

        private bool _clientesAbertos;
        public bool ClientesAbertos
        {
            get => _clientesAbertos;
            set => SetProperty(ref _clientesAbertos, value);
        }

        private Cliente? _cliente;
        private Cidade? _cidadeCliente;
        private bool _interestadual;

        public Cliente? ClienteSelecionado
        {
            get => _cliente;
            set
            {
                // Null or the same object is ignored, so clearing the combo text never removes the
                // chosen client; a real change goes through DefinirCliente and re-taxes the items
                // if the destination changes.
                if (value == null || ReferenceEquals(value, _cliente)) return;
                DefinirCliente(value, reaplicar: true);
            }
        }

        public bool TemCliente => _cliente != null;
        public string ClienteNome => _cliente == null ? "Nenhum destinatário selecionado" : Nome(_cliente);
        public string ClienteDocumento
        {
            get
            {
                if (_cliente == null) return string.Empty;
                string doc = string.IsNullOrWhiteSpace(_cliente.CpfCnpj) ? "sem CPF/CNPJ" : _cliente.CpfCnpj;
                string ie = string.IsNullOrWhiteSpace(_cliente.Ie) ? "" : "  •  IE " + _cliente.Ie;
                string ind = _cliente.Contribuinte == 1 ? "Contribuinte ICMS" : "Não contribuinte";
                if (_cliente.ConsumidorFinal == 1) ind += " • Consumidor final";
                return doc + ie + "  •  " + ind;
            }
        }
        public string ClienteEndereco
        {
            get
            {
                if (_cliente == null) return string.Empty;
                // Blank parts are skipped, so a client with only a street and a district gives
                // "Rua X, Centro  •  Cidade/UF".
                var linha = new[] { _cliente.Rua, _cliente.Numero, _cliente.Bairro }
                    .Where(p => !string.IsNullOrWhiteSpace(p));
                string cidade = _cidadeCliente == null ? "cidade não informada" : _cidadeCliente.Nome + "/" + _cidadeCliente.Uf;
                string cep = string.IsNullOrWhiteSpace(_cliente.Cep) ? "" : "  •  CEP " + _cliente.Cep;
                return string.Join(", ", linha) + "  •  " + cidade + cep;
            }
        }

        /// <summary>
        /// The text follows _interestadual, which is set in DefinirCliente.
        /// </summary>
        public string OperacaoTexto
            => _cliente == null ? string.Empty
               : _interestadual
                    ? $"Operação interestadual ({_ufEmitente} → {_cidadeCliente?.Uf}) • CFOP 6xxx"
                    : "Operação dentro do estado • CFOP 5xxx";

        /// <summary>Campos do cliente que ainda precisam ser completados antes da NF-e.</summary>
        public string ClienteAlerta
        {
            get
            {
                if (_cliente == null) return string.Empty;
                var pendencias = new List<string>();
                var doc = NfeTexto.Digitos(_cliente.CpfCnpj);
                // Eleven digits are checked as a CPF and fourteen as a CNPJ; any other length,
                // including empty, counts as invalid.
                bool docOk = doc.Length == 11 ? NfeTexto.CpfValido(doc)
                           : doc.Length == 14 ? NfeTexto.CnpjValido(doc)
                           : false;
                if (!docOk) pendencias.Add("CPF/CNPJ válido");
                if (string.IsNullOrWhiteSpace(_cliente.Rua)) pendencias.Add("rua");
                if (string.IsNullOrWhiteSpace(_cliente.Bairro)) pendencias.Add("bairro");
                // The city must exist and its code must have exactly 7 digits; the CEP must have
                // exactly 8 digits once punctuation is removed.
                if (_cidadeCliente == null || NfeTexto.Digitos(_cidadeCliente.Codigo).Length != 7) pendencias.Add("cidade");
                if (NfeTexto.Digitos(_cliente.Cep).Length != 8) pendencias.Add("CEP");
                // The state registration is required only for a taxpayer client identified by a
                // CNPJ.
                if (_cliente.Contribuinte == 1 && doc.Length == 14 && string.IsNullOrWhiteSpace(_cliente.Ie))
                    pendencias.Add("inscrição estadual");
                return pendencias.Count == 0 ? string.Empty
                     : "Complete o cadastro do cliente: " + string.Join(", ", pendencias) + ".";
            }
        }

        private void FiltrarClientes()
        {
            // Matches the names without regard to case, and matches CPF/CNPJ only when the term
            // has at least 3 digits: "12.3" becomes "123" and matches any document that contains
            // those digits.
            string termo = (_filtroCliente ?? string.Empty).Trim();
            string digitos = NfeTexto.Digitos(termo);
            IEnumerable<Cliente> lista = _todosClientes;
            if (termo.Length > 0)
            {
                lista = lista.Where(c =>
                    (c.RazaoSocial ?? "").Contains(termo, StringComparison.OrdinalIgnoreCase) ||
                    (c.NomeFantasia ?? "").Contains(termo, StringComparison.OrdinalIgnoreCase) ||
                    (digitos.Length >= 3 && NfeTexto.Digitos(c.CpfCnpj).Contains(digitos)));
            }
            ClientesFiltrados.Clear();
            // At most 60 clients are shown, to keep the dropdown small.
            foreach (var c in lista.Take(60)) ClientesFiltrados.Add(c);
        }

        /// <summary>Recarrega o cliente recém-cadastrado e o deixa selecionado.</summary>
        public void RecarregarCliente()
        {
            // The list is refilled in place because the field is readonly and FiltrarClientes
            // reads from it.
            var fresco = _db.ObterClientes();
            _todosClientes.Clear();
            _todosClientes.AddRange(fresco);
            FiltrarClientes();
            // Only a client that is already selected is reloaded by id, so edits to its
            // registration (city, document, address) show up and can re-tax the items.
            if (_cliente != null)
            {
                var achado = fresco.FirstOrDefault(c => c.Id == _cliente.Id);
                if (achado != null) { _cliente = null; DefinirCliente(achado, true); }
            }
        }

        private void DefinirCliente(Cliente? cliente, bool reaplicar)
        {
            _cliente = cliente;
            // The city is read from the database on every call; a client without CidadeId has no
            // city and so no state.
            _cidadeCliente = cliente?.CidadeId is > 0 ? _db.BuscarCidadePorId(cliente.CidadeId.Value) : null;
            string ufCliente = (_cidadeCliente?.Uf ?? string.Empty).Trim().ToUpperInvariant();
            // A sale is interstate only when both states are known and differ: SP to RJ is
            // interstate, while a missing state on either side gives an intrastate sale.
            bool novoInter = _ufEmitente.Length > 0 && ufCliente.Length > 0 && ufCliente != _ufEmitente;
            // Computed before _interestadual is overwritten, so the re-taxing below runs only when
            // the destination type actually flips.
            bool mudou = novoInter != _interestadual;
            _interestadual = novoInter;
            OnPropertyChanged(nameof(ClienteSelecionado));
            OnPropertyChanged(nameof(TemCliente));
            OnPropertyChanged(nameof(ClienteNome));
            OnPropertyChanged(nameof(ClienteDocumento));
            OnPropertyChanged(nameof(ClienteEndereco));
            OnPropertyChanged(nameof(ClienteAlerta));
            OnPropertyChanged(nameof(OperacaoTexto));

            // CFOP e ICMS dependem do destino: recalcula as linhas existentes
            if (reaplicar && mudou && Itens.Count > 0)
            {
                // With reaplicar true and a flipped destination, every line is re-taxed for the
                // new destination before the totals are rebuilt.
                foreach (var linha in Itens)
                {
                    var produto = Produto(linha.Item.ProdutoId);
                    // When there is a product record or a nature, the full tax rules are applied
                    // again; when there is neither, only the line's current CFOP is adjusted to
                    // the destination.
                    if (produto != null || _natureza != null)
                    {
                        NfeItemFactory.AplicarTributacao(linha.Item, produto, _natureza, _interestadual);
                    }
                    else
                    {
                        linha.Item.Cfop = NfeItemFactory.AjustarCfopDestino(linha.Item.Cfop, _interestadual);
                    }
                    // Atualizar refreshes the line's display after its item was changed directly.
                    linha.Atualizar();
                }
                // Called once after the loop rather than once per line.
                Recalcular();
            }
        }

        // ---- Natureza -----------------------------------------------------

        private NaturezaOperacao? _natureza;
        public NaturezaOperacao? NaturezaSelecionada
        {
            get => _natureza;
            set
            {
                // Stops when the value did not change or is null, so a cleared selection keeps the
                // current taxes.
                if (!SetProperty(ref _natureza, value) || value == null) return;
                // Picking a nature overwrites any description the user typed.
                NaturezaDescricao = value.Descricao;
                if (Itens.Count > 0)
                {
                    foreach (var linha in Itens)
                    {
                        // Re-taxes each line with the new nature and the current destination flag,
                        // which a later change of client can alter again.
                        NfeItemFactory.AplicarTributacao(linha.Item, Produto(linha.Item.ProdutoId), value, _interestadual);
                        linha.Atualizar();
                    }
                    Recalcular();
                }
            }
        }

        private string _naturezaDescricao;
        public string NaturezaDescricao { get => _naturezaDescricao; set => SetProperty(ref _naturezaDescricao, value); }

        private string _observacao;
        public string Observacao { get => _observacao; set => SetProperty(ref _observacao, value); }

        private DateTime? _dataSaida;
        public DateTime? DataSaida { get => _dataSaida; set => SetProperty(ref _dataSaida, value); }

        // ---- Totais do rodapé ---------------------------------------------

        private string _desconto;
        /// <summary>
        /// Desconto, Acrescimo and Frete recalculate the totals on every change of their text; text
        /// that does not parse is handled by NfeTexto.Decimal.
        /// </summary>
        public string Desconto { get => _desconto; set { if (SetProperty(ref _desconto, value)) Recalcular(); } }

        private string _acrescimo;
        public string Acrescimo { get => _acrescimo; set { if (SetProperty(ref _acrescimo, value)) Recalcular(); } }

        private string _frete;
        public string Frete { get => _frete; set { if (SetProperty(ref _frete, value)) Recalcular(); } }

        public string TotalProdutos { get; private set; } = "R$ 0,00";
        public string TotalDescontos { get; private set; } = "R$ 0,00";
        public string TotalAcrescimos { get; private set; } = "R$ 0,00";
        public string TotalFrete { get; private set; } = "R$ 0,00";
        public string TotalIpi { get; private set; } = "R$ 0,00";
        public string TotalNota { get; private set; } = "R$ 0,00";

        // ---- Itens --------------------------------------------------------

        public void AdicionarProduto(Produto produto, decimal quantidade)
        {
            // The editor refuses more than 990 item lines.
            if (Itens.Count >= 990)
            {
                Mensagem?.Invoke("NF-e", "A NF-e aceita no máximo 990 itens.", true);
                return;
            }
            // o cadastro fiscal do produto é mais completo que o resultado da busca
            var completo = Produto(produto.Id) ?? produto;
            // The fiscal record is used when it can be loaded, while the unit price always comes
            // from the product that was passed in; a quantity of zero or less becomes 1.
            var item = NfeItemFactory.CriarDoProduto(
                completo, _natureza, _interestadual,
                quantidade > 0 ? quantidade : 1m,
                NfeTexto.Decimal(produto.ValorUnitario));
            Itens.Add(CriarLinha(item));
            Recalcular();
        }

        public void RemoverItem(NfeItemLinha linha)
        {
            // Removing a line updates the totals at once; payments already entered are not
            // adjusted.
            Itens.Remove(linha);
            Recalcular();
        }

        private NfeItemLinha CriarLinha(NfeItem item)
        {
            var linha = new NfeItemLinha(item);
            // Every later edit inside the line recalculates the whole note.
            linha.Alterado += Recalcular;
            return linha;
        }

        private Produto? Produto(int? produtoId)
        {
            // Null or non-positive ids, as on lines without a product, return null without a
            // database call.
            if (!produtoId.HasValue || produtoId.Value <= 0) return null;
            if (!_produtos.TryGetValue(produtoId.Value, out var produto))
            {
                // A failed lookup is treated as "no product" and cached as null, so it is not
                // tried again and the line falls back to its current CFOP.
                try { produto = _db.BuscarProdutoFiscal(produtoId.Value); } catch { produto = null; }
                _produtos[produtoId.Value] = produto;
            }
            return produto;
        }

        // ---- Pagamentos ---------------------------------------------------

        private TipoPagamentoNfe _tipoPagamento;
        public TipoPagamentoNfe TipoPagamentoSelecionado { get => _tipoPagamento; set => SetProperty(ref _tipoPagamento, value); }

        private string _valorPagamento = string.Empty;
        public string ValorPagamento { get => _valorPagamento; set => SetProperty(ref _valorPagamento, value); }

        private DateTime? _vencimentoPagamento;
        public DateTime? VencimentoPagamento { get => _vencimentoPagamento; set => SetProperty(ref _vencimentoPagamento, value); }

        private string _quantidadeParcelas = "1";
        public string QuantidadeParcelas { get => _quantidadeParcelas; set => SetProperty(ref _quantidadeParcelas, value); }

        private string _intervaloParcelas = "30";
        public string IntervaloParcelas { get => _intervaloParcelas; set => SetProperty(ref _intervaloParcelas, value); }

        /// <summary>Adiciona o pagamento digitado; valor em branco cobre o que falta da nota.</summary>
        public void AdicionarPagamento()
        {
            // Falls back to the first type when the selection is null.
            var tipo = _tipoPagamento ?? TiposPagamento[0];
            decimal valor = Ler(_valorPagamento);

            // The code "90" is the type the messages call "Sem pagamento": it must be the only
            // payment and its value is forced to 0.
            if (tipo.Codigo == "90")
            {
                if (Pagamentos.Count > 0)
                {
                    Mensagem?.Invoke("Pagamento", "\"Sem pagamento\" não pode ser combinado com outras formas.", true);
                    return;
                }
                valor = 0;
            }
            else
            {
                if (Pagamentos.Any(p => p.Pagamento.TipoPagamento == "90"))
                {
                    Mensagem?.Invoke("Pagamento", "\"Sem pagamento\" não pode ser combinado com outras formas.", true);
                    return;
                }
                // A blank or zero value takes what is still missing: with a total of 100.00 and
                // 60.00 paid, 40.00 is added. If nothing is missing, the payment is refused.
                if (valor <= 0) valor = Restante;
                if (valor <= 0)
                {
                    Mensagem?.Invoke("Pagamento", "O total da nota já está coberto pelos pagamentos.", true);
                    return;
                }
            }
            // A due date of today is allowed; an earlier date is refused for any payment type.
            if (_vencimentoPagamento.HasValue && _vencimentoPagamento.Value.Date < DateTime.Today)
            {
                Mensagem?.Invoke("Pagamento", "O vencimento não pode ser anterior a hoje.", true);
                return;
            }

            Pagamentos.Add(new NfePagamentoLinha(new NfePagamento
            {
                TipoPagamento = tipo.Codigo,
                Valor = Math.Round(valor, 2),
                Vencimento = _vencimentoPagamento?.Date,
            }));
            // The input fields are cleared only after a payment was actually added.
            ValorPagamento = string.Empty;
            VencimentoPagamento = null;
            AtualizarPagos();
        }

        /// <summary>Gera N parcelas em dias corridos para a forma escolhida, dividindo o que falta da nota.</summary>
        public void GerarParcelas()
        {
            var tipo = _tipoPagamento ?? TiposPagamento[0];
            if (tipo.Codigo == "90")
            {
                Mensagem?.Invoke("Parcelas", "Escolha uma forma de pagamento para gerar as parcelas.", true);
                return;
            }
            // Accepts 1 to 60 installments and an interval of 0 to 365 days; text that does not
            // parse is rejected with the same message.
            if (!int.TryParse(_quantidadeParcelas?.Trim(), out int qtd) || qtd < 1 || qtd > 60)
            {
                Mensagem?.Invoke("Parcelas", "Informe de 1 a 60 parcelas.", true);
                return;
            }
            if (!int.TryParse(_intervaloParcelas?.Trim(), out int intervalo) || intervalo < 0 || intervalo > 365)
            {
                Mensagem?.Invoke("Parcelas", "Informe o intervalo em dias (0 a 365).", true);
                return;
            }
            if (Pagamentos.Any(p => p.Pagamento.TipoPagamento == "90"))
            {
                Mensagem?.Invoke("Parcelas", "\"Sem pagamento\" não pode ser combinado com outras formas.", true);
                return;
            }
            // Only the amount still missing is split, so installments are added on top of payments
            // already entered.
            var restante = Restante;
            if (restante <= 0)
            {
                Mensagem?.Invoke("Parcelas", "Não há valor em aberto para parcelar. Remova os pagamentos para gerar de novo.", true);
                return;
            }
            // The base value is rounded down to the cent: 100.00 in 3 installments gives 33.33
            // each, and the last one takes 100.00 − 66.66 = 33.34, so the sum always equals the
            // amount missing.
            decimal valorBase = Math.Floor(restante / qtd * 100m) / 100m;
            // The first due date is the date entered or today plus the interval, and never earlier
            // than today; the others follow at fixed steps. An interval of 30 with no date gives
            // today+30, +60 and +90.
            DateTime primeiro = (_vencimentoPagamento ?? DateTime.Today.AddDays(intervalo)).Date;
            if (primeiro < DateTime.Today) primeiro = DateTime.Today;
            for (int i = 0; i < qtd; i++)
            {
                // a última parcela pega o centavo de arredondamento
                decimal valor = i == qtd - 1 ? restante - valorBase * (qtd - 1) : valorBase;
                Pagamentos.Add(new NfePagamentoLinha(new NfePagamento
                {
                    TipoPagamento = tipo.Codigo,
                    Valor = valor,
                    Vencimento = primeiro.AddDays(intervalo * i),
                }));
            }
            // Only the due date is cleared; the count and interval stay for the next run.
            VencimentoPagamento = null;
            AtualizarPagos();
        }

        public void RemoverPagamento(NfePagamentoLinha linha)
        {
            Pagamentos.Remove(linha);
            AtualizarPagos();
        }

        /// <summary>
        /// Payments are summed from the wrapped objects on each read, so these values are always
        /// current and only need change notifications.
        /// </summary>
        public string TotalPago => Moeda(Pagamentos.Sum(p => p.Pagamento.Valor));
        /// <summary>
        /// Rounded to cents; negative when the payments exceed the total.
        /// </summary>
        public decimal Restante => Math.Round(_totalNota - Pagamentos.Sum(p => p.Pagamento.Valor), 2);
        public string RestanteTexto
        {
            get
            {
                decimal r = Restante;
                // A "90" payment wins over any amount: the text says no payment even though the
                // total is not covered.
                if (Pagamentos.Any(p => p.Pagamento.TipoPagamento == "90")) return "Sem pagamento";
                if (r == 0) return "Pagamento fechado";
                return r > 0 ? "Falta " + Moeda(r) : "Pago a mais " + Moeda(-r);
            }
        }
        /// <summary>
        /// The payment counts as closed when it matches the total to the cent or when "90" is
        /// present; overpayment is not closed.
        /// </summary>
        public bool PagamentoFechado => Restante == 0 || Pagamentos.Any(p => p.Pagamento.TipoPagamento == "90");

        public bool TemIpi => _totalIpi > 0;
        private decimal _totalIpi;
        private decimal _totalNota;

        /// <summary>Impostos do Simples por linha e totais do rodapé, pela mesma regra da transmissão.</summary>
        public void Recalcular()
        {
            try
            {
                // Uses the same calculation as transmission on a note rebuilt from the current
                // state; _totalNota feeds Restante and every payment check.
                var totais = NfeTributacaoSimples.Calcular(MontarNota(), _percCreditoSn);
                TotalProdutos = Moeda(totais.VProd);
                TotalDescontos = Moeda(totais.VDesc);
                TotalAcrescimos = Moeda(totais.VOutro);
                TotalFrete = Moeda(totais.VFrete);
                TotalIpi = Moeda(totais.VIPI);
                _totalIpi = totais.VIPI;
                _totalNota = totais.VNF;
            }
            catch
            {
                // Fallback used when the calculation throws: items as quantity × unit price − item
                // discount, then the footer values. 2 × 10.00 − 1.00 = 19.00, then − 2.00 + 0 +
                // 5.00 = 22.00. In this case the discount, surcharge and freight totals keep their
                // previous text.
                decimal prod = Itens.Sum(i => i.Item.Quantidade * i.Item.ValorUnitario - i.Item.Desconto);
                _totalNota = Math.Round(prod - Ler(_desconto) + Ler(_acrescimo) + Ler(_frete), 2);
                _totalIpi = 0;
                TotalProdutos = Moeda(prod);
                TotalIpi = Moeda(0);
            }
            TotalNota = Moeda(_totalNota);
            OnPropertyChanged(nameof(TotalProdutos));
            OnPropertyChanged(nameof(TotalDescontos));
            OnPropertyChanged(nameof(TotalAcrescimos));
            OnPropertyChanged(nameof(TotalFrete));
            OnPropertyChanged(nameof(TotalIpi));
            OnPropertyChanged(nameof(TemIpi));
            OnPropertyChanged(nameof(TotalNota));
            // The payment summary depends on _totalNota, so it is refreshed after every
            // recalculation.
            AtualizarPagos();
        }

        private void AtualizarPagos()
        {
            OnPropertyChanged(nameof(TotalPago));
            OnPropertyChanged(nameof(Restante));
            OnPropertyChanged(nameof(RestanteTexto));
            OnPropertyChanged(nameof(PagamentoFechado));
        }

        // ------------------------------------------------------------------
        //  Montagem da NF-e
        // ------------------------------------------------------------------

        private Nfe MontarNota()
        {
            // A numbered note keeps its stored environment; an unnumbered one takes the issuer's
            // (1 for production, 2 otherwise). IndFinal is 0 only for a client that is a taxpayer
            // and not a final consumer; no client counts as a final consumer. A blank nature
            // description becomes "VENDA DE MERCADORIA".
            var nota = new Nfe
            {
                Id = _original.Id,
                Status = _original.Id == 0 ? "RASCUNHO" : _original.Status,
                Ambiente = _original.Numero > 0 ? _original.Ambiente : (_emitente?.Ambiente == 1 ? 1 : 2),
                Serie = _original.Serie,
                Numero = _original.Numero,
                Chave = _original.Chave,
                ClienteId = _cliente?.Id,
                ClienteNome = _cliente == null ? null : Nome(_cliente),
                ClienteCpfCnpj = _cliente?.CpfCnpj,
                NaturezaId = _natureza?.Id,
                NaturezaDescricao = string.IsNullOrWhiteSpace(_naturezaDescricao) ? "VENDA DE MERCADORIA" : _naturezaDescricao.Trim(),
                FinNfe = 1,
                ModFrete = 9,
                IdDest = _interestadual ? 2 : 1,
                IndFinal = (_cliente is { ConsumidorFinal: 1 } || _cliente is not { Contribuinte: 1 }) ? 1 : 0,
                Desconto = Ler(_desconto),
                Acrescimo = Ler(_acrescimo),
                ValorFrete = Ler(_frete),
                Observacao = string.IsNullOrWhiteSpace(_observacao) ? null : _observacao.Trim(),
                DataSaida = _dataSaida,
                CaixaId = _original.CaixaId,
                UsuarioId = _original.UsuarioId ?? (Sessao.UsuarioID > 0 ? Sessao.UsuarioID : (int?)null),
                CreatedAt = _original.CreatedAt,
            };
            // The note receives the same item and payment objects that the lines edit, not copies.
            nota.Itens.AddRange(Itens.Select(l => l.Item));
            nota.Pagamentos.AddRange(Pagamentos.Select(p => p.Pagamento));
            return nota;
        }

        /// <summary>Salva o rascunho e devolve o id (null quando falhou).</summary>
        public int? Salvar()
        {
            // Saving needs at least one item and no negative footer value; any other problem is
            // left to ListarPendencias.
            if (Itens.Count == 0)
            {
                Mensagem?.Invoke("NF-e", "Adicione ao menos um produto.", true);
                return null;
            }
            if (Ler(_desconto) < 0 || Ler(_acrescimo) < 0 || Ler(_frete) < 0)
            {
                Mensagem?.Invoke("NF-e", "Desconto, acréscimo e frete não podem ser negativos.", true);
                return null;
            }
            try
            {
                var nota = MontarNota();
                // Errors from the database reach the user through Mensagem, with the exception
                // text, and the method returns null.
                int id = _db.SalvarNfeRascunho(nota);
                // Later saves carry this id through MontarNota, so they go to the same draft.
                _original.Id = id;
                return id;
            }
            catch (Exception ex)
            {
                Mensagem?.Invoke("NF-e", "Não foi possível salvar a NF-e: " + ex.Message, true);
                return null;
            }
        }

        /// <summary>Verificação prévia do rascunho atual, usada no OK e no botão de verificar.</summary>
        public List<string> ListarPendencias()
        {
            // PrepararContexto returns a pair whose second value is the list of problems; the list
            // is returned after the local check below.
            var nota = MontarNota();
            var ctx = _nfe.PrepararContexto(nota);
            var pendencias = ctx.Item2;
            // The "add a product" message is added, at the top, only when no item exists and no
            // returned message already mentions "item", so it does not appear twice.
            if (Itens.Count == 0 && !pendencias.Any(p => p.Contains("item", StringComparison.OrdinalIgnoreCase)))
                pendencias.Insert(0, "Adicione ao menos um produto.");
            return pendencias;
        }

        // ------------------------------------------------------------------
        //  Utilidades
        // ------------------------------------------------------------------

        internal static string Nome(Cliente c) =>
            string.IsNullOrWhiteSpace(c.RazaoSocial) ? (c.NomeFantasia?.Trim() ?? $"Cliente {c.Id}") : c.RazaoSocial.Trim();

        /// <summary>
        /// Nome prefers the trimmed company name, then the trade name, then "Cliente {Id}". Ler,
        /// Formatar and Moeda convert between the pt-BR text in the fields and decimals:
        /// Formatar(1234.5) gives "1.234,50" and Moeda(1234.5) gives "R$ 1.234,50".
        /// </summary>
        internal static decimal Ler(string? texto) => NfeTexto.Decimal(texto);
        internal static string Formatar(decimal valor) => valor.ToString("N2", Br);
        internal static string Moeda(decimal valor) => valor.ToString("C2", Br);
    }
}
