// Stand-in for CryptoExchange.Net (not served here): the result, error, credential and attribute
// types the callers use, written from the callers. See README.md.
using System;
using System.Collections.Generic;
using System.Net;

namespace CryptoExchange.Net.Objects
{
    /// <summary>An error returned by the exchange: code and message.</summary>
    public class Error
    {
        public Error(int? code, string message)
        {
            Code = code;
            Message = message;
        }

        public int? Code { get; }
        public string Message { get; }

        public override string ToString() => Code.HasValue ? $"{Code}: {Message}" : Message;
    }

    /// <summary>The result of one call: Success, Data or Error, and the call's metadata.</summary>
    public class WebCallResult<T>
    {
        public WebCallResult(T data, Error error)
        {
            Data = data;
            Error = error;
        }

        public WebCallResult(
            HttpStatusCode? responseStatusCode,
            Version httpVersion,
            IEnumerable<KeyValuePair<string, IEnumerable<string>>> responseHeaders,
            TimeSpan? responseTime,
            long? responseLength,
            string originalData,
            int? requestId,
            string requestUrl,
            string requestBody,
            string requestMethod,
            IEnumerable<KeyValuePair<string, IEnumerable<string>>> requestHeaders,
            string dataSource,
            T data,
            Error error)
            : this(data, error)
        {
            ResponseStatusCode = responseStatusCode;
            HttpVersion = httpVersion;
            ResponseHeaders = responseHeaders;
            ResponseTime = responseTime;
            ResponseLength = responseLength;
            OriginalData = originalData;
            RequestId = requestId;
            RequestUrl = requestUrl;
            RequestBody = requestBody;
            RequestMethod = requestMethod;
            RequestHeaders = requestHeaders;
            DataSource = dataSource;
        }

        public bool Success => Error == null;
        public T Data { get; }
        public Error Error { get; }

        public HttpStatusCode? ResponseStatusCode { get; }
        public Version HttpVersion { get; }
        public IEnumerable<KeyValuePair<string, IEnumerable<string>>> ResponseHeaders { get; }
        public TimeSpan? ResponseTime { get; }
        public long? ResponseLength { get; }
        public string OriginalData { get; }
        public int? RequestId { get; }
        public string RequestUrl { get; }
        public string RequestBody { get; }
        public string RequestMethod { get; }
        public IEnumerable<KeyValuePair<string, IEnumerable<string>>> RequestHeaders { get; }
        public string DataSource { get; }
    }
}

namespace CryptoExchange.Net.Objects.Sockets
{
    /// <summary>A stream subscription. The stand-in serves no streams; nothing subscribes.</summary>
    public class UpdateSubscription
    {
    }
}

namespace CryptoExchange.Net.Authentication
{
    public enum ApiCredentialsType
    {
        Hmac
    }

    /// <summary>The API key pair a client signs with.</summary>
    public class ApiCredentials
    {
        public ApiCredentials(string key, string secret, string pass = null, ApiCredentialsType credentialType = ApiCredentialsType.Hmac)
        {
            Key = key;
            Secret = secret;
        }

        public string Key { get; }
        public string Secret { get; }
    }

    /// <summary>Signs requests with the credentials; the stand-in signs nothing.</summary>
    public abstract class AuthenticationProvider
    {
    }
}

namespace CryptoExchange.Net.Attributes
{
    /// <summary>Maps an enum member to the strings the exchange uses for it.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class MapAttribute : Attribute
    {
        public MapAttribute(params string[] maps)
        {
            Values = maps;
        }

        public string[] Values { get; }
    }
}

// Namespaces the callers import without using a type from them.
namespace CryptoExchange.Net { internal static class NamespaceMarker { } }
namespace CryptoExchange.Net.CommonObjects { internal static class NamespaceMarker { } }
namespace CryptoExchange.Net.Interfaces { internal static class NamespaceMarker { } }
namespace CryptoExchange.Net.Logging { internal static class NamespaceMarker { } }
namespace CryptoExchange.Net.Logging.Extensions { internal static class NamespaceMarker { } }
namespace CryptoExchange.Net.Sockets { internal static class NamespaceMarker { } }
