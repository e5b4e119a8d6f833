/*
 * Defines the exception type for assembler errors, with a message and optionally the exception
 * that caused it.
 */
using System;

namespace WelreRel.Wrappers.RFXCom.Assemblers
{
    internal class AssemblerException : Exception
    {
        public AssemblerException(string message) : base(message)
        {
        }

        public AssemblerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
