/*
 * Overwrites the flag word with that and returns the same value.
 */
using svdidata;
partial class Module1
{
    internal unsafe static uint AssignAccessItemFlags(SAccessItem.SAIFlags* A_, uint that)
    {
        *((int*)A_) = ((int)that);
        uint num = that;
        return num;
    }
}
