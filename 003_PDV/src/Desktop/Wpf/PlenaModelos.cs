using System.Collections.ObjectModel;

namespace PDV.Desktop.Wpf;

/// <summary>Quem escreveu a mensagem da conversa.</summary>
public enum AutorPlena { Usuario, Plena }

/// <summary>Como a mensagem aparece: texto comum, card de aviso ou enquete de estrelas.</summary>
public enum TipoMensagemPlena { Texto, Aviso, Avaliacao }

/// <summary>Nível do aviso (cor do card).</summary>
public enum TomAvisoPlena { Info, Atencao, Urgente }

/// <summary>
/// Ação que a Plena pode oferecer junto de uma resposta — um botão que dispara um fluxo do
/// próprio sistema.
/// </summary>
public sealed record PlenaAcao(string Rotulo, string Tag);

/// <summary>
/// Aviso que o painel mostra junto da saudação.
/// </summary>
public sealed record AvisoPlena(
    string Chave,
    string Titulo,
    string Texto,
    TomAvisoPlena Tom,
    PlenaAcao? Acao = null);

/// <summary>O que o assistente precisa saber do estabelecimento para escolher a resposta certa.</summary>
public sealed class PlenaContexto
{
    /// <summary>Nome do operador que fez o login.</summary>
    public string NomeUsuario { get; init; } = "Operador";

    /// <summary>Versão do sistema.</summary>
    public string Versao { get; init; } = "";

    /// <summary>Avisos do dia que merecem ser dados na hora.</summary>
    public IReadOnlyList<AvisoPlena> Avisos { get; init; } = Array.Empty<AvisoPlena>();

    /// <summary>Se o cadastro é de farmácia.</summary>
    public bool EhFarmacia { get; init; }
}

/// <summary>
/// O que um cérebro devolve: texto, mais as ações que ele quer que a Plena ofereça.
/// </summary>
public sealed class PlenaResposta
{
    /// <summary>Texto da resposta.</summary>
    public string Texto { get; init; } = "";

    /// <summary>Botões oferecidos junto da resposta.</summary>
    public IReadOnlyList<PlenaAcao> Acoes { get; init; } = Array.Empty<PlenaAcao>();

    /// <summary>Se a resposta deve abrir a enquete de avaliação do atendimento.</summary>
    public bool IniciarAvaliacao { get; init; }

    /// <summary>Se a resposta deve trazer os avisos do dia.</summary>
    public bool ListarAvisos { get; init; }

    /// <summary>Se a resposta deve trazer as enquetes ainda não respondidas.</summary>
    public bool ListarEnquetes { get; init; }
}

/// <summary>Uma mensagem da conversa — do cliente ou da Plena.</summary>
public class PlenaMensagem : ObservableObject
{
    private int _nota;

    /// <summary>
    /// Every message stamps its own clock time when built. Only rating messages get stars, valued 1
    /// to 5 in order.
    /// </summary>
    public PlenaMensagem(AutorPlena autor, string texto, TipoMensagemPlena tipo = TipoMensagemPlena.Texto,
        IReadOnlyList<PlenaAcao>? acoes = null, TomAvisoPlena tom = TomAvisoPlena.Info, string? titulo = null)
    {
        Autor = autor;
        Texto = texto;
        Tipo = tipo;
        Tom = tom;
        Titulo = titulo ?? string.Empty;
        Acoes = acoes ?? Array.Empty<PlenaAcao>();
        Hora = DateTime.Now.ToString("HH:mm");

        if (tipo == TipoMensagemPlena.Avaliacao)
        {
            for (int i = 1; i <= 5; i++)
            {
                Estrelas.Add(new PlenaEstrela(this, i));
            }
        }
    }

    public AutorPlena Autor { get; }

    public TipoMensagemPlena Tipo { get; }

    /// <summary>Id da pergunta de enquete, quando esta mensagem é uma pergunta respondível.</summary>
    public int? PerguntaEnqueteId { get; init; }

    /// <summary>Tom do aviso.</summary>
    public TomAvisoPlena Tom { get; }

    /// <summary>Título do aviso — às vezes vazio.</summary>
    public string Titulo { get; }

    /// <summary>Se este aviso traz título.</summary>
    public bool TemTitulo => Titulo.Length > 0;

    public string Texto { get; }

    public string Hora { get; }

    public IReadOnlyList<PlenaAcao> Acoes { get; }

    public bool TemAcoes => Acoes.Count > 0;

    public bool DaPlena => Autor == AutorPlena.Plena;

    public bool EhAviso => Tipo == TipoMensagemPlena.Aviso;

    public bool EhAvaliacao => Tipo == TipoMensagemPlena.Avaliacao;

    public ObservableCollection<PlenaEstrela> Estrelas { get; } = new();

    /// <summary>Nota dada de 1 a 5 — 0 enquanto ninguém respondeu.</summary>
    public int Nota
    {
        get => _nota;
        set
        {
            // Setting the same value again changes nothing and raises no extra notifications.
            if (!SetProperty(ref _nota, value))
            {
                return;
            }

            // Fills every star up to the chosen value, e.g. a rating of 3 fills stars 1 to 3 and
            // empties 4 and 5; a rating of 0 empties them all.
            foreach (var estrela in Estrelas)
            {
                estrela.Preenchida = estrela.Valor <= value;
            }

            // AvaliacaoAberta depends on Nota, so its change is raised here; the XAML binds it to
            // enable the star buttons.
            OnPropertyChanged(nameof(AvaliacaoAberta));
        }
    }

    /// <summary>Se a avaliação ainda está esperando a resposta do cliente.</summary>
    public bool AvaliacaoAberta => EhAvaliacao && Nota == 0;
}

/// <summary>Uma das cinco estrelas da avaliação do atendimento.</summary>
public class PlenaEstrela : ObservableObject
{
    private bool _preenchida;

    /// <summary>
    /// Keeps its message so a click on a star can reach the rating it belongs to.
    /// </summary>
    public PlenaEstrela(PlenaMensagem mensagem, int valor)
    {
        Mensagem = mensagem;
        Valor = valor;
    }

    public PlenaMensagem Mensagem { get; }

    public int Valor { get; }

    public bool Preenchida
    {
        get => _preenchida;
        set => SetProperty(ref _preenchida, value);
    }

    /// <summary>
    /// Any value outside 1 to 4 shows the top label.
    /// </summary>
    public string Dica => Valor switch
    {
        1 => "1 - Ruim",
        2 => "2 - Regular",
        3 => "3 - Bom",
        4 => "4 - Muito bom",
        _ => "5 - Excelente",
    };
}
