/*
 * Soft key behaviours. Dismiss is zero and each other value is a single bit.
 */
namespace Pelvedor.Melvolio
{
    using System.Runtime.CompilerServices;

    public enum SoftKeyType : uint
    {
        Disabled = 8,
        Dismiss = 0,
        Hide = 1,
        StayOpen = 2,
        Submit = 4
    }
}
