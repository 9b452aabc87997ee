using RestSharp;
using System;

namespace IO.Swagger.Client
{
    /// Defines the ExceptionFactory Delegate
    public delegate Exception ExceptionFactory(string methodName, RestResponse response);
}
