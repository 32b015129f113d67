// Stand-in for the platform's exception helper: whether an exception still has to be logged (not when its thrower already logged it).
using System;
using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Public.Services.ServiceToolkit.Logging
{
    public static class ExceptionHelper
    {
        public static bool ExceptionNeedsLog(Exception e)
        {
            if (e == null)
                return false;
            if (e is FailException)
                return !((FailException)e).AlreadyLogged;
            if (e is DICOMException)
                return !((DICOMException)e).AlreadyLogged;
            if (e is NotPresentException)
                return !((NotPresentException)e).AlreadyLogged;
            return true;
        }
    
        /// <summary>The stack of the calling thread, for a log message.</summary>
        public static string GetStackTraceFromCurrentThread()
        {
            return Environment.StackTrace;
        }
}
}
