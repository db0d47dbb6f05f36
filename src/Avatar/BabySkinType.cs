namespace BabySpec.Avatar
{
    /// <summary>The baby's cosmetic skin; RollWeightedSkin picks 1 to 4.</summary>
    public enum BabySkinType
    {
        None = 0,
        Silly,
        Fancy,
        Evil,
        Pacifier
    }
}
