using System;

namespace ObnoRo.TA
{
    /// <summary>
    /// The values are bits and may combine, so test them with HasFlag rather than equality.
    /// </summary>
    [Flags]
    public enum ProductKindEnumFlag
    {
        None = 0,
        HasVersionFeature = 1,
        ObsoleteProduct = 2
    }
}
