/*
 * An IOException carrying a string Code next to its message, set once by the constructor.
 */
using System.IO;

namespace Zenvarex.Transport;

/// <summary>Fatal transport/protocol error.</summary>
public sealed class TransportException : IOException
{
    public TransportException(string code, string message) : base(message)
        => Code = code;

    public string Code { get; }
}
