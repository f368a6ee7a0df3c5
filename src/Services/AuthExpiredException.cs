/*
 * Exception subclass that carries only a message and adds no state of its own.
 */
using System;

namespace ParkingCapture;

public class AuthExpiredException : Exception
{
    public AuthExpiredException(string message) : base(message) { }
}
