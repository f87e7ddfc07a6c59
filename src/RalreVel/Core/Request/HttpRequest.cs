/*
 * Holds the HttpClient given at construction and returns that same instance, implementing the
 * IRequest contract.
 */
using System.Net.Http;

namespace RalreVel.Core.Request;
	
public class HttpRequest: DependencyInjection.Request.IRequest
{
    private HttpClient _request;

    public HttpRequest(HttpClient request)
    {
        this._request = request;
    }

    public HttpClient GetHttpClient()
    {   
		return _request;
    }
}
