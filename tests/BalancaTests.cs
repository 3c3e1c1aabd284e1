using PDV.Balanca;
using PDV.Core.Shared.Constants;
using Xunit;

namespace PDV.Tests;

public class BalancaTests
{
    [Fact]
    public void PadraoDaEtiquetaEPortaGravadosNoBalancaIniVoltamNaLeitura()
    {
        // A configuração da balança grava o padrão da etiqueta que a leitura do código de barras
        // da tela de venda usa para escolher o leitor.
        var ini = Directory.GetFiles(ApplicationConstants.GetDataDirectory(), "Balanca.ini").FirstOrDefault();
        var anterior = ini != null ? File.ReadAllText(ini) : null;
        try
        {
            BalancaConfig.PadraoEtiqueta = PadraoEtiquetaBalanca.Plu6Peso;
            BalancaConfig.PortaBalanca = "COM7";
            BalancaConfig.BaudRateBalanca = 4800;
            BalancaConfig.Save();

            BalancaConfig.PadraoEtiqueta = PadraoEtiquetaBalanca.Automatico;
            BalancaConfig.PortaBalanca = "COM1";
            BalancaConfig.BaudRateBalanca = 9600;
            BalancaConfig.Load();

            Assert.Equal(PadraoEtiquetaBalanca.Plu6Peso, BalancaConfig.PadraoEtiqueta);
            Assert.Equal("COM7", BalancaConfig.PortaBalanca);
            Assert.Equal(4800, BalancaConfig.BaudRateBalanca);
        }
        finally
        {
            var caminho = Path.Combine(ApplicationConstants.GetDataDirectory(), "Balanca.ini");
            if (anterior != null) File.WriteAllText(caminho, anterior); else File.Delete(caminho);
        }
    }
}
