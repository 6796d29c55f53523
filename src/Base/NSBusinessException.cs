using System;

namespace BelleRia.Base
{
    /// <summary>
    /// This carries an optional NSBusinessExceptionType, which stays at its default value unless
    /// the two-argument constructor is used.
    /// </summary>
    public class NSBusinessException : Exception
    {
        // Specify different exception constructors (required).

        public NSBusinessExceptionType exceptionType;

        // Default constructor.
        public NSBusinessException()
        { }


        // Constructor accepting a single string message.
        public NSBusinessException(string message)
            : base(message)
        { }

        public NSBusinessException(string message, NSBusinessExceptionType type)
            : base(message)
        {
            exceptionType = type;
        }


        // Constructor accepting a string message and
        // an inner exception that will be wrapped by this one.
        public NSBusinessException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}
