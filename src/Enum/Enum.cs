namespace ElnoNia.Enum
{
    /// <summary>
    /// Condition byte of a reading.
    /// </summary>
    public enum Condition : byte
    {
        BPAndCBP = 1,
        BPError = 2,
        EmptyBattery = 3,
    }

    public enum AMPM : byte
    {
        o24 = 0,
        o12 = 1,
    }

    public enum PressureUnit : byte
    {
        Mmgh,
        Kpa,
    }

    // The code only casts device bytes to these.
    public enum DataFormat : byte
    {
    }

    public enum ConnectType : byte
    {
    }

    public enum Status : byte
    {
    }

    public enum Decrypt : byte
    {
    }

    public enum arrhythmiaDisplay : byte
    {
    }
}
