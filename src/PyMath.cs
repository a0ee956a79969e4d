using System.Numerics;

namespace ZalraFen;

// Redondeo y suma con el mismo comportamiento que round() y sum() de Python,
// para que los importes calculados coincidan con los ya guardados.
internal static class PyMath
{
    // Suma compensada (Neumaier), aplicada en el mismo orden que la lista.
    public static double Suma(IEnumerable<double> valores)
    {
        // The first value seeds the total so the compensation starts from zero error. An empty
        // list gives 0.
        double total = 0, compensacion = 0;
        var primero = true;
        foreach (var v in valores)
        {
            if (primero) { total = v; primero = false; continue; }
            var t = total + v;
            compensacion += Math.Abs(total) >= Math.Abs(v) ? total - t + v : v - t + total;
            total = t;
        }
        // A non-finite compensation is ignored so overflow in the correction never replaces a
        // finite total.
        if (compensacion != 0 && double.IsFinite(compensacion)) total += compensacion;
        return total;
    }

    public static double Round(double x) => Round(x, 0);

    // El double se toma como su valor exacto y se redondea esa fracción a
    // 'digitos' con redondeo a medio par.
    public static double Round(double x, int digitos)
    {
        // NaN, infinities and both signed zeros come back unchanged.
        if (!double.IsFinite(x) || x == 0) return x;

        var bits = BitConverter.DoubleToInt64Bits(x);
        var negativo = bits < 0;
        var exponenteBits = (int)((bits >> 52) & 0x7FF);
        var mantisa = bits & 0xFFFFFFFFFFFFF;
        // Subnormals use exponent field 1 without the hidden bit, matching the IEEE 754 layout.
        if (exponenteBits == 0) exponenteBits++;
        else mantisa |= 0x10000000000000L;
        var exponente = exponenteBits - 1075;
        // A non-negative exponent means x is already an integer, so there is nothing to round at
        // digitos of zero or more.
        if (exponente >= 0) return x;

        var factor = BigInteger.Pow(10, digitos);
        var numerador = new BigInteger(mantisa) * factor;
        var denominador = BigInteger.One << -exponente;
        var aRedondear = BigInteger.DivRem(numerador, denominador, out var residuo);
        // Twice the remainder against the denominator tests the exact half: 2.5 rounds to 2 and
        // 3.5 rounds to 4, while 2.675 stays just below half and rounds to 2.67.
        var comparacion = (residuo * 2).CompareTo(denominador);
        if (comparacion > 0 || (comparacion == 0 && !aRedondear.IsEven))
            aRedondear += 1;

        var redondeado = double.Parse(
            aRedondear + "e-" + digitos,
            System.Globalization.CultureInfo.InvariantCulture);
        // The sign is applied last because the mantissa was taken without it.
        return negativo ? -redondeado : redondeado;
    }
}
