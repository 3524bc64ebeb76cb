namespace SlotMachines.Machines
{
    /// <summary>Die neun Walzensymbole; die ersten vier sind die Fruechte.</summary>
    public enum SlotSymbol : byte { Cherry, Lemon, Bell, Bar, Seven, Diamond, Star, Heart, Skull }
}
