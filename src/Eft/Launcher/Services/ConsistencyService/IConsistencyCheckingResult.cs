/*
 * Outcome of a consistency check: a success flag, the broken files and whether the check was full.
 */
using System.Collections.Generic;

namespace Eft.Launcher.Services.ConsistencyService
{
  public interface IConsistencyCheckingResult
  {
    bool IsSuccess { get; }
    IReadOnlyList<string> BrokenFiles { get; }
    bool IsFullCheck { get; }
  }
}
