/*
 * Joins synchronous and asynchronous disposal in one interface with no members.
 */
using System;

namespace Jalmetra.Egs.Sdk
{
    public interface IAsyncCleanup : IDisposable, IAsyncDisposable
    {
    }
}
