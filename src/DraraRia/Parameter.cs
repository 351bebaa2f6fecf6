using Slf;
using System;

public class Parameter
{
    /// 
    ///     Converts the value of the specified fixed point to a double.
    /// 
    public double ToFixPt(int value, Type type)
    {
        // Divides the raw word by 2^fraction-bits, so 0x01000000 in 8.24 gives 1.0 and 0x00800000
        // in 5.23 gives 1.0; INTEGER and any other type yield NaN.
        switch (type)
        {
            case Type.FIXPT_8_24: return value / Math.Pow(2, 24);
            case Type.FIXPT_5_23: return value / Math.Pow(2, 23);
            default: return Double.NaN;
        }

    }

    public enum Type
    {
       INTEGER,
        FIXPT_8_24,
        FIXPT_5_23

    }
}
