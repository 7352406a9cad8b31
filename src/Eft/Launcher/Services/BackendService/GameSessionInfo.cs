/*
 * Mutable holder for a game session: the session string, a queued flag, and a nullable queue
 * position and estimate.
 */
namespace Eft.Launcher.Services.BackendService
{
  public class GameSessionInfo
  {
    private string _session;
    private bool _queued;
    /// <summary>
    /// Position and Estimate stay null until set, with no -1 sentinel.
    /// </summary>
    private int? _position;
    private int? _estimate;

    public string Session
    {
      get => _session;
      set => _session = value;
    }

    public bool Queued
    {
      get => _queued;
      set => _queued = value;
    }

    public int? Position
    {
      get => _position;
      set => _position = value;
    }

    public int? Estimate
    {
      get => _estimate;
      set => _estimate = value;
    }
  }
}
