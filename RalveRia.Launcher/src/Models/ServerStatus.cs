/*
 * Server reachability, with player counts and latency that may be unknown.
 */
namespace RalveRia.Launcher.Models;

public sealed record ServerStatus(bool IsOnline, int? Players, int? MaxPlayers, long? LatencyMs);
