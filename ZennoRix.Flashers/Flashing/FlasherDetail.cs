/*
 * Internal FlasherException subtype; with no declared constructors, it has only the implicit
 * parameterless one.
 */
using ZennoRix.Flashers;

namespace Flashing
{
    class FlasherDetail : FlasherException
    {
    }
}
