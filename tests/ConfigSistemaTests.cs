/*
 * Round-trips the configuration screen's fields through AppSettingsManager and checks that the
 * components that read them see the new values. An empty settings file yields the Sitef default.
 * The saved TEF token and client key make SuperTefService report availability. Drawer type 2, read
 * back from the decrypted JSON as an IConfiguration, reaches CashDrawer, which rejects it with a
 * message naming the type.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.External.Integrations.Tef;
using PDV.Core.Infrastructure.Printing;
using PDV.Desktop.Wpf;
using Xunit;

namespace PDV.Tests;

public class ConfigSistemaTests
{
    [Fact]
    public void CamposDaTelaDeConfiguracoesChegamAQuemOsLe()
    {
        using var settings = new AppSettingsDeTeste("{}");

        // O que ConfigSistemaViewModel faz ao carregar e ao salvar.
        var json = AppSettingsManager.Carregar();
        var config = ConfigSistema.Ler(json);
        Assert.Equal("Sitef", config.TefProvider);
        config.SuperTefToken = "token-tef";
        config.SuperTefClienteChave = "loja-1";
        config.GavetaTipoComando = 2;
        config.Gravar(json);
        AppSettingsManager.Salvar(json);

        Assert.True(new SuperTefService().VerificarDisponibilidade());
        using var conteudo = new MemoryStream(Encoding.UTF8.GetBytes(AppSettingsManager.GetDecryptedJsonContent()));
        var lida = new ConfigurationBuilder().AddJsonStream(conteudo).Build();
        var erro = Assert.Throws<InvalidOperationException>(() => CashDrawer.OpenManualFromConfiguration(lida));
        Assert.Contains("Tipo de gaveta 2", erro.Message);
    }
}
