/*
 * Initializes a header record in place through bjd and returns the same pointer.
 */
using DrvBaseLib;
partial class Module1
{
    internal unsafe static tOLHeaderData* ConstructOLHeaderData(tOLHeaderData* A_)
    {
        bjd((am*)A_);
        return A_;
    }
}
