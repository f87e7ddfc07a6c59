using System;
using System.Runtime.Serialization;

namespace RalreVel.Core.Service;
	
public class ServiceErrorException : Exception
{
    public string SourceCode { get; set; } = "RalreVel.Core.ServiceErrorException";
    /// <summary>
    /// Hides Exception.Message. Callers holding an Exception reference read the base value, so each
    /// constructor sets both to the same text.
    /// </summary>
    public string Message { get; set; } = string.Empty;
    
    public ServiceErrorException() : base() { }
    
    /// <summary>
    /// A null ex throws NullReferenceException while the base call is built.
    /// </summary>
    public ServiceErrorException(Exception ex) : base(ex.Message, ex)
    {
        Message = ex.Message;
    }
    
    public ServiceErrorException(string message) : base(message)
    {
        Message = message;
    }

    /// <summary>   Initializes a new instance of the <see cref="ServiceErrorException" /> class.</summary>
    ///
    /// <param name="message">          The message that describes the error.</param>
    /// <param name="inner">            The inner.</param>
    public ServiceErrorException(string message, Exception inner) : base(message, inner)
    {
        Message = message;
    }

    /// <summary>   Initializes a new instance of the <see cref="ServiceErrorException" /> class.</summary>
    ///
    /// <param name="info">         The info.</param>
    /// <param name="context">      The context.</param>
    protected ServiceErrorException(SerializationInfo info, StreamingContext context)
        : base(info, context) { }
}
