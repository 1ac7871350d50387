using System;
using System.Collections.Generic;

namespace EucAppProject.Shared;

/// <summary>Камень кошелька. Held — ещё у игрока; Gift — получен подарком (Peer — от кого).
/// Ушедший камень: GoneAt, и либо Item (на что потрачен), либо Peer (кому подарен).</summary>
public record WalletStoneDto(
    long Id, int Level, int Points, DateTime FoundAt, bool Held,
    bool Gift = false, string? Peer = null, DateTime? GoneAt = null, string? Item = null);

/// <summary>Строка истории кошелька; Cents со знаком (+ пришло, − ушло).</summary>
public record WalletEntryDto(
    string Kind, long Cents, DateTime At,
    int Level = 0, string? Src = null, string? Item = null, string? Peer = null, string? Note = null);

/// <summary>Кошелёк игрока: всего (мелочь + камни на руках), камни, коллекция, история,
/// переключатели магазина и подарков, прайс.</summary>
public record WalletDto(
    bool Enabled,
    long TotalCents,
    long SmallCents,
    List<WalletStoneDto> Stones,
    List<WalletStoneDto> Collection,
    List<WalletEntryDto> History,
    double CapturePoints,
    decimal CaptureRate,
    int StonePoints,
    Dictionary<string, int> Prices,
    bool Shop,
    bool Gifts,
    int GiftMinAgeDays = WalletSettings.DefGiftMinAgeDays,
    int GiftPerDay = WalletSettings.DefGiftPerDay);
