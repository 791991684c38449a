using System;
using System.Windows;

class XmlParseException : Exception
{
    private ErrorCode errorCode;

    public XmlParseException()
    { }

    public XmlParseException(ErrorCode code) : base(getErrorString(code))
    {
        errorCode = code;
    }

    public XmlParseException(string message) : base(message)
    { }

    public XmlParseException(string message, Exception inner) : base(message, inner)
    { }

    /// <summary>
    /// Only the ErrorCode constructor sets this; the other constructors leave it at the enum's
    /// default value.
    /// </summary>
    public ErrorCode GetErrorCode()
    {
        return errorCode;
    }

    /// <summary>
    /// Static because it is called in the base constructor argument; a code outside the three cases
    /// returns ts unchanged.
    /// </summary>
    private static string getErrorString(ErrorCode code)
    {
        string ts = string.Empty;

        switch (code)
        {
            case ErrorCode.Error:
                ts = StringResolver.Resolve(1282398982);
                break;

            case ErrorCode.Warning:
                ts = StringResolver.Resolve(1282399461);
                break;

            case ErrorCode.Info:
                ts = StringResolver.Resolve(1282399425);
                break;
        }

        return ts;
    }
}
