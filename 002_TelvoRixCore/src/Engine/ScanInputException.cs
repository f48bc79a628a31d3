namespace TelvoRix.Core.Engine;

/// <summary>
/// An unrecoverable problem with the scan inputs, such as a missing or invalid target
/// or a broken engine pack.
/// </summary>
public sealed class ScanInputException : Exception
{
    /// <summary>Creates the exception.</summary>
    public ScanInputException(string message) : base(message)
    {
    }

    /// <summary>Creates the exception with an inner cause.</summary>
    public ScanInputException(string message, Exception inner) : base(message, inner)
    {
    }
}
