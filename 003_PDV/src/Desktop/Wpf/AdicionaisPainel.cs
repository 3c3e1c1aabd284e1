using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Monta os grupos de adicionais (um por categoria, com as regras de mínimo/máximo de
/// <see cref="GrupoAdicional"/>) dentro de um painel e guarda o que foi marcado.
/// </summary>
public sealed class AdicionaisPainel
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    private readonly List<GrupoAdicional> _grupos;
    private readonly List<(GrupoAdicional Grupo, CheckBox Caixa)> _caixas = new();

    /// <summary>Disparado a cada adicional marcado ou desmarcado.</summary>
    public event Action? Alterado;

    public AdicionaisPainel(Panel host, IEnumerable<AdicionalProduto> adicionais)
    {
        _grupos = GrupoAdicional.Agrupar(adicionais ?? Enumerable.Empty<AdicionalProduto>());
        host.Children.Clear();

        foreach (var grupo in _grupos)
        {
            host.Children.Add(new TextBlock { Text = grupo.Nome, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
            host.Children.Add(new TextBlock { Text = grupo.Regra, FontSize = 11, Opacity = 0.7, Margin = new Thickness(0, 0, 0, 4) });
            foreach (var adicional in grupo.Itens)
            {
                var caixa = new CheckBox
                {
                    Content = adicional.Valor > 0
                        ? $"{adicional.Nome}  + {adicional.Valor.ToString("C2", Br)}"
                        : adicional.Nome,
                    Tag = adicional,
                    Margin = new Thickness(4, 2, 0, 2)
                };
                var g = grupo;
                caixa.Checked += (_, _) => Marcado(g, caixa);
                caixa.Unchecked += (_, _) => AplicarLimite(g);
                _caixas.Add((grupo, caixa));
                host.Children.Add(caixa);
            }
        }
    }

    /// <summary>Sem nenhum adicional para o produto.</summary>
    public bool Vazio => _grupos.Count == 0;

    /// <summary>Soma dos valores dos adicionais marcados.</summary>
    public decimal ValorSelecionado => SelecionadosDetalhe().Sum(a => a.Valor);

    /// <summary>Primeiro grupo ainda abaixo do mínimo; null quando todos os mínimos foram atendidos.</summary>
    public GrupoAdicional? Pendente
    {
        get
        {
            var ids = Selecionados();
            return _grupos.FirstOrDefault(g => g.Escolhidos(ids) < g.Minimo);
        }
    }

    /// <summary>Mensagem do primeiro grupo fora das regras; null quando a escolha vale.</summary>
    public string? Validar() => GrupoAdicional.Validar(_grupos, Selecionados());

    public List<AdicionalProduto> SelecionadosDetalhe()
        => _caixas.Where(c => c.Caixa.IsChecked == true).Select(c => (AdicionalProduto)c.Caixa.Tag).ToList();

    public List<int> Selecionados() => SelecionadosDetalhe().Select(a => a.Id).ToList();

    /// <summary>Foca o primeiro adicional do grupo pendente (ou o primeiro de todos).</summary>
    public void FocarPrimeiro()
    {
        var pendente = Pendente;
        var alvo = _caixas.FirstOrDefault(c => c.Caixa.IsEnabled && (pendente == null || c.Grupo == pendente)).Caixa;
        alvo?.Focus();
    }

    private void Marcado(GrupoAdicional grupo, CheckBox caixa)
    {
        // Escolha única: marcar outro troca a escolha, como num botão de opção.
        if (grupo.EscolhaUnica)
        {
            foreach (var (g, outra) in _caixas)
                if (g == grupo && outra != caixa)
                    outra.IsChecked = false;
        }
        AplicarLimite(grupo);
    }

    /// <summary>No máximo do grupo (maior que 1) as caixas ainda desmarcadas ficam bloqueadas.</summary>
    private void AplicarLimite(GrupoAdicional grupo)
    {
        if (grupo.Maximo > 1)
        {
            var doGrupo = _caixas.Where(c => c.Grupo == grupo).Select(c => c.Caixa).ToList();
            var cheio = doGrupo.Count(c => c.IsChecked == true) >= grupo.Maximo;
            foreach (var c in doGrupo)
                c.IsEnabled = !cheio || c.IsChecked == true;
        }
        Alterado?.Invoke();
    }
}
