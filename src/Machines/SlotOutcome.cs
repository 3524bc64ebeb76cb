namespace SlotMachines.Machines
{
    /// <summary>Ergebnisse eines Drehs, in der Reihenfolge der Tabellen in <see cref="OutcomeTable"/>.</summary>
    public enum SlotOutcome : byte
    {
        Blank, SmallWin, Win, BigWin, Jackpot, Heal, BuffStamina, BuffSpeed, BuffLowGravity, BuffBonusStamina,
        Curse, BigCurse, Poison, Drowsy, Blind, Chaos, Skeleton, Death
    }
}
