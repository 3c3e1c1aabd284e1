/*
 * Builds the state of the news window from a list of notes and a set of ids already read. Each
 * note is wrapped in a NotaNovidadeVm and marked new when its id is not in that set. The wrapped
 * notes are kept in a private list, and the bound Notas collection is rebuilt from that list
 * whenever the type filter changes. The five Filtro flags share one nullable field, and setting
 * any of them to true goes through DefinirFiltro.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Estado da janela de novidades: as notas (novas marcadas) e o filtro por tipo de item.
/// </summary>
public class NovidadesViewModel : ObservableObject
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Full list built once in the constructor; Notas only ever holds a filtered view of it, in the
    /// same order.
    /// </summary>
    private readonly List<NotaNovidadeVm> _notas;
    /// <summary>
    /// Null means every type is shown.
    /// </summary>
    private TipoChangelog? _filtro;

    public NovidadesViewModel(List<UpdateNews> notas, HashSet<string> lidas)
    {
        // Ids A, B and C with lidas holding only B give A and C marked new.
        _notas = notas.Select(n => new NotaNovidadeVm(n, !lidas.Contains(n.Id))).ToList();
        // Counted before any filter is applied and never recounted, so QtdNovas and Subtitulo stay
        // fixed while the filter changes.
        QtdNovas = _notas.Count(n => n.Nova);
        // Starts with a null filter, so Notas gets every note.
        AplicarFiltro();
    }

    public ObservableCollection<NotaNovidadeVm> Notas { get; } = new();
    public int QtdNovas { get; }
    public bool SemNotas => Notas.Count == 0;

    public string Subtitulo => QtdNovas switch
    {
        0 => "Você já viu todas as novidades.",
        1 => "1 atualização nova desde a última visita.",
        _ => $"{QtdNovas} atualizações novas desde a última visita."
    };

    /// <summary>
    /// Assigning false does nothing; only assigning true selects a type, so deselecting one option
    /// cannot clear the filter by itself.
    /// </summary>
    public bool FiltroTodos { get => _filtro == null; set { if (value) DefinirFiltro(null); } }
    public bool FiltroNovidades { get => _filtro == TipoChangelog.Novidade; set { if (value) DefinirFiltro(TipoChangelog.Novidade); } }
    public bool FiltroMelhorias { get => _filtro == TipoChangelog.Melhoria; set { if (value) DefinirFiltro(TipoChangelog.Melhoria); } }
    public bool FiltroCorrecoes { get => _filtro == TipoChangelog.Correcao; set { if (value) DefinirFiltro(TipoChangelog.Correcao); } }
    public bool FiltroEmBreve { get => _filtro == TipoChangelog.EmBreve; set { if (value) DefinirFiltro(TipoChangelog.EmBreve); } }

    /// <summary>"12 de março de 2026"; data não informada fica em branco.</summary>
    public static string FormatarData(DateTime data) =>
        data == default ? string.Empty : data.ToString("d 'de' MMMM 'de' yyyy", Br);

    private void DefinirFiltro(TipoChangelog? tipo)
    {
        // Choosing the current filter again neither raises notices nor rebuilds the list.
        if (_filtro == tipo) return;
        _filtro = tipo;
        // All five are raised because changing one selection also changes what the other getters
        // return.
        OnPropertyChanged(nameof(FiltroTodos));
        OnPropertyChanged(nameof(FiltroNovidades));
        OnPropertyChanged(nameof(FiltroMelhorias));
        OnPropertyChanged(nameof(FiltroCorrecoes));
        OnPropertyChanged(nameof(FiltroEmBreve));
        AplicarFiltro();
    }

    /// <summary>Com filtro, somem as notas sem item do tipo; a linha do tempo para na última.</summary>
    private void AplicarFiltro()
    {
        Notas.Clear();
        foreach (var nota in _notas)
        {
            nota.Filtrar(_filtro);
            // With no filter, a note stays even when it has no items.
            if (_filtro == null || nota.Itens.Count > 0)
                Notas.Add(nota);
        }
        // Every visible note but the last draws the line, so three visible notes give true, true,
        // false; this is recomputed after each filter.
        for (var i = 0; i < Notas.Count; i++)
            Notas[i].MostrarLinha = i < Notas.Count - 1;
        // Notas may have gained or lost notes, so SemNotas is notified here.
        OnPropertyChanged(nameof(SemNotas));
    }
}
