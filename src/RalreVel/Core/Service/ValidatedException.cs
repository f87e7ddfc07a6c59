using System;
using System.Runtime.Serialization;

namespace RalreVel.Core.Service;

public class ValidatedException : Exception
{
    public string SourceCode { get; set; } = "RalreVel.Core.ValidatedException";
    /// <summary>
    /// Hides Exception.Message. Code typed as Exception reads the base value, so the constructors
    /// pass the same message to both.
    /// </summary>
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Here the property stays empty while the base Message falls back to its default text.
    /// </summary>
    public ValidatedException() : base() { }

    /// <summary>   Initializes a new instance of the <see cref="ValidatedException" /> class.</summary>
    ///
    /// <param name="message">          The message that describes the error.</param>
    public ValidatedException(string message) : base(message)
    {
        Message = message;
    }

    /// <summary>   Initializes a new instance of the <see cref="ValidatedException" /> class.</summary>
    ///
    /// <param name="message">          The message that describes the error.</param>
    /// <param name="inner">            The inner.</param>
    public ValidatedException(string message, Exception inner) : base(message, inner)
    {
        Message = message;
    }

    /// <summary>   Initializes a new instance of the <see cref="ValidatedException" /> class.</summary>
    ///
    /// <param name="info">         The info.</param>
    /// <param name="context">      The context.</param>
    protected ValidatedException(SerializationInfo info, StreamingContext context)
        : base(info, context) { }
}
