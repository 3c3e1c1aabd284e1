/*
 * Keeps the settings JSON encrypted on disk while callers only handle plain JSON.
 * AppSettingsCrypto derives an AES-256 key with PBKDF2 (SHA-256, 100000 iterations) from fixed
 * password and salt constants. It writes "AES1" followed by Base64 of a random IV plus ciphertext.
 * AppSettingsManager decrypts only when that prefix is present, so a plain-text file still loads,
 * and Salvar always writes the encrypted form, so the first save converts such a file. Edits go
 * through a JObject and persist only after Salvar. CriarSeNaoExistir and MigrarUrlsLegadas create
 * the file or fill in the API environment at startup.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PDV.Core.Shared.Constants;

namespace PDV.Core.Infrastructure.Configuration;

/// <summary>
/// Criptografia AES-256-CBC do appsettings.json em disco.
/// O plaintext fora do arquivo continua no formato JSON normal.
/// </summary>
public static class AppSettingsCrypto
{
    private static readonly string SenhaAes = "<APPSETTINGS_AES_PASSWORD>";
    private static readonly string SaltoAes = "<APPSETTINGS_AES_SALT>";
    /// <summary>
    /// Prefix that marks encrypted content; EstaCriptografado and Descriptografar test for it with
    /// an ordinal, case-sensitive comparison.
    /// </summary>
    private const string MAGIC_HEADER = "AES1";
    /// <summary>
    /// The AES block size; the IV stored at the start of the payload has exactly this many bytes.
    /// </summary>
    private const int IV_LENGTH = 16;
    private const int KEY_LENGTH = 32;
    private const int SALT_LENGTH = 16;
    private const int ITERATIONS = 100000;

    /// <summary>
    /// Criptografa texto claro e retorna string no formato: AES1 + Base64(IV + ciphertext)
    /// </summary>
    public static string Criptografar(string textoClaro)
    {
        // Empty plaintext becomes just the prefix, since Base64 of zero bytes is empty;
        // Descriptografar turns that back into an empty string.
        if (string.IsNullOrEmpty(textoClaro))
            return MAGIC_HEADER + Convert.ToBase64String(Array.Empty<byte>());

        // The salt is the same on every call, so the key is the same each time; only the IV
        // differs between encryptions.
        byte[] salt = ObterSaltBytes();
        byte[] key = DerivarChave(SenhaAes, salt);

        using var aes = Aes.Create();
        aes.KeySize = 256;
        aes.Key = key;
        // A new random IV is generated per call, so encrypting the same JSON twice gives different
        // output.
        aes.GenerateIV();

        using var ms = new MemoryStream();
        // The IV is written to the stream before the ciphertext, which is the layout
        // Descriptografar splits apart.
        ms.Write(aes.IV, 0, aes.IV.Length);

        // Disposing the CryptoStream at the end of this block flushes the final padded block into
        // ms, so ms.ToArray must come after the block.
        using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
        {
            byte[] plainBytes = Encoding.UTF8.GetBytes(textoClaro);
            cs.Write(plainBytes, 0, plainBytes.Length);
        }

        byte[] cipherBytes = ms.ToArray();
        return MAGIC_HEADER + Convert.ToBase64String(cipherBytes);
    }

    /// <summary>
    /// Descriptografa texto no formato AES1... retornado por Criptografar().
    /// Retorna null se não estiver criptografado ou se o conteúdo Base64 for inválido.
    /// </summary>
    public static string? Descriptografar(string? textoCriptografado)
    {
        if (string.IsNullOrEmpty(textoCriptografado))
            return null;

        // Text without the prefix is treated as not encrypted and returns null, not an exception.
        if (!textoCriptografado.StartsWith(MAGIC_HEADER, StringComparison.Ordinal))
            return null;

        string base64 = textoCriptografado.Substring(MAGIC_HEADER.Length);

        // The prefix with nothing after it is the empty-plaintext case produced by Criptografar.
        if (string.IsNullOrEmpty(base64))
            return string.Empty;

        byte[] cipherBytes;
        try
        {
            cipherBytes = Convert.FromBase64String(base64);
        }
        catch
        {
            // Invalid Base64 returns null, which GetDecryptedJsonContent turns into an
            // InvalidOperationException.
            return null;
        }

        // A payload shorter than the IV cannot be valid. Errors raised by the decryptor itself
        // further down are not caught in this method.
        if (cipherBytes.Length < IV_LENGTH)
            return null;

        byte[] salt = ObterSaltBytes();
        byte[] key = DerivarChave(SenhaAes, salt);

        // The first 16 bytes are the IV and the rest is ciphertext, as written by Criptografar.
        byte[] iv = new byte[IV_LENGTH];
        Array.Copy(cipherBytes, 0, iv, 0, IV_LENGTH);

        int dataLength = cipherBytes.Length - IV_LENGTH;
        byte[] cipherData = new byte[dataLength];
        Array.Copy(cipherBytes, IV_LENGTH, cipherData, 0, dataLength);

        using var aes = Aes.Create();
        aes.KeySize = 256;
        aes.Key = key;
        aes.IV = iv;

        using var ms = new MemoryStream(cipherData);
        using var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
        using var sr = new StreamReader(cs, Encoding.UTF8);
        return sr.ReadToEnd();
    }

    /// <summary>
    /// Indica se o conteúdo parece estar criptografado (prefixo AES1).
    /// </summary>
    public static bool EstaCriptografado(string? conteudo)
        => !string.IsNullOrEmpty(conteudo) &&
           conteudo.StartsWith(MAGIC_HEADER, StringComparison.Ordinal);

    /// <summary>
    /// Produces 32 bytes for AES-256. With 100000 iterations this is run on every encrypt and
    /// decrypt call.
    /// </summary>
    private static byte[] DerivarChave(string senha, byte[] salt)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(senha), salt, ITERATIONS, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(KEY_LENGTH);
    }

    /// <summary>
    /// Uses the Base64-decoded salt when it decodes to at least 8 bytes; otherwise, including when
    /// decoding throws, it falls back to the UTF-8 bytes of the constant.
    /// </summary>
    private static byte[] ObterSaltBytes()
    {
        try
        {
            byte[] decoded = Convert.FromBase64String(SaltoAes);
            if (decoded.Length >= 8)
                return decoded;
        }
        catch { }

        return Encoding.UTF8.GetBytes(SaltoAes);
    }
}

/// <summary>
/// Gerencia leitura e escrita do appsettings.json.
/// Suporta tanto arquivo em texto puro quanto criptografado (formato AES1).
/// Criptografia é 100% transparente para o resto do sistema: sempre retorna JSON em texto puro ao chamador.
/// </summary>
public static class AppSettingsManager
{
    /// <summary>
    /// Resolved on each access from the data directory, so it follows any change to where
    /// ApplicationConstants places data.
    /// </summary>
    private static string CaminhoPadrao => Path.Combine(
        PDV.Core.Shared.Constants.ApplicationConstants.GetDataDirectory(),
        "appsettings.json");

    /// <summary>
    /// Retorna o conteúdo DESCRIPTOGRAFADO do arquivo JSON (ou o conteúdo original se não estiver criptografado).
    /// </summary>
    public static string GetDecryptedJsonContent(string? caminho = null)
    {
        string filePath = caminho ?? CaminhoPadrao;

        // A missing file is an error here; callers that allow a fresh install must call
        // CriarSeNaoExistir first.
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"Arquivo de configuração não encontrado: {filePath}");

        string rawContent = File.ReadAllText(filePath);

        if (AppSettingsCrypto.EstaCriptografado(rawContent))
        {
            string? decrypted = AppSettingsCrypto.Descriptografar(rawContent);
            // Prefixed content that cannot be decoded fails loudly instead of returning the
            // encrypted text as if it were JSON.
            if (decrypted == null)
                throw new InvalidOperationException(
                    "Falha ao descriptografar appsettings.json. Verifique senha e salto em AppSettingsCrypto.");
            return decrypted;
        }

        // Unprefixed content is returned unchanged, so a plain JSON file still works.
        return rawContent;
    }

    /// <summary>
    /// Carrega appsettings.json retornando JObject com conteúdo DESCRIPTOGRAFADO (texto puro).
    /// </summary>
    public static JObject Carregar(string? caminho = null)
    {
        string json = GetDecryptedJsonContent(caminho);
        // Invalid JSON surfaces as a parsing exception from JObject.Parse.
        return JObject.Parse(json);
    }

    /// <summary>
    /// Salva o JObject no appsettings.json já CRIPTOGRAFADO no formato AES1.
    /// </summary>
    public static void Salvar(JObject config, string? caminho = null)
    {
        string filePath = caminho ?? CaminhoPadrao;

        // Serializes indented JSON, encrypts it, and overwrites the whole file in one write.
        string plainJson = config.ToString(Formatting.Indented);
        string encrypted = AppSettingsCrypto.Criptografar(plainJson);
        File.WriteAllText(filePath, encrypted);
    }

    /// <summary>
    /// Lê um valor específico de uma seção (sempre descriptografa internamente).
    /// </summary>
    public static T? ObterValor<T>(JObject config, string secao, string chave, T? padrao = default)
    {
        try
        {
            // A missing section or key returns padrao. Any conversion error also returns padrao,
            // e.g. a value of "abc" read as int.
            var token = config[secao]?[chave];
            return token != null ? token.ToObject<T>() : padrao;
        }
        catch
        {
            return padrao;
        }
    }

    /// <summary>
    /// Grava um valor em uma seção do config. Chamador deve usar Salvar() depois para persistir.
    /// </summary>
    public static void DefinirValor(JObject config, string secao, string chave, object valor)
    {
        // Creates the section on demand; nothing is written to disk until Salvar.
        if (config[secao] == null)
            config[secao] = new JObject();

        // Bools and ints are stored as native JSON values. Decimal, double and float are stored as
        // invariant-culture strings, e.g. 3.5m becomes "3.5" even under a culture with a decimal
        // comma. Anything else is stored via ToString, and null becomes "".
        if (valor is bool boolVal)
            config[secao]![chave] = boolVal;
        else if (valor is int intVal)
            config[secao]![chave] = intVal;
        else if (valor is decimal or double or float)
            config[secao]![chave] = ((IFormattable)valor).ToString(null, CultureInfo.InvariantCulture);
        else
            config[secao]![chave] = valor?.ToString() ?? "";
    }

    /// <summary>
    /// Cria appsettings.json com valores padrão se não existir (nova instalação).
    /// </summary>
    public static void CriarSeNaoExistir(string? caminho = null)
    {
        string filePath = caminho ?? CaminhoPadrao;
        // An existing file is never overwritten, so user settings survive restarts.
        if (File.Exists(filePath))
            return;

        var padrao = CriarConfiguracaoPadrao();
        // The default file is written already encrypted.
        Salvar(padrao, filePath);
        Logger.Info($"appsettings.json criado com valores padrão em: {filePath}", nameof(AppSettingsManager) + "." + nameof(CriarSeNaoExistir));
    }

    /// <summary>
    /// Substitui URLs legadas quando o usuário ainda não escolheu um preset de ambiente.
    /// </summary>
    public static void MigrarUrlsLegadas(string? caminho = null)
    {
        string filePath = caminho ?? CaminhoPadrao;
        // Does nothing when the file does not exist.
        if (!File.Exists(filePath)) return;

        try
        {
            // Loads through the decrypting path, so both plain and encrypted files can be
            // migrated.
            var config = Carregar(filePath);
            var ambiente = ObterValor<string>(config, "API", "Ambiente", "");
            var urlAtual = ObterValor<string>(config, "API", "BaseUrl", "");

            // Já escolheu Local, Produção ou Personalizado — não migrar de novo
            if (!string.IsNullOrWhiteSpace(ambiente))
                return;

            // Example: a legacy BaseUrl containing the local host becomes Local and is then
            // replaced by the fixed Local URL. An unknown URL becomes Personalizado and keeps its
            // trimmed value. A blank URL becomes Producao.
            var ambienteInferido = ApiEnvironmentSettings.InferirAmbienteId(urlAtual);
            if (string.IsNullOrWhiteSpace(urlAtual) && ambienteInferido != ApiEnvironmentSettings.Personalizado)
                ambienteInferido = ApiEnvironmentSettings.Producao;

            ApiEnvironmentSettings.AplicarAmbienteNoConfig(config, ambienteInferido, urlAtual);
            // Saving also re-encrypts a file that was plain text before.
            Salvar(config, filePath);
            Logger.Info($"API:Ambiente definido como '{ambienteInferido}' (BaseUrl={ApiEnvironmentSettings.ObterBaseUrlEfetiva(config)})",
                nameof(AppSettingsManager) + "." + nameof(MigrarUrlsLegadas));
        }
        catch (Exception ex)
        {
            // Any failure, including a decrypt or parse error, is logged as a warning and leaves
            // the file as it was unless Salvar already ran.
            Logger.Warning($"Não foi possível migrar URLs legadas: {ex.Message}",
                nameof(AppSettingsManager) + "." + nameof(MigrarUrlsLegadas));
        }
    }

    /// <summary>
    /// Defaults for a new installation. API:Ambiente is already set here, so MigrarUrlsLegadas
    /// leaves a freshly created file alone.
    /// </summary>
    private static JObject CriarConfiguracaoPadrao()
    {
        return JObject.Parse("""
        {
          "CertificateSettings": {
            "Path": "",
            "Password": ""
          },
          "API": {
            "Ambiente": "Producao",
            "BaseUrl": "https://producao.pdv-cloud.example",
            "Token": "<API_SYNC_TOKEN>",
            "CodigoOperador": "10"
          },
          "Sistema": {
            "Versao": 2,
            "Descricao": "1 = Sistema Original, 2 = Sistema Novo"
          },
          "Fiscal": {
            "AmbienteProducao": true,
            "AutorizarAutomaticamente": true,
            "ReenviarAutomaticamente": true,
            "TimeoutEmissao": 60,
            "NomeImpressora": "PDF",
            "ModoImpressaoCupomNaoFiscal": "EscPos",
            "InfRespTec": {
              "CNPJ": "",
              "XContato": "",
              "Email": "",
              "Fone": ""
            }
          },
          "Balanca": {
            "PortaPadrao": "COM1",
            "BaudRatePadrao": 9600,
            "TimeoutLeitura": 3000,
            "RetryCount": 3
          },
          "Gaveta": {
            "Habilitada": true,
            "Via": "Impressora",
            "TipoComando": 4,
            "PortaPadrao": "COM1",
            "BaudRate": 9600
          },
          "DavTermico": {
            "PerfilLayout": 1
          },
          "Tef": {
            "Habilitado": true,
            "Provider": "SuperTef",
            "TimeoutTransacao": 120,
            "SuperTef": {
              "BaseUrl": "https://api.supertef.com.br/api",
              "Token": "",
              "ClienteChave": "",
              "PosId": 0
            },
            "Sitef": {
              "Tef_Ip": "127.0.0.1",
              "Tef_Empresa": "00000000",
              "Tef_EmpresaCnpj": "00000000000000",
              "Tef_Terminal": "RD000001",
              "Tef_SoftwareHouseCnpj": "",
              "Tef_PinPadMensagem": "    PDV Sistema   ",
              "Tef_PinPadVerificar": false
            }
          },
          "Ifood": {
            "Habilitado": true,
            "BaseUrl": "https://merchant-api.ifood.com.br",
            "ClientId": "",
            "ClientSecret": "",
            "MerchantUuid": "",
            "UserCode": "",
            "AuthorizationCode": "",
            "AuthorizationCodeVerifier": "",
            "VerificationUrlComplete": "",
            "AccessToken": "",
            "RefreshToken": "",
            "WebhookSecret": "",
            "WebhookUrl": "",
            "AccessTokenExpiresAtUtc": ""
          },
          "Logging": {
            "Directory": "",
            "Level": "Information",
            "MaxFileSizeMB": 10,
            "RetainDays": 30
          },
          "SenhaTecnica": {
            "Hash": ""
          },
          "Tema": {
            "CorFundoLogin": "",
            "CorFundoPainelLogin": "",
            "CorFundoPdv": "",
            "CorBarraTopoPdv": "",
            "CorFundoPainelCupomPdv": "",
            "CorFundoTotalVendaPdv": "",
            "CorFundoBarraBotoesPdv": "",
            "CorFonteValorTotalVendaPdv": "",
            "CorFonteLabelTotalVendaPdv": ""
          }
        }
        """);
    }
}
