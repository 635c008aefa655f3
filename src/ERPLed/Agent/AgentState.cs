/*
 * Declares the agent's connection states: not connected, online or error.
 */
using System.Windows.Forms;
using ERPLed.Agent;
using Microsoft.Win32;

namespace ERPLed.Agent;

enum AgentState
{
    NotConnected,
    Online,
    Error,
}
