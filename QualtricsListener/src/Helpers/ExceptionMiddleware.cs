/*
 * Wraps the rest of the request pipeline and turns failures into JSON ProblemDetails bodies.
 * Invoke starts from a default 500 problem and awaits the next delegate. It then rewrites an
 * unstarted 404 or 401 response into a problem body. If the next delegate throws, the exception
 * message is matched against fixed substrings to pick a 400, 403 or 500 response. Each body it
 * writes carries a traceId, taken from the current Activity or, failing that, from the request's
 * TraceIdentifier.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using QualtricsListener.Models;
using Serilog;
using Serilog.Context;
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace QualtricsListener.Helpers
{
    public class ExceptionMiddleware
    {
        private readonly RequestDelegate _next;

        public ExceptionMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            // All branches share this one problem object and overwrite only the fields they need,
            // so unset fields keep these defaults; for example, the 401 branch keeps Title
            // "Critical Error" and this Detail text.
            var problem = new ProblemDetails()
            {
                Title = "Critical Error",
                Type = "Request Error",
                Status = 500,
                Detail = "An unexpected error occurred while processing the request",
                Instance = ""
            };

            try
            {
                // The status checks below run after the downstream components return, so they see
                // the final status code set by routing, controllers or the framework.
                await _next(context);

                //Check for not found errors
                if (context.Response.StatusCode == StatusCodes.Status404NotFound && !context.Response.HasStarted)
                {
                    // This branch runs only while nothing has been written yet, because a body
                    // cannot replace one whose headers were already sent. Once this branch writes,
                    // HasStarted is true, so the 401 check below is skipped.
                    Log.Information("From Middleware: 404: Not found");

                    problem.Type = "Not Found";
                    problem.Status = 404;
                    problem.Detail = "Resource not found, please check your request";

                    context.Response.ContentType = "application/json";
                    // Activity.Current is null when no activity is running; in that case the
                    // request's TraceIdentifier is used.
                    var traceid = Activity.Current?.Id ?? context?.TraceIdentifier;
                    if (traceid != null)
                    {
                        problem.Extensions["traceId"] = traceid;
                    }
                    // Default serializer options are used, so names follow the ProblemDetails JSON
                    // attributes and traceId appears as an extension member of the body.
                    await JsonSerializer.SerializeAsync(context.Response.Body, problem);
                }

                //Check for unauthorized errors
                if (context.Response.StatusCode == StatusCodes.Status401Unauthorized && !context.Response.HasStarted)
                {
                    Log.Information("From Middleware: 401: Not Authorized");

                    problem.Type = "Not Authorized";
                    // Detail is left at the generic text from the initial object.
                    problem.Status = 401;

                    context.Response.ContentType = "application/json";
                    var traceid = Activity.Current?.Id ?? context?.TraceIdentifier;
                    if (traceid != null)
                    {
                        problem.Extensions["traceId"] = traceid;
                    }
                    await JsonSerializer.SerializeAsync(context.Response.Body, problem);
                }


            }
            catch (Exception ex)
            {
                // Only the message is logged here, not the stack trace.
                Log.Error("Exception: " + ex.Message);

                // The checks run in order and the first match wins, so a message containing both
                // ORA-20400 and Unauthorized is reported as 400.
                if (ex.Message.Contains("ORA-20400")) //use for data validation or error 
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    problem.Type = "Bad Request";
                    problem.Status = 400;
                    problem.Detail = "One or more errors occurred.";

                    string exmsg = ex.Message;
                    if(ex.Message.Contains("ORA-20400: Invalid"))
                    {
                        var startindex = exmsg.IndexOf("Invalid");
                        var endindex = exmsg.IndexOf(".", startindex);

                        if (endindex > startindex)
                        {
                            // The +1 keeps the closing period in the Detail.
                            problem.Detail = exmsg.Substring(startindex, endindex - startindex+1);
                        } 
                    }
                }
                else if (ex.Message.Contains("ORA-20404")) //use for no data found error
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    problem.Type = "Bad Request";
                    problem.Status = 400;
                    problem.Detail = "No data found for the specified request";
                }
                else if (ex.Message.Contains("Unauthorized"))
                {
                    // The match is ordinal and case-sensitive and can fall anywhere in the
                    // message; it gives 403, distinct from the 401 produced by the pipeline above.
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    problem.Type = "Forbidden";
                    problem.Status = 403;
                    problem.Detail = "User is not authorized for this request.";
                }
                else
                {
                    // Handle other exceptions
                    problem.Type = "Internal Server Error";
                    // problem.Status keeps its initial 500, so it matches this status code.
                    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                    problem.Detail = "An unexpected error occurred while processing the request.";
                }

                context.Response.ContentType = "application/json";
                var traceId = Activity.Current?.Id ?? context?.TraceIdentifier;
                if (traceId != null)
                {
                    problem.Extensions["traceId"] = traceId;
                }

                // The exception is not rethrown, so components earlier in the pipeline see a
                // completed response.
                await JsonSerializer.SerializeAsync(context.Response.Body, problem);
            }
        }
    }
}
