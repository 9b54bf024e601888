using Privalix.Client;
using Privalix.Core.Configuration;
using Privalix.Core.Network;

namespace Privalix.App.Services;

/// <summary>
/// Result of one connection attempt; exactly one value describes each attempt.
/// </summary>
public enum ConnectOutcome
{
    Connected,
    Cancelled,
    WrongCredentials,
    Unreachable,
    Failed
}
