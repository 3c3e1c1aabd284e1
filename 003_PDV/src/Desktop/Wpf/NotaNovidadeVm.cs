/*
 * Wraps a changelog note and its items for display in a WPF view. NotaNovidadeVm turns every item
 * into an ItemNovidadeVm once, in the constructor, and keeps them in a private master list.
 * Filtrar copies the matching subset into the observable Itens collection the view binds to, so
 * Itens stays empty until Filtrar is first called. ItemNovidadeVm maps each item type to a label,
 * icon glyph and colours. The note reuses its static label helpers to build the per-type count
 * summary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Uma nota de novidade (versão que mudou). Agrupa seus itens e, havendo filtro,
/// expõe apenas os que casam com o tipo escolhido.
/// </summary>
public class NotaNovidadeVm : ObservableObject
{
    /// <summary>
    /// Master list, filled only in the constructor; Filtrar always rebuilds Itens from it, so
    /// narrowing the filter never loses items needed for a later, wider filter.
    /// </summary>
    private readonly List<ItemNovidadeVm> _todosItens;
    private bool _mostrarLinha = true;

    public ObservableCollection<ItemNovidadeVm> Itens { get; } = new ObservableCollection<ItemNovidadeVm>();

    public NotaNovidadeVm(UpdateNews nota, bool nova)
    {
        Nota = nota;
        Nova = nova;
        // Evaluated once at construction, so later changes to the installed version are not
        // reflected.
        Instalada = NovidadesService.EhVersaoInstalada(nota.Versao);
        _todosItens = nota.Itens.Select(i => new ItemNovidadeVm(i)).ToList();
        // Groups items by type in enum order, using the singular label for a count of one and the
        // plural otherwise. For example, two Melhoria items and one Correcao give "2 melhorias"
        // and "1 correção" joined by "  ·  ". A note with no items gives an empty string.
        ResumoContagem = string.Join("  ·  ", nota.Itens
            .GroupBy(i => i.Tipo)
            .OrderBy(g => g.Key)
            .Select(g => $"{g.Count()} {(g.Count() == 1 ? ItemNovidadeVm.RotuloSingular(g.Key) : ItemNovidadeVm.RotuloPlural(g.Key)).ToLowerInvariant()}"));
    }

    public UpdateNews Nota { get; }
    public bool Nova { get; }
    public bool Instalada { get; }

    public string Titulo => Nota.Titulo;
    public string Resumo => Nota.Resumo ?? "";
    public bool TemResumo => !string.IsNullOrWhiteSpace(Nota.Resumo);
    /// <summary>
    /// A blank version shows "Informativo"; otherwise the version is prefixed, e.g. "2.3" becomes
    /// "v2.3".
    /// </summary>
    public string RotuloVersao => string.IsNullOrWhiteSpace(Nota.Versao) ? "Informativo" : "v" + Nota.Versao;
    public string DataFormatada => NovidadesViewModel.FormatarData(Nota.DataLancamento);
    public string ResumoContagem { get; }

    /// <summary>Cor do marcador: rosa na novidade, verde na instalada, lilás no antigo.</summary>
    public string CorMarcador => Nova ? "#D6187F" : Instalada ? "#2E9E5B" : "#C75BB2";

    public bool MostrarLinha { get => _mostrarLinha; set => SetProperty(ref _mostrarLinha, value); }

    /// <summary>
    /// Repopula <see cref="Itens"/> com apenas os itens do tipo informado
    /// (<c>null</c> exibe todos).
    /// </summary>
    public void Filtrar(TipoChangelog? tipo)
    {
        // Clearing and re-adding the same instances keeps per-item objects stable while the bound
        // collection raises a change for each step.
        Itens.Clear();
        foreach (var item in _todosItens.Where(i => !tipo.HasValue || i.Tipo == tipo.Value))
            Itens.Add(item);
    }
}

/// <summary>Um item do changelog (uma pincelada de trabalho) já com sua aparência.</summary>
public class ItemNovidadeVm
{
    public ItemNovidadeVm(ChangelogItem item) => Item = item;

    public ChangelogItem Item { get; }
    public TipoChangelog Tipo => Item.Tipo;
    public string Descricao => Item.Descricao;
    public string Rotulo => RotuloSingular(Item.Tipo);

    public string Icone => Item.Tipo switch
    {
        TipoChangelog.Novidade => "\uE734",
        TipoChangelog.Melhoria => "\uE74A",
        TipoChangelog.Correcao => "\uE90F",  // Repair — correções
        TipoChangelog.EmBreve => "\uE72E",   // Lock — reservado até chegar
        _ => "\uE946"                        // Info — informativo
    };

    public string CorTexto => Item.Tipo switch
    {
        TipoChangelog.Novidade => "#8B0068",
        TipoChangelog.Melhoria => "#2E7D4F",
        TipoChangelog.Correcao => "#B26A00",
        TipoChangelog.EmBreve => "#1D4ED8",
        _ => "#6A3D9A"
    };

    public string CorFundo => Item.Tipo switch
    {
        TipoChangelog.Novidade => "#FDE7F3",
        TipoChangelog.Melhoria => "#E6F4EA",
        TipoChangelog.Correcao => "#FFF0E0",
        TipoChangelog.EmBreve => "#DBEAFE",
        _ => "#F1E9FB"
    };

    /// <summary>
    /// Any type other than the four listed falls back to the informational label, matching the
    /// default arms of Icone and the colour switches.
    /// </summary>
    public static string RotuloSingular(TipoChangelog tipo) => tipo switch
    {
        TipoChangelog.Novidade => "Novidade",
        TipoChangelog.Melhoria => "Melhoria",
        TipoChangelog.Correcao => "Correção",
        TipoChangelog.EmBreve => "Em breve",
        _ => "Informativo"
    };

    public static string RotuloPlural(TipoChangelog tipo) => tipo switch
    {
        TipoChangelog.Novidade => "Novidades",
        TipoChangelog.Melhoria => "Melhorias",
        TipoChangelog.Correcao => "Correções",
        TipoChangelog.EmBreve => "Próximos lançamentos",
        _ => "Informativos"
    };
}
