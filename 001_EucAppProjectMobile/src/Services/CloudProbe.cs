namespace EucAppProject.Mobile.Services
{
    /// <summary>Есть ли поездка в облаке: Unknown — не узнали (нет сети, не наша, нет входа).</summary>
    public enum CloudProbe { Unknown, Absent, Exists }

    /// <summary>Что делать при переносе поездки в облако.</summary>
    public enum CloudMoveStep { Upload, AskReplace, AlreadyThere, CannotCheck }
}
