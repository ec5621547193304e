namespace NorleVex.Models;

public class DurationOption
{
    public int Seconds { get; }

    public DurationOption(int seconds)
    {
        Seconds = seconds;
    }

    /// <summary>
    /// Rebuilt on each read from Seconds, e.g. 5 gives "5 с".
    /// </summary>
    public string Label => $"{Seconds} с";

    public override string ToString() => Label;
}
