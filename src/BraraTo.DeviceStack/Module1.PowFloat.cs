/*
 * Power functions for floats. powf widens both operands to double, calls the C runtime pow and
 * narrows the result. The float-int overload squares directly when the exponent is 2 and otherwise
 * goes through powf.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
partial class Module1
{
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static double pow(double p0, double p1);
    internal static float powf(float _X,float _Y)
    {
        return ((float)(pow(((double)_X),((double)_Y))));
    }
    internal static float pow(float _Xx,int _Yx)
    {
        float pow;
        if (_Yx == 2)
        {
            // Exponent 2 is a plain multiply in double, so 3 gives 9 without a runtime call.
            pow = ((float)(((double)_Xx) * ((double)_Xx)));
        }
        else
        {
            float f = powf(_Xx, _Yx);
            pow = f;
        }
        return pow;
    }
}
