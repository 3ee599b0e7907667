/*
 * Four connection states, Disconnected through Error, declared in one enum.
 */
namespace MX36App.Protocol;

public enum ConnectionState { Disconnected, Connecting, Connected, Error }
