namespace Lanrafen.Trek.Providers.MySql.Models;

/// <summary>Whether a trigger fires before or after the row change.</summary>
public enum TriggerPlacement
{
    Before,
    After,
}
