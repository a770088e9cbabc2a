using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Answers the code's own exceptions as HTTP: a refused operation 403, a missing item 404 and
/// invalid input 400.
/// </summary>
public class ExceptionStatusCodeFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        int? statusCode = context.Exception switch
        {
            UnauthorizedAccessException => 403,
            NotFoundException => 404,
            OperationValidationException => 400,
            _ => null
        };
        if (statusCode != null)
        {
            context.Result = new ObjectResult(context.Exception.Message) { StatusCode = statusCode };
            context.ExceptionHandled = true;
        }
    }
}
