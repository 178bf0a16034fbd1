/*
 * Four message levels a caller can send to whatever output an implementation chooses.
 */
namespace Lanrafen.Trek.Core.Engine;

/// <summary>Sink for progress output.</summary>
public interface IMigrationLog
{
    void Info(string message);
    void Success(string message);
    void Warn(string message);
    void Detail(string message);
}
