/*
 * Empty iterator-base hook: passing a container to crf has no effect.
 */
using std;
partial class Module1
{
    internal unsafe static void crf(_Iterator_base0* A_,void* A_0)
    {
    }
}
