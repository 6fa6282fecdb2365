/*
 * Turns an exception into a plain error record by copying its message and stack trace and nesting
 * one record per inner exception.
 */
using System;
using EmbeddedHttpServer.Exceptions;

namespace WebServiceCore.API
{
    public class PHCAPIError
    {
        public int Error;
        public PHCAPIError ErreurSousJacente;
        public string StackTrace = "";
        public string Message = "";

        public PHCAPIError()
        {
        }

        public PHCAPIError(Exception ex)
        {
            this.StackTrace = ex.StackTrace;
            this.Message = ex.Message;
            if (ex is HttpErrorException)
            {
                // Error keeps its default 0 unless the exception is an HttpErrorException, whose
                // code is cast to int.
                this.Error = (int)((HttpErrorException)ex).ErrorCode;
            }
            if (ex.InnerException != null)
            {
                this.ErreurSousJacente = new PHCAPIError(ex.InnerException);
            }
           
        }

    }
}
