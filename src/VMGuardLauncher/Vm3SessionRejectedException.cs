/*
 * Reports a rejected VMOD3 session with the HTTP status, and is caught by any
 * UnauthorizedAccessException handler.
 */
using System;
using System.Net;
using System.Net.Http;
using BriteRen.Vmod3;

namespace VMGuardLauncher;

internal sealed class Vm3SessionRejectedException : UnauthorizedAccessException
{
    internal HttpStatusCode HttpStatus { get; }

    internal Vm3SessionRejectedException(HttpStatusCode status) : base("VMOD3_SESSION_REJECTED")
    {
        HttpStatus = status;
    }
}
