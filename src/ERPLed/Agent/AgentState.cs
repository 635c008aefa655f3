/*
 * Declares the agent's connection states: not connected, online or error.
 */

namespace ERPLed.Agent;

enum AgentState
{
    NotConnected,
    Online,
    Error,
}
