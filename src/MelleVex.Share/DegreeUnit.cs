namespace MelleVex.Share
{
    /// <summary>
    /// Temperature units; Celsius, the first, is the default. The order is the order of the unit
    /// choice in the options.
    /// </summary>
    public enum DegreeUnit
    {
        Celsius,
        Fahrenheit,
        Kelvin
    }
}
