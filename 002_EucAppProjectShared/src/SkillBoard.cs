/*
 * Plain data for a ranked board. Scope starts as "ru", Rows starts empty, and MyPlace and MyPoints
 * stay null until they are set.
 */
namespace EucAppProject.Shared;

public sealed class SkillBoard
{
    public string Scope { get; set; } = "ru";

    public string? Place { get; set; }

    public int Total { get; set; }

    public List<SkillBoardRow> Rows { get; set; } = [];

    public int? MyPlace { get; set; }

    public int? MyPoints { get; set; }

    public bool Hidden { get; set; }

    public bool Whole { get; set; }

    public bool NoHome { get; set; }
}
