namespace SlotMachines
{
    /// <summary>Gespraechigkeit im Log; eine Zeile erscheint, wenn ihre Stufe hoechstens der eingestellten entspricht.</summary>
    public enum SlotLogLevel { Error, Warning, Info, Debug }
}
