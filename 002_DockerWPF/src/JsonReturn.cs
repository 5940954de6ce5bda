/*
 * Immutable result pairing a validity flag with a message, both set once by the constructor.
 */
using System.Windows.Controls;

namespace Docker.WPF
{
   public class JsonReturn
    {
        public readonly bool IsValid;
        public readonly string ErrorMessage;

        public JsonReturn(bool isValid, string message)
        {
            IsValid = isValid;
            ErrorMessage = message;
        }
    }
}
