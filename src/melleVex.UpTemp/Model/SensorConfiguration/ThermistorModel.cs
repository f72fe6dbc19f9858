namespace melleVex.UpTemp.Model.SensorConfiguration
{
    /// <summary>
    /// The parameters that describe a thermistor's resistance over temperature.
    /// </summary>
    public abstract class ThermistorParameters
    {
    }

    /// <summary>
    /// 1/T = A + B ln R + C ln²R + D ln³R + E ln⁴R + F ln⁵R, T in K, R in Ohm. The defaults are those
    /// of a 10 kOhm NTC.
    /// </summary>
    public class StheinhartHartParameters : ThermistorParameters
    {
        public double A { get; set; } = 1.129148e-3;
        public double B { get; set; } = 2.34125e-4;
        public double C { get; set; }
        public double D { get; set; } = 8.76741e-8;
        public double E { get; set; }
        public double F { get; set; }
    }

    /// <summary>
    /// R = R0 exp(Beta (1/T - 1/T0)), T0 in K, R0 in Ohm. The defaults are those of a 10 kOhm NTC.
    /// </summary>
    public class R0PlusBetaParameters : ThermistorParameters
    {
        public double R0 { get; set; } = 10000;
        public double Beta { get; set; } = 3950;
        public double T0 { get; set; } = 298.15;
    }

    /// <summary>
    /// A named thermistor; the built-in ones can't be edited.
    /// </summary>
    public class ThermistorModel
    {
        public string Name { get; set; }
        public ThermistorParameters Parameters { get; set; }
        public bool Editable { get; set; } = true;

        public static ThermistorModel[] BuiltIn { get; } =
        {
            new ThermistorModel { Name = "NTC 10 kΩ, β 3950", Parameters = new R0PlusBetaParameters(), Editable = false },
            new ThermistorModel { Name = "NTC 10 kΩ, β 3380", Parameters = new R0PlusBetaParameters { Beta = 3380 }, Editable = false },
            new ThermistorModel { Name = "NTC 5 kΩ, β 3892", Parameters = new R0PlusBetaParameters { R0 = 5000, Beta = 3892 }, Editable = false },
        };
    }
}
