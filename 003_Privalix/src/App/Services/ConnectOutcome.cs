/*
 * Lists the five results a connection attempt can end in.
 */
using Privalix.Client;

namespace Privalix.App.Services;

public enum ConnectOutcome
{
    Connected,
    Cancelled,
    WrongCredentials,
    Unreachable,
    Failed
}
