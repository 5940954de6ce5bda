/*
 * Defines a 64-byte native-layout struct. Reset passes its address, cast to cj*, to Module1.abt.
 */
namespace std
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, Size=0x40), UnsafeValueType, NativeCppClass]
    internal struct StateBlock
    {
        private long __abi_ptr;

        [SpecialName]
        public static unsafe void Reset(StateBlock* A_0)
        {
            Module1.abt((cj*)A_0);
        }
    }
}
