/*
 * Sends HTTP requests to one base address and returns the response body as text or bytes, adding
 * an x-api-token header when a token is set. The async Send methods throw a single rewrapped
 * exception on any failure or non-success status. The Get methods block on them and turn that
 * failure into a false return plus a message.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;

namespace QualtricsListener.Services.v1
{
    public class RestClient
    {
        /// <summary>
        /// An empty token, the constructor's default, means no x-api-token header is sent.
        /// </summary>
        public string AuthToken;
        /// <summary>
        /// Must hold an absolute URI before any send, or building the client's base address throws.
        /// </summary>
        public string baseURI;

        public RestClient()
        {
            AuthToken = "";
            baseURI = "";
        }

        #region "usable methods"

        /// <summary>
        /// Blocks on SendRequest; on success it stores the body and returns true, otherwise it
        /// returns false with the error text in p_Msg.
        /// </summary>
        public bool GetRequest(HttpRequestMessage httpRequestMessage, 
            ref string p_ResponseString, ref string p_Msg)
        {
            string myMethod = new StackTrace().GetFrame(0).GetMethod().Name;
            try
            {
                Task<string> task = SendRequest(httpRequestMessage);
                p_ResponseString = task.Result.ToString();
                return true;
            }
            catch (Exception e)
            {
                // Result rethrows as an AggregateException, so the inner exception holds
                // SendRequest's message; for a 404, p_Msg ends with "ExceptionBlock: Status Code
                // (NotFound): ..." plus the response text.
                p_Msg = myMethod + ": " + e.Message + ": " + e.InnerException.Message;
                return false;
            }
        }

        /// <exception cref="Exception"></exception>
        public async Task<string> SendRequest(HttpRequestMessage httpRequestMessage)
        {
            string myMethod = new StackTrace().GetFrame(0).GetMethod().Name;
            string retVal = "";
            try
            {
                // A new client is made per call, so the token header added below applies only to
                // this request.
                using (var myClient = new HttpClient())
                {
                    myClient.BaseAddress = new Uri(baseURI);

                    if (AuthToken != "")
                    {
                        myClient.DefaultRequestHeaders.Add ("x-api-token", AuthToken);
                    }
                    // A relative request URI resolves against the base address set above.
                    HttpResponseMessage response = await myClient.SendAsync(httpRequestMessage);
                    if (response.IsSuccessStatusCode)
                    {
                        using (HttpContent myResponseContent = response.Content)
                        {
                            retVal = await myResponseContent.ReadAsStringAsync();
                        }
                    }
                    else
                    {
                        // Thrown inside the try, so the catch below rewraps it with the
                        // method-name prefix; the original exception is not kept as inner.
                        throw new Exception("Status Code (" + response.StatusCode.ToString() + "): " + response.ToString());
                    }
                }
                return retVal;
            }
            catch (Exception e)
            {
                throw new Exception(myMethod + ": ExceptionBlock: " + e.Message);
            }
        }


        /// <summary>
        ///     Needed to download binary files.
        /// </summary>
        public bool GetRequestBinary(HttpRequestMessage httpRequestMessage, 
            ref byte []p_ResponseString, ref string p_Msg)
        {
            string myMethod = new StackTrace().GetFrame(0).GetMethod().Name;
            try
            {
                // Same flow as GetRequest, but the body arrives as raw bytes in p_ResponseString.
                Task <byte[]> task = SendRequestBinary(httpRequestMessage);
                p_ResponseString = task.Result;
                return true;
            }
            catch (Exception e)
            {
                p_Msg = myMethod + ": " + e.Message + ": " + e.InnerException.Message;
                return false;
            }
        }

        /// <exception cref="Exception"></exception>
        public async Task <byte[]> SendRequestBinary(HttpRequestMessage httpRequestMessage)
        {
            string myMethod = new StackTrace().GetFrame(0).GetMethod().Name;
            try
            {
                // Assigned only on success; the failure branch throws, so the return below never
                // sees it unset.
                byte [] retVal;
                using (var myClient = new HttpClient())
                {
                    myClient.BaseAddress = new Uri(baseURI);

                    if (AuthToken != "")
                    {
                        myClient.DefaultRequestHeaders.Add ("x-api-token", AuthToken);
                    }

                    HttpResponseMessage response = await myClient.SendAsync(httpRequestMessage);
                    if (response.IsSuccessStatusCode)
                    {
                        using (HttpContent myResponseContent = response.Content)
                        {
                            retVal = await myResponseContent.ReadAsByteArrayAsync();
                        }
                    }
                    else
                    {
                        throw new Exception("Status Code (" + response.StatusCode.ToString() + "): " + response.ToString());
                    }
                }
                return retVal;
            }
            catch (Exception e)
            {
                throw new Exception(myMethod + ": ExceptionBlock: " + e.Message);
            }
        }


        #endregion "usable methods"

    }

}
