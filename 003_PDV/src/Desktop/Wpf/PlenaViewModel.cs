/*
 * Runs a chat panel in which typed text (EnviarAsync) and button tags (ExecutarAcaoAsync) are
 * routed by shared state: an enquete in progress (_enquete, _indicePergunta), a star rating
 * waiting for a comment (_notaAguardandoComentario), or otherwise a free question sent to
 * IPlenaMotor. Every message passes through Adicionar into Mensagens, which raises
 * MensagemAdicionada. Panel avisos arrive through AtualizarAvisos and are posted once per session,
 * tracked by key, while AvisosNaoVistos counts the ones not yet posted. Enquete answers are
 * collected in memory and saved as one EnqueteRespostaLocal after the last question, and only then
 * does the pending-send delegate run. Tags that match no internal action close the window and are
 * forwarded through AcaoSolicitada.
 */
#nullable disable
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using PDV.Core.Application.DTOs.Enquetes;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf
{
    /// <summary>
    /// Estado da janela de chat da Plena. A comunicação passa por
    /// <see cref="IPlenaMotor"/> (usuário → Plena); as ações de interface
    /// saem pelo evento <see cref="AcaoSolicitada"/>, que quem hospeda trata.
    /// </summary>
    public class PlenaViewModel : ObservableObject
    {
        /// <summary>
        /// Exact tags matched by the switch in ExecutarAcaoAsync; everything else is matched by
        /// prefix.
        /// </summary>
        public const string AcaoAvaliar = "plena:avaliar";
        public const string AcaoAvisos = "plena:avisos";
        public const string AcaoPular = "plena:pular";

        /// <summary>
        /// For "plena:texto:{frase}", the text after the prefix is sent through EnviarAsync as if
        /// the user had typed it. The fixed suggestions use this.
        /// </summary>
        public const string PrefixoTexto = "plena:texto:";

        /// <summary>Tags <c>"plena:enquete:{id}"</c> abrem uma enquete do local.</summary>
        public const string PrefixoEnquete = "plena:enquete:";

        /// <summary>Tags <c>"plena:resp:{perguntaId}:{opção}"</c> respondem uma pergunta.</summary>
        public const string PrefixoResposta = "plena:resp:";

        /// <summary>Tags <c>"plena:pular-pergunta:{perguntaId}"</c> puladas (perguntas não obrigatórias).</summary>
        public const string PrefixoPularPergunta = "plena:pular-pergunta:";

        /// <summary>
        /// May be null. Every use goes through ?. except where a non-null value has just been
        /// proven: after BuscarEnquete returned an enquete, or after a save reported success.
        /// </summary>
        private readonly PDV.Core.Infrastructure.Data.DatabaseHelper _db;
        private readonly IPlenaMotor _motor;
        /// <summary>
        /// Invoked again at each use, so the user name and version come from the current context
        /// rather than the one at construction.
        /// </summary>
        private readonly System.Func<PlenaContexto> _contexto;
        /// <summary>
        /// Runs only after an enquete response has been saved successfully.
        /// </summary>
        private readonly System.Action<PDV.Core.Infrastructure.Data.DatabaseHelper> _enviarRespostas;

        /// <summary>
        /// Ensures the greeting is posted once per instance. It also keeps AtualizarAvisos from
        /// posting avisos before the greeting appears.
        /// </summary>
        private bool _saudou;
        /// <summary>
        /// True only while the motor call is awaited. EnviarAsync and ExecutarAcaoAsync drop input
        /// while it is set. Enquete and rating handling is synchronous and never sets it.
        /// </summary>
        private bool _ocupada;

        /// <summary>
        /// When set, the next typed text is saved as the comment for this rating.
        /// RegistrarAvaliacao clears it, whether the user wrote a comment or skipped.
        /// </summary>
        private int? _notaAguardandoComentario;

        /// <summary>
        /// Enquete cujas perguntas estão sendo respondidas (<see cref="EnqueteRespostaLocal"/>
        /// é enviada de uma vez só no fim). Null quando não há enquete em andamento.
        /// </summary>
        private EnqueteDto _enquete;
        /// <summary>
        /// Position in _enquete.Perguntas. When it reaches Count, PerguntaAtual becomes null, which
        /// AvancarEnquete takes as the end of the enquete.
        /// </summary>
        private int _indicePergunta;
        /// <summary>
        /// Answers in the order given. A skipped question adds no item.
        /// </summary>
        private readonly List<EnqueteRespostaItemDto> _respostasEnquete = new List<EnqueteRespostaItemDto>();

        public ObservableCollection<PlenaMensagem> Mensagens { get; } = new ObservableCollection<PlenaMensagem>();

        public ObservableCollection<PlenaAcao> Sugestoes { get; } = new ObservableCollection<PlenaAcao>();

        public PlenaViewModel(
            PDV.Core.Infrastructure.Data.DatabaseHelper db,
            IPlenaMotor motor,
            System.Func<PlenaContexto> contexto,
            System.Action<PDV.Core.Infrastructure.Data.DatabaseHelper>? enviarRespostas = null)
        {
            _db = db;
            _motor = motor;
            _contexto = contexto;
            // The default starts EnqueteService.EnviarPendentesAsync and does not wait for its
            // task.
            _enviarRespostas = enviarRespostas ?? (d => PDV.Core.Application.Services.EnqueteService.EnviarPendentesAsync(d));
            // Suggestions are filled once here and never changed afterwards.
            DefinirSugestoes();
        }

        /// <summary>Disparado ao responder uma enquete, para o painel reconsultar as pendentes.</summary>
        public event System.Action? EnqueteRespondida;

        public bool EmEnquete => _enquete != null;

        /// <summary>
        /// Null when no enquete is running or when the index has moved past the last question.
        /// </summary>
        private EnquetePerguntaDto PerguntaAtual =>
            _enquete != null && _indicePergunta < _enquete.Perguntas.Count ? _enquete.Perguntas[_indicePergunta] : null;

        private bool _aberta;
        private bool _digitando;
        private string _entrada = string.Empty;
        /// <summary>
        /// Avisos já exibidos nesta sessão, por <see cref="AvisoPlena.Chave"/> — para não repetir
        /// a cada atualização do painel.
        /// </summary>
        private readonly HashSet<string> _avisosMostrados = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Replaced as a whole by AtualizarAvisos; a null list becomes empty.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<AvisoPlena> _avisos = System.Array.Empty<AvisoPlena>();
        private int _avisosNaoVistos;

        public bool Aberta { get => _aberta; private set => SetProperty(ref _aberta, value); }

        public bool Digitando { get => _digitando; private set => SetProperty(ref _digitando, value); }

        public string Entrada { get => _entrada; set => SetProperty(ref _entrada, value ?? string.Empty); }

        /// <summary>
        /// Avisos do painel que ainda não apareceram no chat. Quem hospeda exibe um indicador quando &gt; 0.
        /// </summary>
        public int AvisosNaoVistos
        {
            get => _avisosNaoVistos;
            private set
            {
                // SetProperty returns false when the value is unchanged, so the two dependent
                // properties are notified only on a real change.
                if (!SetProperty(ref _avisosNaoVistos, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(TemAvisosNaoVistos));
                OnPropertyChanged(nameof(TextoBadge));
            }
        }

        public bool TemAvisosNaoVistos => AvisosNaoVistos > 0;

        /// <summary>
        /// Caps the badge text: 12 gives "9+", 3 gives "3", 0 gives "0".
        /// </summary>
        public string TextoBadge => AvisosNaoVistos > 9 ? "9+" : AvisosNaoVistos.ToString();

        /// <summary>
        /// Priority order: current enquete question, then a pending comment, then the default
        /// prompt. This property is computed, so every place that changes those fields raises
        /// OnPropertyChanged(nameof(DicaEntrada)) by hand.
        /// </summary>
        public string DicaEntrada =>
            PerguntaAtual is { } pergunta
                ? (pergunta.Tipo == "texto" ? "Escreva sua resposta..." : "Escolha uma opção acima ou escreva \"cancelar\"...")
                : _notaAguardandoComentario.HasValue ? "Escreva seu comentário (opcional)..." : "Pergunte para a Plena...";

        /// <summary>Disparado quando a interface deve executar uma ação (tag que não é uma ação interna).</summary>
        public event System.Action<string>? AcaoSolicitada;

        /// <summary>Disparado a cada mensagem nova, para a janela rolar até o fim.</summary>
        public event System.Action? MensagemAdicionada;

        public void Alternar()
        {
            if (Aberta)
            {
                Fechar();
                return;
            }

            Abrir();
        }

        public void Abrir()
        {
            Aberta = true;
            // The greeting goes first so that it appears above any avisos posted on the same
            // opening.
            if (!_saudou)
            {
                Saudar();
            }

            // Runs on every opening, so avisos that arrived while the window was closed appear
            // now.
            PostarAvisosPendentes();
        }

        public void Fechar() => Aberta = false;

        /// <summary>Atualiza a lista de avisos do painel e posta automaticamente os ainda não exibidos.</summary>
        public void AtualizarAvisos(System.Collections.Generic.IReadOnlyList<AvisoPlena> avisos)
        {
            _avisos = avisos ?? System.Array.Empty<AvisoPlena>();
            // Avisos are posted directly only when the chat is visible and already greeted.
            // Otherwise only the counter is updated, so the host can show a badge.
            if (Aberta && _saudou)
            {
                PostarAvisosPendentes();
                return;
            }

            RecalcularNaoVistos();
        }

        public async Task EnviarAsync(string? texto = null)
        {
            // A null argument falls back to the input box. Whitespace-only input is ignored, as is
            // any input while a motor reply is pending.
            texto = (texto ?? Entrada).Trim();
            if (texto.Length == 0 || _ocupada)
            {
                return;
            }

            // The box is cleared before the echo, so the text is not sent twice.
            Entrada = string.Empty;
            Adicionar(new PlenaMensagem(AutorPlena.Usuario, texto));

            // Routing order: an enquete in progress takes the text first, then a pending rating
            // comment, and only then the motor.
            if (EmEnquete)
            {
                ResponderEnqueteDigitando(texto);
                return;
            }

            if (_notaAguardandoComentario is { } nota)
            {
                RegistrarAvaliacao(nota, texto);
                return;
            }

            await ResponderAsync(texto);
        }

        public async Task ExecutarAcaoAsync(PlenaAcao acao)
        {
            if (_ocupada)
            {
                return;
            }

            // Exact action tags are handled first. Prefixed tags are tried in the default branch,
            // and anything unrecognized goes to the host.
            switch (acao.Tag)
            {
                case AcaoAvaliar:
                    Adicionar(new PlenaMensagem(AutorPlena.Usuario, acao.Rotulo));
                    // A rating cannot start during an enquete; the user is told to finish it or
                    // cancel.
                    if (EmEnquete)
                    {
                        Adicionar(new PlenaMensagem(AutorPlena.Plena,
                            "Vamos terminar a enquete primeiro. Responda a pergunta acima ou escreva \"cancelar\"."));
                    }
                    else
                    {
                        IniciarAvaliacao(null);
                    }

                    break;

                case AcaoAvisos:
                    Adicionar(new PlenaMensagem(AutorPlena.Usuario, acao.Rotulo));
                    ListarAvisos();
                    break;

                // Meaningful only while a comment is pending; otherwise the click does nothing and
                // posts no echo.
                case AcaoPular:
                    if (_notaAguardandoComentario is { } notaPular)
                    {
                        RegistrarAvaliacao(notaPular, null);
                    }

                    break;

                default:
                    if (acao.Tag.StartsWith(PrefixoTexto, System.StringComparison.Ordinal))
                    {
                        // Re-enters EnviarAsync, which echoes the phrase as a user message and
                        // routes it like typed input. _ocupada is already known to be false here.
                        await EnviarAsync(acao.Tag[PrefixoTexto.Length..]);
                    }
                    else if (acao.Tag.StartsWith(PrefixoEnquete, System.StringComparison.Ordinal))
                    {
                        // A tag whose id is not a number is ignored without a message.
                        if (int.TryParse(acao.Tag[PrefixoEnquete.Length..], out var enqueteId))
                        {
                            IniciarEnquete(enqueteId);
                        }
                    }
                    else if (acao.Tag.StartsWith(PrefixoResposta, System.StringComparison.Ordinal))
                    {
                        // The remainder "{perguntaId}:{opção}" is split and checked in
                        // ResponderEnqueteOpcao.
                        ResponderEnqueteOpcao(acao.Tag[PrefixoResposta.Length..], acao.Rotulo);
                    }
                    else if (acao.Tag.StartsWith(PrefixoPularPergunta, System.StringComparison.Ordinal))
                    {
                        if (int.TryParse(acao.Tag[PrefixoPularPergunta.Length..], out var perguntaPular))
                        {
                            PularPerguntaEnquete(perguntaPular);
                        }
                    }
                    else
                    {
                        // The window closes before the host handles the tag.
                        Fechar();
                        AcaoSolicitada?.Invoke(acao.Tag);
                    }

                    break;
            }
        }

        /// <summary>
        /// Handles a star click. Clicks on a message whose AvaliacaoAberta is false are ignored.
        /// </summary>
        public void Avaliar(PlenaEstrela estrela)
        {
            var mensagem = estrela.Mensagem;
            if (!mensagem.AvaliacaoAberta)
            {
                return;
            }

            // Stars posted for an enquete question carry its id. A click on stars of any question
            // other than the current one, such as an earlier question, is ignored.
            if (mensagem.PerguntaEnqueteId is { } perguntaId)
            {
                // estrelas de uma pergunta de enquete.
                if (PerguntaAtual?.Id != perguntaId)
                {
                    return;
                }

                mensagem.Nota = estrela.Valor;
                Adicionar(new PlenaMensagem(AutorPlena.Usuario, estrela.Valor == 1 ? "1 estrela" : $"{estrela.Valor} estrelas"));
                RegistrarRespostaEnquete(new EnqueteRespostaItemDto { PerguntaId = perguntaId, Nota = estrela.Valor });
                return;
            }

            // Plain system rating: the score is kept until a comment or Pular arrives. A score of
            // 3 or less asks what to improve; 4 or 5 gets the "Que bom" prompt.
            mensagem.Nota = estrela.Valor;
            Adicionar(new PlenaMensagem(AutorPlena.Usuario, estrela.Valor == 1 ? "1 estrela" : $"{estrela.Valor} estrelas"));
            _notaAguardandoComentario = estrela.Valor;
            OnPropertyChanged(nameof(DicaEntrada));
            var comentario = estrela.Valor <= 3
                ? "Obrigada pela sinceridade. O que podemos melhorar? Escreva abaixo ou toque em Pular."
                : "Que bom! Quer deixar um comentário? Escreva abaixo ou toque em Pular.";
            Adicionar(new PlenaMensagem(AutorPlena.Plena, comentario,
                acoes: new[] { new PlenaAcao("Pular", AcaoPular) }));
        }

        /// <summary>
        /// Sends free text to the motor and turns the reply's flags into local actions.
        /// </summary>
        private async Task ResponderAsync(string texto)
        {
            _ocupada = true;
            Digitando = true;
            PlenaResposta resposta;
            try
            {
                // The call has no cancellation. The context is read at the moment of the call.
                resposta = await _motor.ResponderAsync(texto, _contexto.Invoke(), System.Threading.CancellationToken.None);
            }
            catch (System.Exception ex)
            {
                // Any exception becomes a fixed apology reply, so the code below always has a
                // response to handle.
                Logger.Warning("Plena: falha ao responder — " + ex.Message, nameof(PlenaViewModel));
                resposta = new PlenaResposta { Texto = "Tive um problema para responder agora. Tente de novo em instantes." };
            }
            finally
            {
                // Both flags are reset before the reply is handled, so follow-up actions started
                // from it are not blocked.
                Digitando = false;
                _ocupada = false;
            }

            // Only the first true flag acts. For avisos and enquetes, the reply text is not shown.
            // For a rating, the text becomes the prompt, and a null text falls back to the default
            // question.
            if (resposta.ListarAvisos)
            {
                ListarAvisos();
            }
            else if (resposta.ListarEnquetes)
            {
                ListarEnquetes();
            }
            else if (resposta.IniciarAvaliacao)
            {
                IniciarAvaliacao(resposta.Texto);
            }
            else
            {
                Adicionar(new PlenaMensagem(AutorPlena.Plena, resposta.Texto, acoes: resposta.Acoes));
            }
        }

        /// <summary>
        /// Sets the flag before posting, so a later Abrir or AtualizarAvisos never greets twice.
        /// </summary>
        private void Saudar()
        {
            _saudou = true;
            var ctx = _contexto.Invoke();
            Adicionar(new PlenaMensagem(AutorPlena.Plena,
                "Oi, " + ctx.NomeUsuario + "! Eu sou a Plena, a assistente do PDV. Ainda estou em fase de testes, "
                + "mas já posso tirar dúvidas do dia a dia, mostrar avisos importantes e receber sua avaliação do sistema."));
        }

        private void IniciarAvaliacao(string? texto)
        {
            Adicionar(new PlenaMensagem(AutorPlena.Plena,
                texto ?? "De 1 a 5 estrelas, como está sua experiência com o sistema?", TipoMensagemPlena.Avaliacao));
        }

        /// <summary>
        /// comentario is null when the user skipped. The pending state is cleared before saving, so
        /// the next typed text goes to the motor even if the save fails. A null _db counts as a
        /// failed save.
        /// </summary>
        private void RegistrarAvaliacao(int nota, string comentario)
        {
            _notaAguardandoComentario = null;
            OnPropertyChanged(nameof(DicaEntrada));
            var ok = _db?.SalvarAvaliacaoPlena(Sessao.UsuarioID, nota, comentario, _contexto.Invoke().Versao) ?? false;
            Adicionar(new PlenaMensagem(AutorPlena.Plena,
                ok
                    ? "Avaliação registrada. Obrigada! Ela fica guardada para a equipe que cuida do sistema."
                    : "Não consegui registrar sua avaliação agora. Tente de novo mais tarde."));
        }

        /// <summary>
        /// Unlike PostarAvisosPendentes, this reposts every current aviso, including ones already
        /// shown, and then the counter drops to zero.
        /// </summary>
        private void ListarAvisos()
        {
            if (_avisos.Count == 0)
            {
                Adicionar(new PlenaMensagem(AutorPlena.Plena, "Tudo certo por aqui: nenhum aviso no momento."));
                return;
            }

            Adicionar(new PlenaMensagem(AutorPlena.Plena,
                _avisos.Count == 1 ? "Este é o aviso de agora:" : "Estes são os avisos de agora:"));
            foreach (var aviso in _avisos)
            {
                PostarAviso(aviso);
            }

            RecalcularNaoVistos();
        }

        /// <summary>Posta no chat os avisos do painel que ainda não foram exibidos nesta sessão.</summary>
        private void PostarAvisosPendentes()
        {
            // The filter is materialized before posting. Two avisos with the same key that were
            // both unseen are therefore both posted in this pass.
            foreach (var aviso in _avisos.Where(a => !_avisosMostrados.Contains(a.Chave)).ToList())
            {
                PostarAviso(aviso);
            }

            RecalcularNaoVistos();
        }

        /// <summary>Um aviso vira card no chat: título, texto, cor por nível e botão quando houver ação.</summary>
        private void PostarAviso(AvisoPlena aviso)
        {
            // Recording the key keeps later automatic passes from posting this aviso again during
            // the session.
            _avisosMostrados.Add(aviso.Chave);
            Adicionar(new PlenaMensagem(AutorPlena.Plena, aviso.Texto, TipoMensagemPlena.Aviso,
                tom: aviso.Tom,
                titulo: aviso.Titulo,
                acoes: aviso.Acao is null ? null : new[] { aviso.Acao }));
        }

        /// <summary>
        /// Counts only avisos in the current list: with 4 avisos and 1 key already shown, the
        /// result is 3. Shown keys that are no longer listed do not count.
        /// </summary>
        private void RecalcularNaoVistos()
            => AvisosNaoVistos = _avisos.Count(a => !_avisosMostrados.Contains(a.Chave));

        private void ListarEnquetes()
        {
            // A null _db is treated the same as having no pending enquetes.
            var pendentes = _db?.BuscarEnquetesPendentes(Sessao.UsuarioID) ?? new List<EnqueteDto>();
            if (pendentes.Count == 0)
            {
                Adicionar(new PlenaMensagem(AutorPlena.Plena,
                    "Nenhuma enquete aberta para você agora. Quando a equipe publicar uma, eu aviso por aqui."));
                return;
            }

            // Each pending enquete becomes a button. For example, id 7 gets tag "plena:enquete:7",
            // which ExecutarAcaoAsync sends back to IniciarEnquete.
            Adicionar(new PlenaMensagem(AutorPlena.Plena,
                pendentes.Count == 1 ? "Tem uma enquete esperando sua resposta:" : "Tem enquetes esperando sua resposta:",
                acoes: pendentes.Select(e => new PlenaAcao(e.Titulo, PrefixoEnquete + e.Id)).ToList()));
        }

        /// <summary>
        /// Starts an enquete only when none is running and the stored one exists, has questions and
        /// has not yet been answered by this user.
        /// </summary>
        private void IniciarEnquete(int enqueteId)
        {
            if (EmEnquete)
            {
                // Clicking the button of the enquete already in progress is silently ignored, and
                // the answers collected so far are kept.
                if (_enquete!.Id != enqueteId)
                {
                    Adicionar(new PlenaMensagem(AutorPlena.Plena,
                        "Vamos terminar a enquete em andamento primeiro. Responda a pergunta acima ou escreva \"cancelar\"."));
                }

                return;
            }

            // A pending rating is saved without a comment, so typed enquete answers are not taken
            // as that comment.
            if (_notaAguardandoComentario.HasValue)
            {
                // comentário de avaliação pendente não se mistura com a enquete.
                RegistrarAvaliacao(_notaAguardandoComentario.Value, null);
            }

            // Covers a null _db, a missing enquete and an enquete without questions. Past this
            // check _db is known to be non-null.
            if (_db?.BuscarEnquete(enqueteId) is not { } enquete || enquete.Perguntas.Count == 0)
            {
                Adicionar(new PlenaMensagem(AutorPlena.Plena, "Essa enquete não está mais disponível."));
                return;
            }

            if (_db.EnqueteRespondida(enqueteId, Sessao.UsuarioID))
            {
                Adicionar(new PlenaMensagem(AutorPlena.Plena, "Você já respondeu essa enquete. Obrigada!"));
                return;
            }

            // State is reset here so that answers from an earlier cancelled enquete cannot leak
            // into this one.
            _enquete = enquete;
            _indicePergunta = 0;
            _respostasEnquete.Clear();
            var total = enquete.Perguntas.Count;
            // An optional description comes first, followed by a blank line and then the question
            // count.
            var intro = string.IsNullOrWhiteSpace(enquete.Descricao) ? string.Empty : enquete.Descricao.Trim() + "\n\n";
            Adicionar(new PlenaMensagem(AutorPlena.Plena,
                intro + (total == 1 ? "É só uma pergunta." : $"São {total} perguntas.")
                + " Para parar a qualquer momento, escreva \"cancelar\".",
                titulo: enquete.Titulo));
            PerguntarAtual();
        }

        /// <summary>Posta a pergunta em curso (estrelas → número, sim/não e opções → botões).</summary>
        private void PerguntarAtual()
        {
            // Notified before the null check because the input hint depends on the current
            // question's type.
            OnPropertyChanged(nameof(DicaEntrada));
            if (PerguntaAtual is not { } pergunta)
            {
                return;
            }

            // The counter is 1-based: index 1 of 3 questions gives "2/3 · {texto}".
            var texto = $"{_indicePergunta + 1}/{_enquete!.Perguntas.Count} · {pergunta.Texto}";
            var acoes = new List<PlenaAcao>();
            var tipoMensagem = TipoMensagemPlena.Texto;
            // "estrelas" posts a rating message whose clicks return through Avaliar. "sim_nao" and
            // "opcoes" get one button per option. Any other type is shown as a free-text question.
            switch (pergunta.Tipo)
            {
                case "estrelas":
                    tipoMensagem = TipoMensagemPlena.Avaliacao;
                    break;
                case "sim_nao":
                case "opcoes":
                    // For question 12 with option "Sim", the tag is "plena:resp:12:Sim".
                    acoes.AddRange(OpcoesDa(pergunta).Select(o => new PlenaAcao(o, $"{PrefixoResposta}{pergunta.Id}:{o}")));
                    break;
                default:
                    texto += "\nEscreva sua resposta abaixo.";
                    break;
            }

            // Only optional questions get a Pular button, which PularPerguntaEnquete checks again.
            if (!pergunta.Obrigatoria)
            {
                acoes.Add(new PlenaAcao("Pular", PrefixoPularPergunta + pergunta.Id));
            }

            // PerguntaEnqueteId links these stars or buttons to the question, so Avaliar and
            // FecharEstrelasDaPergunta can tell current from old ones.
            Adicionar(new PlenaMensagem(AutorPlena.Plena, texto, tipoMensagem, acoes) { PerguntaEnqueteId = pergunta.Id });
        }

        /// <summary>
        /// Explicit options win. A sim_nao question without options falls back to Sim/Não, and any
        /// other type without options gets an empty list.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<string> OpcoesDa(EnquetePerguntaDto pergunta)
            => pergunta.Opcoes.Count > 0 ? pergunta.Opcoes : pergunta.Tipo == "sim_nao" ? new[] { "Sim", "Não" } : System.Array.Empty<string>();

        private void ResponderEnqueteOpcao(string tagResposta, string rotulo)
        {
            // Splits at the first colon, so the option may contain colons: "12:a:b" gives id 12
            // and option "a:b". A missing colon or an empty id is rejected.
            var separador = tagResposta.IndexOf(':');
            if (separador <= 0 || !int.TryParse(tagResposta[..separador], out var perguntaId))
            {
                return;
            }

            // Buttons of an already-answered or unrelated question are ignored.
            if (PerguntaAtual?.Id != perguntaId)
            {
                return;
            }

            Adicionar(new PlenaMensagem(AutorPlena.Usuario, rotulo));
            // The stored option comes from the tag; the label is only echoed to the chat.
            RegistrarRespostaEnquete(new EnqueteRespostaItemDto { PerguntaId = perguntaId, Opcao = tagResposta[(separador + 1)..] });
        }

        private void ResponderEnqueteDigitando(string texto)
        {
            if (PerguntaAtual is not { } pergunta)
            {
                return;
            }

            // Only the normalized form is used for matching; text answers keep the original
            // wording.
            var entrada = PlenaMotorMock.Normalizar(texto);
            // Checked before the question type, so these words end the enquete even on a free-text
            // question.
            if (PalavrasCancelar.Contains(entrada))
            {
                CancelarEnquete();
                return;
            }

            switch (pergunta.Tipo)
            {
                case "texto":
                    // Text answers are stored as typed (already trimmed) and are never rejected.
                    RegistrarRespostaEnquete(new EnqueteRespostaItemDto { PerguntaId = pergunta.Id, Texto = texto });
                    return;
                case "estrelas":
                    // Accepts only the numbers 1 to 5: "4" is recorded, while "6" or a spelled-out
                    // word falls through to the hint.
                    if (int.TryParse(entrada, out var nota) && nota is >= 1 and <= 5)
                    {
                        FecharEstrelasDaPergunta(pergunta.Id, nota);
                        RegistrarRespostaEnquete(new EnqueteRespostaItemDto { PerguntaId = pergunta.Id, Nota = nota });
                        return;
                    }

                    break;
                default:
                    // Both sides are normalized for comparison, but the option is stored in its
                    // original form.
                    if (OpcoesDa(pergunta).FirstOrDefault(o => PlenaMotorMock.Normalizar(o) == entrada) is { } opcao)
                    {
                        RegistrarRespostaEnquete(new EnqueteRespostaItemDto { PerguntaId = pergunta.Id, Opcao = opcao });
                        return;
                    }

                    break;
            }

            // Reached when nothing matched. The question stays current, so the next input is tried
            // against it again.
            Adicionar(new PlenaMensagem(AutorPlena.Plena,
                pergunta.Tipo == "estrelas" ? "Escolha de 1 a 5 estrelas acima (ou escreva \"cancelar\" para parar)."
                : "Escolha uma das opções acima (ou escreva \"cancelar\" para parar)."));
        }

        /// <summary>Escolheu a nota por texto (“5”) em vez de clicar: registra o visual na estrela da própria pergunta.</summary>
        private void FecharEstrelasDaPergunta(int perguntaId, int nota)
        {
            // Picks the latest still-open star message for this question, so the score typed by
            // the user shows on it.
            if (Mensagens.LastOrDefault(m => m.PerguntaEnqueteId == perguntaId && m.AvaliacaoAberta) is { } mensagem)
            {
                mensagem.Nota = nota;
            }
        }

        private void PularPerguntaEnquete(int perguntaId)
        {
            // Only the current question can be skipped, and only when it is optional. Stale or
            // forged skip tags are ignored.
            if (PerguntaAtual is not { } pergunta || pergunta.Id != perguntaId || pergunta.Obrigatoria)
            {
                return;
            }

            Adicionar(new PlenaMensagem(AutorPlena.Usuario, "Pular"));
            AvancarEnquete();
        }

        private void RegistrarRespostaEnquete(EnqueteRespostaItemDto item)
        {
            _respostasEnquete.Add(item);
            AvancarEnquete();
        }

        private void AvancarEnquete()
        {
            // Moving past the last question leaves PerguntaAtual null, which leads to
            // ConcluirEnquete.
            _indicePergunta++;
            if (PerguntaAtual is not null)
            {
                PerguntarAtual();
                return;
            }

            ConcluirEnquete();
        }

        private void ConcluirEnquete()
        {
            // The response is built before EncerrarEnquete clears the state. ToList copies the
            // items, because the list is cleared right after.
            var enquete = _enquete!;
            var ctx = _contexto.Invoke();
            var resposta = new EnqueteRespostaLocal
            {
                Uuid = System.Guid.NewGuid().ToString(),
                EnqueteId = enquete.Id,
                UsuarioId = Sessao.UsuarioID,
                UsuarioNome = Sessao.UsuarioNome ?? string.Empty,
                Versao = ctx.Versao,
                RespondidoEm = System.DateTime.Now,
                Itens = _respostasEnquete.ToList()
            };
            // The user leaves enquete mode before the save, whatever its outcome.
            EncerrarEnquete();

            var ok = _db?.SalvarRespostaEnquete(resposta) ?? false;
            Adicionar(new PlenaMensagem(AutorPlena.Plena,
                ok
                    ? "Pronto, obrigada por responder! Suas respostas seguem para a equipe na próxima sincronização."
                    : "Não consegui guardar suas respostas agora. Tente de novo mais tarde."));
            // After a failed save, neither the event nor the send delegate runs.
            if (!ok)
            {
                return;
            }

            EnqueteRespondida?.Invoke();
            // ok is true only when _db was non-null, so the null-forgiving operator holds here.
            _enviarRespostas?.Invoke(_db!);
        }

        private void CancelarEnquete()
        {
            // The collected answers are discarded and nothing is saved, so the enquete still
            // counts as unanswered.
            EncerrarEnquete();
            Adicionar(new PlenaMensagem(AutorPlena.Plena,
                "Tudo bem, paramos por aqui. A enquete continua disponível para responder depois."));
        }

        /// <summary>
        /// Shared by completion and cancellation; afterwards EmEnquete is false and the input hint
        /// falls back.
        /// </summary>
        private void EncerrarEnquete()
        {
            _enquete = null;
            _indicePergunta = 0;
            _respostasEnquete.Clear();
            OnPropertyChanged(nameof(DicaEntrada));
        }

        /// <summary>
        /// The "Enquetes" suggestion goes to the motor as text. The enquete list appears only if
        /// the reply sets ListarEnquetes.
        /// </summary>
        private void DefinirSugestoes()
        {
            Sugestoes.Add(new PlenaAcao("Avaliar o sistema", AcaoAvaliar));
            Sugestoes.Add(new PlenaAcao("Ver avisos", AcaoAvisos));
            Sugestoes.Add(new PlenaAcao("Enquetes", PrefixoTexto + "Tem alguma enquete para eu responder?"));
            Sugestoes.Add(new PlenaAcao("Atalhos do teclado", PrefixoTexto + "Quais são os atalhos do teclado?"));
            Sugestoes.Add(new PlenaAcao("Fechamento de caixa", PrefixoTexto + "Como funciona o fechamento de caixa?"));
            Sugestoes.Add(new PlenaAcao("NFC-e", PrefixoTexto + "Onde vejo as NFC-e emitidas?"));
        }

        /// <summary>
        /// Every message passes through here, so MensagemAdicionada fires exactly once per message
        /// added.
        /// </summary>
        private void Adicionar(PlenaMensagem mensagem)
        {
            Mensagens.Add(mensagem);
            MensagemAdicionada?.Invoke();
        }

        /// <summary>
        /// Compared with input already passed through PlenaMotorMock.Normalizar.
        /// </summary>
        private static readonly string[] PalavrasCancelar = { "cancelar", "parar", "sair" };
    }
}
