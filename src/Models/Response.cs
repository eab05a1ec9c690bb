using System;

namespace Garmerio.API.Models.Response
{
    /// <summary>
    /// The body of every API answer.
    /// </summary>
    public class APIResponse
    {
        public Status Status { get; set; }
        public Paging Paging { get; set; }
        public object Result { get; set; }
    }

    /// <summary>
    /// Code is also the HTTP status of error answers.
    /// </summary>
    public class Status
    {
        public int Code { get; set; }
        public string Message { get; set; }
    }

    public class Paging
    {
        public int TotalResults { get; set; }
        public int ReturnedResults { get; set; }
        public int PageSize { get; set; }
        public int StartIndex { get; set; }
        public string PreviousPage { get; set; }
        public string NextPage { get; set; }
    }
}

namespace Garmerio.API.Models.Response.Exceptions
{
    /// <summary>
    /// An error with the HTTP status and message that the answer carries.
    /// </summary>
    public class APIException : Exception
    {
        public APIException() : this(500, "An unexpected error occurred.")
        {
        }

        protected APIException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }

    public class BadRequestException : APIException
    {
        public BadRequestException() : base(400, "The request is not valid.") { }
    }

    public class PaymentException : APIException
    {
        public PaymentException() : base(402, "The payment was not accepted.") { }
    }

    public class AccessDeniedException : APIException
    {
        public AccessDeniedException() : base(403, "Access denied.") { }
    }

    public class NotFoundException : APIException
    {
        public NotFoundException() : base(404, "Not found.") { }
    }

    public class AlreadyExistsException : APIException
    {
        public AlreadyExistsException() : base(409, "It already exists.") { }
    }

    /// <summary>
    /// The client's copy is current (its publishdates or publishcount header matches). Not 304, as
    /// that answer may not carry the body.
    /// </summary>
    public class ContentUnchangedException : APIException
    {
        public ContentUnchangedException() : base(412, "The content has not changed.") { }
    }

    /// <summary>
    /// Stored data cannot serve the request, e.g. a quiz unit without its settings.
    /// </summary>
    public class InvalidDataException : APIException
    {
        public InvalidDataException() : base(422, "The stored data cannot serve this request.") { }
    }

    public class DataException : APIException
    {
        public DataException() : base(500, "The data could not be saved.") { }
    }
}
