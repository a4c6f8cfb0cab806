// Stand-in for the maker's CORE library: the types that the two parts use, with only the members they call.
using System;
using System.Collections.Generic;
using CORE.Interfaces;
using Newtonsoft.Json.Linq;

namespace CORE.Interfaces
{
    public interface ILogger
    {
        void LogError(string message);
        void LogError(Exception ex);
        void LogEvent(string message);
    }
}

namespace CORE.Logging
{
    /// <summary>
    /// Writes events to standard output and errors to standard error.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public void LogError(string message)
        {
            Console.Error.WriteLine("ERROR: " + message);
        }

        public void LogError(Exception ex)
        {
            LogError(ex.ToString());
        }

        public void LogEvent(string message)
        {
            Console.WriteLine(message);
        }
    }
}

namespace CORE.RequestAndResponses
{
    public class MessageResponse
    {
        public bool IsGood { get; set; }

        /// <summary>
        /// The reason, when the response is not good.
        /// </summary>
        public string Message { get; set; }

        public static MessageResponse IsSuccessful()
        {
            return new MessageResponse { IsGood = true };
        }
    }

    public class QueryResponse
    {
        public List<JObject> Data { get; set; }
    }
}

namespace CORE.Synchronizing
{
    public class SynchronizerSettings
    {
    }

    public class SynchronizeProcessInfo
    {
    }

    public class JournalIndex
    {
        public string CrudAction { get; set; }
        public string ItemKey { get; set; }
        public string ItemLocation { get; set; }
        public string JournalRecordKey { get; set; }
        public int Priority { get; set; }
        public string RepoName { get; set; }
    }
}

namespace CORE.Repositories
{
    public class QueryFilterInfo
    {
        public int NumberPerPage { get; set; }
        public int PageNumber { get; set; }
        public bool UseFacilityAccess { get; set; }
        public bool UseHotDate { get; set; }
        public string ResourceName { get; set; }
        public List<QueryFieldFilterInfo> Filters { get; } = new List<QueryFieldFilterInfo>();
    }

    public class QueryFieldFilterInfo
    {
        private string _field;
        private object _value;
        private bool _notNullOnly;

        /// <summary>
        /// Matches records whose field is present and not null.
        /// </summary>
        public static QueryFieldFilterInfo IsNotNull(string field)
        {
            return new QueryFieldFilterInfo { _field = field, _notNullOnly = true };
        }

        /// <summary>
        /// Matches records whose field equals the value, compared as text ignoring case.
        /// </summary>
        public static QueryFieldFilterInfo EqualsValue(string field, object value)
        {
            return new QueryFieldFilterInfo { _field = field, _value = value };
        }

        public bool Matches(JObject record)
        {
            var token = record[_field];
            if (_notNullOnly) return token != null && token.Type != JTokenType.Null;
            return string.Equals(token?.ToString() ?? "", Convert.ToString(_value), StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace CORE.Enums
{
    public enum PortalStatus
    {
        Inactive,
        Active
    }
}

namespace CORE.Support
{
    /// <summary>
    /// The base of CORE's entities: ClientKey holds one lower-cased &lt;appid|key&gt; pair per application.
    /// </summary>
    public abstract class CoreEntity
    {
        public string Key { get; set; }
        public string ClientKey { get; set; }

        public string GetClientKey(string appId)
        {
            var prefix = $"<{appId}|".ToLower();
            var start = (ClientKey ?? "").IndexOf(prefix, StringComparison.Ordinal);
            if (start < 0) return string.Empty;
            start += prefix.Length;
            return ClientKey.Substring(start, ClientKey.IndexOf('>', start) - start);
        }

        public void UpsertClientKey(string appId, string key)
        {
            var old = $"<{appId}|{GetClientKey(appId)}>".ToLower();
            ClientKey = (ClientKey ?? "").Replace(old, "") + $"<{appId}|{key}>".ToLower();
        }
    }
}
