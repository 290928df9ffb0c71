using System;
/// <summary>
/// A failure that no retry can mend: a bad manifest, address, archive or hash.
/// </summary>
class IntegrityException : Exception
{
    public IntegrityException(string message) : base(message) { }
}
