/*
 * Defines an 8-byte, sequentially laid out value matching a native type. CopyHandle and
 * DestroyHandle cast their pointers to ch* and forward them to Module1 routines.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using std;

namespace Docker.Win32Helpers.Native
{
    [StructLayout(LayoutKind.Sequential, Size=8), NativeCppClass]
    internal struct ValueHandle
    {
        private long __abi_ptr;

        [SpecialName]
        public static unsafe void CopyHandle(ValueHandle* A_0, ValueHandle* A_1)
        {
            Module1.abk((ch*)A_0, (ch*)A_1);
        }

        [SpecialName]
        public static unsafe void DestroyHandle(ValueHandle* A_0)
        {
            Module1.abj((ch*)A_0);
        }
    }
}
