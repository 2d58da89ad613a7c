/*
 * Allows a single use: only the first TryUse returns true, decided atomically across threads.
 */
namespace Mivatro.Infrastructure;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Data.Sqlite;
using Mivatro.Windows.KeyboardProtocol;
sealed class AuthenticationRetryBudget{int _used;public bool TryUse()=>Interlocked.CompareExchange(ref _used,1,0)==0;}
