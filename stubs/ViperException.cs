// Stand-in for the host program's exception type (ViperExceptions): an error code with its message.
using System;

namespace ViperExceptions
{
    public class ViperException : Exception
    {
        public enum Facilities { Device }

        public ViperException(Enum code, string message) : base(message)
        {
            Code = code;
        }

        public Enum Code { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Enum)]
    public class ErrorCodeDeclarationAttribute : Attribute
    {
        public ViperException.Facilities FacilityType { get; set; }
    }
}
