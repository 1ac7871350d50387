using System;
using System.Collections.Generic;

namespace EucAppProject.Shared;

// ============================================================
// Ниже DTO системы ЭКОНОМИКИ (кошелёк, магазин штампов)
// ============================================================

/// <summary>Результат оплаты из игрового кошелька.</summary>
public record WalletPayResponse(string Status, string Text, long TotalCents);

/// <summary>Подарок кошелька другу (камень по id).</summary>
public record WalletGiftRequest(long StoneId, Guid To);

// ============================================================
// Покупка своего цвета земли за монеты, со сроком между сменами.
// Цвет тут — hex.
// ============================================================

/// <summary>Состояние покупки цвета — кнопка/окно на клиенте.</summary>
public record LookColorDto(
    bool Enabled,          // магазин включён стафом
    string Current,        // текущий hex земли
    bool HasLand,          // есть чем красить
    List<string> Near,     // ближние цвета
    DateTime? NextChange,  // когда можно сменить еще раз
    LookRequestDto? Pending,     // ждёт проверки
    LookRequestDto? LastDecided, // последнее решение
    int PricePalette,      // цена цвета из палитры
    int PriceCustom,       // цена своего цвета
    int ChangeDays,        // раз в сколько дней можно менять
    double NearKm,         // радиус «ближних» земель, км
    string? ClanTag = null, // тег клана игрока (null = без клана)
    bool PayLater = false); // оплата позже

/// <summary>Строка истории запросов цвета.</summary>
public record LookRequestDto(
    long Id, string Kind, string Color, string Pixels,
    string Status, string Reason, DateTime CreatedAt, DateTime? DecidedAt,
    bool? Charged = null,   // монеты списаны
    int PriceCoins = 0);    // сколько списано в момент запроса

/// <summary>Запрос на покраску в цвет.</summary>
public record LookColorRequest(
    string Hex, List<long> Stones,
    int? Price = null,  // цена, какой игрок её видел
    bool Exact = false); // строго этого цвета
