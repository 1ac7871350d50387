namespace EucAppProject.Mobile.Services;

/// <summary>Датчики движения телефона для оценки навыка: посекундные сводки.</summary>
public interface IRideMotion
{
    bool Start();
    void Stop();
    IReadOnlyList<ImuSecond> Drain();
}
