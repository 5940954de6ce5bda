/*
 * Defines a 16-byte native-layout struct. Copy and Destroy forward their pointers unchanged to
 * Module1.__ExceptionPtrCopy and Module1.__ExceptionPtrDestroy.
 */
namespace std
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, Size=0x10), NativeCppClass]
    internal struct exception_ptr
    {
        private long __abi_ptr;

        [SpecialName]
        public static unsafe void Copy(exception_ptr* A_0, exception_ptr* A_1)
        {
            Module1.__ExceptionPtrCopy(A_0, A_1);
        }

        [SpecialName]
        public static unsafe void Destroy(exception_ptr* A_0)
        {
            Module1.__ExceptionPtrDestroy(A_0);
        }
    }
}
