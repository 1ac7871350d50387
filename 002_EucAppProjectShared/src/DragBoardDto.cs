using System.Collections.Generic;

namespace EucAppProject.Shared;

// Drag-report board (server → client) for one discipline.
//
//   Path      — breadcrumb to the current board.
//   Children  — child entries of the current board.
//   Rows      — rows of the current board.
public sealed record DragBoardDto(
    string Discipline,
    string Mode,
    List<DragBoardCrumb> Path,
    List<DragBoardChild> Children,
    List<DragBoardRow> Rows,
    int NoRegion);

// ── Admin drag-phone tiering (server → client) ──────────────────────────────

// One recorder phone with its verdict.
public sealed record AdminDragPhoneDto(
    string PhoneModel,
    string Status,
    int Tests,
    int Runs,
    double GpsHz,
    double GpsAccM,
    double GpsDupShare,
    double WheelSpreadPct,
    bool HasAccel,
    bool HasBaro,
    int Verdict);

/// <summary>
/// Admin phone list plus the board-wide switch; OnlyAllowed mirrors the flag set through
/// AdminDragModeUpdate, so true means the board is limited to allowed users, and each Phones entry
/// is one recorder model with its verdict.
/// </summary>
public sealed record AdminDragPhonesDto(
    bool OnlyAllowed,
    List<AdminDragPhoneDto> Phones);

// Request body — set one phone's status.
public sealed record AdminDragPhoneUpdate(string PhoneModel, string Status);

// Request body — switch the board between "Only allowed users" / "All users".
public sealed record AdminDragModeUpdate(bool OnlyAllowed);
