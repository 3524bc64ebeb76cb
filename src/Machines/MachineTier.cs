namespace SlotMachines.Machines
{
    /// <summary>Stufen der Maschinen, von der Rostkiste bis zur Diamant-Maschine.</summary>
    public enum MachineTier : byte { Rusty, Bronze, Silver, Gold, Diamond }
}
