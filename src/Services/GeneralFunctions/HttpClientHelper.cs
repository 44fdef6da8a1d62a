/*
 * The one HttpClient the program shares for its web requests.
 */
using System.Net.Http;

namespace Email_Manager_Pro.Services.GeneralFunctions;

public static class HttpClientHelper
{
    public static readonly HttpClient instance = new();
}
