/*
 * A sealed exception type that carries a message and, optionally, the exception that caused it.
 */
using Microsoft.Data.Sqlite;
using Mivatro.Domain;
using System.Security.Cryptography;
using System.Text.Json;

namespace Mivatro.Infrastructure;

public sealed class DeviceSettingsStoreException : Exception
{
    /// <summary>
    /// Omitting innerException leaves it null; both arguments pass unchanged to the base Exception
    /// constructor.
    /// </summary>
    public DeviceSettingsStoreException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}
