namespace DSDPlayerWpf;

/// <summary>
/// Second-order IIR section (RBJ Audio EQ Cookbook), Direct Form I, coefficients and state
/// in double precision.
///
/// NAudio's BiQuadFilter keeps its state in float: at 192 kHz a 20 Hz high-pass on a 1 kHz
/// tone errs by about -54 dB with it, so the filters here use this one instead.
/// </summary>
internal sealed class Biquad
{
    private readonly double _b0, _b1, _b2, _a1, _a2;
    private double _x1, _x2, _y1, _y2;

    private Biquad(double b0, double b1, double b2, double a0, double a1, double a2)
    {
        _b0 = b0 / a0; _b1 = b1 / a0; _b2 = b2 / a0;
        _a1 = a1 / a0; _a2 = a2 / a0;
    }

    public static Biquad HighPass(double cutoffHz, double q, double fs)
    {
        var (cos, alpha) = Angle(cutoffHz, q, fs);
        return new Biquad((1 + cos) / 2, -(1 + cos), (1 + cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
    }

    public static Biquad LowPass(double cutoffHz, double q, double fs)
    {
        var (cos, alpha) = Angle(cutoffHz, q, fs);
        return new Biquad((1 - cos) / 2, 1 - cos, (1 - cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
    }

    /// <summary>Notch at centerHz; the -3 dB bandwidth is centerHz / q.</summary>
    public static Biquad Notch(double centerHz, double q, double fs)
    {
        var (cos, alpha) = Angle(centerHz, q, fs);
        return new Biquad(1, -2 * cos, 1, 1 + alpha, -2 * cos, 1 - alpha);
    }

    private static (double cos, double alpha) Angle(double hz, double q, double fs)
    {
        double w0 = 2 * Math.PI * hz / fs;
        return (Math.Cos(w0), Math.Sin(w0) / (2 * q));
    }

    public float Process(float x)
    {
        double y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
        _x2 = _x1; _x1 = x;
        _y2 = _y1; _y1 = y;
        return (float)y;
    }
}
