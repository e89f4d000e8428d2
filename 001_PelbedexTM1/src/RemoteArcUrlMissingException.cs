/*
 * Declares an InvalidOperationException subtype that carries only a message and can be caught
 * separately.
 */
using System;

namespace Pelbedex.TM1
{
    public class RemoteArcUrlMissingException : InvalidOperationException
    {
        public RemoteArcUrlMissingException(string message)
            : base(message)
        {
        }
    }
}
