unsafe partial class Module1
{
    /// <summary>
    /// Exponent 2 is computed as a direct multiply, and any other exponent goes to Math.Pow.
    /// </summary>
    unsafe internal static double pow(double _Xx, int _Yx)
    {
        if (_Yx == 2)
        {
            return _Xx * _Xx;
        }
        else
        {
            return System.Math.Pow(_Xx, (double)_Yx);
        }
    }
}
