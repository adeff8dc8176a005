using System.Text.Json.Serialization;

namespace obleTor.Core;

/// <summary>Trigger types for automation rules.</summary>
public enum ActionTriggerKind
{
    Email,
    Shell,
    Http,
    Mqtt,
    Launch,
}

/// <summary>Shell flavour for the Shell trigger.</summary>
public enum ActionShellKind
{
    PowerShell,
    Cmd,
    Bash,
}
