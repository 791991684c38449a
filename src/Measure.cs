/// <summary>
/// Holds a minimum and a maximum with a unit, and derives a percentage and display text from them.
/// SetMinimum requires a value below the maximum, while SetMaximum allows a value equal to the
/// minimum. The constructor sets the minimum to -1 against a maximum of 0, so SetMaximum first
/// accepts any value of -1 or more.
/// </summary>
public sealed class Measure
{
    private string unit;    
    private double maximum;    
    private double minimum;
    internal double ExplicitPercentage;

    public Measure()
    {
        this.SetMinimum(-1);
    }

    public string GetUnit()
    {
        if (string.IsNullOrEmpty(this.unit))
        {
            return "Operations/s";
        }

        return this.unit;
    }

    public void SetUnit(string value)
    {
        this.unit = value;
    }

    public double GetMaximum()
    {
        return this.maximum;
    }

    public void SetMaximum(double value)
    {
        if (value < this.GetMinimum())
        {
            throw new System.ArgumentException(@"Maximum must be larger than Value.");
        }

        this.maximum = value;
    }

    public double GetMinimum()
    {
        return this.minimum;
    }

    public void SetMinimum(double value)
    {
        if (value >= this.GetMaximum())
        {
            throw new System.ArgumentException(@"Value must be smaller than Maximum.");
        }

        this.minimum = value;
    }

    internal double GetPercentage()
    {
        // A positive ExplicitPercentage overrides the computed ratio.
        if (this.ExplicitPercentage > 0)
        {
            return this.ExplicitPercentage;
        }

        if ((this.minimum > 0) && (this.maximum > 0))
        {
            // With minimum 25 and maximum 200 this gives 12.5. If either value is zero or below,
            // the method returns 0.
            return 100 * this.minimum / this.maximum;
        }

        return 0;
    }

    internal static string FormatValue(double value, string unit)
    {
        if (unit == 
            "Operations/s")
        {
            return string.Format("{0} Op/s", value.ToString("F2"));
        }

        if (unit == 
            "Lines/s")
        {
            return string.Format("{0} L/s", value.ToString("F2"));
        }

        if (unit == 
            "Subtitles/s")
        {
            return string.Format("{0} S/s", value.ToString("F2"));
        }

        // Units without a short form keep their full name, so 3.14159 with "Frames" gives "3.14
        // Frames/s".
        return string.Format("{0} {1}/s", value.ToString("F2"), unit);
    }
}
