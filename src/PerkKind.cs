namespace CyleTia
{
    /// <summary>
    /// What each perk does; InfoText, the drink tips and the terminal aliases switch on it.
    /// </summary>
    internal enum PerkKind
    {
        Juggernog,
        QuickRevive,
        SpeedCola,
        StaminUp,
        ElementalPop,
        MuleKick,
        PhDFlopper,
        WispTea,
    }
}
