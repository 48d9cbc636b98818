namespace ZenviVo.Models;

public enum ClientMode
{
    Auto,
    Samp,
    OpenMp
}

public enum GtaVersion
{
    Unknown,
    /// <summary>GTA San Andreas 1.0 US, the only version SA-MP and open.mp run on.</summary>
    V10Us,
    /// <summary>A known other version (1.0 EU, 1.01, Steam).</summary>
    Incompatible
}
