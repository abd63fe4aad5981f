namespace NorsaVex.CVM.Services.Background.OPCExport.DataTransfer
{
    public enum DetectorType
    {
        Rms,
        Peak,
        PeakToPeak
    }

    public enum MeasurementType
    {
        Acceleration,
        Velocity,
        Displacement,
        Temperature
    }

    /// <summary>
    /// Quality of a transferred value; the server stores Good values, Bad as "no data" and any
    /// other quality as plain bad.
    /// </summary>
    public enum OPCQuality
    {
        Good,
        Bad,
        Uncertain
    }
}
