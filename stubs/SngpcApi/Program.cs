// Substituto da API REST do SNGPC da Anvisa (sistema de controle de medicamentos controlados),
// que não se alcança daqui. Serve em 127.0.0.1 as três operações que SNGPC.Lib.SNGPCWS chama:
//   POST v1/Authentication/GetToken                              token para e-mail e senha conhecidos
//   POST v1/FileXml/EnviaArquivoXml                              guarda o XML e responde o hash dele
//   GET  v1/FileXml/ConsultaDadosArquivoXml/{email}/{cnpj}/{hash}  situação do arquivo
// Um arquivo é "Validado" quando o XML é bem formado e traz o seu período (dataInicio e dataFim
// da movimentação, ou a data do inventário), e "Erro" nos outros casos. Uma movimentação que não
// começa no dia seguinte ao último período validado do mesmo CNPJ é recusada no envio, com a data
// fim desse período. Uso: SngpcApi <porta> [email senha]... (sem credenciais, aceita
// farmacia@exemplo.com.br / sngpc123).
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace SngpcApi;

public static class Program
{
    public static void Main(string[] args)
    {
        var usuarios = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 1; i + 1 < args.Length; i += 2) usuarios[args[i]] = args[i + 1];
        if (usuarios.Count == 0) usuarios["farmacia@exemplo.com.br"] = "sngpc123";
        using var servidor = new ServidorSngpc(int.Parse(args[0], CultureInfo.InvariantCulture), usuarios);
        Console.WriteLine($"API SNGPC substituta em {servidor.Endereco} (Ctrl+C encerra).");
        Thread.Sleep(Timeout.Infinite);
    }
}

public sealed class ServidorSngpc : IDisposable
{
    private sealed record Arquivo(string Cnpj, string Situacao, string Mensagem, DateTime? DataFim);

    // Acentos sem escape, para a resposta ficar legível no log do PDV.
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly HttpListener _ouvinte = new();
    private readonly IReadOnlyDictionary<string, string> _usuarios;
    private readonly ConcurrentDictionary<string, string> _tokens = new();
    /// <summary>
    /// Received files and validated periods are kept only in memory and are lost when this stub
    /// stops, whereas the Anvisa service keeps every file it has received.
    /// </summary>
    private readonly Dictionary<string, Arquivo> _arquivos = new();
    private readonly Dictionary<string, DateTime> _ultimoFimValidado = new();

    public string Endereco { get; }

    public ServidorSngpc(int porta, IReadOnlyDictionary<string, string> usuarios)
    {
        _usuarios = usuarios;
        Endereco = $"http://127.0.0.1:{porta}/";
        _ouvinte.Prefixes.Add(Endereco);
        _ouvinte.Start();
        _ = Task.Run(AtenderAsync);
    }

    public void Dispose() => _ouvinte.Close();

    private async Task AtenderAsync()
    {
        while (_ouvinte.IsListening)
        {
            HttpListenerContext contexto;
            try { contexto = await _ouvinte.GetContextAsync(); }
            catch (Exception) when (!_ouvinte.IsListening) { return; }
            var (status, resposta) = Responder(contexto.Request);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(resposta, Json);
            contexto.Response.StatusCode = status;
            contexto.Response.ContentType = "application/json; charset=utf-8";
            contexto.Response.OutputStream.Write(bytes);
            contexto.Response.Close();
        }
    }

    private (int, Dictionary<string, string>) Responder(HttpListenerRequest requisicao)
    {
        var partes = requisicao.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        var rota = requisicao.HttpMethod + " " + string.Join('/', partes.Take(3));
        var corpo = new StreamReader(requisicao.InputStream, Encoding.UTF8).ReadToEnd();
        if (rota == "POST v1/Authentication/GetToken") return EmitirToken(corpo);
        var token = requisicao.Headers["Authorization"]?.Replace("Bearer ", "");
        if (token == null || !_tokens.ContainsKey(token)) return (401, Mensagem("Token ausente ou inválido."));
        if (rota == "POST v1/FileXml/EnviaArquivoXml") return ReceberArquivo(corpo);
        if (rota == "GET v1/FileXml/ConsultaDadosArquivoXml" && partes.Length == 6) return Consultar(partes[4], partes[5]);
        return (404, Mensagem("Recurso não encontrado."));
    }

    private (int, Dictionary<string, string>) EmitirToken(string corpo)
    {
        string? email, senha;
        try
        {
            var json = JsonDocument.Parse(corpo).RootElement;
            email = json.GetProperty("email").GetString();
            senha = json.GetProperty("senha").GetString();
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return (400, Mensagem("Informe email e senha."));
        }
        if (email == null || !_usuarios.TryGetValue(email, out var senhaCadastrada) || senhaCadastrada != senha)
            return (401, Mensagem("E-mail ou senha inválidos."));
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _tokens[token] = email;
        return (200, new() { ["token"] = token });
    }

    private (int, Dictionary<string, string>) ReceberArquivo(string xml)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(xml)));
        string cnpj = "", situacao = "Erro", mensagem;
        DateTime? fim = null;
        lock (_arquivos)
        {
            try
            {
                var documento = XDocument.Parse(xml);
                string? Valor(string nome) => documento.Descendants().FirstOrDefault(e => e.Name.LocalName == nome)?.Value;
                cnpj = Digitos(Valor("cnpjEmissor"));
                var raiz = documento.Root!.Name.LocalName;
                if (raiz == "mensagemSNGPC")
                {
                    var inicio = Data(Valor("dataInicio"));
                    fim = Data(Valor("dataFim"));
                    if (inicio == null || fim == null || fim < inicio)
                    {
                        mensagem = "Período da movimentação não informado.";
                        fim = null;
                    }
                    else if (_ultimoFimValidado.TryGetValue(cnpj, out var ultimoFim) && inicio != ultimoFim.AddDays(1))
                    {
                        var recusa = Mensagem($"O período deve começar em {ultimoFim.AddDays(1):dd/MM/yyyy}, dia seguinte ao último arquivo validado.");
                        recusa["dataFimUltimaMovimentacaoValidada"] = ultimoFim.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        return (409, recusa);
                    }
                    else
                    {
                        (situacao, mensagem) = ("Validado", "Movimentação validada.");
                        _ultimoFimValidado[cnpj] = fim.Value;
                    }
                }
                else if (raiz == "mensagemSNGPCInventario" && Data(Valor("data")) != null)
                    (situacao, mensagem) = ("Validado", "Inventário validado.");
                else
                    mensagem = "Mensagem sem período informado: " + raiz;
            }
            catch (XmlException ex)
            {
                mensagem = "XML mal formado: " + ex.Message;
            }
            _arquivos[hash] = new Arquivo(cnpj, situacao, mensagem, fim);
        }
        var resposta = Mensagem("Arquivo recebido para processamento.");
        resposta["hashIdentificacao"] = hash;
        return (200, resposta);
    }

    private (int, Dictionary<string, string>) Consultar(string cnpj, string hash)
    {
        Arquivo? arquivo;
        lock (_arquivos) _arquivos.TryGetValue(hash, out arquivo);
        if (arquivo == null || arquivo.Cnpj != Digitos(cnpj)) return (404, Mensagem("Arquivo não encontrado para este CNPJ."));
        var resposta = Mensagem(arquivo.Mensagem);
        resposta["hashIdentificacao"] = hash;
        resposta["situacao"] = arquivo.Situacao;
        if (arquivo.DataFim is DateTime dataFim)
            resposta["dataFimUltimaMovimentacaoValidada"] = dataFim.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return (200, resposta);
    }

    private static Dictionary<string, string> Mensagem(string texto) => new() { ["mensagem"] = texto };

    private static string Digitos(string? texto) => new((texto ?? "").Where(char.IsAsciiDigit).ToArray());

    private static DateTime? Data(string? texto)
        => DateTime.TryParseExact(texto, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var data) ? data : null;
}
