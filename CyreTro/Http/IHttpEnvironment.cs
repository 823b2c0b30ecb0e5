using System;
using System.Collections.Generic;

namespace CyreTro.Http
{
    /// <summary>
    /// Environment variables stored per connection.
    /// </summary>
    public interface IHttpEnvironment
    {
        /// <summary>
        /// Get environment path.
        /// </summary>
        IEnumerable<String> Path { get; }
        /// <summary>
        /// Get environment value from a string key.
        /// </summary>
        object this[string aKey] { get; set; }
    }
}
